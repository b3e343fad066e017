using System.Collections.Generic;
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Server
{
    /// <summary>
    /// Server side of a contract: the subclass names its configuration type (the
    /// connectionSettings of Communication.xml) and its listener contract; StartListen registers
    /// the contract on every configured address through <see cref="TaltatiaTcpListenerManager" />.
    /// </summary>
    public abstract class TaltatiaCommunicationTcpServer : ITaltatiaTcpContractBase
    {
        private TaltatiaTcpListenerContract listenerContract;

        protected abstract string getConfigType();

        protected abstract TaltatiaTcpListenerContract getTcpListenerContract();

        /// <summary> Listens on the connectionSettings of <see cref="getConfigType" /> in Communication.xml (folder configPath, default the domain base directory). </summary>
        public virtual void StartListen(string configPath = null)
        {
            StartListen(TaltatiaTcpClient.GetConfiguration(getConfigType(), configPath));
        }

        public virtual void StartListen(List<CommunicationConfiguration> configurations)
        {
            listenerContract ??= getTcpListenerContract();
            foreach (var conf in configurations)
                TaltatiaTcpListenerManager.Instance.StartListener(conf, listenerContract);
        }

        public virtual void StopListen()
        {
            var contract = listenerContract;
            listenerContract = null;
            if (contract != null)
                TaltatiaTcpListenerManager.Instance.StopContract(contract);
        }

        /// <summary> A client activated the contract (method 101). </summary>
        public virtual bool InitializeContract()
        {
            return true;
        }

        /// <summary> A client closed the contract (method 102). </summary>
        public virtual void DisconnectContract()
        {
        }
    }
}
