/*
 * Rebuilds incidents from two sources and renders one incident as Markdown or CSV. Build walks the
 * diagnostic observations in time order. It opens an incident when an observation is marked
 * confirmed unhealthy and closes it on the next success. It marks the incident interrupted when a
 * non-check entry, a session change or a long silence breaks the chain. It then adds legacy
 * incidents from the history transitions, which carry no per-check detail, and lets
 * observation-based incidents win over them. Markdown and Csv list one incident's checks, escaping
 * text for their format.
 */
namespace WebSiteMonitor.Core;

using System.Text;

/// <summary>Derives operator incidents from observed health transitions without inventing downtime.</summary>
public static class IncidentReport
{
    /// <summary>
    /// When damaged is true, every observation-based incident is flagged Incomplete.
    /// </summary>
    public static List<Incident> Build(IEnumerable<HistoryEntry> history,
        IReadOnlyList<CheckObservation> observations, bool damaged = false)
    {
        var result = new List<Incident>();
        Incident? current = null;
        DateTimeOffset? lastHealthy = null; DateTimeOffset? firstFailure = null; Guid? session = null;
        CheckObservation? previous = null;
        foreach (var item in observations.OrderBy(i => i.At))
        {
            // Allowed silence is interval + timeout + max(30, interval); for a 60s interval and
            // 10s timeout that is 130s, and for 20s and 10s it is 60s. It is measured from the
            // next check's start when that is known.
            bool gap = previous?.Result is not null && previous.IntervalSeconds > 0 && item.Kind == "check" &&
                (item.Result?.StartedAt ?? item.At) - previous.At > TimeSpan.FromSeconds(
                    previous.IntervalSeconds + previous.TimeoutSeconds + Math.Max(30, previous.IntervalSeconds));
            // Any break makes the recovery time unknowable, so the open incident ends as
            // interrupted. The streak times are reset so the next incident does not borrow stale
            // values.
            if (item.Kind != "check" || gap || (session.HasValue && session != item.SessionId))
            {
                if (current is not null)
                {
                    current.InterruptedAt = item.At;
                    current.Evidence = "監視中断後の復旧時刻は不明";
                    current = null;
                }
                lastHealthy = firstFailure = null; previous = null; session = item.SessionId;
                if (item.Kind != "check") continue;
            }
            session = item.SessionId;
            // Check entries without a result still update the session but take no part in the
            // streak.
            if (item.Result is not { } r) continue;
            previous = item;
            if (r.Success)
            {
                if (current is not null)
                {
                    current.Checks.Add(item);
                    current.RecoveredAt = item.At;
                    current = null;
                }
                lastHealthy = item.At; firstFailure = null;
            }
            else
            {
                // Keeps the earliest failure of the current streak; a success clears it.
                firstFailure ??= r.StartedAt ?? item.At;
                // Opens an incident only on an observation already confirmed unhealthy, meaning
                // the threshold was crossed.
                if (current is null && item.ConfirmedHealthy == false)
                {
                    current = new Incident { ConfirmedAt = item.At, LastHealthy = lastHealthy, FirstFailure = firstFailure,
                        Incomplete = damaged, Evidence = damaged ? "記録欠損あり" : "観測記録" };
                    // Pulls in the earlier failures of the same streak and session; the strict <
                    // excludes the confirming item, which is added just below.
                    current.Checks.AddRange(observations.Where(o => o.Kind == "check" && o.Result is not null && o.At < item.At &&
                        o.At >= firstFailure && o.SessionId == item.SessionId));
                    result.Add(current);
                }
                current?.Checks.Add(item);
            }
        }

        // Each run of unhealthy history entries becomes one legacy incident, closed by the next
        // healthy entry.
        Incident? legacy = null;
        foreach (var e in history.OrderBy(e => e.Result.CheckedAt))
        {
            if (!e.Healthy)
            {
                if (legacy is null)
                {
                    legacy = new Incident { ConfirmedAt = e.Result.CheckedAt, Legacy = true,
                        LegacyError = CheckJournal.FailureCode(e.Result), Evidence = "詳細記録なし（旧履歴・監視継続は未確認）" };
                    result.Add(legacy);
                }
            }
            else if (legacy is not null) { legacy.RecoveredAt = e.Result.CheckedAt; legacy = null; }
        }

        // The first non-check observation inside a legacy incident's span marks it interrupted,
        // and its recovery time is dropped.
        foreach (var incident in result.Where(i => i.Legacy))
        {
            var interruption = observations.OrderBy(o => o.At).FirstOrDefault(o => o.Kind != "check" &&
                o.At > incident.ConfirmedAt && (incident.RecoveredAt is null || o.At < incident.RecoveredAt));
            if (interruption is not null)
            {
                incident.InterruptedAt = interruption.At;
                incident.RecoveredAt = null;
                incident.Evidence = "監視中断後の復旧時刻は不明";
            }
        }
        // A legacy incident with the same ConfirmedAt as an observation-based one is dropped; the
        // results are sorted newest first.
        return result.Where(i => !i.Legacy || !result.Any(n => !n.Legacy && n.ConfirmedAt == i.ConfirmedAt))
            .OrderByDescending(i => i.ConfirmedAt).ToList();
    }

