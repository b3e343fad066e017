using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyviRo.Mcp.Bridge;

/// <summary>
/// Named pipe client for connecting to SyviRo MCP server
/// </summary>
public sealed class McpNamedPipeClient : IDisposable
{
    private const int MaxMessageSize = 10 * 1024 * 1024; // 10 MB
    private const int ConnectTimeoutMs = 5000;

    // Guards pipeStream so agent tasks can't observe a half-disposed stream while
    // ConnectAsync swaps instances.
    private readonly object pipeLock = new();

    // One write at a time: multiple MCP worker tasks may send concurrently.
    private readonly SemaphoreSlim writeLock = new(1, 1);

    // id -> waiter for the response. Responses can arrive out of order and must be matched
    // by id, otherwise two concurrent tool calls would read each other's results.
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> pendingRequests =
        new(StringComparer.Ordinal);

    private NamedPipeClientStream? pipeStream;
    private volatile bool isConnected = false;
    private CancellationTokenSource? readLoopCts;
    private Task? readLoopTask;
    private int connectionGeneration;

    /// <summary>
    /// Push messages from the instance with no pending request (any message carrying
    /// "method": notifications such as tools/list_changed, MCP notifications/progress).
    /// Must be subscribed BEFORE <see cref="ConnectAsync"/> so none are missed.
    /// </summary>
    public event Action<string>? NotificationReceived;

    /// <summary>
    /// Server->client requests from the instance (messages carrying "method" AND "id",
    /// e.g. ping, sampling/createMessage). Unlike notifications, the sender is blocked
    /// waiting for the matching response, which the handler must send back through
    /// <see cref="SendMessageAsync"/>.
    /// </summary>
    public event Action<string>? ServerRequestReceived;

    /// <summary>
    /// Check if connected to pipe
    /// </summary>
    public bool IsConnected => isConnected && pipeStream != null && pipeStream.IsConnected;

    /// <summary>
    /// Connected pipe name
    /// </summary>
    public string? PipeName { get; private set; }

