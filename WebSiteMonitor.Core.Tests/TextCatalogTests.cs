/*
 * Checks that the English catalog covers every Japanese text the program hands to translation, by
 * scanning the source and XAML files that sit above the test build folder, and that Error, F and
 * the notification, report and exchange builders follow the static TextCatalog.Language. Because
 * Language is shared static state, each test sets it before formatting anything, and Dispose puts
 * it back to "ja" so the next test starts in Japanese.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WebSiteMonitor.Core.Tests;

public class TextCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the instance after every test, so the reset runs even when an assertion has
    /// failed.
    /// </summary>
    public void Dispose() => TextCatalog.Language = "ja";

    private static readonly Regex Japanese = new(@"[\u3000-\u9fff\uff00-\uffef]");

    /// <summary>
    /// Every Japanese literal in the sources, each one passed straight to T or F (which the
    /// pairing of quotes misses inside an interpolated string), and every {local:Tr …} text of the XAML. A literal
    /// ending in ": " is a prefix that Error translates without its separator. Left out: the
    /// catalog itself, the words FailureCode looks for, and the markers that hide header values.
    /// </summary>
    private static IEnumerable<string> SourceTexts()
    {
        // The root is everything before the test project's folder in the build output path; for
        // example "/repo/WebSiteMonitor.Core.Tests/bin/Debug/" gives "/repo/".
        var root = AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("WebSiteMonitor.Core.Tests", StringComparison.Ordinal)];
        // Files under obj and bin are dropped so that generated copies of the sources are not
        // scanned as well.
        var sources = new[] { "WebSiteMonitor.Core", "001_WebSiteMonitorApp" }.SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, part), "*.*", SearchOption.AllDirectories))
            .Where(f => !f.Contains("/obj/") && !f.Contains("/bin/")).ToList();
        foreach (var file in sources.Where(f => f.EndsWith(".cs")))
        {
            if (file.EndsWith("TextCatalog.cs") || file.EndsWith("CheckObservation.cs")) continue;
            // Only whole-line comments are skipped; text in a comment that trails code on the same
            // line is still scanned.
            foreach (var line in File.ReadLines(file).Where(l => !l.TrimStart().StartsWith("//")))
                foreach (Match m in Regex.Matches(line, @"""((?:[^""\\\n]|\\.)*)""").Concat(Regex.Matches(line, @"\b[TF]\(""((?:[^""\\\n]|\\.)*)""")))
                    if (Japanese.IsMatch(m.Groups[1].Value) && !Regex.IsMatch(m.Groups[1].Value, "非表示|以下省略"))
                        yield return Regex.Unescape(m.Groups[1].Value) is var text && text.EndsWith(": ") ? text[..^2] : text;
        }
        foreach (var file in sources.Where(f => f.EndsWith(".xaml")))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\{local:Tr ([^}]+)\}")) yield return m.Groups[1].Value;
    }

    [Fact]
    public void EveryTextPassedToTheCatalogHasEnglish()
    {
        // The English texts come from the resource embedded in the Core assembly, so the test
        // reads the same catalog that the program reads.
        using var stream = typeof(TextCatalog).Assembly.GetManifestResourceStream("WebSiteMonitor.Core.Strings.en.json")!;
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        var texts = SourceTexts().Distinct().ToList();
        // The floor of 150 guards the scan itself: if the root or the patterns matched nothing,
        // the coverage check below would pass with nothing checked.
        Assert.True(texts.Count > 150);
        // Comparing against an empty array makes a failure list every text that has no English
        // entry.
        Assert.Equal([], texts.Where(t => !english.ContainsKey(t)).ToArray());
        // Dotted keys are not Japanese literals, so the scan cannot find them and they are checked
        // by name.
        foreach (var key in new[] { "Notification.Http", "Notification.Body", "Http.Exchange", "Notification.Failed" }) Assert.Contains(key, english.Keys);
    }

    [Fact]
    public void ErrorTranslatesWholeMessagesPrefixesStatusFormAndLines()
    {
        // In Japanese mode Error gives the message back unchanged.
        Assert.Equal("接続できませんでした: refused", TextCatalog.Error("接続できませんでした: refused"));
        TextCatalog.Language = "en";
        Assert.Equal("Timed out", "タイムアウトしました".Error());
        // Only the prefix before ": " is looked up, and the detail after it is kept as it is.
        Assert.Equal("Could not connect: Connection refused (127.0.0.1:1)", "接続できませんでした: Connection refused (127.0.0.1:1)".Error());
        // A detail that is itself in the catalog is translated too, so "ポート" becomes "Port".
        Assert.Equal("Enter a whole number: Port", "整数を入力してください: ポート".Error());
        // The status form is recognised with its number, and the 204 is carried into the English
        // text.
        Assert.Equal("HTTP status mismatch (expected 204)", "HTTPステータス不一致（期待値 204）".Error());
        // Each line of a multi-line message is translated on its own, and the line break is kept.
        Assert.Equal("Cannot save the monitoring record.\nCould not connect: x", "監視記録を保存できません。\n接続できませんでした: x".Error());
        Assert.Equal("unknown text", "unknown text".Error());
        Assert.Equal("", TextCatalog.Error(null));
    }

    [Fact]
    public void FormatUsesTheCultureOfTheLanguage()
    {
        TextCatalog.Language = "en";
        // The duration words switch with the language, while the numbers stay the same.
        Assert.Equal("1 h 2 min 3 s", Incident.FormatDuration(new TimeSpan(1, 2, 3)));
        Assert.Equal("May", TextCatalog.F("{0:MMMM}", new DateTime(2026, 5, 1)));
        TextCatalog.Language = "ja";
        Assert.Equal("1時間2分3秒", Incident.FormatDuration(new TimeSpan(1, 2, 3)));
        Assert.Equal("5月", TextCatalog.F("{0:MMMM}", new DateTime(2026, 5, 1)));
    }

    [Fact]
    public void NotificationReportAndExchangeComeOutInTheChosenLanguage()
    {
        // The query "?key=1" is there so that the assertion on "?key" can show it never reaches
        // any output.
        var monitor = new MonitorDefinition { Name = "Shop", Url = "https://shop.test/?key=1" };
        var failed = new CheckResult(false, 503, true, 42, DateTimeOffset.Now, monitor.Url, "HTTPステータス不一致（期待値 200）")
        { StartedAt = DateTimeOffset.Now, Exchange = new HttpExchange("https://shop.test/", "User-Agent: x\n", "https://shop.test/", "1.1", 503, "Server: y\n") };
        // A single failed observation is enough to make IncidentReport.Build produce exactly one
        // incident.
        var observation = new CheckObservation(monitor.Id, Guid.NewGuid(), failed.CheckedAt, "check", failed, false, true, monitor.Url, 60, 10, 1, failed.Exchange);
        var incident = IncidentReport.Build([], [observation]).Single();
        foreach (var (language, words) in new[] { ("en", new[] { "Down", "HTTP status 503", "Response time: 42 ms", "Incident report", "--- Request ---" }), ("ja", new[] { "異常", "HTTPステータス 503", "応答時間: 42 ms", "障害調査レポート", "--- リクエスト ---" }) })
        {
            TextCatalog.Language = language;
            var message = NotificationMessage.FromTransition(monitor, new HealthTransition(true, false, failed));
            // All four outputs are joined into one string so that a single set of assertions
            // covers each language.
            var text = message.Subject + message.Body + IncidentReport.Markdown(monitor.Name, incident) + failed.Exchange.Format(failed);
            foreach (var word in words) Assert.Contains(word, text);
            // A leftover placeholder such as {0} would mean a format string was used without its
            // arguments.
            Assert.DoesNotMatch(@"\{\d\}", text);
            Assert.DoesNotContain("?key", text);
        }
    }
}
