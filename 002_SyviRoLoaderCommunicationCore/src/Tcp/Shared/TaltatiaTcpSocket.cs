/*
 * Wraps one connected socket after the handshake. One thread runs ReceiveLoop, which blocks in
 * Receive and reassembles packets that can span several reads; senders share SendLoop under a
 * lock. Either loop ends the connection through InvalidateSocket, whose one-shot flag makes
 * SocketClosed fire once even when both fail together. Subscribers to PacketReceived run on the
 * receive thread itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SyviRo.Loader.CommunicationCore.Cryptography.RSAx;

namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    /// <summary>
    /// A connected TCP socket after the handshake, shared by client and server. ReceiveLoop cuts
    /// the byte stream into packets (<see cref="TaltatiaTcpShared.ReadPacketStart" />) and raises
    /// PacketReceived with each complete packet (Offset 0); SendLoop sends a built packet in
    /// segments. Any socket error invalidates the socket and raises SocketClosed once.
    /// </summary>
    public class TaltatiaTcpSocket : IDisposable
    {
        private const int ReceiveBufferLength = 128 * 1024;

        private Socket socket;
        private readonly TaltatiaTcpSocketSegmentSize segmentSize;
        private readonly object sendLock = new object();
        private readonly EndPoint remoteEndPoint;
        private readonly EndPoint localEndPoint;
        private TaltatiaByteArray currentPacket;
        /// <summary>
        /// 0 while open, 1 once InvalidateSocket has run; only Interlocked.Exchange sets it.
        /// </summary>
        private int closed;

        public readonly Guid RemoteGuid;
        public readonly RSAxParameters RemotePublicKey;

        /// <summary>
        /// Plain counters: the receive fields are changed only by the receive thread, and the send
        /// fields only under sendLock.
        /// </summary>
        public long PacketsReceived;
        public long PacketsSent;
        public long BytesReceived;
        public long BytesSent;
        public long InvalidPackets;

        public event Action<TaltatiaByteArray> PacketReceived;
        public event Action PacketSent;
        public event Action SocketClosed;

        public TaltatiaTcpSocket(Socket socket, Guid remoteGuid, RSAxParameters remotePublicKey, TaltatiaTcpSocketSegmentSize segmentSize)
        {
            this.socket = socket ?? throw new ArgumentNullException(nameof(socket));
            RemoteGuid = remoteGuid;
            RemotePublicKey = remotePublicKey;
            // Without a shared size object, sends start with large segments.
            this.segmentSize = segmentSize ?? new TaltatiaTcpSocketSegmentSize();
            // Cached because a closed or disposed socket can throw when its endpoints are read,
            // and ToString and GetRemoteEndPoint must still work after close.
            remoteEndPoint = socket.RemoteEndPoint;
            localEndPoint = socket.LocalEndPoint;
            // The handshake ran with small buffers and short timeouts; the work phase blocks in
            // Receive until data comes or the socket is closed.
            socket.ReceiveTimeout = 0;
            socket.SendTimeout = TaltatiaTcpShared.WorkTimeoutMs * 10;
            socket.ReceiveBufferSize = TaltatiaTcpShared.MaxSegmentSizeLarge;
            socket.SendBufferSize = TaltatiaTcpShared.MaxSegmentSizeLarge;
        }

        /// <summary>
        /// False after InvalidateSocket, and also after Dispose sets the socket to null.
        /// </summary>
        public bool IsConnected => Volatile.Read(ref closed) == 0 && socket != null;

        /// <summary> Write position of the packet being received (0 when none). </summary>
        public int CurrentReceiveOffset => currentPacket?.Offset ?? 0;

        /// <summary> Size of the packet being received (0 when none). </summary>
        public int CurrentReceiveLengthLimit => currentPacket?.LengthLimit ?? 0;

        /// <summary>
        /// Lets an owner detach all handlers so a later close or late packet reaches none of them.
        /// </summary>
        public void ClearEvents()
        {
            PacketReceived = null;
            PacketSent = null;
            SocketClosed = null;
        }

        public EndPoint GetRemoteEndPoint() => remoteEndPoint;

        [System.Security.SecurityCritical]
        public void ReceiveLoop()
        {
            var buffer = new byte[ReceiveBufferLength];
            // Count of valid bytes at the start of buffer; bytes left unparsed after one read stay
            // at the front for the next one.
            var filled = 0;
            try
            {
                while (IsConnected)
                {
                    var s = socket;
                    if (s == null) break;
                    var read = s.Receive(buffer, filled, buffer.Length - filled, SocketFlags.None, out var status);
                    if (status != SocketError.Success || read <= 0)
                    {
                        TaltatiaTcpShared.Info("TaltatiaTcpSocket.ReceiveLoop end status={0} read={1} {2}", status, read, this);
                        break;
                    }
                    BytesReceived += read;
                    filled += read;

                    var offset = 0;
                    string er = null;
                    while (offset < filled)
                    {
                        if (currentPacket == null)
                        {
                            // Too few bytes for a packet prefix: stop parsing and wait for more
                            // data.
                            if (filled - offset < TaltatiaTcpShared.PacketPrefixLen) break;
                            // ReadPacketStart advances offset past what it consumed and creates
                            // currentPacket; ReadPacketNextData copies more body bytes into a
                            // packet that is already started.
                            if ((er = TaltatiaTcpShared.ReadPacketStart(buffer, filled, ref offset, out currentPacket)) != null) break;
                        }
                        else if ((er = TaltatiaTcpShared.ReadPacketNextData(buffer, filled, ref offset, currentPacket)) != null) break;

                        // Complete when the write position reaches the packet length; Offset is
                        // reset to 0 so the handler reads from the start.
                        if (currentPacket.Offset >= currentPacket.LengthLimit)
                        {
                            var packet = currentPacket;
                            currentPacket = null;
                            packet.Offset = 0;
                            PacketsReceived++;
                            // The handler runs on this thread, so no more bytes are read until it
                            // returns.
                            PacketReceived?.Invoke(packet);
                        }
                    }

                    if (er != null)
                    {
                        // A frame that does not start with the check bytes cannot be resynchronized.
                        InvalidPackets++;
                        TaltatiaTcpShared.FailExt(er, "TaltatiaTcpSocket.ReceiveLoop invalid packet {0}", this);
                        break;
                    }

                    // Compaction example: with filled = 100 and offset = 60, the 40 unparsed bytes
                    // move to index 0 and filled becomes 40. When offset equals filled, nothing is
                    // copied and filled becomes 0.
                    if (offset > 0 && offset < filled)
                        Buffer.BlockCopy(buffer, offset, buffer, 0, filled - offset);
                    filled -= offset;
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is NullReferenceException)
            {
                // Socket errors, disposal and a socket nulled by Dispose are expected ways to
                // close, so they are logged as info; anything else is logged as a failure.
                TaltatiaTcpShared.Info("TaltatiaTcpSocket.ReceiveLoop closed: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("TaltatiaTcpSocket.ReceiveLoop error:\r\n{0}", ex);
            }
            // Whatever ended the loop, the connection is closed here and SocketClosed is raised if
            // this is the first close.
            InvalidateSocket();
        }

        /// <summary> Sends the packet bytes 0..Offset; a failure invalidates the socket. </summary>
        public void SendLoop(TaltatiaByteArray packet)
        {
            if (packet == null) return;
            // Only bytes 0..Offset are sent, so the caller leaves Offset at the end of the built
            // packet.
            var length = packet.Offset;
            try
            {
                // Serializes senders so that segments of two packets never interleave on the wire.
                lock (sendLock)
                {
                    var s = socket;
                    if (s == null || !IsConnected)
                    {
                        TaltatiaTcpShared.Fail("TaltatiaTcpSocket.SendLoop socket is closed {0}", this);
                        return;
                    }
                    var sent = 0;
                    while (sent < length)
                    {
                        var count = Math.Min(segmentSize.MaxSegmentSize, length - sent);
                        // While small segments are in use, each send counts up. When the count
                        // reaches MaxSegmentSizeSmallMaxCount, this segment still goes out small,
                        // and the following segments use the large size.
                        if (segmentSize.MaxSegmentSize == TaltatiaTcpShared.MaxSegmentSizeSmall &&
                            ++segmentSize.MaxSegmentSizeSmallCurrent >= TaltatiaTcpShared.MaxSegmentSizeSmallMaxCount)
                        {
                            segmentSize.MaxSegmentSize = TaltatiaTcpShared.MaxSegmentSizeLarge;
                            segmentSize.MaxSegmentSizeSmallCurrent = 0;
                        }
                        var n = s.Send(packet.Data, sent, count, SocketFlags.None, out var status);
                        // A failed or zero-byte send becomes an exception, so the catch below
                        // closes the socket.
                        if (status != SocketError.Success || n <= 0)
                            throw new SocketException((int)status);
                        sent += n;
                    }
                    BytesSent += sent;
                    PacketsSent++;
                }
                // Raised outside the lock so a handler that sends again does not hold up other
                // senders.
                PacketSent?.Invoke();
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("TaltatiaTcpSocket.SendLoop error {0}:\r\n{1}", this, ex.Message);
                InvalidateSocket();
            }
        }

        /// <summary> Closes the connection; SocketClosed is raised only the first time. </summary>
        public void InvalidateSocket()
        {
            // Only the first caller gets past this, even when the receive and send paths fail at
            // the same moment.
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            var s = socket;
            TaltatiaTcpShared.Info("TaltatiaTcpSocket.InvalidateSocket {0}", this);
            if (s != null)
            {
                try
                {
                    // Shutdown and Close may throw if the peer or Dispose has already torn the
                    // socket down; those errors are ignored.
                    s.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                    // ignored
                }
                try
                {
                    s.Close();
                }
                catch
                {
                    // ignored
                }
            }
            // Raised on whichever thread invalidated the socket.
            SocketClosed?.Invoke();
        }

        public Dictionary<string, long> GetStatistics()
        {
            return new Dictionary<string, long>
            {
                { nameof(PacketsReceived), PacketsReceived },
                { nameof(PacketsSent), PacketsSent },
                { nameof(BytesReceived), BytesReceived },
                { nameof(BytesSent), BytesSent },
                { nameof(InvalidPackets), InvalidPackets },
            };
        }

        public void Dispose()
        {
            // Invalidates first so SocketClosed is raised while the socket is still set, then
            // drops it so IsConnected stays false.
            InvalidateSocket();
            socket?.Dispose();
            socket = null;
        }

        public string ToStringShort() => $"{localEndPoint}->{remoteEndPoint}";

        public override string ToString()
        {
            return $"TaltatiaTcpSocket {ToStringShort()} RemoteGuid={RemoteGuid} Connected={IsConnected}\r\nReceived={PacketsReceived} Sent={PacketsSent}";
        }
    }
}
