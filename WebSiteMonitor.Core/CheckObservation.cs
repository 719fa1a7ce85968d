/*
 * Defines the record for one monitor check event and a journal that stores these events as JSON
 * lines, one file per UTC day under logs/checks. Before it writes an event, AppendAsync cleans the
 * result: the error text becomes a fixed failure code, a diagnostic code is kept only if it is
 * short and uses a limited character set, URLs pass through HttpExchange.SafeUrl, and the exchange
 * is kept only for failed checks. A single semaphore makes appending, pruning and reading run one
 * at a time within a journal instance. ReadAsync then returns one monitor's recent history in time
 * order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebSiteMonitor.Core;

public sealed record CheckObservation(
    Guid MonitorId,
    Guid SessionId,
    DateTimeOffset At,
    string Kind,
    CheckResult? Result = null,
    bool? ConfirmedHealthy = null,
    bool Transition = false,
    string Url = "",
    int IntervalSeconds = 0,
    int TimeoutSeconds = 0,
    int FailureThreshold = 0,
    HttpExchange? FailureExchange = null,
    int ExpectedStatus = 200);

public sealed class CheckJournal(string directory)
{
    private readonly SemaphoreSlim gate = new(1);
    private string Folder => Path.Combine(directory, "logs", "checks");
    public async Task AppendAsync(CheckObservation item, int retentionDays)
    {
        // Retention must be between 1 and 3650 days; pruning relies on this range.
        if (retentionDays is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(retentionDays));
        // Keep credentials and unpublished server diagnostics out of the durable per-monitor history.
        if (item.Result is { } result)
        {
            // The with-expression builds a cleaned copy, so the caller's record is not changed; a
            // diagnostic code that is too long or has other characters is stored as an empty
            // string.
            item = item with
            {
                Result = result with
                {
                    Error = FailureCode(result),
                    DiagnosticCode = result.DiagnosticCode.Length <= 128 && result.DiagnosticCode.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':')
                        ? result.DiagnosticCode : "",
                    FinalUrl = result.FinalUrl is null ? null : HttpExchange.SafeUrl(result.FinalUrl),
                },
                Url = HttpExchange.SafeUrl(item.Url),
                FailureExchange = result.Success ? null : result.Exchange,
            };
        }
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Folder);
            // The file name comes from the observation's own UTC timestamp, not the current time,
            // so each event is filed under the day it happened.
            await File.AppendAllTextAsync(Path.Combine(Folder, item.At.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl"), JsonSerializer.Serialize(item) + "\n", System.Text.Encoding.UTF8);
            Prune(retentionDays);
        }
        finally { gate.Release(); }
    }
    private void Prune(int days)
    {
        // With 7 retention days on day D, the cutoff is D minus 6, so the files for D-6 through D
        // stay and D-7 is deleted.
        var cutoff = DateTime.UtcNow.Date.AddDays(1 - days);
        foreach (var file in Directory.EnumerateFiles(Folder, "*.jsonl"))
        {
            // Files whose names do not parse as a date are left in place.
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) && day < cutoff) File.Delete(file);
        }
    }
    /// <summary>
    /// Returns at most 20000 of the monitor's observations, a flag that is true when more matched,
    /// and the number of lines that could not be parsed.
    /// </summary>
    public async Task<(List<CheckObservation> Items, bool Truncated, int Skipped)> ReadAsync(Guid id, int retentionDays)
    {
        await gate.WaitAsync();
        try
        {
            if (!Directory.Exists(Folder)) return ([], false, 0);
            Prune(retentionDays);
            var items = new PriorityQueue<CheckObservation, DateTimeOffset>();
            var total = 0; var skipped = 0;
            foreach (var file in Directory.EnumerateFiles(Folder, "*.jsonl").OrderDescending())
            {
                using var reader = File.OpenText(file);
                while (await reader.ReadLineAsync() is { } line)
                {
                    try
                    {
                        var observation = JsonSerializer.Deserialize<CheckObservation>(line);
                        // A line holding JSON null gives a null observation, which fails this
                        // comparison and is skipped without being counted.
                        if (observation?.MonitorId != id) continue;
                        total++;
                        // Keep only bounded candidates in chronological order across session files.
                        items.Enqueue(observation, observation.At);
                        // The queue is a min-heap on At, so Dequeue drops the oldest item and the
                        // newest 20000 remain.
                        if (items.Count > 20000) items.Dequeue();
                    }
                    catch (JsonException) { skipped++; }
                }
            }
            // Defensively publish chronological order even if a future path reintroduces clock behind.
            return (items.UnorderedItems.Select(i => i.Element).OrderBy(i => i.At).ToList(), total > 20000, skipped);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Tests the error text against prefixes and substrings in a fixed order, and the first match
    /// wins; an unmatched failure that has a status code and a false content match gives
    /// ContentMismatch, and one with no status code gives Communication.
    /// </summary>
    public static string FailureCode(CheckResult result)
    {
        if (result.Success) return "OK";
        var error = result.Error;
        return error.StartsWith("DNS") ? "DNS"
            : error.StartsWith("SSL/TLS") ? "TLS"
            : error.StartsWith("接続") ? "Connection"
            : error.Contains("タイムアウト") ? "Timeout"
            : error.Contains("上限") ? "ResponseTooLarge"
            : error.Contains("認証") ? "Credentials"
            : error.StartsWith("受信") ? "Receive"
            : error.Contains("文字コード") ? "Encoding"
            : error.StartsWith("HTTPステータス") ? "HttpStatus"
            : result.StatusCode is not null && result.ContentMatched == false ? "ContentMismatch"
            : result.StatusCode is not null ? "HttpStatus" : "Communication";
    }
}
