/*
 * Checks the rules the bridge jobs rest on. One is how Program.Main reads repeated and mixed
 * flags, judged by the banner it writes to stderr. The other is how McpNamedPipeClient guards the
 * 4-byte length prefix of its pipe frames. The frame tests pair the client with a bare
 * NamedPipeServerStream and read or write frames by hand.
 */
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace SyviRo.Mcp.Bridge.Tests;

/// <summary>
/// The rules the jobs rest on: argument parsing in Program.Main and the pipe client's frame sizes.
/// </summary>
[Collection("Bridge")]
public sealed class BridgeRuleTests
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. The tests expect a frame length above this, or of zero,
    /// to be refused.
    /// </summary>
    private const int MaxMessageSize = 10 * 1024 * 1024;

    [Theory]
    [InlineData(new[] { "--url", "http://localhost:1/a", "--port", "1234" }, "Target URL: http://localhost:1234/mcp")]
    [InlineData(new[] { "-p", "1234", "-u", "http://127.0.0.1:5/b" }, "Target URL: http://127.0.0.1:5/b")]
    [InlineData(new[] { "--url", "http://localhost:7/c", "--port", "abc" }, "Target URL: http://localhost:7/c")]
    [InlineData(new[] { "--mode", "PIPE", "--mode", "bogus" }, "Mode: Pipe")]
    [InlineData(new[] { "-m", "router", "-m", "Bridge" }, "Mode: Http")]
    public async Task Main_ReadsFlagsInOrder(string[] args, string expectedBannerLine)
    {
        var (previousIn, previousError) = (Console.In, Console.Error);
        var error = new StringWriter();
        // Empty stdin makes the bridge reach end of input at once, so Main returns 0 right after
        // the banner.
        Console.SetIn(new StringReader(""));
        Console.SetError(error);
        try
        {
            Assert.Equal(0, await Program.Main(args));
        }
        finally
        {
            Console.SetIn(previousIn);
            Console.SetError(previousError);
        }

        // The NewLine suffix matches the whole banner line, so a URL cannot pass as the prefix of
        // a longer one.
        Assert.Contains(expectedBannerLine + Environment.NewLine, error.ToString());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(MaxMessageSize + 1)]
    public async Task BadFrameLengthFromInstance_EndsConnectionAndFailsPendingRequest(int length)
    {
        var pipeName = "SyviRo.Mcp.Test." + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new McpNamedPipeClient();
        var accepted = server.WaitForConnectionAsync();
        await client.ConnectAsync(pipeName);
        await accepted;

        var pending = client.SendRequestAsync("""{"jsonrpc":"2.0","id":1,"method":"ping"}""");
        // The request frame is read first, so the request is pending when the bad header arrives.
        await ReadFrameAsync(server);
        await server.WriteAsync(BitConverter.GetBytes(length));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => pending);
        Assert.Contains($"Invalid message length: {length}", ex.Message);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task OversizedMessage_IsRefusedBeforeWritingAndConnectionStays()
    {
        var pipeName = "SyviRo.Mcp.Test." + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new McpNamedPipeClient();
        var accepted = server.WaitForConnectionAsync();
        await client.ConnectAsync(pipeName);
        await accepted;

        // Two UTF-8 bytes a character: the limit is counted in bytes, not characters.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendMessageAsync(new string('ř', MaxMessageSize / 2 + 1)));
        Assert.StartsWith("Message too large", ex.Message);

        Assert.True(client.IsConnected);
        await client.SendMessageAsync("""{"jsonrpc":"2.0","method":"notifications/progress"}""");
        // The next frame the server reads is this notification, so no bytes of the refused message
        // reached the pipe.
        Assert.Equal("""{"jsonrpc":"2.0","method":"notifications/progress"}""", await ReadFrameAsync(server));
    }

    private static async Task<string> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header);
        // The length is read in machine byte order via BitConverter, as the tests write it.
        // ReadExactlyAsync throws if the stream ends early.
        var payload = new byte[BitConverter.ToInt32(header)];
        await stream.ReadExactlyAsync(payload);
        return Encoding.UTF8.GetString(payload);
    }
}
