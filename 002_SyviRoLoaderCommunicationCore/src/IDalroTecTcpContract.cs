using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary> The loader contract (id 6) over TCP: implemented by the client and by the server side. </summary>
    public interface IDalroTecTcpContract : IDalroTecContract, ITaltatiaTcpContractBase
    {
    }
}
