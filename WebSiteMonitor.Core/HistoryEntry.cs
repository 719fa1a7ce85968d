namespace WebSiteMonitor.Core;

/// <summary>Persisted notification/status event. Individual checks remain available in the diagnostic log.</summary>
public sealed record HistoryEntry(Guid MonitorId, string Name, bool? PreviousHealthy, bool Healthy, CheckResult Result);
