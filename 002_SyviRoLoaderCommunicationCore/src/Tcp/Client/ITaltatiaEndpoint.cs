using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Client
{
    /// <summary>
    /// Transport of a client contract: <see cref="TaltatiaTcpClient" /> (TCP) or
    /// <see cref="TaltatiaHttpClient" /> (address with a uri).
    /// </summary>
    public interface ITaltatiaEndpoint
    {
        event TaltatiaTcpClient.ReconnectingDelegate Reconnecting;
        event TaltatiaTcpClient.ReconnectedDelegate Reconnected;
        event TaltatiaTcpClient.WaitingForResponseDelegate WaitingForResponse;
        event TaltatiaTcpClient.AliveReceivedDelegate AliveReceived;
        event TaltatiaTcpClient.PacketReceivedDelegate PacketReceived;
        event TaltatiaTcpClient.PacketReceivedDataDelegate PacketReceivedData;
        event TaltatiaTcpClient.PacketSendDataDelegate PacketSendData;
        event TaltatiaTcpClient.PacketSendDelegate PacketSend;
        event TaltatiaTcpClient.ApplicationTerminatedDelegate ApplicationTerminated;

        bool IsConnected { get; }

        /// <summary> Returns null on success, else the error text. </summary>
        string SendWithResponse(byte contractId, TaltatiaByteArray requestBody, byte requestMessageType, out TaltatiaByteArray responseBody, out byte responseMessageType);

        ServerAddress GetServerAddress();
    }
}
