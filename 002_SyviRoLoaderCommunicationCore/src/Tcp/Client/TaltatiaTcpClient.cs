/*
 * Runs the client side of a framed TCP protocol. Connect performs a fixed-size handshake that
 * exchanges RSA public parameters and learns an encryption level for each contract. It then hands
 * the socket to a TaltatiaTcpSocket and starts a receive-loop thread and an alive thread.
 * SendWithResponse serialises callers on SendLock, reconnects when needed, sends a packet and
 * waits on receivedPacketWaitHandle; OnPacketReceived sets that handle after storing the incoming
 * packet under receiveLock. The alive thread sends a message after 5 seconds without a send and
 * can start Reconnect, which retries Connect every 2 seconds for up to 30 minutes.
 */
using SyviRo.Loader.CommunicationCore.Cryptography.RSAx;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Xml;

namespace SyviRo.Loader.CommunicationCore.Tcp.Client
{
  public class TaltatiaTcpClient : TaltatiaBaseClient, ITaltatiaEndpoint
  {
    /// <summary>
    /// Shared with every TaltatiaTcpSocket created in CompleteConnect, so a segment-size change
    /// made in Reconnect applies to the socket of the next connection.
    /// </summary>
    [NonSerialized]
    private readonly TaltatiaTcpSocketSegmentSize mySegmentSize = new TaltatiaTcpSocketSegmentSize();
    /// <summary>
    /// Filled during the handshake with one level per requested contract. SendWithResponse looks up
    /// the contract here and falls back to the highest stored level when the contract is absent.
    /// </summary>
    public Dictionary<byte, TaltatiaEncryptionLevel> MyEncryptionLevels = new Dictionary<byte, TaltatiaEncryptionLevel>();
    /// <summary>
    /// Held for the whole of SendWithResponse, so alive sends and application sends made through it
    /// run one at a time.
    /// </summary>
    public object SendLock = new object();
    /// <summary>
    /// Set only after a successful handshake, and cleared by OnSocketClosed and at the start of
    /// each Connect.
    /// </summary>
    private bool isConnected;
    public TaltatiaTcpSocket MySocket;
    protected readonly ITaltatiaAppDomain taltatiaAppDomain;
    /// <summary>
    /// True while a non-alive SendWithResponse is in progress. While set, a reconnect started by
    /// the alive thread gives up with isAliveExit, and OnSocketClosed does not clear the pending
    /// response.
    /// </summary>
    public bool IsSendRequest;
    /// <summary>
    /// True while a packet is being sent and awaited. The alive thread keeps restarting its idle
    /// timer while this is set, and it does not reconnect when its loop ends during a send.
    /// </summary>
    public bool IsInSend;
    /// <summary>
    /// Remembered by Connect so Reconnect can repeat the same target; an empty value means Connect
    /// was never called.
    /// </summary>
    protected string lastConnectedServerNameOrIp;
    protected int lastConnectedServerPort;
    protected IList<byte> lastContracts;
    /// <summary>
    /// Message number of the last send on a contract other than the alive contract; a later send
    /// without an explicit number uses this value plus one.
    /// </summary>
    protected int lastMessageNumber;
    /// <summary>
    /// Set by OnPacketReceived and OnSocketClosed, and reset by SendWithResponse before each send
    /// and after a response is consumed. Every change is made under receiveLock together with the
    /// received* fields.
    /// </summary>
    protected ManualResetEvent receivedPacketWaitHandle = new ManualResetEvent(false);
    protected byte receivedContractId;
    protected object receiveLock = new object();
    protected int receivedMessageNumber;
    protected byte receivedMessageType;
    protected TaltatiaByteArray receivedBody;
    /// <summary>
    /// Measures the time since the last reconnect attempt started, so that attempts are spaced at
    /// least 2000 ms apart.
    /// </summary>
    private readonly Stopwatch fromLastReconnect = new Stopwatch();
    /// <summary>
    /// Starts true, so Reconnect refuses until a first, non-reconnect Connect completes;
    /// Disconnect(false) sets it again to stop automatic reconnection.
    /// </summary>
    private bool wasDisconnect = true;
    private Queue<TaltatiaByteArray> aliveToSendData = new Queue<TaltatiaByteArray>();
    /// <summary>
    /// Times the current response wait in SendWithResponse; restarted for each wait, including
    /// after an interim or mismatched reply.
    /// </summary>
    protected Stopwatch receiveStopwatch = new Stopwatch();
    /// <summary>
    /// Idle timer read by the alive thread; SendWithResponse restarts it after reconnecting and
    /// again when it finishes.
    /// </summary>
    protected Stopwatch aliveStopwatch = new Stopwatch();
    /// <summary>
    /// Signal object of the current alive thread. It is replaced on each connect, and setting its
    /// Data to false tells that thread to finish.
    /// </summary>
    protected TaltatiaBoolSignal aliveThreadContinue;
    public int ConnectCount;
    public int LastConnectTimeMs;

    public TaltatiaTcpClient() { taltatiaAppDomain = TaltatiaAppDomain.CurrentDomain; }
    /// <summary>
    /// Requires both the handshake flag and a connected socket wrapper; a null MySocket reads as
    /// disconnected.
    /// </summary>
    public bool IsConnected => isConnected && MySocket?.IsConnected == true;
    public int ReconnectCount;
    public long TotalConnectTime;
    public long TotalReconnectTime;
    public long ReceiveWaits;
    public long ReceiveTotalWaitMilliseconds;
    public long InvalidResponses;
    public long RemoteExceptions;

    public delegate void AliveReceivedDelegate(byte messageType, TaltatiaByteArray body);

    public delegate void ApplicationTerminatedDelegate(string details, object detailObj);

    public delegate void PacketReceivedDataDelegate(byte contractId, int messageNumber, byte messageType, TaltatiaByteArray body);

    public delegate void PacketReceivedDelegate(TaltatiaByteArray body);

    public delegate void PacketSendDataDelegate(byte contractId, int messageNumber, byte messageType, TaltatiaByteArray body,
      Guid publicId, TaltatiaEncryptionLevel encryptionLevel);

    public delegate void PacketSendDelegate(TaltatiaByteArray body);

    public delegate void ReconnectedDelegate(int elapsedMilliseconds, int timeoutMilliseconds, bool isConnected);

    public delegate void ReconnectingDelegate(bool isFirst, int elapsedMilliseconds, int timeoutMilliseconds, ref bool stop);

    public delegate void WaitingForResponseDelegate(int waitCount, int waitIntervalMilliseconds);

    public delegate void WorkingResponseDelegate(int totalWaitMilliseconds, int lastWaitMilliseconds);

    public event ReconnectingDelegate Reconnecting;

    public event ReconnectedDelegate Reconnected;

    public event WaitingForResponseDelegate WaitingForResponse;

    public event WorkingResponseDelegate WorkingResponse;

    public event AliveReceivedDelegate AliveReceived;

    public event PacketReceivedDelegate PacketReceived;

    public event PacketReceivedDataDelegate PacketReceivedData;

    public event PacketSendDataDelegate PacketSendData;

    public event PacketSendDelegate PacketSend;

    public event ApplicationTerminatedDelegate ApplicationTerminated;

    public virtual Dictionary<string, long> GetStatistics()
    {
      Dictionary<string, long> res;
      // Socket-level counters are included only while connected; otherwise the dictionary holds
      // only this client's counters.
      if (IsConnected)
      {
        res = MySocket.GetStatistics();
      }
      else
      {
        res = new Dictionary<string, long>();
      }
      // Each client counter is stored under its own member name, for example ReconnectCount.
      res.Add(nameof(ConnectCount), ConnectCount);
      res.Add(nameof(LastConnectTimeMs), LastConnectTimeMs);
      res.Add(nameof(ReconnectCount), ReconnectCount);
      res.Add(nameof(TotalConnectTime), TotalConnectTime);
      res.Add(nameof(TotalReconnectTime), TotalReconnectTime);
      res.Add(nameof(ReceiveWaits), ReceiveWaits);
      res.Add(nameof(ReceiveTotalWaitMilliseconds), ReceiveTotalWaitMilliseconds);
      res.Add(nameof(InvalidResponses), InvalidResponses);
      res.Add(nameof(RemoteExceptions), RemoteExceptions);
      return res;
    }

