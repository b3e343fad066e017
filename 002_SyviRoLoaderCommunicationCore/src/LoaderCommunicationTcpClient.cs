/*
 * Sends LoaderCommData requests over a Taltatia TCP endpoint under the loader contract and returns
 * the deserialized reply. Each attempt writes a message-type tag plus the request, sends it
 * through SendWithResponse and reads the reply. It then splits proxy details out of the reply's
 * connection tag and turns a server exception reply into an ApplicationException. Only
 * reconnect-registration failures are retried, with a growing delay; everything else propagates to
 * the caller.
 */
using System;
using System.Threading;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    public class LoaderCommunicationTcpClient : TaltatiaTcpClientContractBase<IDalroTecTcpContract>, IDalroTecTcpContract
    {
        /// <summary>
        /// Total attempts, so at most four retries.
        /// </summary>
        private const int TransientReconnectRegistrationRetryCount = 5;
        /// <summary>
        /// Used by GetServerAddress only when the endpoint reports no address.
        /// </summary>
        private readonly ServerAddress fallbackServerAddress;

        /// <summary>
        /// Null when the endpoint is not a TaltatiaTcpClient.
        /// </summary>
        public TaltatiaTcpClient DebugClient
        {
            get { return this.Endpoint as TaltatiaTcpClient; }
        }

        public LoaderCommunicationTcpClient(ITaltatiaEndpoint endpoint) : this(endpoint, null)
        {
        }

        public LoaderCommunicationTcpClient(ITaltatiaEndpoint endpoint, ServerAddress fallbackServerAddress) : base(endpoint, TaltatiaTcpShared.LoaderContractId)
        {
            this.fallbackServerAddress = fallbackServerAddress;
        }

        /// <summary>
        /// Returns null when no response body arrives. Each retry serializes commData again and
        /// sends it as a new request.
        /// </summary>
        public virtual LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData commData)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    string err;
                    byte respTaltatiaReturnType;

                    TaltatiaByteArray writeByteArray = TaltatiaByteArray.GetTaltatiaByteArray();
                    if ((err = writeByteArray.WriteVarInt(TaltatiaTcpMessageType.ProcessLoaderCommunication)) != null) throw new ApplicationException("ProcessLoaderCommunicationWithResponse WriteEnum failed\r\n--\r\n" + err);
                    if ((err = writeByteArray.WriteTaltatiaByteArraySerializable(commData)) != null) throw new ApplicationException("ProcessLoaderCommunicationWithResponse WriteTaltatiaByteArraySerializable failed\r\n--\r\n" + err);

                    TaltatiaByteArray respByteArray;
                    if ((err = SendWithResponse(writeByteArray, TaltatiaTcpMessageType.ProcessLoaderCommunication, out respByteArray, out respTaltatiaReturnType)) != null) throw new ApplicationException("ProcessLoaderCommunicationWithResponse SendWithResponse failed\r\n--\r\n" + err);

                    LoaderCommData commDataResp = null;
                    if (respByteArray != null && (err = respByteArray.ReadTaltatiaByteArraySerializable(out commDataResp)) != null) throw new ApplicationException("ProcessLoaderCommunicationWithResponse ReadTaltatiaByteArraySerializable failed\r\n--\r\n" + err + "\r\n--\r\n\r\nResponseBody: " + respByteArray.ToString() + "\r\nRequestBody: " + writeByteArray.ToString());
                    if (commDataResp != null)
                    {
                        // Order matters: FromConnectionTag must read the original tag before it is
                        // replaced by the stripped form.
                        commDataResp.ProxyInfo = ProxyInfo.FromConnectionTag(commDataResp.AppServerConnectionTag);
                        commDataResp.AppServerConnectionTag = ProxyInfo.RemoveFromConnectionTag(commDataResp.AppServerConnectionTag);
                    }

                    // A server exception reply becomes an ApplicationException. If its message
                    // matches the reconnect-registration text, the catch below retries it too.
                    if (commDataResp != null && commDataResp.MessageType == "Exception" && commDataResp.MsgException != null) throw new ApplicationException(commDataResp.MsgException.Message, new Exception(commDataResp.MsgException.ExceptionString));

                    return commDataResp;
                }
                catch (ApplicationException ex) when (attempt < TransientReconnectRegistrationRetryCount && IsTransientReconnectRegistrationError(ex))
                {
                    // Delays grow linearly: 250, 500, 750 and 1000 ms after attempts 1 to 4, 2.5 s
                    // in all. The fifth failure propagates because the filter needs attempt < 5,
                    // and non-ApplicationException errors are never retried.
                    int delayMs = attempt * 250;
                    TaltatiaTcpShared.Info("Retrying transient reconnect registration failure attempt={0}/{1} delay={2}ms", attempt, TransientReconnectRegistrationRetryCount - 1, delayMs);
                    System.Threading.Thread.Sleep(delayMs);
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Walks the InnerException chain. It matches, case-insensitively, only when a single
        /// message contains both phrases.
        /// </summary>
        private static bool IsTransientReconnectRegistrationError(Exception exception)
        {
            while (exception != null)
            {
                string message = exception.Message;
                if (!String.IsNullOrWhiteSpace(message)
                    && message.IndexOf("Reconnect failed - Guid=", StringComparison.OrdinalIgnoreCase) >= 0
                    && message.IndexOf("is not registered yet", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                exception = exception.InnerException;
            }

            return false;
        }

        public ServerAddress GetServerAddress()
        {
            ServerAddress serverAddress = this.Endpoint.GetServerAddress();
            if (serverAddress != null)
            {
                return serverAddress;
            }

            if (this.fallbackServerAddress == null)
            {
                return null;
            }

            // Returns a new copy, so callers cannot change the stored fallback.
            return new ServerAddress
            {
                Host = this.fallbackServerAddress.Host,
                Port = this.fallbackServerAddress.Port,
                Uri = this.fallbackServerAddress.Uri
            };
        }

        /// <summary>
        /// Same behavior as ProcessLoaderCommunicationWithResponse, retries included.
        /// </summary>
        public virtual LoaderCommData ProcessDataWithResponse(LoaderCommData commData)
        {
            return ProcessLoaderCommunicationWithResponse(commData);
        }
    }
}
