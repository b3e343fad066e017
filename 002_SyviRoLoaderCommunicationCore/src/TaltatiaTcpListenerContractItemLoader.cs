/*
 * Serves one remote peer on the loader contract. It forwards initialisation and disconnect notices
 * to the shared loader server and handles contract method 1 by reading a LoaderCommData request
 * and passing it to ProcessLoaderCommunicationWithResponse. It writes the answer into the reply
 * body, marking certain response types as multi-part.
 */
using System;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;


namespace SyviRo.Loader.CommunicationCore
{
	public class TaltatiaTcpListenerContractItemLoader : TaltatiaTcpListenerContractItem
	{
		protected IDalroTecTcpContract loaderServer;

		public TaltatiaTcpListenerContractItemLoader(TaltatiaTcpListenerContract parentContract, Guid remoteGuid, IDalroTecTcpContract loaderServer) : base(parentContract, remoteGuid)
		{
			this.loaderServer = loaderServer;
		}

		public override bool OnInitialize()
		{
			loaderServer.InitializeContract();
			return base.OnInitialize();
		}

		public override void OnDisconnect()
		{
			loaderServer.DisconnectContract();
			base.OnDisconnect();
		}

		public override bool OnDataReceived(TaltatiaTcpConnectedSocket connectedSocket, int messageNumber, ref byte messageType, TaltatiaByteArray body, TaltatiaEncryptionLevel encryptionLevel, int contractMethodInt, out TaltatiaByteArray retBody)
		{
			// Base handling comes first; unhandled requests fall through to the method switch.
			var ret = base.OnDataReceived(connectedSocket, messageNumber, ref messageType, body, encryptionLevel, contractMethodInt, out retBody);

			if (messageType == TaltatiaTcpMessageType.Request && ret == false)
			{
				switch (contractMethodInt)
				{
					case 1:
						TaltatiaTcpShared.Info("TaltatiaTcpListenerContractItemLoader.OnDataReceived ProcessLoaderCommunicationWithResponse");
						string exceptionText;

						if ((exceptionText = body.ReadTaltatiaByteArraySerializable(out LoaderCommData loaderCommData)) != null)
						{ throw new ApplicationException(@"TaltatiaTcpListenerContractLoader.OnPacketReceived ProcessLoaderCommunicationWithResponse request read error" + "\r\n--\r\n" + exceptionText); }

						var loaderCommDataRet = loaderServer.ProcessLoaderCommunicationWithResponse(loaderCommData);

						if (loaderCommDataRet != null)
						{
							TaltatiaTcpShared.Info("TaltatiaTcpListenerContractItemLoader.ProcessLoaderCommunicationWithResponse request={0} response={1}", loaderCommData.MessageType, loaderCommDataRet.MessageType);

						// These six response types switch the reply to MultipleResponses, which
						// the caller sees through the ref messageType parameter; a null response
						// keeps the original type.
						if (loaderCommDataRet.MessageType == "DownloadFile"
							|| loaderCommDataRet.MessageType == "WinLoaderFile"
							|| loaderCommDataRet.MessageType == "CommInfoAccepted"
							|| loaderCommDataRet.MessageType == "ClientInfoAccepted"
							|| loaderCommDataRet.MessageType == "CommunicationServiceInfoAccepted"
							|| loaderCommDataRet.MessageType == "WinLoaderInfoAccepted")
							{ messageType = TaltatiaTcpMessageType.MultipleResponses; }
						}

						retBody = TaltatiaByteArray.GetTaltatiaByteArray(-1);
						// Serialization errors, like read errors above, are thrown instead of
						// being returned as false.
						if ((exceptionText = retBody.WriteTaltatiaByteArraySerializable(loaderCommDataRet)) != null)
						{ throw new ApplicationException(@"TaltatiaTcpListenerContractLoader.OnPacketReceived ProcessLoaderCommunicationWithResponse response write error" + "\r\n--\r\n" + exceptionText); }
						return true;

					default:
						// Unknown method numbers are logged and reported as unhandled by returning
						// false.
						TaltatiaTcpShared.Fail("TaltatiaTcpListenerContractLoader.OnPacketReceived Unknown Method {0}", contractMethodInt);
						return false;
				}
			}

			return ret;
		}
	}
}
