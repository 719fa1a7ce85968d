/*
 * Represents one confirmed outage with its timing, the failed and other checks inside it, and
 * display strings built through TextCatalog. Its end and duration text picks a state by priority:
 * incomplete records, then interruption, then recovery, then ongoing.
 */
namespace WebSiteMonitor.Core;

public sealed class Incident
{
    public DateTimeOffset ConfirmedAt { get; init; }
    public DateTimeOffset? RecoveredAt { get; set; }
    public DateTimeOffset? LastHealthy { get; init; }
    public DateTimeOffset? FirstFailure { get; init; }
    public DateTimeOffset? InterruptedAt { get; set; }
    public bool Legacy { get; init; }
    public bool Incomplete { get; set; }
    public List<CheckObservation> Checks { get; init; } = [];
    /// <summary>
    /// Groups failed checks by error and status, so two timeouts plus one 503 failure give "…×2, …
    /// (503) ×1"; when checks exist but none failed, the result is empty.
    /// </summary>
    public string PrimaryError => Checks.Count == 0 ? LegacyError
        : string.Join(", ", Checks.Where(c => c.Result is { Success: false }).GroupBy(c => (c.Result!.Error, c.Result.StatusCode))
            .Select(g => $"{g.Key.Error}{(g.Key.StatusCode is { } s ? " (" + s + ")" : "")} ×{g.Count()}"));
    public string LegacyError { get; init; } = "";
    public string Evidence { get; set; } = "";
    public string Started => ConfirmedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
    public string Ended => RecoveredAt?.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss")
        ?? TextCatalog.T(InterruptedAt is not null ? "不明（監視中断）" : "未復旧");
    /// <summary>
    /// An ongoing incident is measured up to the current time, so this value changes each time it
    /// is read.
    /// </summary>
    public string Duration => Incomplete ? TextCatalog.T("記録欠損あり")
        : InterruptedAt is not null ? TextCatalog.T("不明（監視中断）")
        : RecoveredAt is { } recovered ? (Legacy ? TextCatalog.T("参考値") + " · " : "") + FormatDuration(recovered - ConfirmedAt)
        : TextCatalog.T("継続中") + " · " + FormatDuration(DateTimeOffset.Now - ConfirmedAt);
    public static string FormatDuration(TimeSpan value)
    {
        // Negative spans are clamped to zero, for example when recovery is stamped before
        // confirmation.
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        // Whole hours are truncated; 59 minutes 59 seconds uses the minutes-only form, and 1 hour
        // 5 minutes 3 seconds uses the hour form.
        var hours = (int)value.TotalHours;
        return hours > 0 ? TextCatalog.F("{0}時間{1}分{2}秒", hours, value.Minutes, value.Seconds)
            : TextCatalog.F("{0}分{1}秒", value.Minutes, value.Seconds);
    }
}
