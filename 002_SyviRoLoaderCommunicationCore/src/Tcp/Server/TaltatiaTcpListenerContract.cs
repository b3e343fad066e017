/*
 * Keeps the remote clients registered under one contract id, keyed by remote guid, and routes
 * their alive and data packets to each client's item object. Listeners call OnAliveReceived and
 * OnPacketReceived. Data packets run on the thread pool through dataReceived, which marks the item
 * as busy while its handler runs. OnTestWorking polls those busy markers and sends a bodyless
 * type-8 packet for long-running requests. The item dictionary is guarded by locking itself, and
 * the listener list by locking the list. Both are copied to arrays before any outward calls are
 * made.
 */
using System.Text;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Server;

public class TaltatiaTcpListenerContract
{
    /// <summary>
    /// Compared against the contract id carried by each incoming packet, and stamped into every
    /// packet this contract builds.
    /// </summary>
    public byte ContractId;

    /// <summary>
    /// One item per remote guid. Every read and write locks this dictionary, because registration,
    /// packet handling and polling run on different threads.
    /// </summary>
    [NonSerialized]protected readonly Dictionary<Guid,TaltatiaTcpListenerContractItem> ContractItems = 
        new Dictionary<Guid, TaltatiaTcpListenerContractItem>();

    /// <summary>
    /// Listeners that serve this contract. It is copied under its own lock before use so listener
    /// calls run without holding that lock.
    /// </summary>
    public List<TaltatiaTcpListener> ParentListeners;

    public TaltatiaTcpListenerContract(byte contractId)
    {
        ContractId = contractId;
    }
    
    public void RegisterItem(Guid remoteGuid,TaltatiaTcpListenerContractItem contractItem)
    {        
        // A guid that is already present is reported through Fail. The indexer assignment that
        // follows then replaces the old item instead of throwing the way Add would.
        TaltatiaTcpShared.Info("TaltatiaTcpListenerContract.RegisterItem {0}",remoteGuid);
        lock (ContractItems)
        {
            if(ContractItems.TryGetValue(remoteGuid, out var c)) 
                TaltatiaTcpShared.Fail("TaltatiaTcpListenerContract.RegisterItem Guid {0} is registered yet {1}",
                                    remoteGuid,c);
            ContractItems[remoteGuid] = contractItem;
        }
    }

    public void UnregisterItem(Guid remoteGuid)
    {
        TaltatiaTcpShared.Info("TaltatiaTcpListenerContract.UnregisterItem {0}",remoteGuid);
        lock (ContractItems)
        {
            if(ContractItems.TryGetValue(remoteGuid, out var c))
                ContractItems.Remove(remoteGuid);
            else
                TaltatiaTcpShared.Info("TaltatiaTcpListenerContract.UnregisterItem Guid {0} not found",remoteGuid);
        }
        // Listeners are notified after the dictionary lock is released, so a listener that calls
        // back into this contract cannot deadlock on ContractItems.
        if(ParentListeners != null)
        {
            TaltatiaTcpShared.Info(
                "TaltatiaTcpListenerContract.UnregisterContractItem ParentListener.UnregisterItem Guid={0} ContractId={1}",
                                remoteGuid,ContractId);
            TaltatiaTcpListener[] a;
            lock (ParentListeners)
            {
                a = ParentListeners.ToArray();
            }
            for (int i = 0; i < a.Length; i++)
            {
                a[i].UnregisterContractItem(remoteGuid,ContractId);
            }
        }
    }

