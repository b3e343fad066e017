/*
 * Registers the loader contract id and creates, for each remote GUID, a loader item that shares
 * one loader server.
 */
using System;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
	public class TaltatiaTcpListenerContractLoader : TaltatiaTcpListenerContract
	{
		protected IDalroTecTcpContract loaderServer;

		public TaltatiaTcpListenerContractLoader(IDalroTecTcpContract loaderServer) : base(TaltatiaTcpShared.LoaderContractId)
		{
			this.loaderServer = loaderServer;
		}

		public override TaltatiaTcpListenerContractItem GetContractItem(Guid remoteGuid)
		{
			return new TaltatiaTcpListenerContractItemLoader(this, remoteGuid, loaderServer);
		}
	}
}
