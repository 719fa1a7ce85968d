namespace WebSiteMonitor.Core.Tests;

public class ModelTests
{
    [Fact]
    public void MonitorDefinitionValidateRefusesEachBrokenRule()
    {
        var valid = new MonitorDefinition { Name = "Site", Url = "https://example.test/path" };
        valid.Validate();
        MonitorDefinition[] broken =
        [
            valid with { Name = " " },
            valid with { Url = "ftp://example.test/" },
            valid with { Url = "/relative" },
            valid with { Url = "https://user:pass@example.test/" },
            valid with { IntervalSeconds = 9 },
            valid with { TimeoutSeconds = 0 },
            valid with { TimeoutSeconds = 121 },
            valid with { ExpectedStatus = 99 },
            valid with { ExpectedStatus = 600 },
        ];
        foreach (var item in broken) Assert.Throws<ArgumentException>(item.Validate);
    }

    [Fact]
    public void HealthTrackerConfirmsFailureOnlyAtTheThresholdAndRecoveryAtOnce()
    {
        var tracker = new HealthTracker();
        CheckResult Result(bool success) => new(success, success ? 200 : 500, null, 5, DateTimeOffset.Now, "http://x/", success ? null : "HTTPステータス不一致（期待値 200）");

        var first = tracker.Apply(Result(true), 3);
        Assert.Equal((null, true), (first!.PreviousHealthy, first.Healthy));
        Assert.Null(tracker.Apply(Result(false), 3));
        Assert.Null(tracker.Apply(Result(false), 3));
        Assert.Equal(HealthState.Pending, tracker.State);
        Assert.True(tracker.ConfirmedHealthy);
        var down = tracker.Apply(Result(false), 3);
        Assert.Equal((true, false), (down!.PreviousHealthy, down.Healthy));
        Assert.Equal(HealthState.Unhealthy, tracker.State);
        Assert.Null(tracker.Apply(Result(false), 3));
        var up = tracker.Apply(Result(true), 3);
        Assert.Equal((false, true), (up!.PreviousHealthy, up.Healthy));
        Assert.Equal(0, tracker.ConsecutiveFailures);
        Assert.Throws<ArgumentOutOfRangeException>(() => tracker.Apply(Result(true), 0));
    }
}