    /// <summary>
    /// Connect to named pipe
    /// </summary>
    public async Task ConnectAsync(string pipeName, CancellationToken ct = default)
    {
        // This guard only checks the flag. It is cleared by Disconnect, by a send I/O error, and
        // by the end of the current read loop.
        if (isConnected)
        {
            throw new InvalidOperationException("Already connected");
        }

        PipeName = pipeName;

        var stream = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        try
        {
            // Connect with timeout
            await Task.Run(() => stream.Connect(ConnectTimeoutMs), ct).ConfigureAwait(false);

            lock (pipeLock)
            {
                pipeStream = stream;
            }

            isConnected = true;

            // Start the read loop. The generation id lets a newer connection tell an older
            // loop that it no longer owns the client state.
            var previousCts = readLoopCts;
            readLoopCts = new CancellationTokenSource();
            // The previous source is disposed only after the field points at its replacement.
            SafeDispose(previousCts);

            // The generation is bumped only after the new stream is published. Any older loop that
            // finishes after this point sees a mismatch and leaves the new state alone.
            var generation = Interlocked.Increment(ref connectionGeneration);
            readLoopTask = Task.Run(() => ReadLoopAsync(stream, readLoopCts.Token, generation), CancellationToken.None);

            Console.Error.WriteLine($"[Router] Connected to pipe: {pipeName}");
        }
        catch (Exception ex)
        {
            // On failure the stream is disposed and the field cleared, so the next ConnectAsync
            // can try again.
            stream.Dispose();
            lock (pipeLock)
            {
                pipeStream = null;
            }

            isConnected = false;
            throw new InvalidOperationException($"Failed to connect to pipe '{pipeName}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Forward a request from agent.
    /// Returns response from instance.
    /// </summary>
    public async Task<string?> SendRequestAsync(string requestJson, CancellationToken ct = default)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Not connected");
        }

        var idKey = TryGetRequestIdKey(requestJson);

        if (idKey == null)
        {
            // No id means no response will ever come (notification sent from the agent side).
            await SendMessageAsync(requestJson, ct).ConfigureAwait(false);
            return null;
        }

        // Results are set from the read loop. Running continuations asynchronously keeps the
        // awaiting agent code from executing inline on the read loop and stalling reads.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // A duplicate id is rejected before anything is written, so the waiter for the first
        // request is never replaced.
        if (!pendingRequests.TryAdd(idKey, completion))
        {
            throw new InvalidOperationException($"Request with id {idKey} is already in flight");
        }

        try
        {
            await SendMessageAsync(requestJson, ct).ConfigureAwait(false);
            return await completion.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed even on cancellation or a send failure. A reply that arrives
            // later is logged as an orphan and dropped.
            pendingRequests.TryRemove(idKey, out _);
        }
    }

    /// <summary>
    /// Send plain message (no response expected)
    /// </summary>
    public async Task SendMessageAsync(string messageJson, CancellationToken ct = default)
    {
        if (messageJson == null)
        {
            throw new ArgumentNullException(nameof(messageJson));
        }

        var data = Encoding.UTF8.GetBytes(messageJson);
        // The size is checked in UTF-8 bytes, the same unit and limit the reader enforces. An
        // oversized message is refused before the write lock is taken.
        if (data.Length > MaxMessageSize)
        {
            throw new InvalidOperationException($"Message too large: {data.Length} bytes");
        }

        // Two concurrent requests must not interleave their 4-byte-length + payload frames.
        await writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            NamedPipeClientStream? stream;
            lock (pipeLock)
            {
                stream = pipeStream;
            }

            if (stream == null || !stream.IsConnected)
            {
                throw new InvalidOperationException("Pipe disconnected");
            }

            // The 4-byte length prefix and then the payload are written under one lock hold, so
            // frames from concurrent senders cannot interleave.
            var lengthBytes = BitConverter.GetBytes(data.Length);

            await stream.WriteAsync(lengthBytes, 0, lengthBytes.Length, ct).ConfigureAwait(false);
            await stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            // Only the flag is cleared here. Pending requests are failed by the read loop when the
            // broken pipe ends it, or by Disconnect.
            isConnected = false;
            throw new InvalidOperationException($"Pipe communication error: {ex.Message}", ex);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Disconnect from pipe
    /// </summary>
    public void Disconnect()
    {
        isConnected = false;

        try
        {
            // Cancel can throw after Dispose has already released the source. In that case there
            // is no loop left to stop.
            readLoopCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        lock (pipeLock)
        {
            // The stream is disposed under the lock so that senders reading the field see either
            // the live stream or null.
            pipeStream?.Dispose();
            pipeStream = null;
        }

        // Waiters are failed here as well, because the read loop's own cleanup may not run if the
        // generation has moved on.
        FailPendingRequests("Disconnected from instance");
        Console.Error.WriteLine("[Router] Disconnected from pipe");
    }

    /// <summary>
    /// Reads framed responses from the instance and routes each one to the agent task
    /// that is waiting for that id.
    /// </summary>
    private async Task ReadLoopAsync(NamedPipeClientStream stream, CancellationToken ct, int generation)
    {
        var endReason = "Server disconnected";

        try
        {
            // 4 bytes length + N bytes UTF-8 JSON
            var lengthBuffer = new byte[4];

            while (!ct.IsCancellationRequested)
            {
                // ReadExactlyAsync returns 0 when the stream ends at any point, including partway
                // through the 4 bytes. A truncated header therefore ends the loop instead of being
                // parsed.
                if (await ReadExactlyAsync(stream, lengthBuffer, 0, 4, ct).ConfigureAwait(false) == 0)
                {
                    break;
                }

                // The length is read in host byte order, matching the BitConverter.GetBytes call
                // in SendMessageAsync.
                var messageLength = BitConverter.ToInt32(lengthBuffer, 0);
                // Zero-length frames are rejected as well as oversized ones. Any bad length ends
                // the connection, because the stream position can no longer be trusted.
                if (messageLength <= 0 || messageLength > MaxMessageSize)
                {
                    endReason = $"Invalid message length: {messageLength}";
                    break;
                }

                var messageData = new byte[messageLength];
                if (await ReadExactlyAsync(stream, messageData, 0, messageLength, ct).ConfigureAwait(false) == 0)
                {
                    endReason = "Server disconnected while reading message data";
                    break;
                }

                var responseJson = Encoding.UTF8.GetString(messageData);
                DispatchMessage(responseJson);
            }
        }
        catch (OperationCanceledException)
        {
            endReason = "Read loop cancelled";
        }
        catch (Exception ex)
        {
            endReason = $"Read loop error: {ex.Message}";
        }
        finally
        {
            // Only the loop of the current connection may tear things down. A superseded
            // loop must not mark the client as disconnected or fail the pending requests
            // that now belong to the new connection.
            if (Volatile.Read(ref connectionGeneration) == generation)
            {
                // These steps run only while this loop still belongs to the current generation.
                isConnected = false;
                FailPendingRequests(endReason);
                Console.Error.WriteLine($"[Router] Pipe read loop ended: {endReason}");
            }
            else
            {
                Console.Error.WriteLine($"[Router] Pipe read loop ended: {endReason} (staré připojení #{generation}, novější se nechává být)");
            }
        }
    }

    /// <summary>
    /// Decide what to do with a message coming from the instance.
    /// </summary>
    private void DispatchMessage(string messageJson)
    {
        JObject message;
        try
        {
            message = JObject.Parse(messageJson);
        }
        catch (JsonException ex)
        {
            Console.Error.WriteLine($"[Router] Dropping unparsable frame from instance: {ex.Message}");
            return;
        }

        // An explicit "id": null counts as no id, the same as in TryGetRequestIdKey. Such a
        // message is routed like a notification or an id-less response.
        var hasId = message["id"] is { Type: not JTokenType.Null };
        var method = message["method"]?.Value<string>();
        // A present but empty "method" string is not treated as a request. The message falls
        // through to response matching.
        bool isServerRequest = !string.IsNullOrEmpty(method);

        if (isServerRequest)
        {
            try
            {
                // A request carries an id to respond with; anything else (a
                // notification) must go out without one.
                if (hasId)
                {
                    // Handlers run on the read loop's thread. A slow handler delays every later
                    // frame, and exceptions are caught below so that one failing handler does not
                    // end the loop.
                    ServerRequestReceived?.Invoke(messageJson);
                }
                else
                {
                    NotificationReceived?.Invoke(messageJson);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Router] Handler for instance message '{method}' failed: {ex.Message}");
            }

            return;
        }

        if (hasId)
        {
            var idKey = NormalizeIdKey(message["id"]!);

            if (pendingRequests.TryRemove(idKey, out var pending))
            {
                pending.TrySetResult(messageJson);
            }
            else
            {
                Console.Error.WriteLine($"[Router] Orphan response id={idKey} (no pending request) - dropped");
            }

            return;
        }

        // Neither a method nor an id: if exactly one request is pending, the response is
        // delivered to it; otherwise it cannot be matched and is dropped.
        var snapshot = pendingRequests.ToArray();
        // This fallback only delivers when exactly one request is pending. With two or more
        // pending, the reply could belong to either, so it is dropped. TryRemove guards against
        // the request finishing between the snapshot and the removal.
        if (snapshot.Length == 1 && pendingRequests.TryRemove(snapshot[0].Key, out var single))
        {
            Console.Error.WriteLine($"[Router] Response without id matched to the only pending request {snapshot[0].Key}");
            single.TrySetResult(messageJson);
        }
        else
        {
            Console.Error.WriteLine($"[Router] Response without id and {snapshot.Length} pending request(s) - dropped");
        }
    }

    private void FailPendingRequests(string reason)
    {
        // Working from a snapshot with TryRemove means a request that completes concurrently is
        // not failed a second time.
        foreach (var pending in pendingRequests.ToArray())
        {
            if (pendingRequests.TryRemove(pending.Key, out var tcs))
            {
                tcs.TrySetException(new InvalidOperationException($"Pipe request {pending.Key} failed: {reason}"));
            }
        }
    }

    private static string? TryGetRequestIdKey(string requestJson)
    {
        try
        {
            var idToken = JObject.Parse(requestJson)["id"];
            // A missing id or a null id means the message is a notification, and no response is
            // awaited.
            if (idToken is null or { Type: JTokenType.Null })
            {
                return null;
            }

            return NormalizeIdKey(idToken);
        }
        catch (JsonException)
        {
            // An unparsable request is sent as-is without waiting for a reply.
            return null;
        }
    }

    /// <summary>
    /// MCP ids are strings, numbers or null. Response matching must not depend on how the
    /// number is serialized: 1 and 1.0 are the same id.
    /// </summary>
    private static string NormalizeIdKey(JToken idToken)
    {
        // Ids are keyed by JSON type, so the string "1" ("s:1") and the number 1 ("n:1") never
        // match each other. Integers use their long value and floats use round-trip "R"
        // formatting, so 1 and 1.0 both become "n:1".
        return idToken.Type switch
        {
            JTokenType.Integer => "n:" + idToken.Value<long>().ToString(CultureInfo.InvariantCulture),
            JTokenType.Float => "n:" + idToken.Value<double>().ToString("R", CultureInfo.InvariantCulture),
            _ => "s:" + idToken.Value<string>()
        };
    }

    /// <summary>
    /// Read exact number of bytes
    /// </summary>
    private static async Task<int> ReadExactlyAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
    {
        var totalRead = 0;

        while (totalRead < count)
        {
            // A single read may return fewer bytes than asked for, so reading repeats until the
            // count is filled or the stream ends.
            var bytesRead = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead, ct).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                // End of stream
                return 0;
            }

            totalRead += bytesRead;
        }

        return totalRead;
    }

    /// <summary>
    /// Disposing a source that is already disposed is tolerated, so this can be called from both
    /// ConnectAsync and Dispose.
    /// </summary>
    private static void SafeDispose(CancellationTokenSource? cts)
    {
        try
        {
            cts?.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        // Disconnect runs before the semaphore is disposed, so the stream is already gone for any
        // sender that is still waiting.
        Disconnect();

        SafeDispose(readLoopCts);
        readLoopCts = null;
        readLoopTask = null;

        writeLock.Dispose();
    }
}
