namespace WebSiteMonitor.Core;

/// <summary>Confirmed health transition and the observation that caused it.</summary>
public sealed record HealthTransition(bool? PreviousHealthy, bool Healthy, CheckResult Result);
