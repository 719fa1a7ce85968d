/*
 * Stores check history as JSON lines, one file per UTC day under a logs subfolder, deletes day
 * files outside the retention window, and reads back a monitor's newest entries. One semaphore per
 * instance serializes appends, reads and cleanup, so pruning never overlaps this instance's file
 * access.
 */
namespace WebSiteMonitor.Core;

using System.Globalization;
using System.Text;
using System.Text.Json;

public sealed class HistoryStore(string directory)
{
    private readonly SemaphoreSlim gate = new(1);
    private string Logs => Path.Combine(directory, "logs");

    public async Task AppendAsync(HistoryEntry entry, int retentionDays)
    {
        // Retention must lie in 1..3650 days, and this is checked before taking the gate.
        if (retentionDays is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(retentionDays));
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Logs);
            // The day comes from the entry's check time in UTC, not the current clock, so a late
            // write still lands in its own day's file.
            var file = Path.Combine(
                Logs,
                entry.Result.CheckedAt.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
            await File.AppendAllTextAsync(
                file,
                JsonSerializer.Serialize(entry) + '\n',
                Encoding.UTF8);
            Prune(retentionDays);
        }
        finally { gate.Release(); }
    }

    public async Task<List<HistoryEntry>> ReadAsync(Guid monitorId, int retentionDays)
    {
        await gate.WaitAsync();
        try
        {
            // A missing folder returns an empty list before Prune validates retentionDays.
            if (!Directory.Exists(Logs)) return [];
            Prune(retentionDays);
            // Min-heap keyed on check time: when it reaches 2001 entries the oldest is dequeued,
            // so at most the 2000 newest survive across all files.
            var latest = new PriorityQueue<HistoryEntry, DateTimeOffset>();
            foreach (var path in Directory.EnumerateFiles(Logs, "*.jsonl")
                                          .OrderDescending())
            {
                using var reader = File.OpenText(path);
                while (await reader.ReadLineAsync() is { } line)
                {
                    try
                    {
                        // Lines that fail to parse are skipped, so one corrupt line does not abort
                        // the read.
                        if (JsonSerializer.Deserialize<HistoryEntry>(line) is { } entry
                            && entry.MonitorId == monitorId)
                        {
                            latest.Enqueue(entry, entry.Result.CheckedAt);
                            if (latest.Count > 2000) latest.Dequeue();
                        }
                    }
                    catch (JsonException) { }
                }
            }
            return latest.UnorderedItems.Select(static item => item.Element)
                         .OrderByDescending(e => e.Result.CheckedAt)
                         .ToList();
        }
        finally { gate.Release(); }
    }

    public async Task CleanupAsync(int retentionDays)
    {
        await gate.WaitAsync();
        try { Prune(retentionDays); }
        finally { gate.Release(); }
    }

    private void Prune(int days)
    {
        if (days is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(days));
        if (!Directory.Exists(Logs)) return;
        // Example: days = 7 on UTC date D gives cutoff D-6, which keeps seven day files including
        // today, while days = 1 keeps only today's file. Files whose names don't parse as dates
        // are never deleted.
        var cutoff = DateTime.UtcNow.Date.AddDays(1 - days);
        foreach (var path in Directory.EnumerateFiles(Logs, "*.jsonl"))
        {
            if (DateTime.TryParseExact(
                    Path.GetFileNameWithoutExtension(path),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var date) && date < cutoff) File.Delete(path);
        }
    }
}
