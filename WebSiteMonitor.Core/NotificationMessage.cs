/*
 * Builds the e-mail payload for a monitor's health change or for a test send, each with a fresh
 * Id. The queue later writes the Recovery and Test flags into its result log.
 */
namespace WebSiteMonitor.Core;

public sealed record NotificationMessage(Guid Id, Guid? MonitorId, string SiteName, string Subject, string Body, bool Recovery, bool Test)
{
    public static NotificationMessage FromTransition(MonitorDefinition monitor, HealthTransition transition)
    {
        var title = TextCatalog.T(transition.Healthy ? "復旧" : "異常");
        // Detail picks one of three cases: a success; an HTTP status with the content check
        // result, or a not-run text when that result is null; or a network error or timeout with
        // no status.
        var detail = transition.Result.Success
            ? TextCatalog.T("正常に応答しました")
            : transition.Result.StatusCode is { } status
                ? TextCatalog.F("Notification.Http", status, transition.Result.ContentMatched?.ToString() ?? TextCatalog.T("未実施"))
                : TextCatalog.T("通信エラーまたはタイムアウト（詳細はアプリで確認してください）");
        return new(Guid.NewGuid(), monitor.Id, monitor.Name, "[WebSiteMonitor] " + title + ": " + monitor.Name,
            TextCatalog.F("Notification.Body", title, monitor.Name, HttpExchange.SafeUrl(monitor.Url), transition.Result.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"), transition.Result.StatusCode?.ToString() ?? TextCatalog.T("取得不可"), transition.Result.ElapsedMs, detail),
            transition.Healthy, false);
    }

    public static NotificationMessage TestMessage() => new(Guid.NewGuid(), null, "テスト", "[WebSiteMonitor] テスト通知", "WebSiteMonitorのメール通知テストです。実際のサイト障害ではありません。", false, true);
}