    /// <summary>
    /// Returns true only when an alive packet from a registered guid was accepted. Setting stop to
    /// true asks the caller to drop the connection when the item rejects the alive or throws. An
    /// unknown guid or any non-alive type returns false and leaves stop untouched.
    /// </summary>
    public virtual bool OnAliveReceived(TaltatiaTcpConnectedSocket connectedSocket,Guid remoteGuid,
                                        int messageNumber,byte messageType,TaltatiaByteArray body,ref bool stop,
                                        ref TaltatiaByteArray aliveBody)
    {
        TaltatiaTcpListenerContractItem contractItem = null;
        lock (ContractItems)
        {
            ContractItems.TryGetValue(remoteGuid, out contractItem);
        }
        if(contractItem == null) return false;
        
        if(messageType == TaltatiaTcpShared.AliveMessageType)//alive
        {
            if(contractItem != null)
            {
                try
                {
                    TaltatiaTcpShared.Info("Server.contractItem.OnAlive messageNumber={0} contractId={1}",
                        messageNumber,contractItem.ParentContract.ContractId);                    
                    if(!contractItem.OnAlive(connectedSocket,messageNumber, body))
                    {
                        TaltatiaTcpShared.Fail("OnAlive failed");
                        contractItem = null;
                    }
                }
                catch(Exception ex)
                {
                    TaltatiaTcpShared.Fail("OnAlive failed:\r\n{0}", ex);
                    contractItem = null;
                }
            }

            // Reached with a null item only after OnAlive returned false or threw.
            if (contractItem == null) //disconnect
            {
                stop = true;
                return false;
            }
            // A reply body already supplied by the caller is kept. Otherwise one queued body is
            // taken from the item, and the result may be null when its queue is empty.
            if(aliveBody == null)
                aliveBody = contractItem.GetAliveToSendData();
            return true;
        }
        
        return false;
        
    }
    
    /// <summary>
    /// Packets for another contract id or for an unregistered guid are logged and dropped. Valid
    /// ones are handed to the thread pool so the receiving thread is not blocked by the item's
    /// handler.
    /// </summary>
    public virtual void OnPacketReceived(TaltatiaTcpConnectedSocket connectedSocket, Guid remoteGuid, byte contractId, int messageNumber,
                                         byte messageType, TaltatiaByteArray body, TaltatiaEncryptionLevel  encryptionLevel)
    {
        TaltatiaTcpShared.Info(
                              "TaltatiaTcpListenerContract.OnPacketReceived remoteGuid={0} contractId={1} messageNumber={2} messageType={3}",
                              remoteGuid, contractId, messageNumber, messageType);

        if (contractId != ContractId)
        {
            TaltatiaTcpShared.Fail("Invalid ContractId {0}<>{1}", contractId, ContractId);
            return;
        }

        TaltatiaTcpListenerContractItem contractItem = null;
        lock (ContractItems)
        {
            ContractItems.TryGetValue(remoteGuid, out contractItem);
        }

        if (contractItem == null)
        {
            TaltatiaTcpShared.Fail("ContractItem not found {0} {1}",ContractId, remoteGuid.ToString());
            return;
        }

        TaltatiaTcpShared.Info("TaltatiaTcpListenerContract.OnPacketReceived start thread");
        // The arguments travel as objects and are cast back in dataReceived, so their order here
        // must match that method's parameter list.
        TaltatiaSimpleThreadPool.Instance.Start("TaltatiaTcpListenerContract.OnPacketReceived",dataReceived,
                                             contractItem,connectedSocket,remoteGuid,
                                             messageNumber, messageType,body,encryptionLevel);
    }

