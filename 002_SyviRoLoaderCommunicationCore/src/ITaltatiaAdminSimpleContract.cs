using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary> The simple admin contract (<see cref="TaltatiaTcpUsageId.AdminSimple" />): one string in, one out. </summary>
    public interface ITaltatiaAdminSimpleContract : ITaltatiaTcpContractBase
    {
        string ProcessCommunicationWithResponse(string commData, TaltatiaTcpConnectedSocket connectedSocket);
    }

    /// <summary> Method ids of the simple admin contract. </summary>
    public static class TaltatiaAdminSimpleContract
    {
        public const int ProcessCommunicationWithResponse_Method = 1;
    }

    /// <summary> The supervision distribution contract (id 12). </summary>
    public interface ITaltatiaSuperVisionDistributionContract : ITaltatiaTcpContractBase
    {
        SuperVisionDistributionCommData ProcessCommunicationWithResponse(SuperVisionDistributionCommData commData, TaltatiaTcpConnectedSocket connectedSocket);
    }
}
