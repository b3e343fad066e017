/*
 * Wraps one accepted socket on the server side and keeps the remote peer's GUID, request sequence
 * state and contract list across reconnections. The constructor hooks the socket's events, and
 * Reconnected rehooks them when the socket instance changes. Each handler runs inside the thread
 * domain context captured at construction. OnPacketReceived separates alive packets, which the
 * listener's contracts vote on, from numbered messages, which must arrive in order and go to one
 * contract. SendBytes caches the last reply so that a repeated request number can be answered
 * again. A stopwatch restarted on receive and send lets OnAliveCheck invalidate the socket after
 * ten minutes of silence.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Server;

public class TaltatiaTcpConnectedSocket
{
	public TaltatiaTcpSocket MySocket;
	public Guid RemoteGuid = Guid.Empty;
	public TaltatiaTcpListener ParentListener;

	/// <summary>
	/// Measures time since the last received or sent packet. OnAliveCheck compares it with the
	/// limit, and OnSocketClosed resets it.
	/// </summary>
	[NonSerialized]
	protected Stopwatch AliveCheckStopwatch = new Stopwatch();

	/// <summary>
	/// Number of the last accepted non-alive message. The value 0 means none has been accepted yet,
	/// which lets the first message start at any positive number.
	/// </summary>
	protected int LastReceivedMessageNumber;
	protected int LastSentMessageNumber;
	protected byte LastSentMessageContractId;
	[NonSerialized]
	protected TaltatiaByteArray LastResponse;
	protected byte LastResponseMessageType;
	/// <summary>
	/// Contract ids still served by this connection. When UnregisterContract empties it, the
	/// connection is torn down.
	/// </summary>
	protected byte[] Contracts;
	protected readonly ITaltatiaAppDomain taltatiaAppDomain;

	public TaltatiaTcpConnectedSocket(TaltatiaTcpSocket mySocket, TaltatiaTcpListener parentListener, byte[] contracts)
	{
		TaltatiaTcpShared.Info("TaltatiaTcpConnectedSocket ctor");
		MySocket = mySocket;
		RemoteGuid = mySocket.RemoteGuid;
		ParentListener = parentListener;
		Contracts = contracts;

		// Captured here so that callbacks raised on socket threads run under this same domain
		// context.
		taltatiaAppDomain = TaltatiaAppDomain.CurrentDomain;

		mySocket.ClearEvents();
		mySocket.PacketReceived += onPacketReceived;
		mySocket.PacketSent += onPacketSent;
		mySocket.SocketClosed += onSocketClosed;
		AliveCheckStopwatch.Start();
	}

	/// <summary>
	/// Attaches a returning peer's socket. A different instance first closes the old one through
	/// onSocketClosed, which unhooks and disposes it and resets the stopwatch, and only then is
	/// hooked itself. The same instance keeps its existing handlers. Sequence numbers and the
	/// cached reply are kept, so a resent request can still be answered from the cache.
	/// </summary>
	public void Reconnected(TaltatiaTcpSocket mySocket)
	{
		TaltatiaTcpSocket old = MySocket;
		bool newSocket = !(old == mySocket);

		TaltatiaTcpShared.Info("Reconnected newSocket={0} old={1} new={2}", newSocket, old, mySocket);

		if (newSocket)
			onSocketClosed();
		MySocket = mySocket;
		RemoteGuid = mySocket.RemoteGuid;
		if (newSocket)
		{
			mySocket.ClearEvents();
			mySocket.PacketReceived += onPacketReceived;
			mySocket.PacketSent += onPacketSent;
			mySocket.SocketClosed += onSocketClosed;
		}
		AliveCheckStopwatch.Start();
	}

	/// <summary>
	/// Socket callbacks pass through these wrappers so that the virtual handlers run under the
	/// captured domain.
	/// </summary>
	private void onPacketReceived(TaltatiaByteArray obj)
	{
		using (TaltatiaThreadDomainContext.Create(taltatiaAppDomain))
		{
			OnPacketReceived(obj);
		}
	}

	private void onPacketSent()
	{
		using (TaltatiaThreadDomainContext.Create(taltatiaAppDomain))
		{
			OnPacketSent();
		}
	}

	private void onSocketClosed()
	{
		using (TaltatiaThreadDomainContext.Create(taltatiaAppDomain))
		{
			OnSocketClosed();
		}
	}

	/// <summary>
	/// Decodes the header and dispatches the packet. Every received packet restarts the alive
	/// stopwatch, even if it is then rejected. Exceptions are logged and not rethrown to the
	/// socket.
	/// </summary>
	protected virtual void OnPacketReceived(TaltatiaByteArray packet)
	{
		string es;

		try
		{
			TaltatiaTcpShared.Info("TaltatiaTcpConnectedSocket.OnPacketReceived begin");

			AliveCheckStopwatch.Restart();

			if ((es = TaltatiaTcpShared.ReadPacketData(packet, out byte contractId, out int messageNumber, out byte messageType, out TaltatiaByteArray body)) != null)
			{
				TaltatiaTcpShared.FailExt(es, "OnPacketReceived ReadPacketData error");
				return;
			}
			TaltatiaTcpShared.Info("Server.OnPacketReceived ContractId={0} MessageNumber={1} MessageType={2} Body={3} LastReceivedMessageNumber={4}", contractId, messageNumber, messageType, body != null, LastReceivedMessageNumber);

			if (contractId == TaltatiaTcpShared.AliveContractId)
			{
				// alive packet
				TaltatiaTcpShared.Info("Server.OnPacketReceived Alive LastReceivedMessageNumber={0} thisHash={1}", LastReceivedMessageNumber, GetHashCode());
			}
			else
			{
				// classic message (not alive etc.)
				if (messageNumber == LastReceivedMessageNumber)
				{
					// An equal number is a retry. With last received 5, last sent 5 and a cached
					// reply, that reply is resent. If last sent is 4, the request has no reply yet
					// and is only logged.
					if (messageNumber == LastSentMessageNumber && LastResponse != null)
					{
						TaltatiaTcpShared.Fail("Server.OnPacketReceived Repeat");
						SendBytes(LastResponse, LastSentMessageContractId, messageNumber, LastResponseMessageType);
					}
					else
					{
						TaltatiaTcpShared.Fail("Server.OnPacketReceived Working");
					}
					return;
				}
				if (messageNumber < LastReceivedMessageNumber)
				{
					TaltatiaTcpShared.Fail("Old message - message sequence failed msg={0}, last={1} thisHash={2}", messageNumber, LastReceivedMessageNumber, GetHashCode());
					MySocket?.InvalidateSocket();
					return;
				}
				// Gaps are rejected once a number has been accepted. With last=5, 6 is accepted
				// and 7 invalidates the socket. With last=0, any positive number starts the
				// sequence.
				if (messageNumber > LastReceivedMessageNumber + 1 && LastReceivedMessageNumber != 0)
				{
					TaltatiaTcpShared.Fail("New message - message sequence failed msg={0}, last={1} thisHash={2}", messageNumber, LastReceivedMessageNumber, GetHashCode());
					MySocket?.InvalidateSocket();
					return;
				}

				TaltatiaTcpShared.Info("Server.OnPacketReceived LastReceivedMessageNumber={0} messageNumber={1} thisHash={2}", LastReceivedMessageNumber, messageNumber, GetHashCode());

				LastReceivedMessageNumber = messageNumber;
			}

			if (contractId == TaltatiaTcpShared.AliveContractId)
			{
				// Alive packet
				if (ParentListener.Contracts == null)
					return;
				TaltatiaTcpListenerContract[] contracts;
				TaltatiaEncryptionLevel[] encryptionLevels;
				// The contracts are snapshotted under the lock so that their OnAliveReceived calls
				// run without holding it.
				lock (ParentListener.Contracts)
				{
					contracts = ParentListener.Contracts.Values.ToArray();
					encryptionLevels = ParentListener.EncryptionLevels.Values.ToArray();
				}

				bool anyOk = false;
				bool stop = false;
				TaltatiaByteArray stateRemote = null;
				TaltatiaEncryptionLevel maxEncryptionLevel = TaltatiaEncryptionLevel.Plain;

				// Contracts are asked in order, and setting stop ends the loop. stateRemote is
				// passed by ref, so it carries state between contracts into the accept reply. The
				// reply's encryption level is the highest among contracts that finished without
				// stop.
				for (int i = 0; i < contracts.Length; i++)
				{
					bool ok = contracts[i].OnAliveReceived(this, RemoteGuid, messageNumber, messageType, body, ref stop, ref stateRemote);
					TaltatiaTcpShared.Info("Server.OnAliveReceived ContractId={0} MessageNumber={1} MessageType={2} Body={3} ok={4} stop={5}", contracts[i].ContractId, messageNumber, messageType, body != null, ok, stop);
					if (ok)
						anyOk = true;
					if (stop)
						break;
					if (maxEncryptionLevel < encryptionLevels[i])
						maxEncryptionLevel = encryptionLevels[i];
				}
				// If any contract stopped or none accepted, an invalid reply is sent, the thread
				// waits 100 ms, and the socket is invalidated.
				if (stop || !anyOk)
				{
					TaltatiaTcpShared.Info("Server.Alive stop={0} anyOk={1} messageNumber={2}", stop, anyOk, messageNumber);
					if ((es = TaltatiaTcpShared.GetPacket(contractId, messageNumber, TaltatiaTcpShared.AliveInvalidMessageType, null, RemoteGuid, maxEncryptionLevel, out TaltatiaByteArray invalidState)) != null)
					{
						TaltatiaTcpShared.FailExt(es, "AliveInvalidMessageType - packet creation failed");
						MySocket?.InvalidateSocket();
						return;
					}
					SendBytes(invalidState, contractId, messageNumber, TaltatiaTcpShared.AliveInvalidMessageType);
					System.Threading.Thread.Sleep(100);
					MySocket?.InvalidateSocket();
					return;
				}
				TaltatiaTcpShared.Info("Server.Alive Accept messageNumber={0}", messageNumber);
				if ((es = TaltatiaTcpShared.GetPacket(contractId, messageNumber, TaltatiaTcpShared.AliveAcceptMessageType, stateRemote, RemoteGuid, maxEncryptionLevel, out TaltatiaByteArray bNewState)) != null)
				{
					TaltatiaTcpShared.FailExt(es, "AliveAcceptMessageType - packet creation failed");
					MySocket?.InvalidateSocket();
					return;
				}
				SendBytes(bNewState, contractId, messageNumber, TaltatiaTcpShared.AliveAcceptMessageType);
				return;
			}
			// For a numbered message, an unknown contract id is logged and dropped with no reply.
			// LastReceivedMessageNumber has already advanced by this point.
			TaltatiaTcpListenerContract destContract;
			TaltatiaEncryptionLevel encryptionLevel;
			lock (ParentListener.Contracts)
			{
				if (!ParentListener.Contracts.TryGetValue(contractId, out destContract))
				{
					TaltatiaTcpShared.Fail("OnPacketReceived Contract {0} not found", contractId);
					return;
				}
				encryptionLevel = ParentListener.EncryptionLevels[contractId];
			}
			// An exception thrown by the contract is serialized and returned as an
			// ExceptionMessageType packet under the same number. SendBytes therefore caches it
			// like a normal reply.
			try
			{
				destContract.OnPacketReceived(this, RemoteGuid, contractId, messageNumber, messageType, body, encryptionLevel);
			}
			catch (Exception e2)
			{
				TaltatiaTcpRemoteException KTRe = new TaltatiaTcpRemoteException(e2);
				if ((es = KTRe.ToTaltatiaByteArray(out TaltatiaByteArray bExceptionToReturn)) != null)
				{
					TaltatiaTcpShared.FailExt(es, "Socket OnPacketReceived Exception sending error:\r\n{0}", e2);
					return;
				}
				if ((es = TaltatiaTcpShared.GetPacket(contractId, messageNumber, TaltatiaTcpShared.ExceptionMessageType, bExceptionToReturn, RemoteGuid, encryptionLevel, out TaltatiaByteArray bb)) != null)
				{
					TaltatiaTcpShared.FailExt(es, "Socket OnPacketReceived Exception sending packet error:\r\n{0}", e2);
					return;
				}
				SendBytes(bb, contractId, messageNumber, TaltatiaTcpShared.ExceptionMessageType);
			}

			TaltatiaTcpShared.Info("TaltatiaTcpConnectedSocket.OnPacketReceived end");
		}
		catch (Exception e)
		{
			TaltatiaTcpShared.Fail("Socket OnPacketReceived error:\r\n{0}", e);
		}
	}

	protected virtual void OnPacketSent() {}

	/// <summary>
	/// Detaches and disposes the current socket but keeps the sequence state and cached reply.
	/// Reconnected can then attach a new socket to this object.
	/// </summary>
	protected virtual void OnSocketClosed()
	{
		TaltatiaTcpSocket old = MySocket;
		TaltatiaTcpShared.Info("TaltatiaTcpConnectedSocket.OnSocketClosed old={0}", old);
		MySocket = null;
		if (old != null)
		{
			old.PacketReceived -= onPacketReceived;
			old.PacketSent -= onPacketSent;
			old.SocketClosed -= onSocketClosed;
			old.Dispose();
		}
		AliveCheckStopwatch.Reset();
	}

	[System.Security.SecurityCritical]
	public void OnAliveCheck()
	{
		TaltatiaTcpSocket socket = MySocket;
		if (socket != null)
		{
			long elapsedMs = AliveCheckStopwatch.ElapsedMilliseconds;
			if (elapsedMs > 600000)
			{
				// Max 10 minutes
				TaltatiaTcpShared.Fail("ConnectedSocket OnAliveCheck Maximum Reached {0}ms", elapsedMs);
				socket.InvalidateSocket();
			}
		}
	}

	/// <summary>
	/// Caches only replies to numbered messages whose type is neither Working nor AliveDataReady.
	/// For example, a reply to message 7 replaces the cached reply to 6, and that buffer is
	/// released unless it is the same object. The stopwatch restarts even when the socket is null
	/// and nothing is sent.
	/// </summary>
	public void SendBytes(TaltatiaByteArray packet, byte contractId, int messageNumber, byte messageType)
	{
		TaltatiaTcpShared.Info("SendBytes messageNumber={0} contractId={1} messageType={2}", messageNumber, contractId, messageType);
		if (contractId != TaltatiaTcpShared.AliveContractId && messageType != TaltatiaTcpShared.WorkingMessageType && messageType != TaltatiaTcpShared.AliveDataReadyMessageType)
		{
			if (LastResponse != null && LastResponse != packet)
				TaltatiaByteArray.PutTaltatiaByteArray(LastResponse, true);
			LastResponse             = packet;
			LastSentMessageContractId  = contractId;
			LastSentMessageNumber    = messageNumber;
			LastResponseMessageType  = messageType;
		}

		AliveCheckStopwatch.Restart();
		TaltatiaTcpSocket socket = MySocket;
		if (socket == null)
		{
			TaltatiaTcpShared.Fail("TaltatiaTcpConnectedSocket.SendBytes Socket is NULL messageNumber={0} contractId={1} messageType={2}", messageNumber, contractId, messageType);
			return;
		}
		socket.SendLoop(packet);
	}

	[System.Security.SecurityCritical]
	public void ReceiveLoop()
	{
		MySocket?.ReceiveLoop();
	}

	/// <summary>
	/// Removes every occurrence of the id. When none remain, or the list was null, the connection
	/// unregisters from the listener and disposes its socket directly. OnSocketClosed is not
	/// called, so the stopwatch is not reset.
	/// </summary>
	public void UnregisterContract(byte contractId)
	{
		if (Contracts != null)
			Contracts = Contracts.Where(c => c != contractId).ToArray();
		if (Contracts == null || Contracts.Length == 0)
		{
			TaltatiaTcpShared.Info("TaltatiaTcpConnectedSocket.UnregisterContract contractId={0} is last - removing", contractId);
			ParentListener?.UnregisterConnectedSocket(this);
			TaltatiaTcpSocket socket = MySocket;
			MySocket = null;
			if (socket != null)
			{
				socket.PacketReceived -= onPacketReceived;
				socket.PacketSent -= onPacketSent;
				socket.SocketClosed -= onSocketClosed;
				socket.Dispose();
			}
		}
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendFormat("ConnectedSocket {0}", RemoteGuid);
		TaltatiaTcpSocket socket = MySocket;
		if (socket != null)
		{
			// Indents each line of the socket's own text by one tab under the header line.
			sb.Append(("\r\n" + socket.ToString()).Replace("\r\n", "\r\n\t"));
		}
		return sb.ToString();
	}
}
