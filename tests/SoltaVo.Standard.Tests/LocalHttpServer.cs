/*
 * Serves HTTP for the tests on a free loopback port. The constructor finds a port by briefly
 * starting a TcpListener on port 0 and reading its port. It then registers that address as the
 * HttpListener prefix and starts an accept loop in the background. Each request is handled on its
 * own task: its body is read, its headers are copied, and the record is added to Requests under a
 * lock. The handler then decides the status, content type, body and an optional delay. Dispose
 * stops the listener, which makes the pending accept fail and ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SoltaVo.Standard.Tests;

/// <summary>
/// HttpListener on 127.0.0.1 (free port) answering each request with the given handler;
/// every request seen is recorded with its body.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    public record Seen(string Method, string Path, Dictionary<string, string> Headers, string Body);

    private readonly HttpListener listener = new();
    /// <summary>
    /// delayMs holds back the reply after the request is recorded, which is how the timeout test
    /// makes a slow server.
    /// </summary>
    private readonly Func<Seen, (int status, string contentType, string body, int delayMs)> handler;
    /// <summary>
    /// Handler tasks append to this list while holding a lock on the list itself.
    /// </summary>
    public List<Seen> Requests { get; } = new();
    public string BaseUrl { get; }

    public LocalHttpServer(Func<Seen, (int status, string contentType, string body, int delayMs)> handler)
    {
        this.handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Stopping the listener makes GetContextAsync throw, and that is the loop's only exit
            // apart from the IsListening check.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            // Each request runs on its own task, so a delayed reply does not hold up accepting the
            // next request.
            _ = Task.Run(async () =>
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                // Keys ignore case, so tests can look up "Content-Type" or "Authorization" however
                // the client spelled them.
                var headers = context.Request.Headers.AllKeys.ToDictionary(k => k, k => context.Request.Headers[k], StringComparer.OrdinalIgnoreCase);
                var seen = new Seen(context.Request.HttpMethod, context.Request.Url.AbsolutePath, headers, body);
                // The request is recorded before the handler runs and before any delay, so calls
                // the client abandons still appear in Requests.
                lock (Requests) Requests.Add(seen);
                var (status, contentType, responseBody, delayMs) = handler(seen);
                try
                {
                    if (delayMs > 0) await Task.Delay(delayMs);
                    var bytes = Encoding.UTF8.GetBytes(responseBody);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = contentType;
                    // The length is set before writing, so the reply is sent with a fixed
                    // Content-Length.
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch { }
            });
        }
    }

    public void Dispose()
    {
        // Errors while stopping are ignored, so disposal never fails a test.
        try { listener.Stop(); listener.Close(); } catch { }
    }
}
