/*
 * Holds one HTTP request/response pair and renders it as text. It masks parts that may carry
 * credentials: URL user info, query strings, fragments and any header not on a fixed allowlist.
 */
namespace WebSiteMonitor.Core;

using System.Net.Http.Headers;
using System.Text;

public sealed record HttpExchange(string RequestUrl, string RequestHeaders,
                                  string? ResponseUrl, string? ResponseVersion,
                                  int? StatusCode, string? ResponseHeaders)
{
    /// <summary>
    /// A missing start time, response URL or version falls back to a dash, and a missing status
    /// falls back to catalog text.
    /// </summary>
    public string Format(CheckResult result) => TextCatalog.F(
        "Http.Exchange", result.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"),
        result.StartedAt?.ToString("O") ?? "—", result.ElapsedMs,
        StatusCode?.ToString() ?? TextCatalog.T("応答なし"),
        TextCatalog.T(result.Success ? "正常" : "異常"), RequestUrl, RequestHeaders,
        ResponseUrl ?? "—", ResponseVersion ?? "—", ResponseHeaders);

    public static string SafeUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.UserInfo.Length > 0)
            url = new UriBuilder(parsed) { UserName = "", Password = "" }.Uri.AbsoluteUri;
        var index = url.IndexOfAny(['?', '#']);
        return index < 0 ? url : url[..index] + (url[index] == '?' ? "?[非表示]" : "#[非表示]");
    }

    public static string Headers(params HttpHeaders?[] groups)
    {
        var text = new StringBuilder();
        foreach (var headers in groups)
        {
            if (headers is null) continue;
            foreach (var (key, values) in headers)
            {
                // The limit is checked before each header, so the output can exceed 16,000
                // characters by one header line.
                if (text.Length >= 16_000) { text.AppendLine("[以下省略]"); return text.ToString(); }
                var name = key.ToLowerInvariant();
                bool safe = name is "user-agent" or "accept" or "server" or
                    "accept-encoding" or "host" or "date" or "content-type" or
                    "x-amz-cf-pop" or "content-length" or "content-encoding" or
                    "cache-control" or "expires" or "x-cache" or "age" or "via" or
                    "retry-after";
                // Location is kept but passed through SafeUrl. User-agent values are joined with
                // spaces and other allowed headers with commas.
                var value = name == "location" ? SafeUrl(string.Join(", ", values)) : safe
                    ? string.Join(name == "user-agent" ? " " : ", ", values) : "[非表示]";
                // Replacing CR and LF keeps each header on one output line.
                value = value.Replace('\r', ' ').Replace('\n', ' ');
                text.Append(key).Append(": ").AppendLine(
                    value.Length > 2048 ? value[..2048] + "…" : value);
            }
        }
        return text.ToString();
    }
}