    /// <summary>
    /// Runs on a pool thread. While the item's handler runs, it records the message number and
    /// starts the stopwatch so OnTestWorking can see the request is in progress. Any exception from
    /// the handler is serialized and sent back as an ExceptionMessageType packet with the same
    /// message number.
    /// </summary>
    private void dataReceived(object contractItemObj,object connectedSocketObj,object remoteGuidObj,object messageNumberObj,
                              object messageTypeObj, object bodyObj, object encryptionLevelObj)
    {
        TaltatiaTcpListenerContractItem contractItem = null;
        try
        {
            TaltatiaTcpShared.Info("TaltatiaTcpListenerContract.dataReceived begin");
            
            contractItem = (TaltatiaTcpListenerContractItem)contractItemObj;
            var connectedSocket = (TaltatiaTcpConnectedSocket )connectedSocketObj;
            var remoteGuid = (Guid )remoteGuidObj;            
            var messageNumber = (int)messageNumberObj;
            var messageType = (byte)messageTypeObj;
            var body = (TaltatiaByteArray)bodyObj;
            var encryptionLevel = (TaltatiaEncryptionLevel )encryptionLevelObj;
            
            // Alive packets are not marked as busy, so they never trigger progress packets.
            if (contractItem != null&&messageType != TaltatiaTcpShared.AliveMessageType)
                lock (contractItem.workingOnReceivedData)
                {
                    contractItem.workingOnMessageNumber = messageNumber;
                    contractItem.workingOnReceivedData.Start();
                    contractItem.workingOnConnectedSocket = connectedSocket;
                }
            
            TaltatiaTcpShared.Info("Server.dataReceived MessageNumber={0} MessageType={1} Body={2}", 
                messageNumber,messageType,body!=null);
            
            try
            {
                contractItem.OnDataReceived(connectedSocket,messageNumber, messageType, body,encryptionLevel);
            }
            catch(Exception ex)
            {
                // The busy marker is cleared before the exception reply is sent. This stops
                // OnTestWorking from sending a progress packet for a request that has already been
                // answered.
                if (contractItem != null&&contractItem.workingOnMessageNumber !=-1)
                    lock (contractItem.workingOnReceivedData)
                    {
                        contractItem.workingOnMessageNumber = -1;
                        contractItem.workingOnReceivedData.Reset();
                    }
                
                TaltatiaByteArray data;
                var error = new TaltatiaTcpRemoteException(ex).ToTaltatiaByteArray(out data);
                // If the exception cannot be serialized or packed, the failure is only logged and
                // no reply is sent.
                if (error != null)
                {
                    error =  TaltatiaTcpShared.FailExt(error,
                        "TaltatiaTcpListenerContract dataReceived Exception sending error:\r\n{0}",ex);
                    return;
                }

                TaltatiaByteArray packet;
                if ((error = TaltatiaTcpShared.GetPacket(
                    ContractId, messageNumber, TaltatiaTcpShared.ExceptionMessageType,data,
                    remoteGuid,encryptionLevel, out packet)) != null)
                {
                    error =  TaltatiaTcpShared.FailExt(error,
                        "TaltatiaTcpListenerContract dataReceived Exception sending packet error:\r\n{0}",ex);
                    return;
                }
                
                connectedSocket.SendBytes(packet, ContractId, messageNumber, TaltatiaTcpShared.ExceptionMessageType);
            }
            
            TaltatiaTcpShared.Info("TaltatiaTcpListenerContract.dataReceived end");
        }
        catch(Exception ex)
        {
            TaltatiaTcpShared.Fail("TaltatiaTcpListenerContract dataReceived error:\r\n{0}",ex);
        }
        finally
        {
            // Runs on every exit path so an item never stays marked busy. The check outside the
            // lock skips locking when the handler's reply path already cleared the marker.
            if (contractItem != null&&contractItem.workingOnMessageNumber!=-1)
                lock (contractItem.workingOnReceivedData)
                {
                    contractItem.workingOnMessageNumber = -1;
                    contractItem.workingOnReceivedData.Reset();
                }
        }
    }


