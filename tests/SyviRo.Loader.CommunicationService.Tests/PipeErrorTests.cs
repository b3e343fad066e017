/*
 * Sends malformed or unauthorized messages over the service's named pipe and checks how each is
 * refused: either with an error code in the answer, or by the service closing the pipe without
 * writing anything. Several tests write to the pipe directly, so that a bad length prefix or an
 * oversized payload reaches the service unchanged.
 */
using System.IO.Pipes;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using Xunit;
using LoaderCommCore = SyviRo.Loader.CommunicationCore;

namespace SyviRo.Loader.CommunicationService.Tests;

/// <summary>
/// The error paths of the pipe: unknown message type, protocol version, missing or foreign session,
/// and frame lengths.
/// </summary>
[Collection("service")]
public class PipeErrorTests
{
    /// <summary>
    /// This is the shared instance of the "service" collection; it supplies the server argument
    /// used to open a real session.
    /// </summary>
    private readonly ServiceFixture _fixture;

    public PipeErrorTests(ServiceFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task CommRequestAboveTheContentLimitIsRefusedBeforeItReachesTheServer()
    {
        // A real session is opened first, so the request can only be refused for its size and not
        // for an unknown session.
        var start = await ServiceFixture.SendAsync("START_NONVISUAL_REQUEST", null, new StartNonvisualRequestPayload { Args = new[] { _fixture.ServerArgument }, ClientType = "Win", RuntimeVersion = "net10" });
        var sessionId = ServiceFixture.Payload<StartNonvisualResponsePayload>(start).SessionId;

        // NamedPipeFraming refuses such a payload on the client side, so the frame is written here.
        var envelope = NamedPipeEnvelope<CommRequestPayload>.Create("COMM_REQUEST", sessionId, new CommRequestPayload
        {
            Request = new LoaderCommCore.LoaderCommData { MessageType = "GetServerRuntime", LoaderByteContent = new byte[LoaderCommCore.LoaderCommData.MaxLoaderByteContentLength + 1] },
        });
        // The envelope is serialized with fields included, then sent as a 4-byte length prefix in
        // host byte order, followed by the JSON bytes.
        var frame = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        using var pipe = new NamedPipeClientStream(".", ServiceFixture.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        await pipe.WriteAsync(BitConverter.GetBytes(frame.Length));
        await pipe.WriteAsync(frame);
        // The answer payload is read as a raw JsonElement because only the error code is checked.
        var response = await NamedPipeFraming.ReadAsync<System.Text.Json.JsonElement>(pipe, CancellationToken.None);

        Assert.Equal("PAYLOAD_TOO_LARGE", response.Error?.ErrorCode);
    }

    [Theory]
    [InlineData("NO_SUCH_MESSAGE", "UNKNOWN_MESSAGE")]
    [InlineData("HEARTBEAT", "INVALID_SESSION")]
    [InlineData("COMM_REQUEST", "INVALID_SESSION")]
    [InlineData("DOWNLOAD_FILE_REQUEST", "INVALID_SESSION")]
    [InlineData("START_FILE_SYNC_REQUEST", "INVALID_SESSION")]
    [InlineData("FILE_SYNC_PROGRESS_REQUEST", "INVALID_SESSION")]
    [InlineData("DISCONNECT", "INVALID_SESSION")]
    public async Task RequestsWithoutAKnownTypeOrSessionAreAnsweredWithTheirErrorCode(string messageType, string errorCode)
    {
        // The same empty heartbeat payload is sent for every type, since each request is expected
        // to be refused on its type or session before the payload matters.
        var response = await ServiceFixture.SendAsync(messageType, "no-such-session", new HeartbeatPayload());

        // Even error answers carry the request's message type.
        Assert.Equal(messageType, response.MessageType);
        Assert.Equal(errorCode, response.Error?.ErrorCode);
    }

    [Fact]
    public async Task UnsupportedProtocolVersionIsRefusedBeforeDispatch()
    {
        using var pipe = new NamedPipeClientStream(".", ServiceFixture.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        var envelope = NamedPipeEnvelope<HeartbeatPayload>.Create("HEARTBEAT", null, new HeartbeatPayload());
        // The envelope is otherwise valid, so only the version can cause the refusal.
        envelope.ProtocolVersion = 99;
        await NamedPipeFraming.WriteAsync(pipe, envelope, CancellationToken.None);

        var response = await NamedPipeFraming.ReadAsync<System.Text.Json.JsonElement>(pipe, CancellationToken.None);

        Assert.Equal("UNSUPPORTED_PROTOCOL_VERSION", response.Error?.ErrorCode);
    }

    [Fact]
    public async Task DisconnectWithoutSessionIsAcknowledged()
    {
        // With an unknown session id, DISCONNECT fails with INVALID_SESSION in the theory above;
        // with no session id at all it is acknowledged without error.
        var response = await ServiceFixture.SendAsync("DISCONNECT", null, new DisconnectPayload { Reason = "test" });

        Assert.Equal("DISCONNECT", response.MessageType);
        Assert.Null(response.Error);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(33554433)]
    public async Task FrameLengthsOutsideTheLimitCloseThePipeWithoutAnswer(int length)
    {
        using var pipe = new NamedPipeClientStream(".", ServiceFixture.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        // Only the 4-byte length goes out, with no body; both 0 and 33554433 are expected to fall
        // outside the accepted frame lengths.
        await pipe.WriteAsync(BitConverter.GetBytes(length));
        await pipe.FlushAsync();

        var buffer = new byte[16];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A read of 0 bytes is end of stream, so the service closed the pipe without answering. If
        // the service neither answers nor closes, the 10 second timeout cancels the read and the
        // test fails.
        Assert.Equal(0, await pipe.ReadAsync(buffer, timeout.Token));
    }

    [Fact]
    public async Task HelloIsAcceptedWithoutAnAnswer()
    {
        using var pipe = new NamedPipeClientStream(".", ServiceFixture.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        await NamedPipeFraming.WriteAsync(pipe, NamedPipeEnvelope<HelloPayload>.Create("HELLO", null, new HelloPayload { ClientType = "Win" }), CancellationToken.None);

        var buffer = new byte[16];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // This is the same check as for bad lengths: after HELLO, the pipe reaches end of stream
        // without a single byte written back.
        Assert.Equal(0, await pipe.ReadAsync(buffer, timeout.Token));
    }
}
