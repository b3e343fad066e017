/*
 * Handles one remote peer's connection for the supervision-distribution contract. It tells the
 * shared server about initialisation and disconnects, and it answers contract method 1 by
 * deserialising the request, calling ProcessCommunicationWithResponse and serialising the result
 * into the reply body.
 */
using System;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
	public class TaltatiaSupervisionDistributionListenerContractItem : TaltatiaTcpListenerContractItem
	{
		protected ITaltatiaSuperVisionDistributionContract superVisionDistributionServer;

		public TaltatiaSupervisionDistributionListenerContractItem(TaltatiaTcpListenerContract parentContract, Guid remoteGuid, ITaltatiaSuperVisionDistributionContract SuperVisionDistributionServer) : base(parentContract, remoteGuid)
		{
			this.superVisionDistributionServer = SuperVisionDistributionServer;
		}

		public override bool OnInitialize()
		{
			// The server is informed before the base initialisation runs, and its result is
			// returned unchanged.
			superVisionDistributionServer.InitializeContract();
			return base.OnInitialize();
		}

		public override void OnDisconnect()
		{
			superVisionDistributionServer.DisconnectContract();
			base.OnDisconnect();
		}

		public override bool OnDataReceived(TaltatiaTcpConnectedSocket connectedSocket, int messageNumber, ref byte messageType, TaltatiaByteArray body, TaltatiaEncryptionLevel encryptionLevel, int contractMethodInt, out TaltatiaByteArray retBody)
		{
			// The base class gets the first chance to handle the message; only a request it did
			// not handle is dispatched here.
			var ret = base.OnDataReceived(connectedSocket, messageNumber, ref messageType, body, encryptionLevel, contractMethodInt, out retBody);

			if (messageType == TaltatiaTcpMessageType.Request && ret == false)
			{
				switch (contractMethodInt)
				{
					case 1:
						TaltatiaTcpShared.Info("ServiceTcpListenerContractItem.OnDataReceived ProcessCommunicationWithResponse");
						string exceptionText;

						if ((exceptionText = body.ReadTaltatiaByteArraySerializable<SuperVisionDistributionCommData>(out var loaderCommData)) != null)
						{ throw new ApplicationException(@"AgentTcpListenerContractItem.OnPacketReceived ProcessCommunicationWithResponse request read error" + "\r\n--\r\n" + exceptionText); }

						// The connected socket is passed as well, so the server can see which
						// connection sent the request.
						var loaderCommDataRet = superVisionDistributionServer.ProcessCommunicationWithResponse(loaderCommData, connectedSocket);

						if (loaderCommDataRet != null)
						{
							TaltatiaTcpShared.Info("AgentTcpListenerContractItem.ProcessCommunicationWithResponse request={0} response={1}", loaderCommData.MessageType, loaderCommDataRet.MessageType);
						}

						// The reply is written even when the server returned null, passing null to
						// the serializer.
						retBody = TaltatiaByteArray.GetTaltatiaByteArray(-1);
						if ((exceptionText = retBody.WriteTaltatiaByteArraySerializable<SuperVisionDistributionCommData>(loaderCommDataRet)) != null)
						{ throw new ApplicationException(@"AgentTcpListenerContractItem.OnPacketReceived ProcessCommunicationWithResponse response write error" + "\r\n--\r\n" + exceptionText); }
						return true;

					default:
						// An unknown method number is logged as a failure, and false reports the
						// request as unhandled.
						TaltatiaTcpShared.Fail("ServiceTcpListenerContractItem.OnPacketReceived Unknown Method {0}", contractMethodInt);
						return false;
				}
			}

			return ret;
		}
	}
}
