/*
 * Code-behind for the dashboard window. It binds a DashboardViewModel to one of two DataGrids
 * (detailed or compact), edits the monitor list (add, edit, delete, reorder, drag-and-drop,
 * import, export) and saves it after each change, edits application settings, and turns health
 * transitions into queued desktop and mail notifications. The constructor leaves the window
 * disabled, and InitializeForStartup must run next: it restores geometry, creates the tray
 * integration and sets loaded, which many handlers check. Closing happens in two passes. The first
 * Closing event is cancelled while teardown and the settings save run asynchronously, and Close is
 * then called again with the closing flag set.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using WebSiteMonitor.Core;
using WebSiteMonitor.Notifications;

namespace WebSiteMonitor.App;

public partial class MainWindow : Window
{
    private readonly DashboardViewModel vm;
    /// <summary>
    /// loaded is set at the end of InitializeForStartup. closing lets the final Close pass through.
    /// shuttingDown and confirmingClose block re-entry while teardown runs or the close dialog is
    /// open. exitRequested skips the confirmation dialog.
    /// </summary>
    private bool loaded, closing, shuttingDown, exitRequested, confirmingClose;
    private DesktopIntegration? desktop;
    private ResourceDiagnostics? diagnostics;
    private readonly NotificationQueue notifications;
    /// <summary>
    /// compact picks the grid returned by Grid. detailedBounds keeps the detailed-mode geometry
    /// while in compact mode, so it can be restored and saved. historyOpening stops overlapping
    /// history loads.
    /// </summary>
    private bool compact;
    private bool historyOpening;
    private Rect detailedBounds;
    private Point dragStart;
    private MonitorRow? dragRow;
    /// <summary>
    /// Data is only treated as a dragged row when it is stored under this private format name, so
    /// drops from other sources are ignored.
    /// </summary>
    private const string RowFormat = "WebSiteMonitor.InternalRow";
    /// <summary>
    /// Selection, row height and header height always act on the grid that is currently shown. Read
    /// it before flipping compact if the old grid is needed.
    /// </summary>
    private DataGrid Grid => compact ? CompactGrid : DetailedGrid;

    public MainWindow(DashboardViewModel viewModel)
    {
        vm = viewModel;
        // The error callback can be raised off the UI thread. It is posted to the dispatcher and
        // dropped once dispatcher shutdown has begun.
        notifications = new NotificationQueue(JsonStore.DefaultDirectory, () => vm.Settings.LogRetentionDays,
            error => { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(() => vm.ReportServiceError(error)); });
        InitializeComponent();
        if (TextCatalog.Language == "en") {
            DetailedGrid.Columns[0].Width = 120;
            DetailedGrid.Columns[4].Width = 110;
            CompactGrid.Columns[0].Width = 120;
        }
        DataContext = vm;
        // The window stays disabled until InitializeForStartup has restored its state and created
        // the desktop integration.
        IsEnabled = false;
        SourceInitialized += (_, _) => Theme.ApplyTitleBar(this);
        Closing += OnClosing;
        // Minimizing hides the window to the tray only after startup has finished and the setting
        // is on.
        StateChanged += (_, _) => { if (loaded && WindowState == WindowState.Minimized && vm.Settings.MinimizeToTray) Hide(); };
        // Any view-model property change pushes the unhealthy count, pending count and running
        // state to the tray, once the tray integration exists.
        vm.PropertyChanged += (_, _) => desktop?.Update(vm.UnhealthyCount, vm.PendingCount, vm.Running);
        vm.Transitioned += OnTransition;
    }

    internal void InitializeForStartup()
    {
        // Math.Max keeps the clamp's upper bound at least as large as its lower bound. With an
        // 800-wide virtual screen the call becomes Clamp(w, 900, 900), which gives 900 rather than
        // throwing.
        Width = Math.Clamp(vm.Settings.Width, 900, Math.Max(900, SystemParameters.VirtualScreenWidth));
        Height = Math.Clamp(vm.Settings.Height, 450, Math.Max(450, SystemParameters.VirtualScreenHeight));
        // The default position sits 40 DIPs inside the work area. It is replaced by the saved
        // position only when the whole saved rectangle fits inside the virtual screen. Example:
        // screen 0–1920, width 1000, saved Left 1000 gives a right edge of 2000, so the saved
        // position is rejected.
        Left = SystemParameters.WorkArea.Left + 40;
        Top = SystemParameters.WorkArea.Top + 40;
        if (vm.Settings.Left is { } left && vm.Settings.Top is { } top
            && left >= SystemParameters.VirtualScreenLeft && top >= SystemParameters.VirtualScreenTop
            && left + Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && top + Height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) {
            Left = left;
            Top = top;
        }
        Dark.IsChecked = vm.Settings.DarkMode;
        // Only saved widths from 25 to 3000 are applied. Saved entries beyond the grid's column
        // count are ignored.
        for (int index = 0; index < Math.Min(DetailedGrid.Columns.Count, vm.Settings.ColumnWidths.Length); index++)
            if (vm.Settings.ColumnWidths[index] is >= 25 and <= 3000)
                DetailedGrid.Columns[index].Width = vm.Settings.ColumnWidths[index];
        // The window handle is created before SetCompact, which needs it for Screen.FromHandle and
        // for the DPI transform.
        new WindowInteropHelper(this).EnsureHandle();
        if (vm.Settings.CompactMode) SetCompact(true);
        // This is a static event. The handler is removed in OnClosing.
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerModeChanged;
        desktop = new DesktopIntegration(RestoreWindow, RequestExit, vm.Toggle, vm.CheckAll, EnterBackground);
        loaded = true;
        IsEnabled = true;
        // Monitoring is started from here only after loaded is true and the window is enabled.
        if (vm.Settings.StartMonitoringOnLaunch) vm.Toggle();
        vm.Refresh();
        // Diagnostics run only when the process was started with --diagnostics. The lambda takes a
        // fresh snapshot of counts and the latest check time each time it is invoked.
        if (Environment.GetCommandLineArgs().Contains("--diagnostics")) {
            diagnostics = new ResourceDiagnostics(JsonStore.DefaultDirectory, () =>
                new(vm.Running, vm.Rows.Count, vm.Rows.Count(r => r.Definition.Enabled), vm.ActiveChecks, vm.HealthyCount, vm.UnhealthyCount, vm.PendingCount,
                    vm.Rows.Max(r => r.Result?.CheckedAt)), () => vm.Settings.LogRetentionDays, vm.ReportServiceError);
            Title += TextCatalog.T(" [診断ログ記録中]");
            diagnostics.Start();
        }
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Second pass: teardown has finished and Close was called again, so the close is allowed.
        if (closing) return;
        // Every first-pass close is cancelled, because the async disposal and save below must
        // finish before the window really closes.
        e.Cancel = true;
        // Further close requests during teardown, or while the confirmation dialog is open, are
        // ignored.
        if (shuttingDown || confirmingClose) return;
        // The dialog is shown only after startup and only when exit has not already been chosen.
        // Before loaded is true, the window shuts down without asking.
        if (loaded && !exitRequested) {
            var choice = new CloseConfirmationWindow(vm.Running) { Owner = this };
            confirmingClose = true;
            try { choice.ShowDialog(); }
            finally { confirmingClose = false; }
            if (choice.Choice == CloseChoice.Cancel) return;
            if (choice.Choice == CloseChoice.Background) {
                // Hiding to the background is posted to the dispatcher, so it runs after this
                // cancelled Closing handler has returned.
                Dispatcher.BeginInvoke(EnterBackground);
                return;
            }
            exitRequested = true;
        }
        // From here the teardown runs at most once, and the window stays disabled until the final
        // Close.
        shuttingDown = true;
        IsEnabled = false;
        await vm.DisposeAsync();
        await notifications.DisposeAsync();
        if (diagnostics != null) await diagnostics.DisposeAsync();
        try {
            // Settings are written only when startup completed. In compact mode the detailed-mode
            // bounds are saved instead of the small compact window. RestoreBounds gives the
            // normal-state rectangle even when the window is maximized.
            if (loaded) {
                vm.Settings = vm.Settings with
                {
                    Width = compact ? detailedBounds.Width : RestoreBounds.Width,
                    Height = compact ? detailedBounds.Height : RestoreBounds.Height, DarkMode = Dark.IsChecked, CompactMode = compact,
                    Left = compact ? detailedBounds.Left : RestoreBounds.Left, Top = compact ? detailedBounds.Top : RestoreBounds.Top,
                    ColumnWidths = DetailedGrid.Columns.Select(c => c.ActualWidth > 0 ? c.ActualWidth : c.Width.IsAbsolute ? c.Width.Value : 100).ToArray()
                };
                await vm.SaveAsync();
            }
        } catch (Exception ex) {
            // A save failure is reported, but shutdown still continues.
            UiMessage.Show(TextCatalog.T("設定保存に失敗しました。\n") + ex.Message);
        }
        Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerModeChanged;
        // closing is set before Close so that the next Closing event returns at the first check.
        desktop?.Dispose(); closing = true; Close();
    }

    private async Task PersistAsync()
    {
        // Refresh runs only after a successful save. On failure the edited rows stay in memory and
        // nothing is rolled back.
        try { await vm.SaveAsync(); vm.Refresh(); }
        catch (Exception ex) { UiMessage.Show(TextCatalog.T("保存失敗。現在の変更はメモリ上に残っています。\n") + ex.Message); }
    }
    private async void Add_Click(object s, RoutedEventArgs e)
    {
        // The new row gets its favicon and is scheduled according to the current running state
        // before the list is saved.
        var editor = new MonitorEditor(new MonitorDefinition()) { Owner = this };
        if (editor.ShowDialog() == true) {
            var row = new MonitorRow(editor.Value);
            vm.Rows.Add(row);
            vm.LoadFavicon(row);
            row.Schedule(vm.Running);
            await PersistAsync();
        }
    }
    private async void Edit_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not MonitorRow row) return;
        // Rows that are mid-check cannot be edited.
        if (row.Busy) { UiMessage.Show(TextCatalog.T("確認が完了してから編集してください。")); return; }
        var editor = new MonitorEditor(row.Definition) { Owner = this };
        // Editing is cleared in finally, even when the dialog throws.
        row.Editing = true;
        bool changed;
        try { changed = editor.ShowDialog() == true; }
        finally { row.Editing = false; }
        if (changed) {
            // The boundary is recorded under the old definition's Id before the row object is
            // replaced.
            vm.RecordBoundary("site-edited", row.Definition.Id);
            var edited = new MonitorRow(editor.Value);
            // The row is replaced by a new MonitorRow built from the edited definition, not
            // changed in place.
            vm.Rows[vm.Rows.IndexOf(row)] = edited;
            vm.LoadFavicon(edited);
            await PersistAsync();
            // While monitoring runs, every row whose Next is null is scheduled.
            if (vm.Running) foreach (var item in vm.Rows) if (item.Next == null) item.Schedule(true);
        }
    }
    private async void Delete_Click(object s, RoutedEventArgs e)
    {
        // A row is deleted only if one is selected, it is not busy, and the user confirms.
        if (Grid.SelectedItem is MonitorRow row && !row.Busy && UiMessage.Show(TextCatalog.F("「{0}」を削除しますか？", row.Name), TextCatalog.T("削除"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
            vm.RecordBoundary("site-removed", row.Definition.Id);
            vm.Rows.Remove(row); await PersistAsync();
        }
    }
    private async void Up_Click(object s, RoutedEventArgs e) { await MoveAsync(-1); }
    private async void Down_Click(object s, RoutedEventArgs e) { await MoveAsync(1); }
    private async Task MoveAsync(int delta)
    {
        if (Grid.SelectedItem is not MonitorRow row) return;
        // Out-of-range moves do nothing. Example: moving the first row with delta -1 gives -1, so
        // the method returns.
        int index = vm.Rows.IndexOf(row); if (index + delta < 0 || index + delta >= vm.Rows.Count) return;
        // Clearing the sort makes the view show the list's own order, which is the order that gets
        // saved.
        vm.View.SortDescriptions.Clear();
        vm.Rows.Move(index, index + delta); await PersistAsync();
    }
    private void Toggle_Click(object s, RoutedEventArgs e) => vm.Toggle();
    private void CheckAll_Click(object s, RoutedEventArgs e) => vm.CheckAll();
    private void Check_Click(object s, RoutedEventArgs e) { if (Grid.SelectedItem is MonitorRow row) vm.Queue(row); }
    private void Browse_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not MonitorRow row) return;
        try {
            // The definition is validated before its URL is passed to the shell's default handler.
            // Validation or launch errors are shown as a message.
            row.Definition.Validate();
            Process.Start(new ProcessStartInfo(row.Url) { UseShellExecute = true });
        }
        catch (Exception ex) { UiMessage.Show(ex.Message); }
    }
    private async void Import_Click(object s, RoutedEventArgs e)
    {
        // Import replaces every row, so it is refused while monitoring runs or any row is busy.
        if (vm.Rows.Any(r => r.Busy) || vm.Running) {
            UiMessage.Show(TextCatalog.T("監視を停止し、確認完了後にインポートしてください。"));
            return;
        }
        var dialog = new OpenFileDialog { Filter = "JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // A file that deserializes to null is treated as an error.
            var items = await JsonStore.ReadFileAsync<List<MonitorDefinition>>(dialog.FileName) ?? throw new ArgumentException(TextCatalog.T("JSONが空です。"));
            JsonStore.ValidateMonitors(items);
            // Stored passwords are cleared on every imported definition, as they are on export.
            items = items.Select(d => d with { ProtectedPassword = "" }).ToList();
            // The user is asked only after the file has been read and validated, so an invalid
            // file never reaches the prompt.
            if (UiMessage.Show(TextCatalog.T("監視対象をインポート内容で置換しますか？"), TextCatalog.T("インポート"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            vm.RecordBoundary("sites-imported");
            // Unlike Add, imported rows are added without loading favicons or scheduling.
            vm.Rows.Clear(); foreach (var item in items.Select(d => new MonitorRow(d))) vm.Rows.Add(item);
            await PersistAsync();
        }
        catch (Exception ex) { UiMessage.Show(ex.Message); }
    }

    private async void Export_Click(object s, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "monitors.json" };
        if (dialog.ShowDialog() != true) return;
        // A JsonStore rooted at the chosen folder writes the definitions with their passwords
        // cleared.
        try { await new JsonStore(Path.GetDirectoryName(dialog.FileName)!).SaveAsync(Path.GetFileName(dialog.FileName), vm.Rows.Select(r => r.Definition with { ProtectedPassword = "" }).ToList()); }
        catch (Exception ex) { UiMessage.Show(ex.Message); }
    }
    private void Dark_Click(object s, RoutedEventArgs e) => ApplyTheme();
    private void ApplyTheme() => Theme.Apply(Dark.IsChecked);

    private void RestoreWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }
    private async void Settings_Click(object s, RoutedEventArgs e) => await EditSettingsAsync(vm.Settings);

    private async Task EditSettingsAsync(AppSettings settings)
    {
        // The dialog receives SendTestMailAsync for its test-mail action.
        var dialog = new SettingsWindow(settings, SendTestMailAsync) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // previous is kept so that every applied change can be rolled back in the catch block.
        var previous = vm.Settings;
        try {
            dialog.Value.Validate();
            // Startup registration is touched only when that flag changed.
            if (previous.StartWithWindows != dialog.Value.StartWithWindows) DesktopIntegration.SetStartup(dialog.Value.StartWithWindows);
            // A boundary is recorded only when FailureThreshold or MaxResponseBytes changes.
            if (previous.FailureThreshold != dialog.Value.FailureThreshold || previous.MaxResponseBytes != dialog.Value.MaxResponseBytes) vm.RecordBoundary("settings-changed");
            vm.Settings = dialog.Value;
            await vm.ReloadIncidentBadgesAsync();
            foreach (var row in vm.Rows)
                if (vm.Settings.ShowFavicons) vm.LoadFavicon(row);
                else row.Favicon = null;
            if (previous.Language != vm.Settings.Language) UiMessage.Show(TextCatalog.T("言語の変更は次回起動時に反映されます。"));
            Dark.IsChecked = vm.Settings.DarkMode; ApplyTheme();
            SetCompact(vm.Settings.CompactMode);
            await vm.SaveAsync();
        }
        catch (Exception ex) {
            // Rollback restores the settings object, incident badges, theme, layout and, if it
            // changed, startup registration. A failure to restore startup registration is reported
            // separately from the original error.
            vm.Settings = previous;
            await vm.ReloadIncidentBadgesAsync();
            Dark.IsChecked = previous.DarkMode; ApplyTheme(); SetCompact(previous.CompactMode);
            try { if (previous.StartWithWindows != dialog.Value.StartWithWindows) DesktopIntegration.SetStartup(previous.StartWithWindows); }
            catch (Exception cleanup) { UiMessage.Show(TextCatalog.T("自動起動設定の復元にも失敗しました。\n") + cleanup.Message); }
            UiMessage.Show(TextCatalog.T("設定の適用に失敗しました。\n") + ex.Message);
        }
    }

    private async void ImportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "JSON|*.json", Title = TextCatalog.T("アプリ設定をインポート") };
        if (dialog.ShowDialog() != true) return;
        try {
            // Only the listed properties are taken from the file. Everything else, such as saved
            // geometry and column widths, is kept from the current settings. Imported email is
            // disabled with its password cleared. Nothing is applied until the user confirms the
            // settings dialog.
            var imported = await JsonStore.ReadFileAsync<AppSettings>(dialog.FileName);
            imported.Validate();
            var current = vm.Settings;
            var merged = current with {
                RecentIncidentDays = imported.RecentIncidentDays, RecentIncidentHours = imported.RecentIncidentHours, Language = imported.Language,
                ShowFavicons = imported.ShowFavicons,
                Email = imported.Email with { Enabled = false, ProtectedPassword = "" }, DarkMode = imported.DarkMode, CompactMode = imported.CompactMode,
                MaxResponseBytes = imported.MaxResponseBytes, FailureThreshold = imported.FailureThreshold, LogRetentionDays = imported.LogRetentionDays,
                NotificationsEnabled = imported.NotificationsEnabled, MinimizeToTray = imported.MinimizeToTray,
                StartWithWindows = imported.StartWithWindows, StartMonitoringOnLaunch = imported.StartMonitoringOnLaunch
            };
            await EditSettingsAsync(merged);
        }
        catch (Exception ex) { UiMessage.Show(TextCatalog.T("設定をインポートできません。\n") + ex.Message); }
    }

    private async void ExportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "settings.json", Title = TextCatalog.T("アプリ設定をエクスポート") };
        if (dialog.ShowDialog() != true) return;
        try {
            // The export reflects the live theme and layout, and its email section is disabled
            // with the password removed.
            var exported = vm.Settings with
            {
                Email = vm.Settings.Email with { Enabled = false, ProtectedPassword = "" },
                DarkMode = Dark.IsChecked, CompactMode = compact
            };
            exported.Validate();
            await new JsonStore(Path.GetDirectoryName(dialog.FileName)!).SaveAsync(Path.GetFileName(dialog.FileName), exported);
        }
        catch (Exception ex) { UiMessage.Show(TextCatalog.T("設定をエクスポートできません。\n") + ex.Message); }
    }

    private void OnTransition(MonitorRow row, HealthTransition transition)
    {
        // A first result that is healthy sends nothing. A first unhealthy result, and any later
        // change in either direction, go on to the sender checks. Example: null→true is skipped,
        // null→false and true→false notify.
        if (transition.PreviousHealthy == null && transition.Healthy) return;
        var senders = new List<INotificationSender>();
        // Desktop notices need both the setting and the tray integration.
        if (vm.Settings.NotificationsEnabled && desktop != null) senders.Add(new WindowsNotificationSender(Dispatcher, desktop.Notify));
        var mail = vm.Settings.Email;
        // Mail is sent for every failure, and for recoveries only when NotifyRecovery is set. The
        // password is unprotected through a callback handed to the sender.
        if (mail.Enabled && (!transition.Healthy || mail.NotifyRecovery)) senders.Add(new SmtpNotificationSender(mail, () => PasswordProtection.UnprotectMail(mail)));
        if (senders.Count == 0) return;
        // The enqueue call is not awaited, so the handler returns at once. An
        // InvalidOperationException raised while enqueuing is reported as a service error.
        try { notifications.EnqueueAsync(NotificationMessage.FromTransition(row.Definition, transition), senders.ToArray()); }
        catch (InvalidOperationException error) { vm.ReportServiceError(error.Message); }
    }
    private Task<IReadOnlyList<NotificationReceipt>> SendTestMailAsync(EmailSettings email)
    {
        // Validation exceptions are thrown before anything is queued and reach the settings dialog
        // that called this method.
        email.Validate(requireConnection: true);
        var message = new NotificationMessage(Guid.NewGuid(), null, TextCatalog.T("テスト"), TextCatalog.T("[WebSiteMonitor] メール通知テスト"),
            TextCatalog.T("WebSiteMonitorからのテスト通知です。スマートフォンでの受信と通知表示を確認してください。"), false, true);
        return notifications.EnqueueAsync(message, new SmtpNotificationSender(email, () => PasswordProtection.UnprotectMail(email)));
    }

    private void Communication_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not MonitorRow row) return;
        // There is nothing to show until a row has at least one check result.
        if (row.Result == null) { UiMessage.Show(TextCatalog.T("まだ確認していません。即時確認後に開いてください。")); return; }
        new CommunicationWindow(row.Result) { Owner = this }.ShowDialog();
    }

    private async void History_Click(object sender, RoutedEventArgs e)
    { if (Grid.SelectedItem is MonitorRow row) await ShowHistoryAsync(row); }

    private async Task ShowHistoryAsync(MonitorRow row)
    {
        // A double-clicked badge and the menu command could both start a load. The flag drops the
        // second one until the first finishes, even if it fails.
        if (historyOpening) return;
        historyOpening = true;
        try {
            // Both logs are read on the thread pool.
            var entries = await Task.Run(() => vm.History.ReadAsync(row.Definition.Id, vm.Settings.LogRetentionDays));
            var observations = await Task.Run(() => vm.Journal.ReadAsync(row.Definition.Id, vm.Settings.LogRetentionDays));
            // The report is marked as possibly incomplete when the journal was truncated or
            // skipped items, or when history reached 2000 entries.
            var incidents = IncidentReport.Build(entries, observations.Items, observations.Truncated || observations.Skipped > 0 || entries.Count >= 2000);
            new IncidentWindow(row.Name, incidents, observations.Truncated || entries.Count >= 2000, observations.Skipped) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { UiMessage.Show(TextCatalog.T("履歴を読み込めません。\n") + ex.Message); }
        finally { historyOpening = false; }
    }
    private void PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // StatusChange events are ignored. Suspend and resume are posted to the UI thread and
        // recorded only if shutdown has not started.
        if (e.Mode == Microsoft.Win32.PowerModes.StatusChange) return;
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(() => { if (!shuttingDown) vm.RecordBoundary(e.Mode == Microsoft.Win32.PowerModes.Suspend ? "suspend" : e.Mode == Microsoft.Win32.PowerModes.Resume ? "resume" : "power-status"); });
    }
    private void RequestExit()
    {
        // Exit is ignored while teardown runs or the dialog is already open. A hidden or minimized
        // window is restored first, so the confirmation dialog opens over a visible owner.
        if (shuttingDown || confirmingClose) return;
        if (!IsVisible || WindowState == WindowState.Minimized) RestoreWindow();
        Close();
    }
    private void Exit_Click(object s, RoutedEventArgs e)
    {
        RequestExit();
    }
    private void Background_Click(object sender, RoutedEventArgs e) => EnterBackground();
    /// <summary>
    /// Toggle is called only when monitoring is not running, then the window is minimized and
    /// hidden.
    /// </summary>
    private void EnterBackground() { if (!vm.Running) vm.Toggle(); WindowState = System.Windows.WindowState.Minimized; Hide(); }
    /// <summary>
    /// The context menu's check state is copied to the Dark toggle before the theme is applied.
    /// </summary>
    private void ContextDark_Click(object sender, RoutedEventArgs e) { if (sender is MenuItem menu) Dark.IsChecked = menu.IsChecked; ApplyTheme(); }

    private void Detailed_Click(object s, RoutedEventArgs e) => SetCompact(false);
    private void Compact_Click(object s, RoutedEventArgs e) => SetCompact(true);
    private void SetCompact(bool value)
    {
        // The menu checks are synced even when the mode does not change. For example,
        // SetCompact(false) during startup only sets the checks.
        DetailedMenu.IsChecked = !value; CompactMenu.IsChecked = value;
        if (value == compact) return;
        if (value) {
            // When the window is maximized or minimized, its normal-state rectangle is kept
            // instead of its current size.
            detailedBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height) : RestoreBounds;
            WindowState = WindowState.Normal;
            MinWidth = 360; MinHeight = 280;
            // The monitor's working area is in device pixels and is converted to DIPs. Example at
            // 150% scaling: 1920×1040 becomes 1280×693.3, so the window is 426.7×346.7 with Left =
            // 1280 − 426.7 − 12 = 841.3.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            var source = PresentationSource.FromVisual(this);
            var deviceToDip = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var dipArea = new MatrixTransform(deviceToDip).TransformBounds(new Rect(screen.Left, screen.Top, screen.Width, screen.Height));
            const double initialRightMargin = 12, initialBottomMargin = 12;
            // Math.Min keeps the lower bound at or below the area size, so the clamp cannot throw
            // on very small work areas.
            Width = Math.Clamp(dipArea.Width / 3.0, Math.Min(360.0, dipArea.Width), dipArea.Width);
            Height = Math.Clamp(dipArea.Height / 2.0, Math.Min(280.0, dipArea.Height), dipArea.Height);
            // The 12-DIP margin shrinks to whatever space is left, so the window never extends
            // past the right or bottom edge.
            Left = dipArea.Right - Width - Math.Min(initialRightMargin, Math.Max(0.0, dipArea.Width - Width));
            Top = dipArea.Bottom - Height - Math.Min(initialBottomMargin, Math.Max(0.0, dipArea.Height - Height));
        }
        else {
            MinWidth = 900; MinHeight = 450;
            WindowState = WindowState.Normal; Width = detailedBounds.Width; Height = detailedBounds.Height; Left = detailedBounds.Left; Top = detailedBounds.Top;
        }
        // The selection is read from the old grid, compact is flipped, and the selection is
        // written to the newly selected grid.
        var selected = Grid.SelectedItem; compact = value; Grid.SelectedItem = selected;
        Dashboard.Margin = new Thickness(value ? 10 : 20);
        Heading.FontSize = value ? 18 : 27;
        Subtitle.Visibility = Footer.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        Cards.Visibility = Visibility.Visible;
        Cards.Margin = value ? new Thickness(0, 10, 0, 4) : new Thickness(0, 20, 0, 18);
        foreach (var border in Cards.Children.OfType<Border>()) {
            border.Padding = value ? new Thickness(12, 6, 12, 4) : new Thickness(20, 12, 20, 12);
            if (border.Child is StackPanel panel) {
                var texts = panel.Children.OfType<TextBlock>().ToArray();
                // Each card panel must hold at least two TextBlocks: a label and a value.
                texts[0].TextWrapping = TextWrapping.Wrap;
                texts[0].FontSize = value ? 11 : 13; texts[1].FontSize = value ? 28 : 36;
            }
        }
        // These sizes go to the grid just made current.
        Grid.RowHeight = value ? 34 : 46; Grid.ColumnHeaderHeight = value ? 34 : 44;
        DetailedGrid.Visibility = value ? Visibility.Collapsed : Visibility.Visible; CompactGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // The setting changes only in memory here. It is saved by the settings dialog or at close.
        vm.Settings = vm.Settings with { CompactMode = value };
    }
    private async void RowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The clicked row is selected. A click on its incident badge opens history, and a click
        // anywhere else opens the editor.
        var row = FindRow(e.OriginalSource as System.Windows.DependencyObject)?.Item as MonitorRow; if (row == null) return;
        if (sender is DataGrid grid) grid.SelectedItem = row;
        // dragRow is cleared so this press cannot also start a row drag.
        if (IsIncidentBadgeSource(e.OriginalSource as DependencyObject)) { e.Handled = true; dragRow = null; await ShowHistoryAsync(row); return; }
        Edit_Click(sender, e);
    }
    private static bool IsIncidentBadgeSource(DependencyObject? node)
    {
        while (node != null && node is not DataGridRow) {
            if (node is Border { Tag: "IncidentBadge" }) return true;
            // Text elements such as Run are not Visuals, so the walk switches to logical parents
            // for them. It stops at the row, so badges in other rows are never reached.
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }
    private static DataGridRow? FindRow(DependencyObject? node)
    {
        while (node != null) { if (node is DataGridRow row) return row; node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node); }
        return null;
    }
    private void RowRightClick(object sender, MouseButtonEventArgs e)
    {
        var row = FindRow(e.OriginalSource as DependencyObject);
        // A right click outside any row clears the selection.
        Grid.SelectedItem = row?.Item;
        row?.Focus();
    }
    private void TargetMenu_Opened(object sender, RoutedEventArgs e)
    { if (sender is MenuItem menu) UpdateRowActions(menu.Items); }
    private void RowMenu_Opened(object sender, RoutedEventArgs e)
    { if (sender is ContextMenu menu) UpdateRowActions(menu.Items); }
    /// <summary>
    /// The view items' check marks are refreshed at every submenu depth. Row commands are enabled
    /// by matching their header against localized strings, so changing a header's text changes
    /// which rule applies to it.
    /// </summary>
    private void UpdateRowActions(ItemCollection items)
    {
        foreach (var item in items.OfType<MenuItem>())
        {
            if (Equals(item.Tag, "view-detail")) item.IsChecked = !compact;
            if (Equals(item.Tag, "view-compact")) item.IsChecked = compact;
            if (Equals(item.Tag, "view-dark")) item.IsChecked = Dark.IsChecked;
            if (item.HasItems) UpdateRowActions(item.Items);
        }
        foreach (var command in items.OfType<MenuItem>().Where(i => Equals(i.Tag, "row")))
        {
            var row = Grid.SelectedItem as MonitorRow;
            // Without a selection every row command is disabled. With one, each header rule may
            // then override this.
            command.IsEnabled = row != null;
            if (row != null)
            {
                var header = command.Header?.ToString() ?? "";
                if (header.StartsWith(TextCatalog.T("編集")) || header.StartsWith(TextCatalog.T("削除"))) command.IsEnabled = !row.Busy;
                if (header.Contains(TextCatalog.T("即時確認"))) command.IsEnabled = !row.Busy && row.Definition.Enabled;
                // Example: the first row cannot move up, and the last row cannot move down.
                if (header == TextCatalog.T("上へ移動")) command.IsEnabled = vm.Rows.IndexOf(row) > 0;
                if (header == TextCatalog.T("下へ移動")) command.IsEnabled = vm.Rows.IndexOf(row) < vm.Rows.Count - 1;
            }
        }
    }
    private void RowDragStart(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(Grid);
        // Presses on an incident badge never arm a drag.
        dragRow = IsIncidentBadgeSource(e.OriginalSource as DependencyObject) ? null : FindRow(e.OriginalSource as DependencyObject)?.Item as MonitorRow;
    }
    private void RowDragMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || dragRow == null) return;
        var p = e.GetPosition(Grid);
        // A drag starts only after the pointer moves beyond the system drag distance on at least
        // one axis.
        if (Math.Abs(p.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // dragRow is cleared before the blocking DoDragDrop, so later mouse moves cannot start a
        // second drag.
        var row = dragRow; dragRow = null;
        DragDrop.DoDragDrop(Grid, new DataObject(RowFormat, row), DragDropEffects.Move);
    }
    private void RowDragOver(object sender, DragEventArgs e)
    {
        // Move is offered only for a row still in the list, dragged over another row.
        e.Effects = e.Data.GetData(RowFormat) is MonitorRow dragged && vm.Rows.Contains(dragged) && FindRow(e.OriginalSource as DependencyObject)?.Item is MonitorRow ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }
    private async void RowDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(RowFormat) is not MonitorRow dragged || !vm.Rows.Contains(dragged)) return;
        var targetRow = FindRow(e.OriginalSource as DependencyObject);
        if (targetRow?.Item is not MonitorRow target || ReferenceEquals(dragged, target)) return;
        // Dropping on a row's lower half inserts after it, and the index is adjusted for the
        // dragged row's removal. With [A,B,C,D], dragging A onto C's lower half gives to = 3 then
        // 2, and Move(0,2) yields [B,C,A,D]. Dragging A onto B's upper half gives to = 0, the same
        // as from, so nothing happens.
        int from = vm.Rows.IndexOf(dragged), to = vm.Rows.IndexOf(target);
        if (e.GetPosition(targetRow).Y >= targetRow.ActualHeight / 2) to++;
        if (from < to) to--;
        if (from == to) return;
        // The sort is cleared so the dropped position is what the view shows and what gets saved.
        vm.View.SortDescriptions.Clear();
        vm.Rows.Move(from, to);
        Grid.SelectedItem = dragged;
        Grid.ScrollIntoView(dragged);
        await PersistAsync();
    }
}
