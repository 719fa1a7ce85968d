/*
 * Turns raw check results into a confirmed health state with failure hysteresis. One success
 * confirms healthy at once, while failures confirm unhealthy only after threshold consecutive
 * failures. Apply is called once per check, in order, and returns a transition only when the
 * confirmed value changes.
 */
namespace WebSiteMonitor.Core;

/// <summary>Applies consecutive-failure hysteresis to raw observations.</summary>
public sealed class HealthTracker
{
    public HealthState State { get; private set; }
    public int ConsecutiveFailures { get; private set; }
    public bool? ConfirmedHealthy { get; private set; }
    public DateTimeOffset? ChangedAt { get; private set; }

    public HealthTransition? Apply(CheckResult result, int threshold)
    {
        if (threshold < 1) throw new ArgumentOutOfRangeException(nameof(threshold));
        bool? previous = ConfirmedHealthy;
        if (result.Success)
        {
            ConsecutiveFailures = 0;
            ConfirmedHealthy = true;
            State = HealthState.Healthy;
        }
        else
        {
            // Do not let the diagnostic counter grow without bound while a site is down.
            ConsecutiveFailures = Math.Min(ConsecutiveFailures + 1, int.MaxValue - 1);
            // Example with threshold 3 from healthy: failures one and two give Pending and no
            // transition; the third sets ConfirmedHealthy false and returns one.
            if (ConsecutiveFailures >= threshold)
            {
                ConfirmedHealthy = false;
                State = HealthState.Unhealthy;
            }
            else State = HealthState.Pending;
        }

        // A null ConfirmedHealthy can only reach this point alongside a null previous, so Value
        // below always has a value.
        if (ConfirmedHealthy == previous) return null;
        ChangedAt = result.CheckedAt;
        return new HealthTransition(previous, ConfirmedHealthy.Value, result);
    }
}
