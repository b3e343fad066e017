using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore;

/// <summary>
/// Client side of the admin-simple contract. Construction registers it for the admin-simple usage.
/// Its one contract method only calls the usage probe, which throws, so no request is ever sent.
/// </summary>
public class TaltatiaAdminSimpleTcpClient : TaltatiaTcpClientContractBase<ITaltatiaAdminSimpleContract>, ITaltatiaAdminSimpleContract
{
    public TaltatiaAdminSimpleTcpClient(ITaltatiaEndpoint endpoint)
        : base(endpoint, TaltatiaTcpUsageId.AdminSimple)
    {
    }

    public string ProcessCommunicationWithResponse(string commData, TaltatiaTcpConnectedSocket connectedSocket)
    {
        return AdminSimpleUsageProbe.ThrowIfUsed("TaltatiaAdminSimpleTcpClient.ProcessCommunicationWithResponse", commData);
    }
}
