/*
 * Opens a client connection to one server for the admin-simple usage and holds the result, while
 * any actual use of the admin feature is rejected. TryConnect hands ServerAddress to
 * TryConnectTcpServer, which gets an endpoint from TaltatiaTcpClientManager, builds a client and
 * initializes its contract. Any exception there is logged, its message is appended to AddressInfo,
 * and null is returned. AdminSimpleUsageProbe is called by the client and the server side before
 * any admin request is processed; it logs a failure and then throws.
 */
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore;

internal static class AdminSimpleUsageProbe
{
    /// <summary>
    /// Returns string only so callers can write "return ThrowIfUsed(...)". It throws
    /// NotSupportedException after logging, and the log carries the request length.
    /// </summary>
    internal static string ThrowIfUsed(string callSite, string? requestData)
    {
        // A null request is reported as length 0.
        int requestLength = requestData?.Length ?? 0;
        string message =
            $"TaltatiaAdminSimple is being used at '{callSite}', but the new Loader does not implement this legacy admin feature yet. " +
            $"The contract is kept only as a compatibility skeleton until we verify the real use-case. RequestLength={requestLength}.";
        TaltatiaTcpShared.Fail(message);
        throw new NotSupportedException(message);
    }
}

public class TaltatiaAdminSimpleConnection
{
    public TaltatiaAdminSimpleTcpClient? TcpAdminSimpleClient;

    public ServerAddress ServerAddress;
    public int AddressCount = 0;
    public string AddressInfo = "";

    public TaltatiaAdminSimpleConnection(ServerAddress server)
    {
        ServerAddress = server;
    }

    public bool TryConnect()
    {
        TcpAdminSimpleClient = null;
        TcpAdminSimpleClient = TryConnectTcpServer(ServerAddress);
        if (TcpAdminSimpleClient != null)
            return true;

        return false;
    }

    public TaltatiaAdminSimpleTcpClient? TryConnectTcpServer(ServerAddress serverAddress)
    {
        try
        {
            // Exceptions from endpoint lookup, client construction or InitializeContract all land
            // in the catch below.
            ITaltatiaEndpoint endpoint = TaltatiaTcpClientManager.GetEndpoint(serverAddress, TaltatiaTcpUsageId.AdminSimple);
            TaltatiaAdminSimpleTcpClient newClient = new(endpoint);
            newClient.InitializeContract();
            return newClient;
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("NonvisualLoaderHelper.TryConnect {0}", ex);
            // Messages accumulate: two failed attempts leave " (first) (second)", since
            // AddressInfo is never reset here.
            AddressInfo += $" ({ex.Message})";
            return null;
        }
    }
}
