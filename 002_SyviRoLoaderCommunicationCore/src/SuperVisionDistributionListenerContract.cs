/*
 * Registers the supervision-distribution contract id with the TCP listener and creates, for each
 * remote peer GUID, an item that forwards calls to a single shared server object.
 */
using System;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
	public class SuperVisionDistributionListenerContract : TaltatiaTcpListenerContract
	{
		protected ITaltatiaSuperVisionDistributionContract superVisionDistributionServer;

		public SuperVisionDistributionListenerContract(ITaltatiaSuperVisionDistributionContract SuperVisionDistributionServer) : base(TaltatiaTcpShared.SuperVisionDistributionContractId)
		{
			this.superVisionDistributionServer = SuperVisionDistributionServer;
		}

		public override TaltatiaTcpListenerContractItem GetContractItem(Guid remoteGuid)
		{
			return new TaltatiaSupervisionDistributionListenerContractItem(this, remoteGuid, superVisionDistributionServer);
		}
	}
}
