using System.IO;
using System.Text.Json;
using System.Windows;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Loads the saved settings and sites, then opens the main window; closing goes through MainWindow.OnClosing.</summary>
public sealed class App : Application
{
	[STAThread]
	public static void Main() => new App { ShutdownMode=ShutdownMode.OnMainWindowClose }.Run();
	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		AppSettings settings=await LoadAsync("settings.json",new AppSettings(),value=>value.Validate());
		TextCatalog.Language=settings.Language;
		List<MonitorDefinition> monitors=await LoadAsync("monitors.json",new List<MonitorDefinition>(),JsonStore.ValidateMonitors);
		DashboardViewModel vm=new(settings,monitors);
		try { await vm.History.CleanupAsync(settings.LogRetentionDays); } catch(IOException) { }
		MainWindow window=new(vm); MainWindow=window;
		window.InitializeForStartup();
		// Applied once the main window exists, so it takes the theme's Window style too.
		Theme.Apply(settings.DarkMode);
		window.Show();
		try { await vm.ReloadIncidentBadgesAsync(); } catch(IOException error) { vm.ReportServiceError(error.Message); }
	}
	/// <summary>A missing file gives the defaults; a file that can't be read or fails validation is reported and the defaults are used instead.</summary>
	static async Task<T> LoadAsync<T>(string name,T defaults,Action<T> validate) where T:class
	{
		string path=Path.Combine(JsonStore.DefaultDirectory,name);
		if(!File.Exists(path)) return defaults;
		try { T value=await JsonStore.ReadFileAsync<T>(path) ?? throw new ArgumentException("JSONが空です。"); validate(value); return value; }
		catch(Exception error) when(error is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
		{
			UiMessage.Show("保存済みのファイルを読み込めないため、既定値で起動します。保存すると置き換えられます。"+"\n"+name+"\n"+error.Message);
			return defaults;
		}
	}
}