    public string GetStatisticsString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      // Writes one Key=Value line per statistic, in the dictionary's enumeration order.
      foreach (var kv in GetStatistics())
      {
        stringBuilder.Append(kv.Key);
        stringBuilder.Append('=');
        stringBuilder.Append(kv.Value);
        stringBuilder.AppendLine();
      }

      return stringBuilder.ToString();
    }

    public void ClearEvents()
    {
      // Drops every subscriber of each event of this class; the handlers this client attaches to
      // MySocket are not affected.
      Reconnecting = null;
      Reconnected = null;
      WaitingForResponse = null;
      WorkingResponse = null;
      AliveReceived = null;
      PacketReceived = null;
      PacketReceivedData = null;
      PacketSendData = null;
      PacketSend = null;
      ApplicationTerminated = null;
    }

    [System.Security.SecurityCritical]
    private void aliveThreadBody(object arg)
    {
      try
      {
        TaltatiaTcpShared.Info("aliveThreadBody start");
        // Builds a comma-separated list of the contract ids once, for logging; contracts 1 and 3
        // give "1,3".
        var contractsLog = "";
        if (lastContracts != null)
        {
          for (var i = 0; i < lastContracts.Count; i++)
          {
            if (!string.IsNullOrEmpty(contractsLog))
            {
              contractsLog += ",";
            }

            contractsLog += lastContracts[i];
          }
        }

        TaltatiaTcpShared.Info("aliveThreadBody contracts={0}", contractsLog);
        // Each alive thread gets its own signal from CompleteConnect, so a newer connection can
        // stop this thread without affecting the thread that replaces it.
        var continueSignal = (TaltatiaBoolSignal)arg;
        aliveStopwatch.Start();
        // Alive message numbers start at 1 and count up per thread; each one is passed explicitly
        // as the message number of its alive send.
        var aliveMsgNum = 1;
        while (continueSignal.Data && IsConnected)
        {
          try
          {
            // Waits until aliveStopwatch shows 5000 ms with no send in progress. While IsInSend is
            // set the timer restarts; otherwise the thread sleeps only for the remainder, so 3200
            // ms elapsed gives an 1800 ms sleep followed by a re-check.
            do
            {
              if (IsInSend)
              {
                aliveStopwatch.Restart();
              }

              if (!continueSignal.Data || !IsConnected)
              {
                break;
              }

              var sleepMs = (int)(5000 - aliveStopwatch.ElapsedMilliseconds);
              if (sleepMs <= 0)
              {
                break;
              }

              Thread.Sleep(sleepMs);
            } while (true);

            // The inner loop also exits on a stop signal or a lost connection, so both are checked
            // again before sending.
            if (!continueSignal.Data)
            {
              break;
            }

            if (!IsConnected)
            {
              break;
            }

            TaltatiaTcpShared.Info("Alive signal contractNums={0}", contractsLog);
            aliveSend(aliveMsgNum);
            aliveMsgNum++;
          }
          catch (Exception ex)
          {
            // A failed alive send is logged, and the loop goes on to the next interval instead of
            // ending the thread.
            TaltatiaTcpShared.Fail("Alive signal failed:\r\n{0}", ex);
          }
        }

        TaltatiaTcpShared.Info("aliveThreadBody while end continueSignal={0} wasDisconnect={1} inSend={2} isConnected={3}",
          continueSignal.Data, wasDisconnect, IsInSend, IsConnected);
        // Reconnects from this thread only if the signal is still set, Disconnect was not called
        // and no send is running. OnSocketClosed and a new connect both clear the signal.
        if (continueSignal.Data &&
            !wasDisconnect &&
            !IsInSend)
        {
          TaltatiaTcpShared.Info("aliveThreadBody before Reconnect");
          var isAliveExit = false;
          // Passing fromAlive=true lets Reconnect give up with isAliveExit as soon as an
          // application send is waiting.
          Reconnect(true, false, 0, out isAliveExit);
          TaltatiaTcpShared.Info("aliveThreadBody after Reconnect isAliveExit={0}", isAliveExit);
        }
      }
      catch (Exception ex)
      {
        TaltatiaTcpShared.Fail("aliveThreadBody exception:\r\n{0}", ex);
        try
        {
          // Any error from invalidating the socket is ignored, so the thread can still log its
          // end.
          MySocket?.InvalidateSocket();
        }
        catch
        {
          // ignored
        }
      }

      TaltatiaTcpShared.Info("aliveThreadBody end");
    }

    private void aliveSend(int aliveMsgNum)
    {
      string failMsg;
      // Takes the next queued alive payload (null when none is queued) and sends it with contract
      // id 4, message type 5 and the alive sequence number.
      var data = GetAliveToSendData();
      if ((failMsg = SendWithResponse(out var responseData, out var responseMessageType,
            4, data, aliveMsgNum, 5)) != null)
      {
        failMsg = TaltatiaTcpShared.FailExt(failMsg, "Alive SendWithResponse failed");
        // A failed send is dropped without further action unless its response carried message type
        // 3; in that case, as with a success, the response goes to OnAlive.
        if (responseMessageType != 3)
        {
          return;
        }
      }

      OnAlive(responseMessageType, responseData);
    }

    public void Connect(string serverNameOrIp, int serverPort, bool isReconnect, IList<byte> contracts)
    {
      // The steps run in order: record the target and start timing, resolve addresses, build the
      // 256-byte handshake request, and open a socket to the first reachable address. Then the
      // handshake is exchanged, the socket is installed and the worker threads start.
      var connectSw = InitializeConnectState(serverNameOrIp, serverPort, contracts, isReconnect);
      var addressList = ResolveConnectAddresses(serverNameOrIp);
      var request = BuildConnectHandshakeRequest(isReconnect, contracts);
      Socket socket = null;
      try
      {
        socket = ConnectSocket(addressList, serverPort);
        SendConnectHandshake(socket, request.SendBuffer);
        var response = ReadConnectHandshakeResponse(socket, contracts, request.ContractsString);
        CompleteConnect(socket, response, isReconnect, connectSw);
        // Ownership of the socket has passed to MySocket, so clearing the local keeps the finally
        // block from closing it. On any exception before this point the socket is closed.
        socket = null;
      }
      finally
      {
        CloseSocketQuietly(socket);
        // The request buffer is released whether or not the handshake succeeded.
        ReleaseConnectHandshakeRequest(request);
      }
    }

    private Stopwatch InitializeConnectState(string serverNameOrIp, int serverPort,
      IList<byte> contracts, bool isReconnect)
    {
      // Marks the client disconnected first, so sends and the alive thread treat it as down for
      // the whole handshake. The target is stored even if this attempt later fails, which lets
      // Reconnect retry it.
      isConnected = false;
      lastConnectedServerNameOrIp = serverNameOrIp;
      lastConnectedServerPort = serverPort;
      lastContracts = contracts;
      ConnectCount++;
      var sw = Stopwatch.StartNew();
      TaltatiaTcpShared.Info("Connect [{0}]:{1} isReconnect={2}", serverNameOrIp, serverPort, isReconnect);
      return sw;
    }

    private IPAddress[] ResolveConnectAddresses(string serverNameOrIp)
    {
      IPAddress[] addressList;
      // An IP literal skips DNS; a host name is resolved through Dns.GetHostEntry, which throws if
      // the name cannot be resolved.
      if (IPAddress.TryParse(serverNameOrIp, out var ipAddress))
      {
        addressList = new[] { ipAddress };
      }
      else
      {
        addressList = Dns.GetHostEntry(serverNameOrIp).AddressList;
      }

      if (addressList.Length > 1)
      {
        // Sorting by the AddressFamily enum value puts InterNetwork (2) before InterNetworkV6
        // (23), so IPv4 addresses are tried first.
        addressList = addressList.OrderBy(a => (int)a.AddressFamily).ToArray();
      }

      return addressList;
    }

