/*
 * Accepts TCP connections on one bound endpoint and hands each one, through a handshake, to a
 * session object kept per peer. The constructor binds and listens, then starts one background
 * accept thread. Every accepted socket gets its own background thread, which runs handshake and,
 * if that succeeds, stays in the session's ReceiveLoop. Two locks guard the state: the lock on
 * Contracts also covers EncryptionLevels, and connectedSockets guards the session map. Callers
 * iterate over array snapshots, so session and contract callbacks run outside the locks. When the
 * last contract is unregistered, the listener reports itself to the manager through
 * OnListenerStopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using SyviRo.Loader.CommunicationCore.Cryptography.RSAx;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Server
{
    /// <summary>
    /// Listens on one address and port for the contracts registered on it. Each accepted socket
    /// does the 256-byte handshake of <see cref="Tcp.Client.TaltatiaTcpClient" /> (guid, RSA public
    /// key, reconnect flag, requested contracts), gets the server's guid, key and one encryption
    /// byte per contract back, and is then served by a <see cref="TaltatiaTcpConnectedSocket" />
    /// kept per remote guid, so a reconnect continues the same session.
    /// </summary>
    public class TaltatiaTcpListener : IDisposable
    {
        public readonly string EndpointId;
        /// <summary>
        /// Maps a contract id to its contract. RegisterContract fills it, and handshake reads it to
        /// answer the ids a client requests. Guarded by locking this dictionary, together with
        /// EncryptionLevels.
        /// </summary>
        public readonly Dictionary<byte, TaltatiaTcpListenerContract> Contracts = new Dictionary<byte, TaltatiaTcpListenerContract>();
        public readonly Dictionary<byte, TaltatiaEncryptionLevel> EncryptionLevels = new Dictionary<byte, TaltatiaEncryptionLevel>();

        private readonly TaltatiaTcpListenerManager manager;
        /// <summary>
        /// One session per remote guid, so a reconnecting client with the same guid is routed back
        /// to its existing entry.
        /// </summary>
        private readonly Dictionary<Guid, TaltatiaTcpConnectedSocket> connectedSockets = new Dictionary<Guid, TaltatiaTcpConnectedSocket>();
        private Socket listenSocket;
        /// <summary>
        /// Volatile because Dispose sets it on another thread while acceptLoop reads it.
        /// </summary>
        private volatile bool disposed;

        public TaltatiaTcpListener(TaltatiaTcpListenerManager manager, string endpointId, IPEndPoint endPoint, CommunicationConfiguration conf)
        {
            this.manager = manager;
            EndpointId = endpointId;
            listenSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // If Bind or Listen throws, the socket is disposed and the exception rethrown, so
                // no accept thread starts for a listener that failed.
                listenSocket.Bind(endPoint);
                listenSocket.Listen(TaltatiaTcpShared.ConnectionQueueLength);
            }
            catch
            {
                listenSocket.Dispose();
                throw;
            }
            // Started last, only once the socket listens. It is a background thread, so it does
            // not keep the process alive.
            new TaltatiaThread(acceptLoop, "TaltatiaTcpListener " + endpointId, false) { IsBackground = true }.Start();
        }

        public void RegisterContract(TaltatiaTcpListenerContract contract, TaltatiaEncryptionLevel encryptionLevel)
        {
            lock (Contracts)
            {
                // Uses indexer assignment, so registering the same id again replaces the earlier
                // contract and its level.
                Contracts[contract.ContractId] = contract;
                EncryptionLevels[contract.ContractId] = encryptionLevel;
            }
        }

        /// <summary> Removes the contract; its sessions end, and the listener stops with the last contract. </summary>
        public void UnRegisterContract(TaltatiaTcpListenerContract contract)
        {
            bool empty;
            lock (Contracts)
            {
                // Removes only if the stored instance is this one, so a stale contract object
                // cannot remove a newer contract registered under the same id.
                if (!Contracts.TryGetValue(contract.ContractId, out var c) || !ReferenceEquals(c, contract))
                    return;
                Contracts.Remove(contract.ContractId);
                EncryptionLevels.Remove(contract.ContractId);
                empty = Contracts.Count == 0;
            }
            // Sessions are told from a snapshot, outside the Contracts lock. The manager is
            // notified last, after the sessions have dropped the contract.
            foreach (var cs in getConnectedSockets())
                cs.UnregisterContract(contract.ContractId);
            if (empty)
                manager.OnListenerStopped(this);
        }

        public void UnregisterContractItem(Guid remoteGuid, byte contractId)
        {
            TaltatiaTcpConnectedSocket cs;
            lock (connectedSockets)
                connectedSockets.TryGetValue(remoteGuid, out cs);
            cs?.UnregisterContract(contractId);
        }

        public void UnregisterConnectedSocket(TaltatiaTcpConnectedSocket connectedSocket)
        {
            // Same reference check as for contracts: a session already replaced by a newer one for
            // the same guid cannot remove its replacement.
            lock (connectedSockets)
                if (connectedSockets.TryGetValue(connectedSocket.RemoteGuid, out var cs) && ReferenceEquals(cs, connectedSocket))
                    connectedSockets.Remove(connectedSocket.RemoteGuid);
        }

        public void SetDataReady(Guid remoteGuid, TaltatiaByteArray packet, byte contractId, int messageNumber, byte messageType)
        {
            TaltatiaTcpConnectedSocket cs;
            lock (connectedSockets)
                connectedSockets.TryGetValue(remoteGuid, out cs);
            // A packet for a guid with no session is dropped without an error.
            cs?.SendBytes(packet, contractId, messageNumber, messageType);
        }

        public void OnAliveCheck()
        {
            foreach (var cs in getConnectedSockets())
                cs.OnAliveCheck();
        }

        public void OnTestWorking()
        {
            TaltatiaTcpListenerContract[] contracts;
            lock (Contracts)
                contracts = Contracts.Values.ToArray();
            foreach (var c in contracts)
                c.OnTestWorking();
        }

        /// <summary>
        /// The copy is taken under the lock, so callers can call into sessions without holding it.
        /// </summary>
        private TaltatiaTcpConnectedSocket[] getConnectedSockets()
        {
            lock (connectedSockets)
                return connectedSockets.Values.ToArray();
        }

        [System.Security.SecurityCritical]
        private void acceptLoop()
        {
            while (!disposed)
            {
                Socket socket;
                try
                {
                    // Accept blocks here. Any exception ends the loop. When Dispose closes the
                    // socket, disposed is already set, so that exit is not reported as a failure.
                    socket = listenSocket.Accept();
                }
                catch (Exception ex)
                {
                    if (!disposed)
                        TaltatiaTcpShared.Fail("TaltatiaTcpListener {0} accept error:\r\n{1}", EndpointId, ex.Message);
                    break;
                }
                // Each connection gets its own thread, so a slow handshake does not hold up the
                // next Accept. That thread later runs the session's receive loop.
                new TaltatiaThread(handshake, "TaltatiaTcpListener handshake", false) { IsBackground = true }.Start(socket);
            }
        }

        [System.Security.SecurityCritical]
        private void handshake(object socketObj)
        {
            var socket = (Socket)socketObj;
            try
            {
                socket.NoDelay = true;
                // The connect timeout applies to each blocking Receive and Send during the
                // handshake.
                socket.ReceiveTimeout = TaltatiaTcpShared.ConnectTimeoutMs;
                socket.SendTimeout = TaltatiaTcpShared.ConnectTimeoutMs;

                var request = new byte[TaltatiaTcpShared.InitialContractSize];
                var read = 0;
                // Receive may return fewer bytes than asked, so this loops until the whole
                // fixed-size request is in. A return of 0 means the peer closed.
                while (read < request.Length)
                {
                    var n = socket.Receive(request, read, request.Length - read, SocketFlags.None);
                    if (n <= 0) throw new ApplicationException($"connection closed after {read} bytes");
                    read += n;
                }

                // The request must start with the fixed prefix, and the prefix length is also
                // where field parsing starts below.
                for (var i = 0; i < TaltatiaTcpShared.InitialRequestContractData.Length; i++)
                    if (request[i] != TaltatiaTcpShared.InitialRequestContractData[i])
                        throw new ApplicationException($"invalid request data (index={i} value={request[i]})");

                var kba = TaltatiaByteArray.GetTaltatiaByteArray(request, -1, false);
                kba.Offset = TaltatiaTcpShared.InitialRequestContractData.Length;
                string er;
                if ((er = kba.ReadBytes(16, out var guidBytes)) != null ||
                    (er = kba.ReadVarInt(out var modulusLength)) != null ||
                    (er = kba.ReadVarInt(out var exponentLength)) != null)
                    throw new ApplicationException(er);
                // Each key part must be 1 to 255 bytes, and this is checked before the parts are
                // read.
                if (modulusLength <= 0 || modulusLength >= 256 || exponentLength <= 0 || exponentLength >= 256)
                    throw new ApplicationException($"invalid key size {modulusLength}/{exponentLength}");
                if ((er = kba.ReadBytes(modulusLength, out var modulus)) != null ||
                    (er = kba.ReadBytes(exponentLength, out var exponent)) != null ||
                    (er = kba.ReadByte(out var isReconnectByte)) != null ||
                    (er = kba.ReadByte(out var contractCount)) != null ||
                    (er = kba.ReadBytes(contractCount, out var contractIds)) != null)
                    throw new ApplicationException(er);

                var remoteGuid = new Guid(guidBytes);
                // Only the value 1 means reconnect; any other byte starts a new session.
                var isReconnect = isReconnectByte == 1;

                // One encryption byte per requested contract, in request order. A contract that is
                // not listened here gets no reply at all, so the client reports a wrong port.
                var levels = new byte[contractCount];
                var contracts = new TaltatiaTcpListenerContract[contractCount];
                // Every requested id must be registered, and the first unknown one aborts the
                // handshake. The level bytes keep request order: a request for contracts 7 then 3
                // gets back the level of 7, then that of 3.
                lock (Contracts)
                {
                    for (var i = 0; i < contractCount; i++)
                    {
                        if (!Contracts.TryGetValue(contractIds[i], out contracts[i]))
                            throw new ApplicationException($"contract {contractIds[i]} is not listened on {EndpointId}");
                        levels[i] = (byte)EncryptionLevels[contractIds[i]];
                    }
                }

                // The client's key is stored under its guid before anything is sent back.
                TaltatiaTcpShared.RegisterAsymmetricKey(remoteGuid, new RSAxParameters(new BigInteger(modulus), new BigInteger(exponent), TaltatiaTcpShared.RsaAsymmetricKeyLength));

                // Sized to the fixed handshake size. Bytes that are not written stay zero, and the
                // whole fixed size is sent.
                var response = TaltatiaByteArray.GetTaltatiaByteArray(TaltatiaTcpShared.InitialContractSize);
                var myKey = TaltatiaTcpShared.MyRSAx.Value.publicParameters;
                var myModulus = myKey.N.ToByteArray();
                var myExponent = myKey.E.ToByteArray();
                if ((er = response.WriteBytes(TaltatiaTcpShared.InitialResponseContractData)) != null ||
                    (er = response.WriteBytes(TaltatiaTcpShared.MyGuidBytes)) != null ||
                    (er = response.WriteVarInt(myModulus.Length)) != null ||
                    (er = response.WriteVarInt(myExponent.Length)) != null ||
                    (er = response.WriteBytes(myModulus)) != null ||
                    (er = response.WriteBytes(myExponent)) != null ||
                    (er = response.WriteBytes(levels)) != null)
                    throw new ApplicationException(er);
                // The buffer grows on write, so an oversized reply would not fail by itself. This
                // check keeps it within the fixed size that is sent.
                if (response.Offset > TaltatiaTcpShared.InitialContractSize)
                    throw new ApplicationException("response is longer than " + TaltatiaTcpShared.InitialContractSize);

                var tcpSocket = new TaltatiaTcpSocket(socket, remoteGuid, null, null);
                TaltatiaTcpConnectedSocket connectedSocket;
                // Lookup and replacement happen under one lock, so two handshakes with the same
                // guid cannot both create a session.
                lock (connectedSockets)
                {
                    connectedSockets.TryGetValue(remoteGuid, out connectedSocket);
                    if (connectedSocket != null && isReconnect)
                    {
                        // A session resumes only when the server still has it and the client
                        // flagged a reconnect. The existing session then takes the new socket.
                        connectedSocket.Reconnected(tcpSocket);
                    }
                    else
                    {
                        // A previous session for this guid that is not resumed has its socket
                        // invalidated before the new session replaces it in the map.
                        connectedSocket?.MySocket?.InvalidateSocket();
                        connectedSocket = new TaltatiaTcpConnectedSocket(tcpSocket, this, contractIds);
                        connectedSockets[remoteGuid] = connectedSocket;
                        // A new session (or one the server has forgotten) gets a fresh item per
                        // contract.
                        foreach (var c in contracts)
                            c.RegisterItem(remoteGuid, c.GetContractItem(remoteGuid));
                    }
                }

                // The reply goes out only after the session exists and the contract items are
                // registered, so they are ready as soon as the client reads it.
                socket.Send(response.Data, 0, TaltatiaTcpShared.InitialContractSize, SocketFlags.None);
                TaltatiaTcpShared.InfoConn("TaltatiaTcpListener {0} connected {1} guid={2} reconnect={3}", EndpointId, socket.RemoteEndPoint, remoteGuid, isReconnect);
                // Runs on this handshake thread until the session's receive loop returns.
                connectedSocket.ReceiveLoop();
            }
            catch (Exception ex)
            {
                // Any failure, including an unknown contract, is logged and the socket closed
                // without sending a reply.
                TaltatiaTcpShared.Fail("TaltatiaTcpListener {0} handshake failed: {1}", EndpointId, ex.Message);
                try
                {
                    socket.Close();
                }
                catch
                {
                    // ignored
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            // Set before the socket is closed, so acceptLoop treats the resulting Accept exception
            // as a shutdown.
            disposed = true;
            try
            {
                listenSocket?.Close();
            }
            catch
            {
                // ignored
            }
            listenSocket = null;
            // The sessions' sockets are disposed from a snapshot, and then the map is cleared.
            foreach (var cs in getConnectedSockets())
                cs.MySocket?.Dispose();
            lock (connectedSockets)
                connectedSockets.Clear();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Listener {0}", EndpointId);
            foreach (var cs in getConnectedSockets())
                sb.Append(("\r\n" + cs).Replace("\r\n", "\r\n\t"));
            return sb.ToString();
        }
    }
}
