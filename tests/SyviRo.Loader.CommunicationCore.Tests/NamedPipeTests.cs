using System.IO.Pipes;
using SyviRo.Loader.CommunicationCore.NamedPipes;

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> The named-pipe protocol between the loaders and the service (002's writer and reader). </summary>
public class NamedPipeTests
{
    [Fact]
    public async Task EnvelopeOverANamedPipe()
    {
        // A fresh pipe name per run keeps parallel or leftover runs from meeting on the same pipe.
        var name = "cc-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both sides connect at once, since each await completes only when the other side joins;
        // the client gives up after 5 seconds.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));

        var request = NamedPipeEnvelope<CommRequestPayload>.Create(NamedPipeProtocol.MessageTypeCommRequest, "s1",
            new CommRequestPayload { Request = new LoaderCommData { MessageType = "GetDownloadFile", LoaderByteContent = new byte[] { 1, 2, 3 }, ClientFileInfo = new ClientFileInfo { FileName = "a.dll" } } });
        await NamedPipeFraming.WriteAsync(client, request, CancellationToken.None);
        var received = await NamedPipeFraming.ReadAsync<CommRequestPayload>(server, CancellationToken.None);

        // Create generates the RequestId, and it must come back unchanged, together with the type
        // and the session id "s1".
        Assert.Equal((request.MessageType, request.RequestId, "s1"), (received.MessageType, received.RequestId, received.SessionId));
        Assert.Equal(new byte[] { 1, 2, 3 }, received.Payload.Request.LoaderByteContent);
        Assert.Equal("a.dll", received.Payload.Request.ClientFileInfo.FileName);
    }

    [Fact]
    public async Task PayloadOver32MegabytesTravelsInChunks()
    {
        // A payload 1000 bytes past MaxPayloadBytes cannot go in one frame, so the writer must
        // split it.
        var big = new string('x', NamedPipeLimits.MaxPayloadBytes + 1000);
        var envelope = NamedPipeEnvelope<HelloPayload>.Create(NamedPipeProtocol.MessageTypeHello, "s", new HelloPayload { Args = new[] { big, "tail" } });
        using var stream = new MemoryStream();
        await NamedPipeFraming.WriteAsync(stream, envelope, CancellationToken.None);

        var bytes = stream.ToArray();
        // The first frame's 4-byte length prefix equals the limit exactly, so a chunk fills its
        // frame to MaxPayloadBytes.
        Assert.Equal(NamedPipeLimits.MaxPayloadBytes, BitConverter.ToInt32(bytes, 0));
        // The 20 bytes after the prefix carry the marker that tells the reader this frame is one
        // chunk of a larger payload.
        Assert.True(NamedPipeFraming.IsChunkedPayload(bytes.AsSpan(4, 20).ToArray()));

        stream.Position = 0;
        var read = await NamedPipeFraming.ReadAsync<HelloPayload>(stream, CancellationToken.None);
        Assert.Equal(big, read.Payload.Args[0]);
        Assert.Equal("tail", read.Payload.Args[1]);
    }

    [Fact]
    public async Task LimitsAndBrokenFramesAreRefused()
    {
        // A length prefix above the limit is refused before anything is allocated.
        using var oversize = new MemoryStream(BitConverter.GetBytes(NamedPipeLimits.MaxPayloadBytes + 1));
        // The stream holds only the 4-byte prefix, so the refusal has to come from the prefix
        // check and not from a short read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => NamedPipeFraming.ReadAsync<HelloPayload>(oversize, CancellationToken.None));

        // A frame cut short by the peer closing.
        using var whole = new MemoryStream();
        await NamedPipeFraming.WriteAsync(whole, NamedPipeEnvelope<HelloPayload>.Create(NamedPipeProtocol.MessageTypeHello, "s", new HelloPayload()), CancellationToken.None);
        // Dropping the last 5 bytes leaves a prefix that promises more bytes than the stream
        // holds.
        using var cut = new MemoryStream(whole.ToArray().AsSpan(0, (int)whole.Length - 5).ToArray());
        await Assert.ThrowsAsync<EndOfStreamException>(() => NamedPipeFraming.ReadAsync<HelloPayload>(cut, CancellationToken.None));

        // File content above the LoaderByteContent limit is refused by the writer.
        var tooBig = NamedPipeEnvelope<CommResponsePayload>.Create(NamedPipeProtocol.MessageTypeCommResponse, "s",
            new CommResponsePayload { Response = new LoaderCommData { LoaderByteContent = new byte[LoaderCommData.MaxLoaderByteContentLength + 1] } });
        // SerializeEnvelope checks the size before any byte is written, and its message names the
        // path of the oversized field.
        var ex = Assert.Throws<InvalidOperationException>(() => NamedPipeFraming.SerializeEnvelope(tooBig));
        Assert.Contains("COMM_RESPONSE.Payload.Response.LoaderByteContent", ex.Message);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(2, false)]
    public void ProtocolVersionPolicy(int version, bool supported)
    {
        // Only version 1 is supported; 0 and 2 are both refused with a message naming the version.
        Assert.Equal(supported, NamedPipeProtocolVersionPolicy.IsSupported(version));
        if (!supported)
            Assert.Contains($"version {version} is not supported", NamedPipeProtocolVersionPolicy.GetRejectionMessage(version));
    }
}
