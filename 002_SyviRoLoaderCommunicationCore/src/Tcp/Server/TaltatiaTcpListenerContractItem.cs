/*
 * Holds the server-side state of one remote guid within a contract: activity timestamps, a queue
 * of bodies to return on alive replies, and a busy marker for the request being handled. The
 * five-argument OnDataReceived echoes test packets or reads a varint method number and passes it
 * to the overridable seven-argument overload. That overload answers method 101 with the result of
 * OnInitialize and method 102 by disconnecting. Replies are packed with the parent contract id,
 * and once OnDisconnect has cleared ParentContract, data handling and SendBytes stop working.
 */
using System.Diagnostics;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Server;

public class TaltatiaTcpListenerContractItem
{
    /// <summary>
    /// Bodies come out first in, first out, one per alive reply, through GetAliveToSendData.
    /// </summary>
    [NonSerialized] private Queue<TaltatiaByteArray> aliveToSendData = new Queue<TaltatiaByteArray>();
    public TaltatiaTcpListenerContract ParentContract;
    public Guid RemoteGuid;
    public DateTime LastCommunication = DateTime.Now;
    public DateTime LastContractCommunication = DateTime.Now;
    public DateTime LastAliveCommunication = DateTime.Now;
    /// <summary>
    /// The three working-on fields form the busy marker read by OnTestWorking. Message number -1
    /// means idle, and all three are changed only while holding the stopwatch lock.
    /// </summary>
    internal TaltatiaTcpConnectedSocket workingOnConnectedSocket;
    internal int workingOnMessageNumber = -1;
    internal Stopwatch workingOnReceivedData = new Stopwatch();
    
    public TaltatiaTcpListenerContractItem(TaltatiaTcpListenerContract parentContract, Guid remoteGuid)
    {
        ParentContract = parentContract;
        RemoteGuid = remoteGuid;
    }
    
    public virtual bool OnAlive(TaltatiaTcpConnectedSocket connectedSocket,int messageNumber, TaltatiaByteArray body)
    {
        LastAliveCommunication = DateTime.Now;
        LastCommunication = DateTime.Now;
        return true;
    }

    public virtual bool OnInitialize()
    {
        return true;
    }

    /// <summary>
    /// ParentContract is cleared before unregistering, so a repeated call does nothing and later
    /// sends on this item throw instead of using a detached contract.
    /// </summary>
    public virtual void OnDisconnect()
    {
        var parentContract = ParentContract;
        ParentContract = null;
        if (parentContract != null)
        {
            TaltatiaTcpShared.Info("TaltatiaTcpListenerContractItem.OnDisconnect ParentContract.UnregisterItem {0}",
                RemoteGuid);
            parentContract.UnregisterItem(RemoteGuid);
        }
    }

    /// <summary>
    /// Returns whether a reply packet should be sent. messageType is passed by ref so overrides can
    /// change the reply type. For method 101 the reply is a one-byte body holding the bool from
    /// OnInitialize. Method 102 disconnects and returns false, so no reply is sent.
    /// </summary>
    public virtual bool OnDataReceived(TaltatiaTcpConnectedSocket connectedSocket, int messageNumber, ref byte messageType,
                                       TaltatiaByteArray body, TaltatiaEncryptionLevel encryptionLevel,int contractMethodInt,
                                       out TaltatiaByteArray retBody)
    {
        retBody = null;

        if (messageType == TaltatiaTcpShared.BaseMessageType && contractMethodInt == 101)
        {
            TaltatiaTcpShared.Info("TaltatiaTcpListenerContractItem.OnDataReceived InitializeContract");
            var result = OnInitialize();
            retBody = TaltatiaByteArray.GetTaltatiaByteArray(1);
            string error;
            if ((error = retBody.WriteBool(result)) != null)
                throw new ApplicationException("TaltatiaTcpListenerContractLoader.OnPacketReceived ConnectLoader result write error\r\n--\r\n" + error);
            return true;
        }
        if (messageType == TaltatiaTcpShared.DisconnectMessageType && contractMethodInt == 102)
        {
            TaltatiaTcpShared.Info("TaltatiaTcpListenerContractItem.OnDataReceived DisconnectContract");
            OnDisconnect();
            return false;
        }
                                                              
        return false;
    }

    /// <summary>
    /// XORs every byte up to LengthLimit with the contract id and with the low byte of its index.
    /// For example, contract 5 turns byte 0x10 at index 3 into 0x10^5^3 = 0x16. Running it twice
    /// restores the data. Offset is set to LengthLimit, which marks the whole buffer as filled.
    /// </summary>
    public static void CreateTestData(TaltatiaByteArray body,byte contractId)
    {
        for (int i = 0; i < body.LengthLimit; i++)
        {                        
            body.Data[i] ^= contractId;                        
            body.Data[i] ^= (byte)(i & 0xFF);
        }
        body.Offset = body.LengthLimit;
    }
    
