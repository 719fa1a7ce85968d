using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Data;
using System.Windows.Threading;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>The rows, their counts and the monitoring cycle; every check is journaled, and transitions also go to the history.</summary>
public sealed class DashboardViewModel : INotifyPropertyChanged, IAsyncDisposable
{
	readonly SiteChecker checker=new();
	readonly FaviconCache favicons=new(JsonStore.DefaultDirectory);
	readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(1)};
	/// <summary>Checks and journal writes still running, which disposal waits for.</summary>
	readonly List<Task> pending=[];
	Guid session=Guid.NewGuid(); bool reporting;
	public event PropertyChangedEventHandler? PropertyChanged;
	public event Action<MonitorRow,HealthTransition>? Transitioned;
	public AppSettings Settings { get; set; }
	public ObservableCollection<MonitorRow> Rows { get; } = [];
	public ICollectionView View { get; }
	public HistoryStore History { get; } = new(JsonStore.DefaultDirectory);
	public CheckJournal Journal { get; } = new(JsonStore.DefaultDirectory);
	public bool Running { get; private set; }
	public int ActiveChecks { get; private set; }
	public int HealthyCount => Rows.Count(r=>r.Tracker.State==HealthState.Healthy);
	public int UnhealthyCount => Rows.Count(r=>r.Tracker.State==HealthState.Unhealthy);
	/// <summary>Rows not yet checked wait with those whose failures are not yet confirmed, so the three counts cover every row.</summary>
	public int PendingCount => Rows.Count(r=>r.Tracker.State is HealthState.Pending or HealthState.Unknown);
	public DashboardViewModel(AppSettings settings,IEnumerable<MonitorDefinition> monitors)
	{
		Settings=settings;
		foreach(MonitorDefinition monitor in monitors) { MonitorRow row=new(monitor); Rows.Add(row); LoadFavicon(row); }
		View=CollectionViewSource.GetDefaultView(Rows);
		// Rows being edited or still busy wait for the next tick.
		timer.Tick+=(_,_)=>{ foreach(MonitorRow row in Rows.Where(r=>r.Next<=DateTimeOffset.Now && !r.Busy && !r.Editing && r.Definition.Enabled).ToList()) Start(row); };
	}
	/// <summary>Starting opens a new journal session and makes every enabled row due; stopping clears the schedule and journals a boundary.</summary>
	public void Toggle()
	{
		if(Running) { Running=false; timer.Stop(); RecordBoundary("monitoring-stopped"); }
		else { session=Guid.NewGuid(); Running=true; timer.Start(); }
		foreach(MonitorRow row in Rows) row.Schedule(Running);
		Refresh();
	}
	public void CheckAll() { foreach(MonitorRow row in Rows.Where(r=>r.Definition.Enabled && !r.Busy).ToList()) Start(row); }
	public void Queue(MonitorRow row) { if(row.Definition.Enabled && !row.Busy) Start(row); }
	void Start(MonitorRow row) { pending.RemoveAll(t=>t.IsCompleted); pending.Add(CheckAsync(row)); }
	async Task CheckAsync(MonitorRow row)
	{
		row.Busy=true; ActiveChecks++;
		try
		{
			MonitorDefinition definition=row.Definition; AppSettings settings=Settings;
			CheckResult result;
			BasicCredential? credential=null; bool unreadable=false;
			try { if(definition.Username.Length>0) credential=new(definition.Username,PasswordProtection.Unprotect(definition.ProtectedPassword)); }
			catch(Exception error) when(error is CryptographicException or FormatException) { unreadable=true; }
			// A password that can't be unprotected fails the check without sending a request.
			if(unreadable) { DateTimeOffset now=DateTimeOffset.Now; result=new(false,null,null,0,now,definition.Url,"認証情報を復号できません") { StartedAt=now }; }
			else result=await checker.CheckAsync(definition,settings.MaxResponseBytes,credential);
			HealthTransition? transition=row.Tracker.Apply(result,settings.FailureThreshold);
			row.Result=result;
			if(row.Tracker.ConfirmedHealthy==false && !result.Success && settings.EffectiveRecentIncidentWindow>TimeSpan.Zero) row.RecentIncident=result.CheckedAt;
			row.Next=Running && definition.Enabled ? result.CheckedAt.AddSeconds(definition.IntervalSeconds) : null;
			RefreshCounts();
			if(transition is not null) Transitioned?.Invoke(row,transition);
			try
			{
				await Journal.AppendAsync(new CheckObservation(definition.Id,session,result.CheckedAt,"check",result,row.Tracker.ConfirmedHealthy,transition is not null,
					definition.Url,definition.IntervalSeconds,definition.TimeoutSeconds,settings.FailureThreshold,ExpectedStatus:definition.ExpectedStatus),settings.LogRetentionDays);
				if(transition is not null) await History.AppendAsync(new HistoryEntry(definition.Id,definition.Name,transition.PreviousHealthy,transition.Healthy,result),settings.LogRetentionDays);
			}
			catch(Exception error) when(error is IOException or UnauthorizedAccessException) { ReportServiceError("監視記録を保存できません。"+"\n"+error.Message); }
		}
		finally { row.Busy=false; ActiveChecks--; }
	}
	/// <summary>Journals a non-check event for one site, or for every site when none is named, so that no incident spans it.</summary>
	public void RecordBoundary(string kind,Guid? monitorId=null)
	{
		DateTimeOffset now=DateTimeOffset.Now; int retention=Settings.LogRetentionDays;
		List<CheckObservation> items=Rows.Where(r=>monitorId is null || r.Definition.Id==monitorId).Select(r=>new CheckObservation(r.Definition.Id,session,now,kind,Url:r.Definition.Url)).ToList();
		pending.Add(AppendAsync(items,retention));
	}
	async Task AppendAsync(List<CheckObservation> items,int retention)
	{
		try { foreach(CheckObservation item in items) await Journal.AppendAsync(item,retention); }
		catch(Exception error) when(error is IOException or UnauthorizedAccessException) { ReportServiceError("監視記録を保存できません。"+"\n"+error.Message); }
	}
	public async Task ReloadIncidentBadgesAsync()
	{
		Dictionary<Guid,DateTimeOffset> found=await RecentIncidentReader.ReadAsync(JsonStore.DefaultDirectory,Rows.Select(r=>r.Definition.Id),DateTimeOffset.Now-Settings.EffectiveRecentIncidentWindow);
		foreach(MonitorRow row in Rows) row.RecentIncident=found.TryGetValue(row.Definition.Id,out DateTimeOffset at) ? at : null;
	}
	public async void LoadFavicon(MonitorRow row) { if(Settings.ShowFavicons) row.Favicon=await favicons.GetAsync(row.Url); }
	public void Refresh() { RefreshCounts(); View.Refresh(); }
	/// <summary>A check changes only its own row, which notifies by itself, so it rebuilds the counts and not the whole view.</summary>
	void RefreshCounts() { foreach(string name in new[]{nameof(HealthyCount),nameof(UnhealthyCount),nameof(PendingCount),nameof(Running)}) PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name)); }
	/// <summary>One message at a time, so a failing disk does not stack a dialog per check.</summary>
	public void ReportServiceError(string text)
	{
		if(reporting) return;
		reporting=true;
		try { UiMessage.Show(text); } finally { reporting=false; }
	}
	public async Task SaveAsync()
	{
		JsonStore store=new(JsonStore.DefaultDirectory);
		await store.SaveAsync("settings.json",Settings);
		await store.SaveAsync("monitors.json",Rows.Select(r=>r.Definition).ToList());
	}
	/// <summary>Stops monitoring with its boundary, waits for the running checks and writes, then releases the favicon cache and the checker.</summary>
	public async ValueTask DisposeAsync()
	{
		if(Running) Toggle();
		await Task.WhenAll(pending.ToArray());
		await favicons.DisposeAsync();
		checker.Dispose();
	}
}