    private ConnectHandshakeRequest BuildConnectHandshakeRequest(bool isReconnect, IList<byte> contracts)
    {
      string failMsg;
      byte[] myRsaModulus = null;
      byte[] myRsaExponent = null;
      // The request holds, in order: the fixed request prefix and the 16-byte client GUID. Then
      // come varint lengths of the RSA modulus and exponent, followed by the modulus and exponent
      // bytes. A reconnect flag byte, a contract-count byte and one byte per contract id follow,
      // then zero padding up to offset 256.
      var request = new ConnectHandshakeRequest
      {
        SendBuffer = TaltatiaByteArray.GetTaltatiaByteArray(256),
        ContractsString = string.Empty
      };

      try
      {
        if ((failMsg = request.SendBuffer.WriteBytes(TaltatiaTcpShared.InitialRequestContractData,
              0, TaltatiaTcpShared.InitialRequestContractData.Length)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write request error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = request.SendBuffer.WriteBytes(TaltatiaTcpShared.MyGuidBytes, 0, 16)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write guid error\r\n--\r\n" + failMsg);
        }

        TaltatiaTcpShared.Info("client N={0} E={1}", TaltatiaTcpShared.MyRSAx.Value.Item1.N, TaltatiaTcpShared.MyRSAx.Value.Item1.E);
        // Modulus and exponent are written as BigInteger.ToByteArray output, the same encoding
        // that ReadConnectHandshakeResponse decodes with new BigInteger(bytes).
        myRsaModulus = TaltatiaTcpShared.MyRSAx.Value.Item1.N.ToByteArray();
        myRsaExponent = TaltatiaTcpShared.MyRSAx.Value.Item1.E.ToByteArray();
        TaltatiaTcpShared.Info("ClientConnect MY N={0} E={1}", TaltatiaTcpShared.MyRSAx.Value.Item1.N, TaltatiaTcpShared.MyRSAx.Value.Item1.E);
        if ((failMsg = request.SendBuffer.WriteVarInt(myRsaModulus.Length)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write myRsaModulus size error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = request.SendBuffer.WriteVarInt(myRsaExponent.Length)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write myRsaExponent size error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = request.SendBuffer.WriteBytes(myRsaModulus, 0, myRsaModulus.Length)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write myRsaModulus error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = request.SendBuffer.WriteBytes(myRsaExponent, 0, myRsaExponent.Length)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write myRsaExponent error\r\n--\r\n" + failMsg);
        }

        // The reconnect flag is a single byte: 1 when isReconnect is true, 0 otherwise.
        if ((failMsg = request.SendBuffer.WriteByte((byte)(isReconnect ? 1 : 0))) != null)
        {
          throw new TaltatiaTcpClientException("Connect write isReconnect error\r\n--\r\n" + failMsg);
        }

        // A null contract list is written as count 0 with no ids after it.
        var contractCount = contracts?.Count ?? 0;
        if ((failMsg = request.SendBuffer.WriteByte((byte)contractCount)) != null)
        {
          throw new TaltatiaTcpClientException("Connect write contracts.Count error\r\n--\r\n" + failMsg);
        }

        // The same ids are joined into ContractsString for error messages in the response check;
        // contracts 1 and 2 give "1,2".
        var sb = new StringBuilder();
        for (var i = 0; i < contractCount; i++)
        {
          var contractId = contracts[i];
          if (sb.Length > 0)
          {
            sb.Append(',');
          }

          sb.Append(contractId);
          if ((failMsg = request.SendBuffer.WriteByte(contractId)) != null)
          {
            throw new TaltatiaTcpClientException("Connect write contractId error\r\n--\r\n" + failMsg);
          }
        }

        request.ContractsString = sb.ToString();
        TaltatiaTcpShared.Info("ClientConnect contracts={0} isReconnect={1}", request.ContractsString, isReconnect);
        // Pads with zeros until the buffer offset reaches 256; if the fields already reach 256 the
        // loop writes nothing.
        while (request.SendBuffer.Offset < 256)
        {
          if ((failMsg = request.SendBuffer.WriteByte(0)) != null)
          {
            throw new TaltatiaTcpClientException("Connect write zeros error\r\n--\r\n" + failMsg);
          }
        }

        return request;
      }
      catch
      {
        // On failure the send buffer is released before rethrowing, because the caller never
        // receives the request.
        ReleaseConnectHandshakeRequest(request);
        throw;
      }
      finally
      {
        // The modulus and exponent arrays are handed back on every path, success or failure.
        TaltatiaByteArray.PutByteArray(myRsaModulus);
        TaltatiaByteArray.PutByteArray(myRsaExponent);
      }
    }

    private Socket ConnectSocket(IPAddress[] addressList, int serverPort)
    {
      // Collects one line per tried address, ending in OK or in the error text, so the final
      // exception lists every failure.
      var failures = new StringBuilder();
      foreach (var serverIp in addressList)
      {
        // Addresses that are neither IPv4 nor IPv6 are skipped and do not appear in the failure
        // list.
        if (serverIp.AddressFamily != AddressFamily.InterNetwork &&
            serverIp.AddressFamily != AddressFamily.InterNetworkV6)
        {
          continue;
        }

        failures.Append('[');
        failures.Append(serverIp);
        failures.Append("]:");
        failures.Append(serverPort);
        try
        {
          var socket = ConnectSocket(serverIp, serverPort);
          failures.AppendLine(" - OK");
          return socket;
        }
        catch (Exception ex)
        {
          failures.AppendLine(" - " + ex.Message);
        }
      }

      // Reached when no address connected. If the list had no IPv4 or IPv6 address, the message
      // has no address lines.
      var failMsg = string.Format("Socket not connected:\r\n{0}", failures);
      TaltatiaTcpShared.Fail(failMsg);
      throw new TaltatiaTcpClientException(failMsg);
    }

    private Socket ConnectSocket(IPAddress address, int serverPort)
    {
      var ipEndPoint = new IPEndPoint(address, serverPort);
      var socket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      System.Threading.WaitHandle waitHandle = null;
      // DontFragment is set only for IPv4 sockets.
      if (address.AddressFamily == AddressFamily.InterNetwork)
      {
        socket.DontFragment = true;
      }

      try
      {
        socket.NoDelay = true;
        socket.Ttl = 64;
        // The send and receive timeouts of 900 ms bound the handshake's blocking Send and Receive
        // calls on this socket.
        socket.ReceiveBufferSize = 256;
        socket.SendBufferSize = 256;
        socket.ReceiveTimeout = 900;
        socket.SendTimeout = 900;
        TaltatiaTcpShared.Info("Connecting socket ipEndPoint={0}", ipEndPoint);
        // BeginConnect with a bounded wait gives a 3000 ms connect timeout; connectCallback
        // completes the operation with EndConnect.
        waitHandle = socket.BeginConnect(ipEndPoint, connectCallback, socket).AsyncWaitHandle;
        TaltatiaTcpShared.Info("Connecting socket ConnectTimeout={0}ms", 3000);
        var connectWaitSuccess = waitHandle.WaitOne(3000);
        TaltatiaTcpShared.Info("Connect socket end ipEndPoint={0} connectWaitSuccess={1}", ipEndPoint, connectWaitSuccess);
        if (!connectWaitSuccess)
        {
          throw new TaltatiaTcpClientException(string.Format("Socket not connected {0} - timeout {1}ms", ipEndPoint,
            3000));
        }

        // The wait can also end because the connect failed, so Connected is checked to tell
        // success from a refused or failed connect.
        if (!socket.Connected)
        {
          TaltatiaTcpShared.Info("Connect socket end ipEndPoint={0} Not connected", ipEndPoint);
          throw new TaltatiaTcpClientException("Not connected");
        }

        TaltatiaTcpShared.Info("Connect socket end {0}->{1}", socket.LocalEndPoint, socket.RemoteEndPoint);
        return socket;
      }
      catch
      {
        // Any failure closes the socket before rethrowing, so the calling loop can move on to the
        // next address.
        CloseSocketQuietly(socket);
        throw;
      }
      // The wait handle is not closed: on .NET a connect that completes at once hands out the
      // shared completed task's handle, and closing it would break every later connect.
    }

    private void SendConnectHandshake(Socket socket, TaltatiaByteArray sendBuffer)
    {
      TaltatiaTcpShared.Info("Connect handshaking");
      // Sends InitialContractSize bytes from the start of the padded buffer in one call; a socket
      // error closes the socket and throws.
      socket.Send(sendBuffer.Data, 0, TaltatiaTcpShared.InitialContractSize, SocketFlags.None, out var status);
      if (status != SocketError.Success)
      {
        ThrowConnectFailure(socket, string.Format("Connect Send SocketError {0}:\r\n{1}", status,
          new StackTrace(true)));
      }
    }

    private ConnectHandshakeResponse ReadConnectHandshakeResponse(Socket socket,
      IList<byte> contracts, string contractsString)
    {
      string failMsg;
      var response = TaltatiaByteArray.GetByteArrayExact(TaltatiaTcpShared.InitialContractSize);
      TaltatiaByteArray kba = null;
      byte[] myGuid = null;
      byte[] rsaModulus = null;
      byte[] rsaExponent = null;
      try
      {
        // Reads the server reply into a buffer of InitialContractSize bytes.
        var totalRd = socket.Receive(response, 0, TaltatiaTcpShared.InitialContractSize, SocketFlags.None, out var status);
        if (status != SocketError.Success)
        {
          ThrowConnectFailure(socket, string.Format("Connect Receive1 SocketError {0}:\r\n{1}", status,
            new StackTrace(true)));
        }

        // A zero-byte read is retried until data arrives or 900 ms have passed. The last read
        // still counts, so ending with 0 bytes fails the length check below.
        if (totalRd == 0)
        {
          var swNoData = Stopwatch.StartNew();
          while (totalRd == 0)
          {
            totalRd = socket.Receive(response, 0, TaltatiaTcpShared.InitialContractSize, SocketFlags.None, out status);
            if (status != SocketError.Success)
            {
              ThrowConnectFailure(socket, string.Format("Connect Receive2 SocketError {0}:\r\n{1}", status,
                new StackTrace(true)));
            }

            if (swNoData.ElapsedMilliseconds > 900)
            {
              break;
            }
          }
        }

        // The reply has to arrive as exactly 256 bytes in that read. Any other count closes the
        // socket and throws, with the requested contracts in the message.
        if (totalRd != 256)
        {
          ThrowConnectFailure(socket, string.Format(
            "Invalid server response length {0}<>{1} (missing contract? contracts={2} - probably wrong port number)",
            totalRd, 256, contractsString));
        }

        // Compares each byte of the expected prefix; the first mismatch closes the socket and
        // throws with its index and both values.
        for (var i = 0; i < TaltatiaTcpShared.InitialResponseContractData.Length; i++)
        {
          if (response[i] != TaltatiaTcpShared.InitialResponseContractData[i])
          {
            ThrowConnectFailure(socket, string.Format("Invalid server response data (index={0} value={1}<>{2})", i,
              response[i], TaltatiaTcpShared.InitialResponseContractData[i]));
          }
        }

        // Parsing starts right after the prefix and reads the fields in the same order the request
        // wrote them.
        kba = TaltatiaByteArray.GetTaltatiaByteArray(response, -1, false);
        kba.Offset = TaltatiaTcpShared.InitialResponseContractData.Length;
        myGuid = TaltatiaByteArray.GetByteArrayExact(16);
        if ((failMsg = kba.ReadBytes(myGuid, 0, 16)) != null)
        {
          ThrowConnectFailure(socket, "Connect read GUID error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = kba.ReadVarInt(out var rsaModulusLength)) != null)
        {
          ThrowConnectFailure(socket, "Connect read rsaModulusLength error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = kba.ReadVarInt(out var rsaExponentLength)) != null)
        {
          ThrowConnectFailure(socket, "Connect read rsaExponentLength error\r\n--\r\n" + failMsg);
        }

        // Each length must be between 1 and 255, so a zero, negative or oversized value aborts
        // before any key bytes are read.
        if (rsaModulusLength <= 0 || rsaModulusLength >= 256 ||
            rsaExponentLength <= 0 || rsaExponentLength >= 256)
        {
          ThrowConnectFailure(socket, string.Format("Connect rsaModulusLength={0} rsaExponentLength={1}",
            rsaModulusLength, rsaExponentLength));
        }

        if ((failMsg = kba.ReadBytes(rsaModulusLength, out rsaModulus)) != null)
        {
          ThrowConnectFailure(socket, "Connect read rsaModulus error\r\n--\r\n" + failMsg);
        }

        if ((failMsg = kba.ReadBytes(rsaExponentLength, out rsaExponent)) != null)
        {
          ThrowConnectFailure(socket, "Connect read rsaExponent error\r\n--\r\n" + failMsg);
        }

        // The reply carries one encryption byte per requested contract, in request order. A
        // missing byte, or a value outside the five accepted levels, closes the socket and aborts
        // the connect.
        for (var i = 0; i < (contracts?.Count ?? 0); i++)
        {
          var contractId = contracts[i];
          if ((failMsg = kba.ReadByte(out var encryptionByte)) != null)
          {
            ThrowConnectFailure(socket, string.Format("Connect missing contract {0} encryption\r\n--\r\n{1}",
              contractId, failMsg));
          }

          var encryptionLevel = (TaltatiaEncryptionLevel)encryptionByte;
          if (encryptionLevel != TaltatiaEncryptionLevel.Plain &&
              encryptionLevel != TaltatiaEncryptionLevel.GZip &&
              encryptionLevel != TaltatiaEncryptionLevel.SymmetricFast &&
              encryptionLevel != TaltatiaEncryptionLevel.Symmetric &&
              encryptionLevel != TaltatiaEncryptionLevel.Asymmetric)
          {
            ThrowConnectFailure(socket, string.Format("Connect invalid contract {0} encryption {1}", contractId,
              encryptionByte));
          }

          // Levels are stored per contract id and overwrite any level from an earlier connection.
          MyEncryptionLevels[contractId] = encryptionLevel;
        }

        var myGuidRes = new Guid(myGuid);
        // The server's modulus and exponent become the RSA parameters passed, with the GUID read
        // above, to RegisterAsymmetricKey and to the socket wrapper.
        var rsaXParameters = new RSAxParameters(new BigInteger(rsaModulus), new BigInteger(rsaExponent), 1024);
        TaltatiaTcpShared.Info("ClientConnect N={0} E={1}", rsaXParameters.N, rsaXParameters.E);
        return new ConnectHandshakeResponse
        {
          Guid = myGuidRes,
          PublicKey = rsaXParameters
        };
      }
      finally
      {
        // The parsing wrapper and the temporary arrays are released on every path, including after
        // a ThrowConnectFailure.
        TaltatiaByteArray.PutTaltatiaByteArray(kba, true);
        TaltatiaByteArray.PutByteArray(myGuid);
        TaltatiaByteArray.PutByteArray(rsaModulus);
        TaltatiaByteArray.PutByteArray(rsaExponent);
      }
    }

    private void CompleteConnect(Socket socket, ConnectHandshakeResponse response, bool isReconnect,
      Stopwatch connectSw)
    {
      TaltatiaTcpShared.Info("Connect handshaking done");
      TaltatiaTcpShared.RegisterAsymmetricKey(response.Guid, response.PublicKey);
      // Calling ClearEvents on the new wrapper before subscribing leaves only this client's two
      // handlers attached.
      MySocket = new TaltatiaTcpSocket(socket, response.Guid, response.PublicKey, mySegmentSize);
      MySocket.ClearEvents();
      MySocket.PacketReceived += onPacketReceived;
      MySocket.SocketClosed += onSocketClosed;
      isConnected = true;
      // Only a first connect clears wasDisconnect. A reconnect leaves it as it was, so after
      // Disconnect every Reconnect stays refused.
      if (!isReconnect)
      {
        wasDisconnect = false;
      }

      TaltatiaTcpShared.Info("Connect start ReceiveLoop");
      // The receive loop runs on its own background thread.
      new TaltatiaThread(MySocket.ReceiveLoop, "TcpClient ReceiveLoopThread", false)
      {
        IsBackground = true
      }.Start();
      // The previous alive thread is told to stop through its own signal, so it ends at its next
      // check while the new thread starts with a fresh signal.
      if (aliveThreadContinue != null)
      {
        TaltatiaTcpShared.Info("Connect old aliveThreadContinue end");
        aliveThreadContinue.Data = false;
      }

      aliveThreadContinue = new TaltatiaBoolSignal(true);
      TaltatiaTcpShared.Info("Connect start AliveThread");
      new TaltatiaThread(aliveThreadBody, "TcpClient AliveThread", false)
      {
        IsBackground = true,
        Priority = ThreadPriority.BelowNormal
      }.Start(aliveThreadContinue);
      // The connect time covers everything from InitializeConnectState to here, including DNS and
      // the handshake.
      connectSw.Stop();
      LastConnectTimeMs = (int)connectSw.ElapsedMilliseconds;
      TotalConnectTime += connectSw.ElapsedMilliseconds;
    }

    private void ReleaseConnectHandshakeRequest(ConnectHandshakeRequest request)
    {
      // Tolerates a null request or an already released buffer; nulling SendBuffer after the
      // release turns a second call into a no-op.
      if (request?.SendBuffer == null)
      {
        return;
      }

      TaltatiaByteArray.PutTaltatiaByteArray(request.SendBuffer, true);
      request.SendBuffer = null;
    }

    private void ThrowConnectFailure(Socket socket, string message)
    {
      // Closes the socket and then throws in every case, so control never returns to the caller's
      // next statement.
      CloseSocketQuietly(socket);
      throw new TaltatiaTcpClientException(message);
    }

    private void CloseSocketQuietly(Socket socket)
    {
      if (socket == null)
      {
        return;
      }

      try
      {
        // Shutdown is attempted only on a connected socket, and its SocketException or
        // ObjectDisposedException is ignored. Close still runs in finally, so the socket is
        // released even when shutdown fails.
        if (socket.Connected)
        {
          socket.Shutdown(SocketShutdown.Both);
        }
      }
      catch (SocketException)
      {
      }
      catch (ObjectDisposedException)
      {
      }
      finally
      {
        try
        {
          socket.Close();
        }
        catch (ObjectDisposedException)
        {
        }
      }
    }

    /// <summary>
    /// Carries the built request buffer and the contract-list text from
    /// BuildConnectHandshakeRequest to the send and response steps.
    /// </summary>
    private sealed class ConnectHandshakeRequest
    {
      public TaltatiaByteArray SendBuffer { get; set; }
      public string ContractsString { get; set; }
    }

    /// <summary>
    /// Holds what the handshake reply yields: the GUID and the RSA parameters used to set up the
    /// socket wrapper.
    /// </summary>
    private sealed class ConnectHandshakeResponse
    {
      public Guid Guid { get; set; }
      public RSAxParameters PublicKey { get; set; }
    }

    private void connectCallback(IAsyncResult ar)
    {
      // Completes the BeginConnect started in ConnectSocket. Failures here are only logged,
      // because ConnectSocket decides success from the wait result and socket.Connected.
      try
      {
        ((Socket)ar.AsyncState).EndConnect(ar);
      }
      catch (ObjectDisposedException)
      {
        TaltatiaTcpShared.Info("ConnectCallback ignored ObjectDisposedException.");
      }
      catch (SocketException)
      {
        TaltatiaTcpShared.Info("ConnectCallback ignored SocketException.");
      }
      catch (Exception ex)
      {
        TaltatiaTcpShared.Fail("ConnectCallback exception:\r\n{0}", ex);
      }
    }

    public void Disconnect(bool fromReconnect = false)
    {
      // A user Disconnect marks the client so that neither Reconnect nor the alive thread
      // reconnects afterwards. Reconnect passes true to keep automatic reconnection possible.
      if (!fromReconnect)
      {
        wasDisconnect = true;
      }

      var socket = MySocket;
      TaltatiaTcpShared.Info("TaltatiaTcpClient.Disconnect fromReconnect={0} socket={1}", fromReconnect, socket);
      // MySocket is cleared and the handlers are detached before the old socket is invalidated, so
      // the closing socket no longer calls back into this client.
      MySocket = null;
      if (socket != null)
      {
        socket.PacketReceived -= onPacketReceived;
        socket.SocketClosed -= onSocketClosed;
        socket.InvalidateSocket();
        socket.Dispose();
      }
    }

    public string Reconnect(bool fromAlive, bool isDisconnectingMessage, int reqLen, out bool isAliveExit)
    {
      isAliveExit = false;
      // Returns null at once when already connected, which lets SendWithResponse call it before
      // every send.
      if (IsConnected)
      {
        return null;
      }

      // A disconnect message never causes a reconnect; a failure text is returned instead.
      if (isDisconnectingMessage)
      {
        return TaltatiaTcpShared.Fail("Reconnect - No reconnect for DisconnectingMessage");
      }

      // A request of at least 1200 bytes switches the segment size before reconnecting: 1200
      // becomes 65000 and any other value becomes 1200. MaxSegmentSizeSmallCurrent is set to 0 in
      // both cases.
      if (reqLen >= 1200)
      {
        if (mySegmentSize.MaxSegmentSize == 1200)
        {
          mySegmentSize.MaxSegmentSize = 65000;
          mySegmentSize.MaxSegmentSizeSmallCurrent = 0;
        }
        else
        {
          mySegmentSize.MaxSegmentSizeSmallCurrent = 0;
          mySegmentSize.MaxSegmentSize = 1200;
        }

        TaltatiaTcpShared.Info("Reconnect new MaxSegmentSize {0}", mySegmentSize.MaxSegmentSize);
      }

      // ReconnectCount counts every call that reaches this point, including the ones refused just
      // below.
      ReconnectCount++;
      TaltatiaTcpShared.Info("TaltatiaTcpClient.Reconnect ReconnectCount={0}", ReconnectCount);
      if (string.IsNullOrEmpty(lastConnectedServerNameOrIp))
      {
        return TaltatiaTcpShared.Fail("Reconnect - call Connect first");
      }

      if (wasDisconnect)
      {
        return TaltatiaTcpShared.Fail("Reconnect - after Disconnect");
      }

      var fullReconnectSw = new Stopwatch();
      var singleReconnectSw = new Stopwatch();
      // Keeps at least 2000 ms between attempts: 500 ms after the last attempt the thread sleeps
      // 1500 ms. A stopwatch that was never started means no wait.
      if (fromLastReconnect.IsRunning)
      {
        var sleepMs = (int)(2000 - fromLastReconnect.ElapsedMilliseconds);
        if (sleepMs > 0)
        {
          TaltatiaTcpShared.Info("Reconnect ReconnectInterval Sleep {0}ms", sleepMs);
          Thread.Sleep(sleepMs);
        }
      }

      fromLastReconnect.Restart();
      fullReconnectSw.Start();
      var first = true;
      try
      {
        try
        {
          TaltatiaTcpShared.Info("Reconnect Disconnect");
          // The old socket is torn down with fromReconnect=true, so wasDisconnect stays false;
          // errors are logged and ignored.
          Disconnect(true);
        }
        catch (Exception ex)
        {
          TaltatiaTcpShared.Fail("Reconnect disconnect error:\r\n{0}", ex);
        }

        do
        {
          singleReconnectSw.Restart();
          try
          {
            TaltatiaTcpShared.Info("Reconnecting {0}ms / {1}ms", fullReconnectSw.ElapsedMilliseconds, 1800000);
            var stop = false;
            // Subscribers get the elapsed time against the 1800000 ms (30 minute) limit and can
            // set stop to abandon reconnecting; isFirst is true only on the first attempt of this
            // call.
            Reconnecting?.Invoke(first, (int)fullReconnectSw.ElapsedMilliseconds, 1800000, ref stop);
            if (stop)
            {
              return TaltatiaTcpShared.Fail("Reconnect failed - stop");
            }

            first = false;
            fromLastReconnect.Restart();
            // Failures inside Connect are logged and the loop retries; IsConnected decides whether
            // the attempt worked.
            Connect(lastConnectedServerNameOrIp, lastConnectedServerPort, true, lastContracts);
          }
          catch (Exception ex)
          {
            TaltatiaTcpShared.Fail("Reconnect error:\r\n{0}", ex);
          }

          singleReconnectSw.Stop();
          var connectMs = (int)singleReconnectSw.ElapsedMilliseconds;
          TaltatiaTcpShared.Info("Reconnect IsConnected={0} connectTime={1}ms", IsConnected, connectMs);
          if (IsConnected)
          {
            return null;
          }

          // When this call came from the alive thread and an application send is waiting, the
          // attempt stops with isAliveExit.
          if (fromAlive && IsSendRequest)
          {
            isAliveExit = true;
            return "isAliveExit";
          }

          if (fullReconnectSw.ElapsedMilliseconds >= 1800000)
          {
            return TaltatiaTcpShared.Fail("Reconnect failed - timeout");
          }

          // A fixed 2000 ms pause follows each failed attempt, so within the 30-minute limit there
          // are at most about 900 attempts when each one fails at once.
          Thread.Sleep(2000);
          TaltatiaTcpShared.Info("Reconnect next attempt");
        } while (true);
      }
      catch (Exception ex)
      {
        return TaltatiaTcpShared.Fail("Reconnect error:\r\n{0}", ex);
      }
      finally
      {
        // Once the loop has begun, the reconnect time is accumulated and Reconnected is raised for
        // every outcome except an alive exit.
        TotalReconnectTime += fullReconnectSw.ElapsedMilliseconds;
        if (!isAliveExit)
        {
          Reconnected?.Invoke((int)fullReconnectSw.ElapsedMilliseconds, 1800000, IsConnected);
        }
      }
    }

    public virtual void OnAlive(byte messageType, TaltatiaByteArray body)
    {
      // The invalid-alive message type invalidates the socket and raises ApplicationTerminated
      // instead of AliveReceived.
      if (messageType == TaltatiaTcpShared.AliveInvalidMessageType)
      {
        MySocket.InvalidateSocket();
        ApplicationTerminated?.Invoke("TaltatiaTcpClient.OnAlive AliveInvalidMessageType", null);
        return;
      }

      AliveReceived?.Invoke(messageType, body);
    }

    protected virtual void OnSocketClosed()
    {
      TaltatiaTcpShared.Info("TaltatiaTcpClient.OnSocketClosed {0}", MySocket);
      // Clearing the signal also keeps the alive thread from reconnecting when its loop ends,
      // since that path requires the signal to be true.
      isConnected = false;
      if (aliveThreadContinue != null)
      {
        TaltatiaTcpShared.Info("OnSocketClosed aliveThreadContinue end");
        aliveThreadContinue.Data = false;
      }

      // While an application send is waiting, the stored response is kept and the wait handle is
      // not set; the sender notices the lost connection on its next one-second poll.
      if (IsSendRequest)
      {
        TaltatiaTcpShared.Info("TaltatiaTcpClient.OnSocketClosed Clear Response Skipped");
        return;
      }

      lock (receiveLock)
      {
        TaltatiaTcpShared.Info(
          "TaltatiaTcpClient.OnSocketClosed Clear Response receivedContractId={0} receivedMessageNumber={1} receivedMessageType={2}",
          receivedContractId, receivedMessageNumber, receivedMessageType);
        receivedContractId = 0;
        receivedMessageNumber = 0;
        receivedMessageType = 0;
        receivedBody = null;
        TaltatiaTcpShared.Info("TaltatiaTcpClient.OnSocketClosed packet received set {0}", MySocket);
        // Setting the handle with every field cleared wakes any waiter, which then finds the
        // client disconnected.
        receivedPacketWaitHandle.Set();
      }
    }

    private void onPacketReceived(TaltatiaByteArray obj)
    {
      // The socket callback is wrapped in the domain context captured in the constructor before
      // the virtual handler runs; onSocketClosed below does the same.
      using (TaltatiaThreadDomainContext.Create(taltatiaAppDomain))
      {
        OnPacketReceived(obj);
      }
    }

    private void onSocketClosed()
    {
      using (TaltatiaThreadDomainContext.Create(taltatiaAppDomain))
      {
        OnSocketClosed();
      }
    }

    protected virtual void OnPacketReceived(TaltatiaByteArray obj)
    {
      TaltatiaTcpShared.Info("Client.OnPacketReceived begin");
      TaltatiaByteArray aliveDataReadyMsg = null;
      // All parsing and storing happens under receiveLock, so SendWithResponse never reads a
      // half-written set of received fields.
      lock (receiveLock)
      {
        PacketReceived?.Invoke(obj);
        string failMsg;
        byte packetContractId;
        int packetMessageNumber;
        byte packetMessageType;
        // A packet that fails to parse is dropped: nothing is stored and the wait handle stays
        // unset.
        if ((failMsg = TaltatiaTcpShared.ReadPacketData(obj,
              out packetContractId, out packetMessageNumber, out packetMessageType, out var packetBody)) == null)
        {
          TaltatiaTcpShared.Info("Client.OnPacketReceived ContractId={0} MessageNumber={1} MessageType={2} Body={3}",
            packetContractId, packetMessageNumber, packetMessageType, packetBody != null);
          // Message type 9 is not stored as a response. It produces a locally built message (true,
          // the Stream target, value 2) that is passed to OnAlive after the lock is released.
          if (packetMessageType == 9)
          {
            TaltatiaTcpShared.Info("Client.OnPacketReceived AliveDataReadyMessage create");
            aliveDataReadyMsg = TaltatiaByteArray.GetTaltatiaByteArray(-1);
            var isReady = true;
            if ((failMsg = aliveDataReadyMsg.WriteBool(isReady)) != null)
            {
              TaltatiaTcpShared.FailExt(failMsg, "OnPacketReceived write DataReady failed");
            }

            if ((failMsg = aliveDataReadyMsg.WriteEnum(TaltatiaSerializationTarget.Stream)) != null)
            {
              TaltatiaTcpShared.FailExt(failMsg, "OnPacketReceived write DefaultDataType failed");
            }

            var aliveDataType = 2;
            if ((failMsg = aliveDataReadyMsg.WriteEnum(aliveDataType)) != null)
            {
              TaltatiaTcpShared.FailExt(failMsg, "OnPacketReceived write AliveDataReady failed");
            }

            // LengthLimit marks the written length and Offset goes back to 0, so readers see
            // exactly the three written values from the start.
            aliveDataReadyMsg.LengthLimit = aliveDataReadyMsg.Offset;
            aliveDataReadyMsg.Offset = 0;
          }
          else
          {
            // Any other packet replaces the single stored response slot, overwriting an earlier
            // response that was never read.
            receivedContractId = packetContractId;
            receivedMessageNumber = packetMessageNumber;
            receivedMessageType = packetMessageType;
            receivedBody = packetBody;
            PacketReceivedData?.Invoke(packetContractId, packetMessageNumber, packetMessageType, packetBody);
            TaltatiaTcpShared.Info("Client.OnPacketReceived set received ContractId={0} MessageNumber={1} MessageType={2} Body={3}",
              packetContractId, packetMessageNumber, packetMessageType, packetBody != null);
            receivedPacketWaitHandle.Set();
          }
        }
      }

      TaltatiaTcpShared.Info("Client.OnPacketReceived end");
      // OnAlive runs outside receiveLock. After it returns, the message's array and wrapper are
      // released, so handlers must not keep the body.
      if (aliveDataReadyMsg != null)
      {
        TaltatiaTcpShared.Info("Client.OnPacketReceived AliveDataReadyMessage begin");
        OnAlive(6, aliveDataReadyMsg);
        TaltatiaByteArray.PutByteArray(aliveDataReadyMsg.Data);
        aliveDataReadyMsg.Data = null;
        TaltatiaByteArray.PutTaltatiaByteArray(aliveDataReadyMsg, false);
        TaltatiaTcpShared.Info("Client.OnPacketReceived AliveDataReadyMessage end");
      }
    }

    public string SendWithResponse(out TaltatiaByteArray responseBody, out byte responseMessageType,
      byte contractId, TaltatiaByteArray requestBody = null, int messageNumber = -1,
      byte messageType = TaltatiaTcpShared.BaseMessageType)
    {
      TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse contractId={0}", contractId);
      responseBody = null;
      responseMessageType = 0;
      // Only non-alive sends set IsSendRequest. That makes a concurrent reconnect by the alive
      // thread give up and keeps OnSocketClosed from clearing the response slot.
      var isAlive = contractId == TaltatiaTcpShared.AliveContractId;
      if (!isAlive)
      {
        IsSendRequest = true;
      }

      // SendLock is taken with Monitor.Enter and released in the outer finally, after
      // IsSendRequest has been cleared.
      Monitor.Enter(SendLock);
      try
      {
        string failMsg;
        bool isAliveExit;
        // Reconnects first if needed; an alive exit is reported as the plain string isAliveExit
        // rather than as a failure message.
        if ((failMsg = Reconnect(isAlive,
              messageType == TaltatiaTcpShared.DisconnectMessageType,
              requestBody?.Data?.Length ?? 0, out isAliveExit)) != null)
        {
          if (isAliveExit)
          {
            TaltatiaTcpShared.Info("SendWithResponse Reconnect failed alive exit");
            return "isAliveExit";
          }

          return TaltatiaTcpShared.FailExt(failMsg, "SendWithResponse Reconnect failed fromAlive={0}", isAlive);
        }

        aliveStopwatch.Restart();

        // A non-positive messageNumber is replaced by lastMessageNumber + 1, so 7 gives 8; sends
        // on the alive contract do not update lastMessageNumber.
        if (messageNumber <= 0)
        {
          messageNumber = lastMessageNumber + 1;
        }

        if (contractId != TaltatiaTcpShared.AliveContractId)
        {
          lastMessageNumber = messageNumber;
        }

        TaltatiaTcpRemoteException remoteException = null;
        try
        {
          IsInSend = true;
          // When no level was negotiated for this contract, the highest numeric level among all
          // negotiated contracts is used, or Plain when none were negotiated.
          if (!MyEncryptionLevels.TryGetValue(contractId, out var encryptionLevel))
          {
            encryptionLevel = TaltatiaEncryptionLevel.Plain;
            foreach (var value in MyEncryptionLevels.Values)
            {
              if ((int)encryptionLevel < (int)value)
              {
                encryptionLevel = value;
              }
            }
          }

          PacketSendData?.Invoke(contractId, messageNumber, messageType, requestBody,
            MySocket.RemoteGuid, encryptionLevel);
          // Times GetPacket; six times its duration is added to the response timeout, so 50 ms of
          // packing adds 300 ms.
          var responseStopwatch = Stopwatch.StartNew();
          TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse GetPacket contractId={0} messageNumber={1} messageType={2} requestBody={3}",
            contractId, messageNumber, messageType, requestBody != null);
          if ((failMsg = TaltatiaTcpShared.GetPacket(contractId, messageNumber, messageType, requestBody,
                MySocket.RemoteGuid, encryptionLevel, out var requestPacket)) != null)
          {
            return TaltatiaTcpShared.FailExt(failMsg, "SendWithResponse GetPacket failed");
          }

          responseStopwatch.Stop();
          var reqLen = requestPacket.Offset;
          // The base response wait is 90000 ms, or 20000 ms for an alive-contract packet of at
          // most 1000 bytes.
          var maxResponseWaitMilliseconds = 90000;
          if (contractId == TaltatiaTcpShared.AliveContractId && reqLen <= 1000)
          {
            maxResponseWaitMilliseconds = 20000;
          }

          maxResponseWaitMilliseconds += (int)responseStopwatch.ElapsedMilliseconds * 6;
          var receiveWaitsLocal = 0;
          var totalWaitMilliseconds = 0;
          var loopCount = -1;
          var lastAction = "none";
          // Each pass reconnects if needed, resends the whole packet and waits for the answer.
          // From the third pass on, the timeout grows by 5 percent per pass (90000 ms becomes
          // 94500 ms). After 21 passes the send fails with the last action as its message.
          do
          {
            if (loopCount > 0)
            {
              maxResponseWaitMilliseconds = (int)(maxResponseWaitMilliseconds * 1.05);
            }

            loopCount++;
            if (loopCount > 20)
            {
              failMsg = lastAction;
              return TaltatiaTcpShared.FailExt(failMsg, "SendWithResponse ReconnectWithoutDataMaxCount reached");
            }

            lastAction = "before reconnect";
            if ((failMsg = Reconnect(isAlive,
                  messageType == TaltatiaTcpShared.DisconnectMessageType,
                  requestBody?.Data?.Length ?? 0,
                  out isAliveExit)) != null)
            {
              return isAliveExit ? "isAliveExit" :
                TaltatiaTcpShared.FailExt(failMsg, "SendWithResponse Reconnect2 failed fromAlive={0}", isAlive);
            }

            TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse reset packet received contractId={0} messageNumber={1} messageType={2} requestBody={3} requestPacketLen={4}",
              contractId, messageNumber, messageType, requestBody != null, reqLen);
            lock (receiveLock)
            {
              // The handle is reset under receiveLock before sending, so only a packet or close
              // that comes after this point can end the wait.
              receivedPacketWaitHandle.Reset();
            }

            // Restores the offset to the packet length, so every resend starts from the same
            // packet length.
            requestPacket.Offset = reqLen;
            lastAction = "send begin";
            TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse Send contractId={0} messageNumber={1} messageType={2} requestBody={3} requestPacketLen={4}",
              contractId, messageNumber, messageType, requestBody != null, reqLen);
            PacketSend?.Invoke(requestPacket);
            MySocket.SendLoop(requestPacket);
            lastAction = "send end";
            TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse Send Done contractId={0} messageNumber={1} messageType={2} requestBody={3} requestPacketLen={4}",
              contractId, messageNumber, messageType, requestBody != null, reqLen);
            // A disconnect message expects no reply: the contract is released through the client
            // manager, the socket is invalidated and null is returned.
            if (messageType == TaltatiaTcpShared.DisconnectMessageType)
            {
              responseBody = null;
              responseMessageType = 0;
              TaltatiaTcpClientManager.DisconnectContract(contractId, this);
              MySocket?.InvalidateSocket();
              return null;
            }

            // If the connection dropped during the send, wait 50 ms and take another pass, which
            // reconnects and resends.
            if (!IsConnected)
            {
              lastAction = "disconnect after send";
              Thread.Sleep(50);
              continue;
            }

            while (true)
            {
              lastAction = "receive wait begin";
              receiveStopwatch.Restart();
              TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse receiveStart contractId={0} messageNumber={1} messageType={2} requestBody={3} requestPacketLen={4}",
                contractId, messageNumber, messageType, requestBody != null, reqLen);
              var lastReceiveOffset = 0;
              var lastReceiveLimit = 0;
              var receiveWaitLimitMilliseconds = maxResponseWaitMilliseconds;
              // Polls the handle every 1000 ms; each poll counts a receive wait and raises
              // WaitingForResponse.
              while (!receivedPacketWaitHandle.WaitOne(1000))
              {
                receiveWaitsLocal++;
                ReceiveWaits++;
                var receiveOffset = MySocket?.CurrentReceiveOffset ?? 0;
                var receiveLimit = MySocket?.CurrentReceiveLengthLimit ?? 0;
                var receiveElapsedMilliseconds = receiveStopwatch.ElapsedMilliseconds;
                TaltatiaTcpShared.Info("TaltatiaTcpClient.SendWithResponse response waiting waitCount={0} for: contractId={1} messageNumber={2} messageType={3} requestBody={4} requestPacketLen={5} maxResponseWaitMilliseconds={6} receiveElapsedMilliseconds={7} lastReceiveOffset={8} lastReceiveLimit={9} receiveOffset={10} receiveLimit={11}",
                  receiveWaitsLocal, contractId, messageNumber, messageType, requestBody != null, reqLen,
                  receiveWaitLimitMilliseconds, receiveElapsedMilliseconds, lastReceiveOffset, lastReceiveLimit,
                  receiveOffset, receiveLimit);
                // Progress of the socket's receive offset since the last poll extends the limit by
                // 1000 ms, so a large response that is still arriving is not cut off. The first
                // poll with a nonzero offset counts as progress.
                if (lastReceiveOffset != receiveOffset)
                {
                  receiveWaitLimitMilliseconds += 1000;
                }

                lastReceiveOffset = receiveOffset;
                lastReceiveLimit = receiveLimit;
                WaitingForResponse?.Invoke(receiveWaitsLocal, 1000);
                if (IsConnected)
                {
                  // While connected and under the limit, keep waiting. At the limit the socket is
                  // invalidated and the wait ends; a lost connection ends the wait at once.
                  if (receiveElapsedMilliseconds < receiveWaitLimitMilliseconds)
                  {
                    continue;
                  }

                  TaltatiaTcpShared.Fail(
                    "SendWithResponse - Connection receive timeout {0}ms (max={1}ms)",
                    receiveElapsedMilliseconds, receiveWaitLimitMilliseconds);
                  MySocket.InvalidateSocket();
                }

                break;
              }

              lastAction = "receive wait end";
              TaltatiaTcpShared.Info(
                "SendWithResponse - end wait waitCount={0} no lock: receivedContractId={1} contractId={2} receivedMessageNumber={3} messageNumber={4} receivedMessageType={5}",
                receiveWaitsLocal, receivedContractId, contractId, receivedMessageNumber, messageNumber,
                receivedMessageType);
              ReceiveTotalWaitMilliseconds += receiveStopwatch.ElapsedMilliseconds;
              // A disconnect ends this exchange, and the outer loop reconnects and resends the
              // same packet.
              if (!IsConnected)
              {
                lastAction = "disconnect after receive";
                break;
              }

              lock (receiveLock)
              {
                // Message type 3 carries a remote exception, which is decoded here. The finally
                // block below throws it, replacing the string returned here.
                if (receivedMessageType == 3)
                {
                  TaltatiaTcpRemoteException.FromTaltatiaByteArray(receivedBody, out remoteException);
                  receivedBody?.Offset = 0;
                  responseBody = receivedBody;
                  responseMessageType = receivedMessageType;
                  TaltatiaTcpShared.Info("SendWithResponse - remoteException {0}", remoteException);
                  return remoteException.ToString();
                }

                // A reply for another contract or message number is released, counted in
                // InvalidResponses, and the wait restarts with a fresh timer.
                if (receivedContractId != contractId || receivedMessageNumber != messageNumber)
                {
                  TaltatiaTcpShared.Info(
                    "SendWithResponse - invalid message number - receivedContractId={0} contractId={1} receivedMessageNumber={2} messageNumber={3} receivedMessageType={4}",
                    receivedContractId, contractId, receivedMessageNumber, messageNumber, receivedMessageType);
                  InvalidResponses++;
                  TaltatiaByteArray.PutTaltatiaByteArray(receivedBody, true);
                  receivedContractId = 0;
                  receivedMessageNumber = 0;
                  receivedMessageType = 0;
                  receivedBody = null;
                  receivedPacketWaitHandle.Reset();
                  TaltatiaTcpShared.Info("SendWithResponse - invalid message number reset response InvalidResponses={0}",
                    InvalidResponses);
                  lastAction = "invalid response message number";
                  continue;
                }

                // A matching reply resets the pass counter, so the retry limit counts passes that
                // got no valid response.
                loopCount = 0;

                responseBody = receivedBody;
                responseMessageType = receivedMessageType;
                receivedContractId = 0;
                receivedMessageNumber = 0;
                receivedMessageType = 0;
                receivedBody = null;
                // Message type 8 is an interim reply: its body is released, WorkingResponse
                // reports the accumulated wait, and the loop waits again for the final reply.
                if (responseMessageType == 8)
                {
                  TaltatiaByteArray.PutTaltatiaByteArray(responseBody, true);
                  responseBody = null;
                }

                receivedPacketWaitHandle.Reset();
                TaltatiaTcpShared.Info("SendWithResponse - normal reset response");
              }

              if (responseMessageType != 8)
              {
                break;
              }

              var receiveStopwatchElapsedMilliseconds = (int)receiveStopwatch.ElapsedMilliseconds;
              totalWaitMilliseconds += receiveStopwatchElapsedMilliseconds;
              WorkingResponse?.Invoke(totalWaitMilliseconds, receiveStopwatchElapsedMilliseconds);
              lastAction = "working message";
            }

            // Only a connected client ends the outer loop; otherwise wait 50 ms and resend on the
            // next pass.
            if (IsConnected)
            {
              break;
            }

            lastAction += " - disconnected";
            Thread.Sleep(50);
          } while (true);

          return null;
        }
        catch (Exception ex)
        {
          // Any unexpected error clears the outputs, invalidates the socket and is returned as a
          // failure string rather than thrown.
          responseBody = null;
          responseMessageType = 0;
          MySocket?.InvalidateSocket();
          return TaltatiaTcpShared.Fail("SendWithResponse Failed:\r\n{0}", ex);
        }
        finally
        {
          // Restarting aliveStopwatch here makes the alive thread wait another 5000 ms of idle
          // time before its next message.
          aliveStopwatch.Restart();
          IsInSend = false;
          if (remoteException != null)
          {
            RemoteExceptions++;
            // Throwing from finally replaces whatever the try block returned, so a decoded remote
            // exception reaches the caller as an exception and is counted in RemoteExceptions.
            throw remoteException;
          }
        }
      }
      finally
      {
        if (!isAlive)
        {
          IsSendRequest = false;
        }

        Monitor.Exit(SendLock);
      }
    }

    public static CommunicationConfiguration GetSimpleConfiguration(string configType, string configPath = null)
    {
      // In simple mode GetConfiguration either returns one entry or throws, so a missing
      // configuration does not come back as null.
      return GetConfiguration(configType, configPath, true).FirstOrDefault();
    }

    public static List<CommunicationConfiguration> GetConfiguration(string configType, string configPath = null,
      bool simple = false)
    {
      // An empty path falls back to the application base directory; the file read is
      // Communication.xml in that folder.
      if (string.IsNullOrEmpty(configPath))
      {
        configPath = TaltatiaAppDomain.CurrentDomain.BaseDirectory;
      }

      var configFile = Path.Combine(configPath, "Communication.xml");
      var nodes = CommunicationConfiguration.GetConfigurationXmlNodes(configFile, configType);
      var list = new List<CommunicationConfiguration>();
      // Only element nodes become configurations; in simple mode the first one ends the loop.
      foreach (var node in nodes.OfType<XmlElement>())
      {
        var conf = new CommunicationConfiguration(node);
        list.Add(conf);
        if (simple)
        {
          break;
        }
      }

      // Only simple mode treats an empty result as an error; otherwise an empty list is returned.
      if (simple && list.Count == 0)
      {
        throw new TaltatiaTcpClientException(string.Format("Configuration file [{0}] doesn't contains configuration for [{1}].", configFile, configType));
      }

      return list;
    }

    public override string ToString()
    {
      // Reads MySocket once into a local, so a concurrent Disconnect cannot null it between the
      // check and the call.
      var taltatiaTcpSocket = MySocket;
      var remoteEndPoint = "";
      if (taltatiaTcpSocket != null)
      {
        remoteEndPoint = taltatiaTcpSocket.ToStringShort();
      }

      return string.Format("TaltatiaTcpClient Connected={0} Socket={1}", IsConnected,
        remoteEndPoint);
    }

    public string SendWithResponse(byte contractId, TaltatiaByteArray requestBody,
      byte requestMessageType, out TaltatiaByteArray responseBody, out byte responseMessageType)
    {
      // Adapts the endpoint interface's argument order; messageNumber stays at -1, so numbering is
      // automatic.
      return SendWithResponse(out responseBody, out responseMessageType, contractId, requestBody,
        messageType: requestMessageType);
    }

    public ServerAddress GetServerAddress()
    {
      if (MySocket == null)
      {
        return null;
      }

      // Returns null when there is no socket or when its remote endpoint is not an IPEndPoint.
      var remoteEP = MySocket.GetRemoteEndPoint() as IPEndPoint;

      return remoteEP == null ? null : new ServerAddress { Host = remoteEP.Address.ToString(), Port = remoteEP.Port };
    }
  }
}
