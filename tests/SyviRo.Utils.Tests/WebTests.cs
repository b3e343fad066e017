/*
 * Tests the timeout web client against a one-shot HTTP server on loopback. One test downloads a
 * body and checks that a custom header reached the server. The other lets the server stay silent
 * and expects a timeout. Both tests stop the listener in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class WebTests
{
    /// <summary>
    /// A one-shot HTTP server on loopback: it answers the first request with body, or never
    /// answers when body is null.
    /// </summary>
    private static (string url, Task<string> request, TcpListener listener) serve(string body)
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var request = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[8192];
            // A single read of up to 8192 bytes is taken as the whole request.
            int n = await stream.ReadAsync(buffer);
            string req = Encoding.ASCII.GetString(buffer, 0, n);
            // The three-second delay outlasts the 300 ms client timeout of the second test.
            if (body == null) { await Task.Delay(3000); return req; }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // Content-Length is the UTF-8 byte count, not the character count, because the body
            // contains non-ASCII letters.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
            return req;
        });
        return ($"http://127.0.0.1:{port}/data", request, listener);
    }

    [Fact]
    public void TimeoutWebClient_DownloadsFromLocalServer()
    {
        var (url, request, listener) = serve("Dobrý den");
        try
        {
            using var client = new TimeoutWebClient(TimeSpan.FromSeconds(10));
            client.Headers.Add("X-Test", "1");
            Assert.Equal("Dobrý den", client.DownloadString(url));
            // request.Result waits for the server task and returns the request text it received.
            Assert.Contains("X-Test: 1", request.Result);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void TimeoutWebClient_ReportsTimeout()
    {
        var (url, _, listener) = serve(null);
        try
        {
            using var client = new TimeoutWebClient(TimeSpan.FromMilliseconds(300));
            var ex = Assert.Throws<WebException>(() => client.DownloadString(url));
            Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
        }
        finally { listener.Stop(); }
    }
}
