using System.Net;

namespace WebSiteMonitor.Core.Tests;

public class SiteCheckerTests
{
    private static readonly SiteChecker Checker = new();
    private static readonly string Page = new string('x', 100) + "ようこそ";

    private static async Task Answer(HttpListenerContext context)
    {
        switch (context.Request.Url!.AbsolutePath)
        {
            case "/sjis": await LocalHttpServer.Write(context, 200, Page, "text/html; charset=shift_jis"); break;
            case "/missing": await LocalHttpServer.Write(context, 404, "gone"); break;
            case "/slow": await Task.Delay(3000); await LocalHttpServer.Write(context, 200, Page); break;
            case "/large": await LocalHttpServer.Write(context, 200, new string('x', 5000)); break;
            case "/moved": context.Response.Redirect("/sjis?token=1"); break;
            default: await LocalHttpServer.Write(context, 200, Page); break;
        }
    }

    [Fact]
    public async Task AReachableSiteWithItsTextPassesAfterRedirects()
    {
        using var server = new LocalHttpServer(Answer);
        var result = await Checker.CheckAsync(new MonitorDefinition { Name = "A", Url = server.Url + "moved", ExpectedText = "ようこそ" }, 4096);

        Assert.True(result.Success, result.Error);
        Assert.Equal((200, true, null), (result.StatusCode, result.ContentMatched, result.Error));
        Assert.Equal(server.Url + "sjis?token=1", result.FinalUrl);
        Assert.True(result.StartedAt <= result.CheckedAt);
        Assert.Equal("OK", CheckJournal.FailureCode(result));
        Assert.Contains("User-Agent: " + ProductInfo.UserAgent, result.Exchange!.RequestHeaders);
        Assert.Equal((server.Url + "sjis?[非表示]", "1.1", 200), (result.Exchange.ResponseUrl, result.Exchange.ResponseVersion, result.Exchange.StatusCode));
        Assert.Contains("shift_jis", result.Exchange.ResponseHeaders);
        Assert.Null((await Checker.CheckAsync(new MonitorDefinition { Url = server.Url }, 4096)).ContentMatched);
    }

    [Fact]
    public async Task EachFailureGetsTheCodeThatTheJournalStores()
    {
        using var server = new LocalHttpServer(Answer);
        var closed = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/";
        var cases = new (MonitorDefinition Site, string Code)[]
        {
            (new() { Url = server.Url + "missing" }, "HttpStatus"),
            (new() { Url = server.Url, ExpectedText = "さようなら" }, "ContentMismatch"),
            (new() { Url = server.Url + "slow", TimeoutSeconds = 1 }, "Timeout"),
            (new() { Url = server.Url + "large" }, "ResponseTooLarge"),
            (new() { Url = closed }, "Connection"),
            (new() { Url = "http://no-such-site.invalid/" }, "DNS"),
            (new() { Url = server.Url.Replace("http:", "https:") }, "TLS"),
        };
        foreach (var (site, code) in cases)
        {
            var result = await Checker.CheckAsync(site, 1024);
            Assert.False(result.Success);
            Assert.True(code == CheckJournal.FailureCode(result), $"{site.Url}: {result.Error} ({result.DiagnosticCode})");
            Assert.NotNull(result.Exchange);
        }
        var status = await Checker.CheckAsync(new MonitorDefinition { Url = server.Url + "missing" }, 1024);
        Assert.Equal("HTTPステータス不一致（期待値 200）", status.Error);
        Assert.Equal("ConnectionError:ConnectionRefused", (await Checker.CheckAsync(new MonitorDefinition { Url = closed }, 1024)).DiagnosticCode);
    }

    [Fact]
    public async Task BasicCredentialsReachTheServerButNotTheExchange()
    {
        using var server = new LocalHttpServer(Answer);
        var result = await Checker.CheckAsync(new MonitorDefinition { Url = server.Url }, 4096, new BasicCredential("user", "p@ss:word"));

        Assert.Equal("Basic " + Convert.ToBase64String("user:p@ss:word"u8.ToArray()), Assert.Single(server.Authorizations));
        Assert.Contains("Authorization: [非表示]", result.Exchange!.RequestHeaders);
        Assert.DoesNotContain("dXNlcjpw", result.Exchange.RequestHeaders);
    }

    [Fact]
    public async Task ChecksJournaledThroughTheTrackerBecomeAnIncident()
    {
        using var server = new LocalHttpServer(Answer);
        using var folder = new TempFolder();
        var journal = new CheckJournal(folder.Path);
        var site = new MonitorDefinition { Name = "A", Url = server.Url };
        var tracker = new HealthTracker();
        var session = Guid.NewGuid();
        var transitions = new List<HealthTransition>();
        foreach (var path in new[] { "", "missing", "missing", "missing", "" })
        {
            var checkedSite = site with { Url = server.Url + path };
            var result = await Checker.CheckAsync(checkedSite, 4096);
            var transition = tracker.Apply(result, 2);
            if (transition is not null) transitions.Add(transition);
            await journal.AppendAsync(new CheckObservation(site.Id, session, result.CheckedAt, "check", result, tracker.ConfirmedHealthy, transition is not null,
                checkedSite.Url, site.IntervalSeconds, site.TimeoutSeconds, 2, ExpectedStatus: site.ExpectedStatus), 30);
        }
        var (items, truncated, skipped) = await journal.ReadAsync(site.Id, 30);
        // A check journaled without a result inside the failure streak stays out of the evidence.
        var incident = Assert.Single(IncidentReport.Build([], [.. items, items[1] with { Result = null, At = items[1].At.AddTicks(1) }], truncated || skipped > 0));

        Assert.Equal([true, false, true], transitions.Select(t => t.Healthy));
        Assert.Equal(items[2].At, incident.ConfirmedAt);
        Assert.Equal(items[4].At, incident.RecoveredAt);
        Assert.Equal(4, incident.Checks.Count);
        Assert.Equal("HttpStatus (404) ×3", incident.PrimaryError);
        Assert.Contains("| 404 |", IncidentReport.Markdown("A", incident));
        Assert.Contains("\"HttpStatus\"", IncidentReport.Csv(incident));
        Assert.NotNull(items[1].FailureExchange);
        Assert.Null(items[0].FailureExchange);
    }
}