    /// <summary>
    /// For each item whose request has been running at least 4000 ms, sends a bodyless, plain
    /// type-8 packet with that request's message number, then restarts the stopwatch. For example,
    /// work that began at t=0 gets packets at the first polls after 4000 ms and after 8000 ms, and
    /// so on until the marker is cleared.
    /// </summary>
    public void OnTestWorking()
    {
        TaltatiaTcpListenerContractItem[] contractItems;

        lock (ContractItems)
        {
            contractItems = ContractItems.Values.ToArray();
        }

        for (int i = 0; i < contractItems.Length; i++)
        {
            try
            {
                var contractItem = contractItems[i];

                if(contractItem != null)
                    TaltatiaTcpShared.Info(
                        "TaltatiaTcpListenerContract.OnTestWorking i={0} RemoteGuid={1} workingOnMessageNumber={2} workingOnConnectedSocket={3}",
                        i, contractItem.RemoteGuid, contractItem.workingOnMessageNumber,
                        contractItem.workingOnConnectedSocket != null);
                    
                if (contractItem != null && contractItem.workingOnMessageNumber != -1 &&
                    contractItem.workingOnConnectedSocket!=null)
                    lock (contractItem.workingOnReceivedData)
                    {
                        // Checked again under the lock because the request may have finished
                        // between the unlocked check and acquiring the lock.
                        if (contractItem.workingOnMessageNumber != -1 &&
                            contractItem.workingOnReceivedData.ElapsedMilliseconds >= 4000)
                        {
                            string error;
                            TaltatiaByteArray packet;

                            if ((error = TaltatiaTcpShared.GetPacket(
                                   ContractId, contractItem.workingOnMessageNumber,
                                   8,null,
                                   contractItem.RemoteGuid,
                                   TaltatiaEncryptionLevel.Plain, out packet)) != null)
                            {
                                error = TaltatiaTcpShared.FailExt(error,
                                                               "TaltatiaTcpListenerContract TestWorking GetPacket failed");  
                                // A packet build failure skips only this item. The per-item try
                                // block likewise keeps one failing item from stopping the loop.
                                continue;
                            }

                            contractItem.SendBytes(contractItem.workingOnConnectedSocket,
                                packet,
                                contractItem.workingOnMessageNumber,
                                8);
                            
                            contractItem.workingOnReceivedData.Restart();                            
                        }
                    }
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("TaltatiaTcpListenerContract TestWorking failed: {0}", ex);
            }
        }

    }
    
    /// <summary>
    /// Factory for the item created for a new remote guid. Derived contracts override it to supply
    /// their own item type, and the base version returns a plain item tied to this contract.
    /// </summary>
    public virtual TaltatiaTcpListenerContractItem GetContractItem(Guid remoteGuid)
    {
        return new TaltatiaTcpListenerContractItem(this, remoteGuid);
    }

    /// <summary>
    /// Builds an AliveDataReadyMessageType packet with message number 1 and plain encryption, then
    /// hands it to every parent listener for the given guid.
    /// </summary>
    public void SetDataReady(Guid remoteGuid)
    {
        string error;
        TaltatiaByteArray data;
        if ((error = TaltatiaTcpShared.GetPacket(
                ContractId, 1, TaltatiaTcpShared.AliveDataReadyMessageType, null,
                remoteGuid, 
                TaltatiaEncryptionLevel.Plain, out data)) != null)
        {
            error = TaltatiaTcpShared.FailExt(error, "SetDataReady GetPacket failed");
            return;
        }
        
        TaltatiaTcpListener[] listeners;
        lock (ParentListeners)
        {
            listeners = ParentListeners.ToArray();
        }

        for (int i = 0; i < listeners.Length; i++)
        {
            listeners[i].SetDataReady(remoteGuid, data, ContractId, 1,
                                      TaltatiaTcpShared.AliveDataReadyMessageType);
        }
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("ListenerContract Id={0}", ContractId);
        TaltatiaTcpListenerContractItem[] items;
        lock (ContractItems)
        {
            items = ContractItems.Values.ToArray();
        }
        for (int i = 0; i < items.Length; i++)
        {            
            // Each line of an item's text is indented with a tab by turning every line break into
            // a line break followed by a tab, so items appear nested under the contract line.
            sb.Append(("\r\n"+items[i].ToString()).Replace("\r\n","\r\n\t"));
        }
        return sb.ToString();
    }
}
