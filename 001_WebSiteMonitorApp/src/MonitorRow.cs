using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>One grid row: a site's definition with its own tracker, last result, schedule and badge.</summary>
public sealed class MonitorRow(MonitorDefinition definition) : INotifyPropertyChanged
{
	CheckResult? result; DateTimeOffset? next, recentIncident; bool busy; ImageSource? favicon;
	public event PropertyChangedEventHandler? PropertyChanged;
	public MonitorDefinition Definition { get; } = definition;
	public string Name => Definition.Name;
	public string Url => Definition.Url;
	public HealthTracker Tracker { get; } = new();
	public bool Editing { get; set; }
	public CheckResult? Result { get => result; set => Set(ref result, value); }
	public DateTimeOffset? Next { get => next; set => Set(ref next, value); }
	public bool Busy { get => busy; set => Set(ref busy, value); }
	public ImageSource? Favicon { get => favicon; set => Set(ref favicon, value); }
	/// <summary>The latest confirmed failure within the recent-incident window, or null.</summary>
	public DateTimeOffset? RecentIncident { get => recentIncident; set { Set(ref recentIncident, value); Changed(nameof(Badge)); } }
	public string Badge => RecentIncident is { } at ? "障害".T()+" "+at.ToLocalTime().ToString("MM/dd HH:mm") : "履歴".T();
	/// <summary>An enabled row is due at once while monitoring runs; otherwise it has no next check.</summary>
	public void Schedule(bool running) => Next = running && Definition.Enabled ? DateTimeOffset.Now : null;
	void Set<T>(ref T field,T value,[CallerMemberName] string name="") { field=value; Changed(name); }
	void Changed(string name) => PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}
