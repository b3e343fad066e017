/*
 * Handles one remote connection on the server side of the admin-simple contract. Initialize and
 * disconnect are forwarded to the shared server object before the base class handles them.
 * Incoming data goes to the base class first; only a request it does not handle is matched against
 * the single known method. For that method the request string is read, and then the usage probe
 * throws.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore;

public class TaltatiaAdminSimpleContractItem : TaltatiaTcpListenerContractItem
{
    protected ITaltatiaAdminSimpleContract adminSimpleServer;

    public TaltatiaAdminSimpleContractItem(TaltatiaTcpListenerContract parentContract, Guid remoteGuid, ITaltatiaAdminSimpleContract AdminSimpleServer)
        : base(parentContract, remoteGuid)
    {
        adminSimpleServer = AdminSimpleServer;
    }

    public override bool OnInitialize()
    {
        // The server object is initialized before the base item, so a failure here stops base
        // initialization.
        adminSimpleServer.InitializeContract();
        return base.OnInitialize();
    }

    public override void OnDisconnect()
    {
        // The server object is released first, then the base tears down the connection.
        adminSimpleServer.DisconnectContract();
        base.OnDisconnect();
    }

    public override bool OnDataReceived(TaltatiaTcpConnectedSocket connectedSocket, int messageNumber, ref byte messageType, TaltatiaByteArray body, TaltatiaEncryptionLevel encryptionLevel, int contractMethodInt, out TaltatiaByteArray retBody)
    {
        // The base may also change messageType through the ref parameter, and the check below uses
        // the updated value.
        bool result = base.OnDataReceived(connectedSocket, messageNumber, ref messageType, body, encryptionLevel, contractMethodInt, out retBody);
        if (messageType == TaltatiaTcpMessageType.Typ_Request && result == false)
        {
            if (contractMethodInt == TaltatiaAdminSimpleContract.ProcessCommunicationWithResponse_Method)
            {
                TaltatiaTcpShared.Info("TaltatiaAdminSimpleContractItem.OnDataReceived ProcessCommunicationWithResponse");
                // ReadString returns null on success or an error text, which is turned into an
                // exception.
                string? opError = body.ReadString(out string commData, 0);
                if (opError != null)
                    throw new ApplicationException("AgentTcpListenerContractItem.OnPacketReceived ProcessCommunicationWithResponse request read error\r\n--\r\n" + opError);

                // Throws here, so the call to the server object and the response writing below do
                // not run.
                AdminSimpleUsageProbe.ThrowIfUsed("TaltatiaAdminSimpleContractItem.OnDataReceived", commData);
                string response = adminSimpleServer.ProcessCommunicationWithResponse(commData, connectedSocket);
                if (response != null)
                    TaltatiaTcpShared.Info("AgentTcpListenerContractItem.ProcessCommunicationWithResponse request={0} response={1}", commData, response);

                retBody = TaltatiaByteArray.GetTaltatiaByteArray(-1);
                opError = retBody.WriteString(response, 0);
                if (opError != null)
                    throw new ApplicationException("AgentTcpListenerContractItem.OnPacketReceived ProcessCommunicationWithResponse response write error\r\n--\r\n" + opError);

                return true;
            }

            // Any other method number in an unhandled request is logged and reported as not
            // handled.
            TaltatiaTcpShared.Fail("ServiceTcpListenerContractItem.OnPacketReceived Unknown Method {0}", contractMethodInt);
            return false;
        }

        // Non-request messages, and requests the base handled, return the base result unchanged.
        return result;
    }
}
