/*
 * Runs one GET check against a monitored URL and turns every outcome, success or fault, into a
 * CheckResult. The result carries timing, status, a text-match flag, an error text, a diagnostic
 * code and a record of the request and response headers. CheckAsync returns as soon as headers
 * arrive, then ReadBodyAsync pulls the body under a byte cap, and the body is decoded only when an
 * expected text is set. An inner catch handles send failures, and the outer catches handle the
 * timeout, failed body reads and bad URLs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace WebSiteMonitor.Core;

/// <summary>Performs the HTTP check of one site; one instance owns one HttpClient for its lifetime.</summary>
public sealed class SiteChecker : IDisposable
{
    /// <summary>Sites in Shift_JIS or EUC-JP need the code pages that .NET leaves out by default.</summary>
    static SiteChecker() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Cookies stay off so one check never carries state into the next.</summary>
    private readonly HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = true, UseCookies = false })
    { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Never throws for a network fault. The site's timeout bounds the whole exchange, body
    /// included; the body is read up to maxResponseBytes. The error texts start with the words
    /// that CheckJournal.FailureCode classifies, and a detail follows after ": ".
    /// </summary>
    public async Task<CheckResult> CheckAsync(MonitorDefinition monitor, int maxResponseBytes, BasicCredential? credential = null)
    {
        // One token bounds both the send and the body read, counting from its creation; with
        // TimeoutSeconds 10, a body still arriving 10 s after the start is cancelled.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(monitor.TimeoutSeconds));
        var startedAt = DateTimeOffset.Now;
        // The elapsed time covers the send, the body read and the decoding, and the watch stops
        // before the result is built.
        var watch = Stopwatch.StartNew();
        // The request and response are declared outside the try so the exchange record can still
        // be built after any fault.
        HttpRequestMessage? request = null;
        HttpResponseMessage? response = null;
        // matched stays null unless a body was decoded against an expected text; only then is it
        // true or false.
        bool? matched = null;
        string? error = null; var code = "";
        try
        {
            request = new HttpRequestMessage(HttpMethod.Get, monitor.Url);
            request.Headers.UserAgent.ParseAdd(ProductInfo.UserAgent);
            if (credential is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.Username + ":" + credential.Password)));
            // The client's own Timeout is infinite, so only this token limits the send;
            // ResponseHeadersRead leaves the body to ReadBodyAsync, where the cap applies.
            try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token); }
            catch (HttpRequestException ex)
            {
                code = Diagnostic(ex);
                // After a send failure the response stays null, so the body and status checks are
                // skipped; a ConnectionError, for example, gives "接続できませんでした: " followed by the
                // exception message.
                error = ex.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "DNS名前解決に失敗しました",
                    HttpRequestError.SecureConnectionError => "SSL/TLS接続に失敗しました",
                    HttpRequestError.ConnectionError => "接続できませんでした",
                    _ => "通信エラー",
                } + ": " + ex.Message;
            }
            if (response is not null)
            {
                var body = await ReadBodyAsync(response.Content, maxResponseBytes, timeout.Token);
                if (body is null) { error = "応答サイズが上限を超えました"; code = "ResponseTooLarge"; }
                else if (monitor.ExpectedText.Length > 0)
                {
                    // Quotes around the charset are trimmed, and a missing charset falls back to
                    // UTF-8.
                    var charset = response.Content.Headers.ContentType?.CharSet?.Trim('"', '\'');
                    Encoding? encoding = null;
                    try { encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset); }
                    catch (ArgumentException) { error = "応答の文字コードに対応していません: " + charset; code = "UnknownCharset"; }
                    if (encoding is not null) matched = encoding.GetString(body).Contains(monitor.ExpectedText, StringComparison.Ordinal);
                }
                // The status is compared only when no earlier error was set, and a wrong status
                // wins over a missing text; the invariant culture keeps the number plain.
                if (error is null && (int)response.StatusCode != monitor.ExpectedStatus)
                    error = string.Format(System.Globalization.CultureInfo.InvariantCulture, "HTTPステータス不一致（期待値 {0}）", monitor.ExpectedStatus);
                else if (error is null && matched == false) error = "指定した文字列が見つかりません";
            }
        }
        catch (OperationCanceledException) { error = "タイムアウトしました"; code = "Timeout"; }
        catch (Exception ex) when (ex is IOException or HttpRequestException && response is not null)
        {
            // This applies only once a response exists, which means the failure happened while
            // reading the body.
            error = "受信に失敗しました: " + ex.Message; code = Diagnostic(ex);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UriFormatException or NotSupportedException)
        {
            // The code is the exception type name, for example "UriFormatException" for a
            // malformed URL.
            error = "通信エラー: " + ex.Message; code = ex.GetType().Name;
        }
        watch.Stop();
        // The final URL is taken from the response's request after redirects, and falls back to
        // the configured URL when there was no response.
        var finalUrl = response?.RequestMessage?.RequestUri?.AbsoluteUri ?? monitor.Url;
        // The exchange is null only when the request could not be constructed, and the response
        // half is null when no response arrived.
        var exchange = request is null ? null : new HttpExchange(HttpExchange.SafeUrl(monitor.Url), HttpExchange.Headers(request.Headers),
            response is null ? null : HttpExchange.SafeUrl(finalUrl), response?.Version.ToString(), (int?)response?.StatusCode,
            response is null ? null : HttpExchange.Headers(response.Headers, response.Content.Headers));
        // Success means no error text was set; StartedAt is taken before the send and CheckedAt
        // after everything has finished.
        var result = new CheckResult(error is null, (int?)response?.StatusCode, matched, watch.ElapsedMilliseconds, DateTimeOffset.Now, finalUrl, error)
        { Exchange = exchange, StartedAt = startedAt, DiagnosticCode = code };
        // The response and request are disposed only after their headers have been copied into the
        // exchange.
        response?.Dispose(); request?.Dispose();
        return result;
    }

    /// <summary>Gives null once the body passes the cap, whether or not Content-Length announced it.</summary>
    private static async Task<byte[]?> ReadBodyAsync(HttpContent content, int maxBytes, CancellationToken token)
    {
        // A declared length over the cap is rejected without reading; when the length is unknown
        // the comparison is false and reading goes ahead.
        if (content.Headers.ContentLength > maxBytes) return null;
        await using var stream = await content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();
        var buffer = new byte[16384];
        while (await stream.ReadAsync(buffer, token) is var read and > 0)
        {
            // For example, with maxBytes 100000 and 98304 bytes held, a 16384-byte read would make
            // 114688 and returns null; a body of exactly maxBytes is still accepted.
            if (memory.Length + read > maxBytes) return null;
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    /// <summary>The request error and, where a socket failed, its error name, as in "ConnectionError:ConnectionRefused".</summary>
    private static string Diagnostic(Exception ex)
    {
        // The socket exception is looked for one or two levels deep in the inner exceptions.
        var socket = ex.InnerException as SocketException ?? ex.InnerException?.InnerException as SocketException;
        // HttpIOException comes from failures while reading the body; any other exception is named
        // by its type.
        var kind = ex switch { HttpRequestException h => h.HttpRequestError.ToString(), HttpIOException i => i.HttpRequestError.ToString(), _ => ex.GetType().Name };
        return socket is null ? kind : kind + ":" + socket.SocketErrorCode;
    }

    public void Dispose() => client.Dispose();
}
