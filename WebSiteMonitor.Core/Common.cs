/*
 * Supplies product identity strings and scans daily JSON-lines logs for the most recent incident
 * of each requested monitor. ReadAsync reads date-named files in two log folders, parses each line
 * on its own, and keeps, for each monitor ID, the latest qualifying check time not earlier than
 * the cutoff. Monitors with no incident are absent from the returned dictionary.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace WebSiteMonitor.Core;

public static class ProductInfo
{
    public const string Website = "https://dalmerel.jp/tools/websitemonitor/";
    public static string Version { get; } = typeof(ProductInfo).Assembly
        .GetName().Version?.ToString(3) ?? "1.0.0";
    public static string UserAgent { get; } = $"WebSiteMonitor/{Version} (+{Website})";
}

public static class RecentIncidentReader
{
    public static async Task<Dictionary<Guid, DateTimeOffset>> ReadAsync(
        string directory, IEnumerable<Guid> monitorIds, DateTimeOffset cutoff)
    {
        var ids = monitorIds.ToHashSet();
        var result = new Dictionary<Guid, DateTimeOffset>();
        // Both the older folder and its checks subfolder are scanned, and a missing folder is
        // skipped.
        foreach (var logsDir in new[] { Path.Combine(directory, "logs"), Path.Combine(directory, "logs", "checks") })
        {
            if (!Directory.Exists(logsDir)) continue;
            foreach (var file in Directory.EnumerateFiles(logsDir, "*.jsonl"))
            {
                // A file whose name is not a yyyy-MM-dd date is ignored. A file dated before the
                // cutoff's UTC day is never opened.
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
                if (day < cutoff.UtcDateTime.Date) continue;
                using var reader = File.OpenText(file);
                while (await reader.ReadLineAsync() is { } line)
                {
                    // A line with malformed JSON or unexpected value types is skipped without
                    // stopping the scan.
                    try
                    {
                        using var document = JsonDocument.Parse(line);
                        var row = document.RootElement;
                        if (!row.TryGetProperty("MonitorId", out var value) || !value.TryGetGuid(out var id) || !ids.Contains(id))
                            continue;
                        if (!row.TryGetProperty("Result", out var checkResult) || checkResult.ValueKind != JsonValueKind.Object) continue;
                        // Rows with Kind count only as failed, unconfirmed checks. Rows without
                        // Kind count when Healthy is false, or when Healthy is true right after
                        // PreviousHealthy was false.
                        bool incident = row.TryGetProperty("Kind", out var kind)
                            ? kind.GetString() == "check" && row.TryGetProperty("ConfirmedHealthy", out var confirmed) && confirmed.ValueKind == JsonValueKind.False
                                && checkResult.TryGetProperty("Success", out var success) && success.ValueKind == JsonValueKind.False
                            : ((row.TryGetProperty("Healthy", out var legacyHealthy) && legacyHealthy.ValueKind == JsonValueKind.False)
                                || (row.TryGetProperty("Healthy", out legacyHealthy) && legacyHealthy.ValueKind == JsonValueKind.True
                                    && row.TryGetProperty("PreviousHealthy", out var previousHealthy) && previousHealthy.ValueKind == JsonValueKind.False));
                        if (!incident || !checkResult.TryGetProperty("CheckedAt", out var timestamp) || !timestamp.TryGetDateTimeOffset(out var checkedAt) || checkedAt < cutoff) continue;
                        // Only the newest incident time per monitor is kept, whichever file it
                        // came from.
                        if (!result.TryGetValue(id, out var current) || checkedAt > current) result[id] = checkedAt;
                    }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
                }
            }
        }
        return result;
    }
}
