using System.Diagnostics;
using System.Text.Json;

namespace WebSiteMonitor.Core;

/// <summary>The view model's live counts at the time of one diagnostics record.</summary>
public sealed record DiagnosticsSnapshot(bool Running, int Sites, int EnabledSites, int ActiveChecks,
    int Healthy, int Unhealthy, int Pending, DateTimeOffset? LastCheckAt);

/// <summary>
/// Records, while the program runs with --diagnostics, the live counts and the process's own
/// resource figures as one JSON line per record into logs/diagnostics/yyyy-MM-dd.jsonl (UTC date).
/// </summary>
public sealed class ResourceDiagnostics(string directory, Func<DiagnosticsSnapshot> snapshot, Func<int> retentionDays,
    Action<string> reportError, TimeSpan? interval = null) : IAsyncDisposable
{
    private readonly PeriodicTimer timer = new(interval ?? TimeSpan.FromMinutes(1));
    private string Folder => Path.Combine(directory, "logs", "diagnostics");
    private Task? loop, disposal;

    /// <summary>
    /// The loop resumes on the caller's synchronization context, so the snapshot delegate, which
    /// reads the window's rows, runs on the thread that called Start.
    /// </summary>
    public void Start() => loop ??= RunAsync();

    private async Task RunAsync()
    {
        while (await timer.WaitForNextTickAsync()) await WriteAsync();
    }

    /// <summary>A failed write is reported once and never ends the recording.</summary>
    private async Task WriteAsync()
    {
        try
        {
            var values = snapshot();
            var now = DateTimeOffset.Now;
            using var process = Process.GetCurrentProcess();
            var record = new
            {
                TimestampLocal = now, values.Running, values.Sites, values.EnabledSites, values.ActiveChecks,
                values.Healthy, values.Unhealthy, values.Pending, values.LastCheckAt,
                WorkingSetBytes = process.WorkingSet64, PrivateMemoryBytes = process.PrivateMemorySize64,
                ManagedHeapBytes = GC.GetTotalMemory(false), process.HandleCount, ThreadCount = process.Threads.Count,
            };
            Directory.CreateDirectory(Folder);
            await File.AppendAllTextAsync(Path.Combine(Folder, now.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl"), JsonSerializer.Serialize(record) + "\n");
            // Keeps today plus the previous days-1 UTC days; files whose names are not a date stay.
            var oldest = DateTime.UtcNow.Date.AddDays(1 - Math.Clamp(retentionDays(), 1, 3650));
            foreach (var file in Directory.EnumerateFiles(Folder, "*.jsonl"))
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) && day < oldest)
                    File.Delete(file);
        }
        catch (Exception ex)
        {
            try { reportError(TextCatalog.T("診断ログを保存できません。") + "\n" + ex.Message); } catch { }
        }
    }

    /// <summary>Stops the timer, writes the last record and returns once nothing more is written.</summary>
    public ValueTask DisposeAsync() => new(disposal ??= StopAsync());
    private async Task StopAsync()
    {
        timer.Dispose();
        if (loop is not null) await loop;
        await WriteAsync();
    }
}
