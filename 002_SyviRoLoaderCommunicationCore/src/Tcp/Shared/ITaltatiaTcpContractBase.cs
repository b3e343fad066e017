namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    /// <summary> Activation and closing of a contract, on client and server side alike. </summary>
    public interface ITaltatiaTcpContractBase
    {
        bool InitializeContract();

        void DisconnectContract();
    }
}