    public virtual void OnDataReceived(TaltatiaTcpConnectedSocket connectedSocket, int messageNumber, byte messageType,
                                       TaltatiaByteArray body, TaltatiaEncryptionLevel encryptionLevel)
    {
        LastContractCommunication = DateTime.Now;
        LastCommunication = DateTime.Now;
        if(ParentContract == null)
        {
            TaltatiaTcpShared.Fail("TaltatiaTcpListenerContractItem.OnDataReceived ParentContract is null. connectedSocket={0}",connectedSocket);
            return;
        }

        // Test types 123 and 124 are transformed in place and sent back with the same type and
        // message number.
        if (messageType == 123 || messageType == 124)
        {
            CreateTestData(body, ParentContract.ContractId);
            TaltatiaByteArray packet;
            TaltatiaTcpShared.GetPacket(ParentContract.ContractId, messageNumber,
                messageType, body, RemoteGuid, encryptionLevel,out packet);

            SendBytes(connectedSocket, packet, messageNumber, messageType);

            LastContractCommunication = DateTime.Now;
            LastCommunication = DateTime.Now;
            return;
        }

        TaltatiaTcpShared.Info(
            "TaltatiaTcpListenerContractItem OnDataReceived messageNumber={0} messageType={1} body={2} encryptionLevel={3}",
            messageNumber, messageType, body != null, encryptionLevel);

        if (messageType == TaltatiaTcpShared.BaseMessageType || messageType == TaltatiaTcpShared.BaseNonGZipMessageType ||
            messageType == TaltatiaTcpShared.DisconnectMessageType)
        {
            string error;
            // The method number is read as a varint from the current body position, which leaves
            // the body positioned at the method's arguments for the overload.
            if ((error = body.ReadVarInt(out int contractMethodInt)) != null)
                throw new ApplicationException(
                    "TaltatiaTcpListenerContractLoader.OnPacketReceived contractMethodInt read error\r\n--\r\n" + error);
            
            TaltatiaTcpShared.Info(
                "TaltatiaTcpListenerContractItem OnDataReceived contractMethodInt={0}",
                contractMethodInt);
            
            TaltatiaByteArray retBody;
            var sendData = OnDataReceived(connectedSocket, messageNumber, ref messageType, body,encryptionLevel,contractMethodInt,
                out retBody);
            
            int retBodyOffset = 0;
            if (retBody != null)
                retBodyOffset = retBody.Offset;
            TaltatiaTcpShared.Info(
                "TaltatiaTcpListenerContractItem OnDataReceived response messageNumber={0} messageType={1} " +
                                "retBody={2} {3} encryptionLevel={4} sendData={5}",
                                messageNumber, messageType, retBody!=null,retBodyOffset, encryptionLevel,
                                sendData);
            if (sendData)
            {
                TaltatiaByteArray packet;
                if ((error = TaltatiaTcpShared.GetPacket(
                        ParentContract.ContractId, messageNumber, messageType,retBody,
                        RemoteGuid,encryptionLevel, out packet)) != null)
                    throw new ApplicationException(
                        "TaltatiaTcpListenerContractLoader.OnPacketReceived GetPacket response write error\r\n--\r\n" + error);
                
                // The busy marker is cleared before the reply goes out so OnTestWorking does not
                // send a progress packet after the answer.
                if (workingOnMessageNumber != -1)
                    lock (workingOnReceivedData)
                    {
                        workingOnMessageNumber = -1;
                        workingOnReceivedData.Reset();
                    }
                
                connectedSocket.SendBytes(packet, ParentContract.ContractId, messageNumber, messageType);
            }            
            
            LastContractCommunication = DateTime.Now;
            LastCommunication = DateTime.Now;
        }
        
    }

    /// <summary>
    /// Returns null when nothing is queued, and otherwise removes and returns the oldest body.
    /// </summary>
    public TaltatiaByteArray GetAliveToSendData()
    {
        TaltatiaByteArray aliveBody = null;
        lock (aliveToSendData)
        {
            if (aliveToSendData.Count > 0)
                aliveBody = aliveToSendData.Dequeue();
        }

        return aliveBody;
    }

    public void PutAliveToSendData(TaltatiaByteArray aliveBody)
    {
        lock (aliveToSendData)
            aliveToSendData.Enqueue(aliveBody);
    }

    /// <summary>
    /// Throws once the item has been disconnected, because the contract id needed to send is no
    /// longer available.
    /// </summary>
    public void SendBytes(TaltatiaTcpConnectedSocket connectedSocket , TaltatiaByteArray packet, int messageNumber, byte messageType)
    {
        if(ParentContract == null)
            throw new ApplicationException(TaltatiaTcpShared.Fail(
                "TaltatiaTcpListenerContractItem.SendBytes ParentContract is null. connectedSocket={0}",
                                            connectedSocket));
        connectedSocket.SendBytes(packet, ParentContract.ContractId, messageNumber, messageType);
    }
    
    /// <summary>
    /// id is only logged. After a disconnect, ParentContract is null, so the call does nothing.
    /// </summary>
    public void SetDataReady(string id)
    {

        TaltatiaTcpShared.Info("TaltatiaTcpListenerContractItem SetDataReady id={0} remoteGuid={1}",id,RemoteGuid);        
        ParentContract?.SetDataReady(RemoteGuid);        
    }

    public override string ToString()
    {
        return $"ListenerContractItem RemoteGuid={RemoteGuid}";
    }
}
