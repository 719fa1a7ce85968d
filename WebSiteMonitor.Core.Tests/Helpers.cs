/*
 * Provides test fixtures: a disposable temporary directory, and a loopback HTTP server. The server
 * hands each request to a test-supplied handler on its own task and records the Authorization
 * header of every request. Test parallelization is turned off for the whole assembly.
 */
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WebSiteMonitor.Core.Tests;

/// <summary>A temporary data folder, deleted after the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("wsm-test-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>An HTTP server on 127.0.0.1 that answers every request with the test's handler.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new();
    public string Url { get; }
    public List<string?> Authorizations { get; } = [];

    public LocalHttpServer(Func<HttpListenerContext, Task> handle)
    {
        // FreePort binds a TCP listener to loopback port 0 and reads back the port it was given
        // before releasing it.
        Url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped, which ends the accept loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    // The header is recorded before the handler runs, with a lock because requests
                    // are served concurrently. A missing header adds null.
                    lock (Authorizations) Authorizations.Add(context.Request.Headers["Authorization"]);
                    try { await handle(context); context.Response.Close(); } catch { }
                });
            }
        });
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static async Task Write(HttpListenerContext context, int status, string body, string contentType = "text/html; charset=utf-8")
    {
        // The encoding name is the text after "charset=", so a content type without it throws.
        var bytes = System.Text.Encoding.GetEncoding(contentType.Split("charset=")[1]).GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() { listener.Stop(); listener.Close(); }
}
