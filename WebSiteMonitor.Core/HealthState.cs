/*
 * Defines four health states, and Unknown comes first, so it is the default value.
 */
namespace WebSiteMonitor.Core;

public enum HealthState { Unknown, Healthy, Pending, Unhealthy }