    public static string Markdown(string name, Incident item)
    {
        // Flattens line breaks and escapes pipes and backticks so a value stays inside its table
        // cell.
        static string Safe(string value) => value.Replace("\r", " ")
            .Replace("\n", " ").Replace("|", "\\|").Replace("`", "'");

        var text = new StringBuilder();
        text.AppendLine("# " + TextCatalog.T("障害調査レポート") + ": " + Safe(name));
        text.AppendLine($"\n{TextCatalog.T("異常確定")}: {item.Started}\n{TextCatalog.T("復旧")}: {item.Ended}\n{TextCatalog.T("異常状態の時間")}: {item.Duration}");
        text.AppendLine($"{TextCatalog.T("直前の正常")}: {(item.LastHealthy?.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss zzz") ?? "—")}\n{TextCatalog.T("最初の失敗")}: {(item.FirstFailure?.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss zzz") ?? "—")}");
        text.AppendLine(TextCatalog.T(item.Evidence));
        if (item.InterruptedAt is { } interrupted) text.AppendLine(TextCatalog.T("監視中断") + ": " + interrupted.ToString("O"));
        text.AppendLine($"User-Agent: {ProductInfo.UserAgent}");
        text.AppendLine("Error: " + Safe(item.PrimaryError));
        text.AppendLine(TextCatalog.T("時刻は観測値です。実際の停止・復旧時刻やサーバー側の原因を断定しません。"));
        text.AppendLine("\n| Start | End | HTTP | ms | Content | Error / Detail | Interval / Timeout / Threshold / Expected HTTP |\n|---|---|---|---:|---|---|---|");
        foreach (var check in item.Checks)
        {
            // Build only puts observations that have a Result into Checks.
            var r = check.Result!;
            text.AppendLine($"| {r.StartedAt:O} | {check.At:O} | {r.StatusCode?.ToString() ?? "No response"} | {r.ElapsedMs} | {r.ContentMatched} | {Safe(r.Error)} / {Safe(r.DiagnosticCode)} | {check.IntervalSeconds}s / {check.TimeoutSeconds}s / {check.FailureThreshold} / {check.ExpectedStatus} |");
            // Triple backticks in the exchange are replaced so they cannot close the fence early.
            if (check.FailureExchange is { } exchange) text.AppendLine("\n```text\n" +
                exchange.Format(r).Replace("```", "'''") + "\n```\n");
        }
        return text.ToString();
    }

    public static string Csv(Incident item)
    {
        static string Quote(string text)
        {
            // Prevent spreadsheet formula execution while preserving the original URL/error text.
            if (text.TrimStart().StartsWith('=') || text.TrimStart().StartsWith('+') ||
                text.TrimStart().StartsWith('-') || text.TrimStart().StartsWith('@')) text = "'" + text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        var text = new StringBuilder("ConfirmedAt,RecoveredAt,InterruptedAt,Evidence,Start,End,HTTP,ElapsedMs,ContentMatched,Error,URL,IntervalSeconds,TimeoutSeconds,FailureThreshold,ExpectedHTTP,DiagnosticCode\r\n");
        foreach (var observation in item.Checks)
        {
            var r = observation.Result!;
            text.AppendLine(string.Join(",", new[] {
                item.ConfirmedAt.ToString("O"), item.RecoveredAt?.ToString("O") ?? "",
                item.InterruptedAt?.ToString("O") ?? "", TextCatalog.T(item.Evidence), r.StartedAt?.ToString("O") ?? "", observation.At.ToString("O"),
                r.StatusCode?.ToString() ?? "", r.ElapsedMs.ToString(), r.ContentMatched?.ToString() ?? "", r.Error,
                observation.Url, observation.IntervalSeconds.ToString(), observation.TimeoutSeconds.ToString(),
                observation.FailureThreshold.ToString(), observation.ExpectedStatus.ToString(), r.DiagnosticCode
            }.Select(Quote)));
        }
        // Legacy incidents have no checks, so they get one row with LegacyError in the Error
        // column, padded to the header's sixteen fields.
        if (item.Checks.Count == 0)
        {
            text.AppendLine(string.Join(",", new[] {
                item.ConfirmedAt.ToString("O"), item.RecoveredAt?.ToString("O") ?? "", item.InterruptedAt?.ToString("O") ?? "",
                TextCatalog.T(item.Evidence), "", "", "", "", "", item.LegacyError, "", "", "", "", "", ""
            }.Select(Quote)));
        }
        return text.ToString();
    }
}
