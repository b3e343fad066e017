/*
 * Server-side listener contract for the admin-simple usage. It keeps one server object and creates
 * a new contract item for each remote connection, and every item shares that object.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Server;

namespace SyviRo.Loader.CommunicationCore;

public class TaltatiaAdminSimpleListenerContract : TaltatiaTcpListenerContract
{
    protected ITaltatiaAdminSimpleContract adminServer;

    public TaltatiaAdminSimpleListenerContract(ITaltatiaAdminSimpleContract adminSimpleServer) : base(TaltatiaTcpUsageId.AdminSimple)
    {
        adminServer = adminSimpleServer;
    }

    public override TaltatiaTcpListenerContractItem GetContractItem(Guid remoteGuid)
    {
        return new TaltatiaAdminSimpleContractItem(this, remoteGuid, adminServer);
    }
}
