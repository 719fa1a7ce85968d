using System.Text.Json;

namespace WebSiteMonitor.Core.Tests;

public class ResourceDiagnosticsTests
{
    private static readonly DateTimeOffset LastCheck = new(2026, 12, 1, 9, 30, 0, TimeSpan.Zero);
    private static DiagnosticsSnapshot Snapshot() => new(true, 3, 2, 1, 1, 1, 0, LastCheck);

    [Fact]
    public async Task RecordsTheSnapshotAndProcessFiguresUntilDisposed()
    {
        using var folder = new TempFolder();
        var folderPath = Path.Combine(folder.Path, "logs", "diagnostics");
        Directory.CreateDirectory(folderPath);
        File.WriteAllText(Path.Combine(folderPath, DateTime.UtcNow.AddDays(-10).ToString("yyyy-MM-dd") + ".jsonl"), "{}\n");
        File.WriteAllText(Path.Combine(folderPath, "notes.jsonl"), "{}\n");
        var diagnostics = new ResourceDiagnostics(folder.Path, Snapshot, () => 7, error => throw new Xunit.Sdk.XunitException(error), TimeSpan.FromMilliseconds(50));
        diagnostics.Start();
        await Task.Delay(300);
        await diagnostics.DisposeAsync();
        await diagnostics.DisposeAsync();

        Assert.Equal([DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl", "notes.jsonl"], Directory.GetFiles(folderPath).Select(Path.GetFileName).Order());
        var lines = File.ReadAllLines(Path.Combine(folderPath, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl"));
        Assert.True(lines.Length >= 2);
        using var last = JsonDocument.Parse(lines[^1]);
        var row = last.RootElement;
        Assert.Equal((true, 3, 2, 1), (row.GetProperty("Running").GetBoolean(), row.GetProperty("Sites").GetInt32(), row.GetProperty("EnabledSites").GetInt32(), row.GetProperty("ActiveChecks").GetInt32()));
        Assert.Equal(LastCheck, row.GetProperty("LastCheckAt").GetDateTimeOffset());
        Assert.True(row.GetProperty("WorkingSetBytes").GetInt64() > 0 && row.GetProperty("ManagedHeapBytes").GetInt64() > 0 && row.GetProperty("ThreadCount").GetInt32() > 0);
        await Task.Delay(150);
        Assert.Equal(lines.Length, File.ReadAllLines(Path.Combine(folderPath, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl")).Length);
    }

    [Fact]
    public async Task AFailingWriteIsReportedAndRecordingGoesOn()
    {
        using var folder = new TempFolder();
        var blocker = Path.Combine(folder.Path, "logs", "diagnostics");
        Directory.CreateDirectory(Path.GetDirectoryName(blocker)!);
        File.WriteAllText(blocker, "a file where the folder should be");
        var errors = new List<string>();
        var diagnostics = new ResourceDiagnostics(folder.Path, Snapshot, () => 7, e => { lock (errors) errors.Add(e); }, TimeSpan.FromMilliseconds(50));
        diagnostics.Start();
        await Task.Delay(200);
        File.Delete(blocker);
        await Task.Delay(200);
        await diagnostics.DisposeAsync();

        Assert.NotEmpty(errors);
        Assert.All(errors, e => Assert.StartsWith("診断ログを保存できません。", e));
        Assert.NotEmpty(File.ReadAllLines(Directory.GetFiles(blocker).Single()));
    }
}
