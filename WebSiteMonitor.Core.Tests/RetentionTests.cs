using System.Globalization;

namespace WebSiteMonitor.Core.Tests;

public class RetentionTests
{
    [Fact]
    public async Task DailyFilesKeepGregorianNamesAndArePrunedUnderABuddhistEraCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            using var folder = new TempFolder();
            var id = Guid.NewGuid();
            var history = new HistoryStore(folder.Path);
            var journal = new CheckJournal(folder.Path);
            foreach (var at in new[] { DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow })
            {
                var result = new CheckResult(false, 503, null, 5, at, "http://x/", "HTTPステータス不一致（期待値 200）");
                await history.AppendAsync(new HistoryEntry(id, "A", true, false, result), 7);
                await journal.AppendAsync(new CheckObservation(id, Guid.NewGuid(), at, "check", result), 7);
            }

            var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl";
            Assert.Equal(today, Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "logs")))));
            Assert.Equal(today, Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "logs", "checks")))));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
