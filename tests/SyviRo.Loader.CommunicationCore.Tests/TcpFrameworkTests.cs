/*
 * Exercises the TCP listener framework end to end over loopback. Each test starts a listener for a
 * free port on the shared listener manager, hosting the loader contract around an in-test server.
 * It then connects a client and stops the contract again in a finally block. The in-test server
 * reverses MessageInfo, throws for the "Throw" message type and counts the InitializeContract and
 * DisconnectContract calls, so the tests can tell when the server sees them. Covered are the echo
 * round trip, the raw test message type, reconnect after a dropped socket, remote exceptions and a
 * connect to a contract id the listener does not host.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> The listener framework (manager, listener, connected socket, contract items) with the loader contract. </summary>
public class TcpFrameworkTests
{
    /// <summary> A loader contract server of the test: answers with the request's text reversed, or throws. </summary>
    private sealed class EchoLoaderServer : IDalroTecTcpContract
    {
        /// <summary>
        /// These count the calls the listener makes into the contract, so a fresh initialization
        /// can be told apart from a reused session and a disconnect can be seen arriving.
        /// </summary>
        public int Initialized;
        public int Disconnected;

        public LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData commData)
        {
            // The "Throw" message type raises an exception inside the server so a test can check
            // how it reaches the client.
            if (commData.MessageType == "Throw")
                throw new ApplicationException("server side failure " + commData.MessageInfo);
            return new LoaderCommData { MessageType = "Echo", MessageInfo = new string(commData.MessageInfo.Reverse().ToArray()) };
        }

        /// <summary>
        /// Counts the call and returns true, since the incremented counter is above zero.
        /// </summary>
        public bool InitializeContract() => ++Initialized > 0;

        public void DisconnectContract() => Disconnected++;
    }

    [Fact]
    public void LoaderContractOnTheListenerManager()
    {
        var server = new EchoLoaderServer();
        var contract = new TaltatiaTcpListenerContractLoader(server);
        var port = AppServerFixture.FreePort();
        // The listener manager is one shared instance, so each listener started here is stopped
        // again in the finally block.
        TaltatiaTcpListenerManager.Instance.StartListener("127.0.0.1", port, contract, TaltatiaEncryptionLevel.Symmetric);
        try
        {
            var client = LoaderSharedHelpers.ConnectTcpServer(new LoaderCore.ServerAddress { Host = "127.0.0.1", Port = port });
            Assert.Equal(1, server.Initialized);
            // The text is 5003 characters long; the trailing "end" makes any cut-off or reordering
            // visible in the reversed answer.
            var text = new string('x', 5000) + "end";
            var response = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "Echo", MessageInfo = text });
            Assert.Equal(new string(text.Reverse().ToArray()), response.MessageInfo);

            // The test message types are echoed transformed by the contract item (byte ^ contract id ^ index).
            var tcp = (TaltatiaTcpClient)client.DebugClient;
            var body = TaltatiaByteArray.GetTaltatiaByteArray();
            body.WriteBytes(new byte[] { 10, 20, 30, 40 });
            // A null return means the send succeeded; 6 is the contract id that the xor pattern
            // below uses.
            Assert.Null(tcp.SendWithResponse(out var echo, out var type, 6, body, -1, TaltatiaTcpShared.TestMessageType));
            Assert.Equal(TaltatiaTcpShared.TestMessageType, type);
            // With contract id 6, the bytes 10, 20, 30, 40 come back as 12, 19, 26, 45; only the
            // first four bytes of the echo are compared.
            Assert.Equal(new byte[] { 10 ^ 6, 20 ^ 6 ^ 1, 30 ^ 6 ^ 2, 40 ^ 6 ^ 3 }, echo.Data.Take(4));

            // A dropped connection is made again on the next request and the session goes on.
            tcp.MySocket.InvalidateSocket();
            // The socket was invalidated, so this request reconnects first. ReconnectCount rises
            // to 1 while the server's Initialized stays at 1, so the session is carried over and
            // the contract is not initialized anew.
            Assert.Equal("cba", client.ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "Echo", MessageInfo = "abc" }).MessageInfo);
            Assert.Equal(1, tcp.ReconnectCount);
            Assert.Equal(1, server.Initialized);

            client.DisconnectContract();
            // The server sees the disconnect asynchronously, so the test waits up to 5000 ms for
            // the counter.
            Assert.True(SpinWait.SpinUntil(() => server.Disconnected == 1, 5000));
        }
        finally
        {
            TaltatiaTcpListenerManager.Instance.StopContract(contract);
        }
        // Once the contract is stopped, a new connect to the same port with contract id 6 must
        // fail.
        Assert.ThrowsAny<Exception>(() => new TaltatiaTcpClient().Connect("127.0.0.1", port, false, new byte[] { 6 }));
    }

    [Fact]
    public void RemoteExceptionIsThrownAtTheCaller()
    {
        var contract = new TaltatiaTcpListenerContractLoader(new EchoLoaderServer());
        var port = AppServerFixture.FreePort();
        TaltatiaTcpListenerManager.Instance.StartListener("127.0.0.1", port, contract, TaltatiaEncryptionLevel.SymmetricFast);
        try
        {
            var client = LoaderSharedHelpers.ConnectTcpServer(new LoaderCore.ServerAddress { Host = "127.0.0.1", Port = port });
            var ex = Assert.Throws<TaltatiaTcpRemoteException>(() => client.ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "Throw", MessageInfo = "42" }));
            Assert.Equal("server side failure 42", ex.Message);
            Assert.Equal(typeof(ApplicationException).FullName, ex.RemoteType);
            Assert.Equal(1, client.DebugClient.RemoteExceptions);
            // The connection stays usable after a remote exception.
            Assert.Equal("cba", client.ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "Echo", MessageInfo = "abc" }).MessageInfo);
            client.DisconnectContract();
        }
        finally
        {
            TaltatiaTcpListenerManager.Instance.StopContract(contract);
        }
    }

    [Fact]
    public void ConnectToAPortWithoutTheContractFails()
    {
        var contract = new TaltatiaTcpListenerContractLoader(new EchoLoaderServer());
        var port = AppServerFixture.FreePort();
        TaltatiaTcpListenerManager.Instance.StartListener("127.0.0.1", port, contract, TaltatiaEncryptionLevel.Plain);
        try
        {
            var ex = Assert.Throws<TaltatiaTcpClientException>(() => new TaltatiaTcpClient().Connect("127.0.0.1", port, false, new byte[] { 7 }));
            Assert.Contains("missing contract", ex.Message);
        }
        finally
        {
            TaltatiaTcpListenerManager.Instance.StopContract(contract);
        }
    }
}
