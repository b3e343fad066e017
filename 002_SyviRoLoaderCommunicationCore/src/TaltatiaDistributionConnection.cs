/*
 * Connects to one of several distribution servers over TCP and uses that connection to fetch file
 * lists, check for patch files and download files in blocks. Every request goes through
 * OpenConnectionAndCommunicate. On the first call it connects via TryConnect; on later calls it
 * pings the known server first, and it sends each request under a single lock. When a call fails,
 * a low-priority background thread drops the current contract and walks the server list again,
 * replacing TcpDistributionClient and ServerAddress with the first server that accepts. Requests
 * are small XML documents whose attributes sit on a Root element. Downloads repeat requests with a
 * growing offset until the size announced in the first reply has arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Client;


namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Holds the connection state that TryConnect, OpenConnectionAndCommunicate and the correction
    /// thread read and replace: the client, the chosen address, the diagnostic address text and two
    /// flags. OpenConnectionAndCommunicate and the correction thread change these under locker.
    /// TryConnect and TryConnectTcpServer are public and write them without taking the lock when
    /// called directly.
    /// </summary>
    public class TaltatiaDistributionConnection : IDisposable
    {
        /// <summary>
        /// Server candidates in priority order: each connect pass tries them front to back and
        /// stops at the first that accepts. A null list or a null entry makes TryConnect throw.
        /// </summary>
        private readonly IReadOnlyList<ServerAddress> servers;

        /// <summary>
        /// Current contract client. It is null until a connect succeeds, while the correction
        /// thread is reconnecting, and after a correction pass that found no server.
        /// </summary>
        public TaltatiaSuperVisionDistributionClient TcpDistributionClient;
        /// <summary>
        /// Address of the connected server; set only by a successful TryConnectTcpServer or by the
        /// correction thread. OpenConnectionAndCommunicate treats null as never connected and takes
        /// the TryConnect path instead of the ping check.
        /// </summary>
        public ServerAddress ServerAddress;
        /// <summary>
        /// Diagnostic text listing the tried addresses, each preceded by CRLF; it is appended to
        /// the 'Server is not available' message.
        /// </summary>
        public string AddressInfo = "";
        /// <summary>
        /// Number of addresses tried in the last TryConnect pass, counting the one that succeeded;
        /// the correction thread sets it to 1.
        /// </summary>
        public int AddressCount;
        /// <summary>
        /// True once a contract was initialized. It decides whether OpenConnectionAndCommunicate
        /// must call TryConnect on the ping path and whether Dispose disconnects. It returns to
        /// false only through Dispose or through a failed TryConnect result assigned in
        /// OpenConnectionAndCommunicate.
        /// </summary>
        private bool connectDone;
        /// <summary>
        /// Set while a correction thread is replacing the connection, so another correction thread
        /// that gets the lock in between skips its own reconnect.
        /// </summary>
        private bool correctConnectionRunning;

        /// <summary>
        /// Serializes requests and the reconnect done by correction threads, so a request never
        /// runs while the client is being swapped by a correction thread.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Only stores the list; no connection is made until the first request or an explicit
        /// TryConnect.
        /// </summary>
        public TaltatiaDistributionConnection(IReadOnlyList<ServerAddress> servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// Makes up to four passes over the server list and returns true at the first server whose
        /// contract initializes, or false if every pass fails. Each pass first clears the client,
        /// address and count, so after a false return TcpDistributionClient and ServerAddress are
        /// null. Example: with servers A and B both refusing, eight connect attempts are made.
        /// AddressInfo then ends as CRLF, CRLF A, CRLF B from the last pass.
        /// </summary>
        public bool TryConnect()
        {
            for (int attemptIndex = 0; attemptIndex < 4; attemptIndex++)
            {
                // Reset at the start of every pass so a failed pass cannot leave the client or
                // address of an earlier attempt behind.
                TcpDistributionClient = null;
                ServerAddress = null;
                AddressInfo = "\r\n";
                AddressCount = 0;

                var addressInfo = new StringBuilder(AddressInfo);

                // The null check sits inside the loop, after the fields were reset, so even a null
                // list leaves the connection state cleared before the exception is thrown.
                if (servers == null)
                {
                    throw new System.ApplicationException("servers is null");
                }

                foreach (ServerAddress serverAddress in servers)
                {
                    if (serverAddress == null)
                    {
                        throw new System.ApplicationException("server is null");
                    }

                    // The address goes into the diagnostic text before the attempt, so the
                    // successful server is the last one listed.
                    addressInfo.Append("\r\n").Append(serverAddress);
                    AddressCount++;

                    // TryConnectTcpServer returns null on any failure, which moves the loop on to
                    // the next server.
                    TcpDistributionClient = TryConnectTcpServer(serverAddress);
                    if (TcpDistributionClient != null)
                    {
                        // Saved here because the early return skips the assignment after the loop.
                        AddressInfo = addressInfo.ToString();
                        return true;
                    }
                }

                // Replaces whatever TryConnectTcpServer appended to the field during this pass
                // with the plain address list built by this pass.
                AddressInfo = addressInfo.ToString();
            }

            return false;
        }

        /// <summary>
        /// Builds a client for the endpoint resolved from this address and contract type, then
        /// initializes the contract. Only when both succeed does it record the address and mark the
        /// connection done. Any exception is logged, its message is appended to AddressInfo and
        /// null is returned, so callers read null as 'try the next server'.
        /// </summary>
        public TaltatiaSuperVisionDistributionClient TryConnectTcpServer(ServerAddress serverAddress)
        {
            try
            {
                // A constructor or InitializeContract failure is caught below, leaving
                // ServerAddress and connectDone untouched.
                var tcpClient = new TaltatiaSuperVisionDistributionClient(TaltatiaTcpClientManager.GetEndpoint(serverAddress, TaltatiaTcpMessageType.SuperVisionDistributionContract));
                tcpClient.InitializeContract();
                ServerAddress = serverAddress;
                connectDone = true;
                return tcpClient;
            }
            catch (Exception exception)
            {
                SyviRo.Loader.CommunicationCore.Tcp.Shared.TaltatiaTcpShared.Fail("NonvisualLoaderHelper.TryConnect {0}", exception);
                AddressInfo = AddressInfo + " (" + exception.Message + ")";
                return null;
            }
        }

        /// <summary>
        /// Reports reachability as whether the ping helper returns without throwing. Any exception
        /// yields false, including the one raised for a null sa.
        /// </summary>
        public bool TestServer(ServerAddress sa)
        {
            bool retval = false;
            try
            {
                ClientHelper.ServerIsTcpPingable(sa.Host, sa.Port, 1000);
                retval = true;
            }
            catch (Exception)
            {
                retval = false;
            }
            return retval;
        }
        /// <summary>
        /// Sends one request and returns a non-null response, or throws. Every failure path leaves
        /// isOk false, and the finally block then starts a correction thread. The lock covers
        /// connecting, pinging and the exchange, so concurrent callers run one at a time. Example:
        /// on a first call with ServerAddress null and no reachable server, TryConnect returns
        /// false and response stays null. The method then throws 'Servers are not available' and a
        /// correction thread starts.
        /// </summary>
        public SuperVisionDistributionCommData OpenConnectionAndCommunicate(SuperVisionDistributionCommData request)
        {
            var isOk = false;
            try
            {
                lock (locker)
                {
                    SuperVisionDistributionCommData response = null;
                    // A null address means no connection has succeeded yet, or the last TryConnect
                    // cleared it, so a connect is attempted before sending.
                    if (ServerAddress == null)
                    {
                        try
                        {
                            connectDone = TryConnect();
                            if (connectDone)
                            {
                                if (TcpDistributionClient == null)
                                {
                                    isOk = false;
                                    throw new System.ApplicationException("TcpDistributionClient is null");
                                }
                                // isOk is set before the send so that a returned response leaves
                                // it true; an exception from the send resets it in the catch.
                                isOk = true;
                                response = TcpDistributionClient.ProcessCommunicationWithResponse(request, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            isOk = false;
                            // Rewrapping keeps the original message and places the real exception
                            // in InnerException. The null-client exception thrown above is wrapped
                            // once more by this catch.
                            throw new System.ApplicationException(ex.Message, ex);
                        }
                    }
                    else
                    {
                        // A known server is pinged before every request. A failed ping throws
                        // without trying other servers here; moving to another server is left to
                        // the correction thread started in finally.
                        var pingable = TestServer(ServerAddress);
                        if (!pingable)
                        {
                            isOk = false;
                            throw new System.ApplicationException(string.Format("Server is not pingable on address host '{0}' port '{1}'", ServerAddress.Host, ServerAddress.Port));
                        }

                        // Reconnects when no contract is marked as initialized, for example after
                        // Dispose cleared connectDone while ServerAddress kept its value.
                        if (pingable && !connectDone)
                        {
                            // If this fails, TryConnect has cleared ServerAddress, so the
                            // null-response check below reports 'Servers are not available' rather
                            // than naming the old server.
                            connectDone = TryConnect();
                        }

                        if (pingable && connectDone)
                        {
                            try
                            {
                                if (TcpDistributionClient == null)
                                {
                                    isOk = false;
                                    throw new System.ApplicationException("TcpDistributionClient is null");
                                }
                                isOk = true;
                                response = TcpDistributionClient.ProcessCommunicationWithResponse(request, null);
                            }
                            catch (Exception ex)
                            {
                                isOk = false;
                                throw new System.ApplicationException(ex.Message, ex);
                            }
                        }
                    }

                    // A null response comes either from a failed TryConnect or from a reply that
                    // deserialized to nothing. Either way it becomes an exception, so callers
                    // never receive null.
                    if (response == null)
                    {
                        if (ServerAddress == null)
                        {
                            isOk = false;
                            throw new System.ApplicationException("Servers are not available");

                        }
                        else
                        {
                            // AddressInfo is appended so the message shows the addresses from the
                            // last connect pass, or the lines added by correction threads.
                            isOk = false;
                            throw new System.ApplicationException(
                                string.Format("Server is not available '{0}' port '{1}'.\r\n\r\nDetails:{2}",
                                    ServerAddress.Host,
                                    ServerAddress.Port,
                                    AddressInfo));
                        }
                    }
                    else
                    {
                        isOk = true;
                    }
                    return response;
                }
            }
            finally
            {
                // The lock is already released when this runs, because the finally wraps the whole
                // lock block. Each failed call starts its own thread.
                if (!isOk)
                {
                    // Background and lowest priority: the reconnect does not keep the process
                    // alive and yields to other work.
                    var correctionThread = new TaltatiaThread(correctConnectionThreadBody, "TaltatiaDistributionConnection CorrectConnectionThread");
                    correctionThread.IsBackground = true;
                    correctionThread.Priority = ThreadPriority.Lowest;
                    correctionThread.Start();
                }
            }
        }

        /// <summary>
        /// Runs on the correction thread. Under the lock it drops the current contract and tries
        /// the servers in list order, keeping the first that connects. The second lock section
        /// always clears the running flag; on success it records the new address and extends
        /// AddressInfo. If no server connects, TcpDistributionClient stays null while ServerAddress
        /// keeps its old value. The next request then fails on the ping or on the null-client guard
        /// and starts another correction.
        /// </summary>
        [System.Security.SecurityCritical]
        private void correctConnectionThreadBody()
        {
            ServerAddress newServerAddress = null;
            var newAddressInfo = "\r\n";
            int newAddressCount = 0;
            bool hasNew = false;
            try
            {
                lock (locker)
                {
                    // A thread that finds the flag set does nothing in this section.
                    if (!correctConnectionRunning)
                    {
                        correctConnectionRunning = true;

                        // The current contract is closed before a new one replaces it.
                        try { TcpDistributionClient?.DisconnectContract(); }
                        catch (Exception) { }
                        // Cleared before the loop, so an empty server list also ends with no
                        // client.
                        TcpDistributionClient = null;

                        // A single pass in list order with no retries, unlike the four passes of
                        // TryConnect.
                        foreach (ServerAddress serverAddress in servers)
                        {
                            if (serverAddress == null)
                            {
                                throw new System.ApplicationException("server is null");
                            }

                            // On success TryConnectTcpServer has already set ServerAddress and
                            // connectDone while this thread holds the lock.
                            TcpDistributionClient = TryConnectTcpServer(serverAddress);
                            if (TcpDistributionClient != null)
                            {
                                hasNew = true;
                                newServerAddress = serverAddress;
                                newAddressInfo = newAddressInfo + "\r\n" + serverAddress;
                                newAddressCount++;
                                break;
                            }
                        }
                    }
                }

            }
            finally
            {
                lock (locker)
                {
                    // Cleared in finally so a null server entry, which throws above, does not
                    // leave later corrections blocked by the flag.
                    correctConnectionRunning = false;

                    if (hasNew)
                    {
                        // Written again under the same lock that requests use, after
                        // TryConnectTcpServer already set it.
                        ServerAddress = newServerAddress;
                        // Appends to the existing text instead of replacing it, so each successful
                        // correction grows AddressInfo by one line.
                        AddressInfo = AddressInfo + "\r\n" + newServerAddress.ToString();
                        // Always 1 here, since the loop stops at the first success.
                        AddressCount = newAddressCount;
                    }
                }
            }
        }

        /// <summary>
        /// Same download with no license data; each missing value is sent as '?'.
        /// </summary>
        public void DownloadAsnetFile(string filename, string sourceFolder, string destFilePath, Action<long, long, string> redrawAction)
        {
            DownloadAsnetMsiFile(filename, sourceFolder, destFilePath, redrawAction, null, null, null);
        }

        /// <summary>
        /// Downloads the whole file into one byte array in blocks of at most
        /// DefaultDownloadBlockSize bytes. It then writes the array to destFilePath and sets the
        /// last-write time from the server's file info. The first reply fixes the total size; later
        /// requests carry the running offset and the remaining length capped at the block size.
        /// Each block gets one request, with no retry. Any failure surfaces as an
        /// ApplicationException with the inner exception kept, including replies other than
        /// DownloadFile.
        /// </summary>
        public void DownloadAsnetMsiFile(string filename, string sourceFolder, string destFilePath, Action<long, long, string> redrawAction,
            string licVersion, string appServerId, string licId)
        {
            try
            {
                bool isFirstDwnPart = true;

                int lenghtOfByteArray = 0;
                byte[] dwnByteArray = null;

                int currentOffset = 0;
                // Starting at Int32.MaxValue makes the first request ask for a full
                // DefaultDownloadBlockSize block before the size is known.
                int dwnLen = Int32.MaxValue;

                long doneLen = 0;

                ClientFileInfo newClientfileInfo = null;

                // Example for a 2,500,000-byte file with full replies: requests go out with offset
                // and DwnLen of 0 and 1,000,000, then 1,000,000 and 1,000,000, then 2,000,000 and
                // 500,000. After the third reply dwnLen reaches 0 and the loop ends.
                do
                {
                    int curDwnLen = dwnLen;   //Dokud neni nastavena velikost stahovaneho souboru 
                    if (curDwnLen > DefaultDownloadBlockSize)
                        curDwnLen = DefaultDownloadBlockSize;

                    SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                    commData.MessageType = "DownloadAsnetMsiFile";

                    string commXml = "";
                    using (StringWriter sw = new StringWriter())
                    {
                        using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                        {
                            xmlTextWriter.WriteStartDocument();
                            xmlTextWriter.WriteStartElement("Root");

                            // Missing license values are sent as '?' rather than left out.
                            xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion ?? "?");
                            xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                            xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                            xmlTextWriter.WriteAttributeString("CurrentOffset", currentOffset.ToString());
                            xmlTextWriter.WriteAttributeString("DwnLen", curDwnLen.ToString());

                            xmlTextWriter.WriteEndElement();
                            xmlTextWriter.WriteEndDocument();
                            xmlTextWriter.Flush();

                            commXml = sw.ToString();

                            xmlTextWriter.Close();
                            sw.Close();
                        }
                    }
                    commData.CommXml = commXml;

                    // The file identity is attached to every block request, not only the first.
                    var clientInfo = new ClientFileInfo();
                    clientInfo.FileName = filename;
                    clientInfo.ContentFolder = sourceFolder;
                    commData.ClientFileInfo = clientInfo;

                    // A failed exchange aborts the whole download, though
                    // OpenConnectionAndCommunicate still starts its background reconnect.
                    SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                    // Server-reported outcomes are checked in this order; only a DownloadFile
                    // reply with content lets the block through.
                    if (recievedData.MessageType == "FileNotFound")
                    {
                        throw new System.ApplicationException(string.Format("Requested file [{0}] not found on server.", clientInfo.ToString()));
                    }

                    if (recievedData.MessageType == "LostConnection")
                    {
                        // The server's exception text becomes the inner exception; a
                        // LostConnection reply is expected to carry MsgException.
                        throw new System.ApplicationException("Connection lost\r\n" + recievedData.MsgException.Message,
                            new Exception(recievedData.MsgException.ExceptionString));
                    }

                    if (recievedData.MessageType != "DownloadFile")
                    {
                        throw new System.ApplicationException("Unexpected response " + recievedData.MessageType);
                    }

                    if (recievedData.DistributionByteContent == null)
                    {
                        throw new System.ApplicationException("Unexpected response - empty content");
                    }
                    // The latest reply's file info supplies the name for progress and, after the
                    // loop, the file timestamp.
                    newClientfileInfo = recievedData.ClientFileInfo;

                    // Only the first reply's FileSize is used; sizes in later replies are ignored.
                    if (isFirstDwnPart)
                    {
                        long announcedSize = recievedData.ClientFileInfo.FileSize;
                        // Rejects sizes that cannot be a byte array length, which also keeps the
                        // int cast below from overflowing.
                        if (announcedSize < 0 || announcedSize > Array.MaxLength)
                        {
                            throw new System.ApplicationException("Unexpected response - invalid file size " + announcedSize);
                        }
                        lenghtOfByteArray = (int)announcedSize;
                        isFirstDwnPart = false;
                        dwnByteArray = new byte[lenghtOfByteArray];

                        curDwnLen = recievedData.DistributionByteContent.Length;
                        // From here on, dwnLen counts the bytes still missing.
                        dwnLen = lenghtOfByteArray;
                    }

                    // Compared in long so offset plus length cannot overflow int; a server sending
                    // more than it announced stops the download.
                    if ((long)currentOffset + recievedData.DistributionByteContent.Length > dwnByteArray.Length)
                    {
                        throw new System.ApplicationException("Unexpected response - content exceeds file size");
                    }

                    recievedData.DistributionByteContent.CopyTo(dwnByteArray, currentOffset);

                    // Every block advances by the received length.
                    curDwnLen = recievedData.DistributionByteContent.Length;
                    // An empty block while bytes are still missing would never advance the offset.
                    // For an announced size of 0, an empty first block passes and an empty file is
                    // written.
                    if (curDwnLen == 0 && dwnLen > 0)
                    {
                        throw new System.ApplicationException("Unexpected response - zero length content");
                    }
                    currentOffset += curDwnLen;
                    dwnLen -= curDwnLen;

                    doneLen += curDwnLen;

                    // Progress reports the announced total, the bytes received so far and the
                    // current file name.
                    if (redrawAction != null)
                    {
                        redrawAction(lenghtOfByteArray, doneLen, newClientfileInfo.FileName);
                    }
                }
                while (dwnLen > 0);

                // write file
                File.WriteAllBytes(destFilePath, dwnByteArray);

                // set File Date
                File.SetLastWriteTimeUtc(destFilePath, newClientfileInfo.FileTime);
            }
            catch (Exception ex)
            {
                // Every exception, ApplicationException included, is wrapped once more with the
                // same message.
                throw new System.ApplicationException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Same streamed download with no license data and the automatic block size.
        /// </summary>
        public void DownloadAsnetNetCoreFile(string filename, string sourceFolder, string destFilePath, Action<long, long, string> redrawAction)
        {
            DownloadAsnetNetCoreFile(filename, sourceFolder, destFilePath, redrawAction, (string)null, (string)null, (string)null);
        }

        /// <summary>
        /// Streams the file straight to destFilePath instead of holding it in memory, and uses long
        /// offsets so the size is not limited to an array. A blockSize above 0 fixes the block
        /// size. Otherwise DefaultDownloadBlockSize is used, then raised to
        /// LargeFileDownloadBlockSize once the first reply shows a file of at least
        /// LargeFileThreshold bytes. Each block request is retried up to five times; error replies
        /// from the server are not retried.
        /// </summary>
        public void DownloadAsnetNetCoreFile(string filename, string sourceFolder, string destFilePath, Action<long, long, string> redrawAction,
            string licVersion, string appServerId, string licId, int blockSize = 0)
        {
            try
            {
                int dwnBlockSize = blockSize > 0 ? blockSize : DefaultDownloadBlockSize;
                // Example with blockSize 0 and a 60,000,000-byte file: the first request asks for
                // 1,000,000 bytes and its reply switches the block to 8,000,000. The remaining
                // 59,000,000 then take seven full blocks plus one of 3,000,000, nine requests in
                // all.
                bool blockSizeAuto = (blockSize <= 0);

                bool isFirstDwnPart = true;

                long lenghtOfFile = 0;

                long currentOffset = 0;
                long dwnLen = Int64.MaxValue;

                long doneLen = 0;

                ClientFileInfo newClientfileInfo = null;

                string outputPath = destFilePath;
                // The directory is created up front because FileStream does not create missing
                // folders.
                string dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    try { Directory.CreateDirectory(dir); }
                    catch { /* let FileStream throw the real error if creation really failed */ }
                }

                // FileMode.Create truncates any existing file, so an earlier copy at this path is
                // overwritten as soon as the download starts.
                using (FileStream fs = new FileStream(
                    outputPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))   // jen my nad tím držíme handle
                {
                    do
                    {
                        long curDwnLen = dwnLen;   //Dokud neni nastavena velikost stahovaneho souboru 
                        if (curDwnLen > dwnBlockSize)
                            curDwnLen = dwnBlockSize;

                        SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                        commData.MessageType = "DownloadAsnetNetCoreFile";

                        string commXml = "";
                        using (StringWriter sw = new StringWriter())
                        {
                            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                            {
                                xmlTextWriter.WriteStartDocument();
                                xmlTextWriter.WriteStartElement("Root");

                                xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion ?? "?");
                                xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                                xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                                xmlTextWriter.WriteAttributeString("CurrentOffset", currentOffset.ToString());
                                xmlTextWriter.WriteAttributeString("DwnLen", curDwnLen.ToString());

                                xmlTextWriter.WriteEndElement();
                                xmlTextWriter.WriteEndDocument();
                                xmlTextWriter.Flush();

                                commXml = sw.ToString();

                                xmlTextWriter.Close();
                                sw.Close();
                            }
                        }
                        commData.CommXml = commXml;

                        var clientInfo = new ClientFileInfo();
                        clientInfo.FileName = filename;
                        clientInfo.ContentFolder = sourceFolder;
                        commData.ClientFileInfo = clientInfo;

                        // The same commData, with the same offset, is resent on each attempt.
                        const int maxAttempts = 5;
                        const int retryDelayMs = 3000;

                        SuperVisionDistributionCommData recievedData = null;
                        Exception lastError = null;

                        // At most five calls and four 3-second pauses per block, so one block can
                        // wait about 12 seconds plus the call times before failing. Each failed
                        // call also starts a correction thread, which may have moved the
                        // connection to another server before the next attempt.
                        for (int attempt = 1; attempt <= maxAttempts; attempt++)
                        {
                            try
                            {
                                recievedData = OpenConnectionAndCommunicate(commData);
                                // Cleared on success so an earlier failed attempt does not abort
                                // the block.
                                lastError = null;
                                break;
                            }
                            catch (Exception ex)
                            {
                                lastError = ex;
                                if (attempt < maxAttempts)
                                {
                                    Thread.Sleep(retryDelayMs);
                                }
                            }
                        }

                        // Reached only when all attempts threw; the message carries the offset of
                        // the failed block.
                        if (lastError != null)
                        {
                            throw new System.ApplicationException(
                                $"Download of '{filename}' failed at offset {currentOffset} after {maxAttempts} attempts: {lastError.Message}",
                                lastError);
                        }

                        // These checks run once, on the reply that was received; FileNotFound or
                        // an unexpected type is final.
                        if (recievedData.MessageType == "FileNotFound")
                        {
                            throw new System.ApplicationException(string.Format("Requested file [{0}] not found on server.", clientInfo.ToString()));
                        }

                        if (recievedData.MessageType == "LostConnection")
                        {
                            throw new System.ApplicationException("Connection lost\r\n" + recievedData.MsgException.Message,
                                new Exception(recievedData.MsgException.ExceptionString));
                        }

                        if (recievedData.MessageType != "DownloadFile")
                        {
                            throw new System.ApplicationException("Unexpected response " + recievedData.MessageType);
                        }

                        if (recievedData.DistributionByteContent == null)
                        {
                            throw new System.ApplicationException("Unexpected response - empty content");
                        }
                        newClientfileInfo = recievedData.ClientFileInfo;

                        if (isFirstDwnPart)
                        {
                            lenghtOfFile = recievedData.ClientFileInfo.FileSize;
                            isFirstDwnPart = false;

                            // The announced size becomes both the remaining length and the
                            // progress total.
                            dwnLen = lenghtOfFile;

                            // The switch happens once, after the first block, and only when the
                            // caller left blockSize unset.
                            if (blockSizeAuto && lenghtOfFile >= LargeFileThreshold)
                            {
                                dwnBlockSize = LargeFileDownloadBlockSize;
                            }
                        }

                        int actuallyReceived = recievedData.DistributionByteContent.Length;
                        // Any empty block ends the download with an error, since it would not
                        // advance the offset.
                        if (actuallyReceived <= 0)
                        {
                            throw new System.ApplicationException("Unexpected response - zero length content");
                        }

                        // Blocks are appended in arrival order; the offset sent with each request
                        // keeps them contiguous.
                        fs.Write(recievedData.DistributionByteContent, 0, actuallyReceived);

                        // The offset for the next request advances by what actually arrived, not
                        // by what was asked for.
                        currentOffset += actuallyReceived;
                        dwnLen -= actuallyReceived;

                        doneLen += actuallyReceived;

                        if (redrawAction != null)
                        {
                            redrawAction(lenghtOfFile, doneLen, newClientfileInfo.FileName);
                        }
                    }
                    while (dwnLen > 0);

                    fs.Flush();
                }

                // Runs after the using block has closed the stream, so no later write through it
                // changes the timestamp.
                if (newClientfileInfo != null)
                {
                    File.SetLastWriteTimeUtc(outputPath, newClientfileInfo.FileTime);
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same patch download with no license data; each missing value is sent as '?'.
        /// </summary>
        public void DownloadPatchFile(string filename, string sourceFolder, string destFilePath, Action<long, long, string> redrawAction)
        {
            DownloadPatchFile(filename, sourceFolder, destFilePath, redrawAction, (string)null, (string)null, (string)null);
        }

        /// <summary>
        /// The same in-memory block download as DownloadAsnetMsiFile under the message type
        /// DownloadPatchFile. It differs only in creating the target directory just before writing.
        /// </summary>
        public void DownloadPatchFile(string filename, string sourceFolder, string destFilePath, Action<long, long, string> redrawAction,
            string licVersion, string appServerId, string licId)
        {
            try
            {
                bool isFirstDwnPart = true;

                int lenghtOfByteArray = 0;
                byte[] dwnByteArray = null;

                int currentOffset = 0;
                int dwnLen = Int32.MaxValue;

                long doneLen = 0;

                ClientFileInfo newClientfileInfo = null;

                do
                {
                    int curDwnLen = dwnLen;   //Dokud neni nastavena velikost stahovaneho souboru 
                    if (curDwnLen > DefaultDownloadBlockSize)
                        curDwnLen = DefaultDownloadBlockSize;

                    SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                    commData.MessageType = "DownloadPatchFile";

                    string commXml = "";
                    using (StringWriter sw = new StringWriter())
                    {
                        using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                        {
                            xmlTextWriter.WriteStartDocument();
                            xmlTextWriter.WriteStartElement("Root");
                            xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion ?? "?");
                            xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                            xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                            xmlTextWriter.WriteAttributeString("CurrentOffset", currentOffset.ToString());
                            xmlTextWriter.WriteAttributeString("DwnLen", curDwnLen.ToString());

                            xmlTextWriter.WriteEndElement();
                            xmlTextWriter.WriteEndDocument();
                            xmlTextWriter.Flush();

                            commXml = sw.ToString();

                            xmlTextWriter.Close();
                            sw.Close();
                        }
                    }
                    commData.CommXml = commXml;

                    var clientInfo = new ClientFileInfo();
                    clientInfo.FileName = filename;
                    clientInfo.ContentFolder = sourceFolder;
                    commData.ClientFileInfo = clientInfo;

                    // One request per block, with no retry; an exception here ends the download.
                    SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                    if (recievedData.MessageType == "FileNotFound")
                    {
                        throw new System.ApplicationException(string.Format("Requested file [{0}] not found on server.", clientInfo.ToString()));
                    }

                    if (recievedData.MessageType == "LostConnection")
                    {
                        throw new System.ApplicationException("Connection lost\r\n" + recievedData.MsgException.Message,
                            new Exception(recievedData.MsgException.ExceptionString));
                    }

                    if (recievedData.MessageType != "DownloadFile")
                    {
                        throw new System.ApplicationException("Unexpected response " + recievedData.MessageType);
                    }

                    if (recievedData.DistributionByteContent == null)
                    {
                        throw new System.ApplicationException("Unexpected response - empty content");
                    }
                    newClientfileInfo = recievedData.ClientFileInfo;

                    if (isFirstDwnPart)
                    {
                        // The announced size must fit a byte array; the whole patch is held in
                        // memory until written.
                        long announcedSize = recievedData.ClientFileInfo.FileSize;
                        if (announcedSize < 0 || announcedSize > Array.MaxLength)
                        {
                            throw new System.ApplicationException("Unexpected response - invalid file size " + announcedSize);
                        }
                        lenghtOfByteArray = (int)announcedSize;
                        isFirstDwnPart = false;
                        dwnByteArray = new byte[lenghtOfByteArray];

                        // Every block is counted by its real length, the first one included.
                        curDwnLen = recievedData.DistributionByteContent.Length;
                        dwnLen = lenghtOfByteArray;
                    }

                    // Compared in long so the sum cannot overflow before the comparison.
                    if ((long)currentOffset + recievedData.DistributionByteContent.Length > dwnByteArray.Length)
                    {
                        throw new System.ApplicationException("Unexpected response - content exceeds file size");
                    }

                    recievedData.DistributionByteContent.CopyTo(dwnByteArray, currentOffset);

                    curDwnLen = recievedData.DistributionByteContent.Length;
                    // An announced size of 0 with an empty first block is accepted and produces an
                    // empty file.
                    if (curDwnLen == 0 && dwnLen > 0)
                    {
                        throw new System.ApplicationException("Unexpected response - zero length content");
                    }
                    currentOffset += curDwnLen;
                    dwnLen -= curDwnLen;

                    doneLen += curDwnLen;

                    if (redrawAction != null)
                    {
                        redrawAction(lenghtOfByteArray, doneLen, newClientfileInfo.FileName);
                    }
                }
                while (dwnLen > 0);

                // zajistit, ze existuje adresar
                string outputPath = destFilePath;
                string dir = Path.GetDirectoryName(outputPath);
                // Directory.Exists returns false for a null dir, so a path without a directory
                // part also reaches CreateDirectory, whose exception is ignored.
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        // Creation errors are ignored; if the folder is still missing,
                        // WriteAllBytes throws and the outer catch wraps the exception.
                        Directory.CreateDirectory(dir);
                    }
                    catch { }
                }

                // write file
                File.WriteAllBytes(outputPath, dwnByteArray);

                // set File Date
                File.SetLastWriteTimeUtc(outputPath, newClientfileInfo.FileTime);
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Passes null server and license ids, which are sent as '?'.
        /// </summary>
        public string GetAsnetFileList(string sourceFolder, string licVersion, string actualAsnetVersion, bool newestOnly = true, bool byLicence = true)
        {
            return GetAsnetFilesList(sourceFolder, licVersion, actualAsnetVersion, newestOnly, byLicence, null, null);
        }

        /// <summary>
        /// Sends the folder, versions and the two filters as attributes and returns the reply's
        /// CommXml unparsed. The reply's MessageType is not checked here.
        /// </summary>
        public string GetAsnetFilesList(string sourceFolder, string licVersion, string actualAsnetVersion, 
            bool newestOnly, bool byLicence,
            string appServerId, string licId)
        {
            try
            {
                string commFilesXml = "";

                string commXml = "";
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                    {
                        xmlTextWriter.WriteStartDocument();
                        xmlTextWriter.WriteStartElement("Root");
                        // LicenseVersion has no '?' fallback here, unlike AppServerId and
                        // LicenseId.
                        xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion);
                        xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                        xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                        xmlTextWriter.WriteAttributeString("AsnetFolder", sourceFolder);
                        xmlTextWriter.WriteAttributeString("ActualASNETVersion", actualAsnetVersion);

                        // Boolean filters go out as '1' or '0'.
                        xmlTextWriter.WriteAttributeString("NewestOnly", newestOnly ? "1" : "0");
                        xmlTextWriter.WriteAttributeString("LicenceCompatible", byLicence ? "1" : "0");

                        xmlTextWriter.WriteEndElement();
                        xmlTextWriter.WriteEndDocument();
                        xmlTextWriter.Flush();

                        commXml = sw.ToString();

                        xmlTextWriter.Close();
                        sw.Close();
                    }
                }

                SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                commData.MessageType = "GetAsnetFilesList";
                commData.CommXml = commXml;

                SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                if (recievedData != null)
                {
                    commFilesXml = recievedData.CommXml;
                }

                // The XML text is returned as received; parsing is left to the caller.
                return commFilesXml;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Passes null license data, sent as '?'.
        /// </summary>
        public string GetAllFileList(string sourceFolder, KDS_SourceType sourceType)
        {
            return GetAllFileList(sourceFolder, sourceType, (string) null, (string) null, (string)null);
        }

        public string GetAllFileList(string sourceFolder, KDS_SourceType sourceType,
            string licVersion, string appServerId, string licId)
        {
            try
            {
                string commFilesXml = "";

                string commXml = "";
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                    {
                        xmlTextWriter.WriteStartDocument();
                        xmlTextWriter.WriteStartElement("Root");
                        xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion ?? "?");
                        xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                        xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                        xmlTextWriter.WriteAttributeString("SourceFolder", sourceFolder);
                        // The enum goes out as its integer value.
                        xmlTextWriter.WriteAttributeString("SourceType", ((int)sourceType).ToString());

                        xmlTextWriter.WriteEndElement();
                        xmlTextWriter.WriteEndDocument();
                        xmlTextWriter.Flush();

                        commXml = sw.ToString();

                        xmlTextWriter.Close();
                        sw.Close();
                    }
                }

                SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                commData.MessageType = "GetAllFileList";
                commData.CommXml = commXml;

                SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                if (recievedData != null)
                {
                    commFilesXml = recievedData.CommXml;
                }

                return commFilesXml;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same request shape as GetAllFileList with SourceType fixed to NetCore and a null folder
        /// sent as an empty string. The reply must carry MessageType
        /// GetAllNetCoreFileListProcessed, or an exception is thrown.
        /// </summary>
        public string GetAllNetCoreFileList(string sourceFolder, string licVersion = null, string appServerId = null, string licId = null)
        {
            try
            {
                string commFilesXml = "";

                string commXml = "";
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                    {
                        xmlTextWriter.WriteStartDocument();
                        xmlTextWriter.WriteStartElement("Root");
                        xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion ?? "?");
                        xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                        xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                        xmlTextWriter.WriteAttributeString("SourceFolder", sourceFolder ?? "");
                        xmlTextWriter.WriteAttributeString("SourceType", ((int)KDS_SourceType.NetCore).ToString());

                        xmlTextWriter.WriteEndElement();
                        xmlTextWriter.WriteEndDocument();
                        xmlTextWriter.Flush();

                        commXml = sw.ToString();

                        xmlTextWriter.Close();
                        sw.Close();
                    }
                }

                SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                commData.MessageType = "GetAllNetCoreFileList";
                commData.CommXml = commXml;

                SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                if (recievedData != null)
                {
                    if (recievedData.MessageType != "GetAllNetCoreFileListProcessed")
                    {
                        throw new System.ApplicationException("Unexpected response " + recievedData.MessageType);
                    }
                    commFilesXml = recievedData.CommXml;
                }

                return commFilesXml;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Passes null server and license ids, sent as '?'.
        /// </summary>
        public string GetPatcheFileList(string licVersion)
        {
            return GetPatchFilesList(licVersion, null, null);
        }
        
        /// <summary>
        /// Requests the patch list for a license version and returns the reply's CommXml unparsed.
        /// </summary>
        public string GetPatchFilesList(string licVersion, string appServerId, string licId)
        {
            try
            {
                string commFilesXml = "";

                string commXml = "";
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                    {
                        xmlTextWriter.WriteStartDocument();
                        xmlTextWriter.WriteStartElement("Root");
                        // A null licVersion is sent as an empty string, not as the '?' used for
                        // the other values.
                        xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion ?? "");
                        xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                        xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");

                        xmlTextWriter.WriteEndElement();
                        xmlTextWriter.WriteEndDocument();
                        xmlTextWriter.Flush();

                        commXml = sw.ToString();

                        xmlTextWriter.Close();
                        sw.Close();
                    }
                }

                SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                commData.MessageType = "GetPatchFilesList";
                commData.CommXml = commXml;

                SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                if (recievedData != null)
                {
                    commFilesXml = recievedData.CommXml;
                }

                return commFilesXml;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Passes null server and license ids, sent as '?'.
        /// </summary>
        public bool CheckPatchFileExist(string licVersion, string fileName)
        {
            return CheckPatchFileExist(licVersion, fileName, (string)null, (string)null);
        }

        /// <summary>
        /// Asks the server for patch entries and answers locally by parsing the returned XML. It
        /// returns true when any Patch child of the root has a FileName equal to fileName, ignoring
        /// case. Example: a reply with Root holding Patch FileName x.bin and a query for X.BIN
        /// gives true. A root without Patch children gives false.
        /// </summary>
        public bool CheckPatchFileExist(string licVersion, string fileName, string appServerId, string licId)
        {
            try
            {
                string commFilesXml = "";

                string commXml = "";
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                    {
                        xmlTextWriter.WriteStartDocument();
                        xmlTextWriter.WriteStartElement("Root");
                        xmlTextWriter.WriteAttributeString("LicenseVersion", licVersion);
                        xmlTextWriter.WriteAttributeString("AppServerId", appServerId ?? "?");
                        xmlTextWriter.WriteAttributeString("LicenseId", licId ?? "?");
                        xmlTextWriter.WriteAttributeString("FileName", fileName);

                        xmlTextWriter.WriteEndElement();
                        xmlTextWriter.WriteEndDocument();
                        xmlTextWriter.Flush();

                        commXml = sw.ToString();

                        xmlTextWriter.Close();
                        sw.Close();
                    }
                }

                SuperVisionDistributionCommData commData = new SuperVisionDistributionCommData();
                commData.MessageType = "CheckPatchFileExist";
                commData.CommXml = commXml;

                SuperVisionDistributionCommData recievedData = OpenConnectionAndCommunicate(commData);

                if (recievedData != null)
                {
                    commFilesXml = recievedData.CommXml;
                }

                XmlDocument doc = new XmlDocument();
                // An empty or malformed reply makes LoadXml throw; the catch below wraps that
                // exception.
                doc.LoadXml(commFilesXml);

                bool isExist = false;

                XmlElement rootElement = doc.DocumentElement;
                if (rootElement != null)
                {
                    // Only direct children named Patch are considered; nested or differently named
                    // elements are ignored.
                    XmlNodeList files = rootElement.SelectNodes("Patch");
                    if (files != null)
                    {
                        foreach (XmlElement fileElement in files)
                        {
                            // A Patch without FileName, or with an empty one, never matches, so a
                            // null or empty fileName argument returns false.
                            string fileName1 = fileElement.HasAttribute("FileName") ? fileElement.Attributes["FileName"].Value : "";
                            if (!string.IsNullOrEmpty(fileName1))
                            {
                                if (string.Equals(fileName1, fileName, StringComparison.OrdinalIgnoreCase))
                                {
                                    isExist = true;
                                }
                            }
                        }
                    }
                }

                return isExist;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Disconnects only when a connect has succeeded, and clears connectDone so a second
        /// Dispose does nothing. The client and ServerAddress are left as they are. A later request
        /// therefore pings the old address and reconnects through TryConnect.
        /// </summary>
        public void Dispose()
        {
            if (connectDone)
            {
                TcpDistributionClient?.DisconnectContract();
                connectDone = false;
            }
        }

        /// <summary>
        /// Block size for in-memory downloads and the default for streamed ones. It also sizes the
        /// first streamed request even when large blocks are chosen later, because the file size is
        /// unknown until the first reply.
        /// </summary>
        public const int DefaultDownloadBlockSize = 1000000;

        /// <summary>
        /// Velikost bloku pro velké soubory (>= <see cref="LargeFileThreshold"/>). Vetší block =
        /// méně round trip = méně time-to-first-byte overhead, což je klíčové na VPN linky kde
        /// plný download prochází přes 8 round trip pro 7 MB soubor.
        /// </summary>
        public const int LargeFileDownloadBlockSize = 8000000;

        /// <summary>
        /// Práh od kterého se na velké soubory přepíná <see cref="LargeFileDownloadBlockSize"/>.
        /// Pod tímto prahem zůstává původní chování pro hash/manifest a podobné malé soubory.
        /// </summary>
        public const long LargeFileThreshold = 50_000_000;

        /// <summary>Kolikrát se ten samý block zkusí znovu při chybě (bez ohledu na typ chyby).</summary>
        public const int DownloadBlockRetryCount = 5;

        /// <summary>Pauza mezi jednotlivými pokusy o stažení bloku.</summary>
        private const int DownloadBlockRetryIntervalMilliseconds = 3000;
    }

    /// <summary>
    /// Client side of the distribution contract: each request is serialized into a byte buffer
    /// after its command number and sent with SendWithResponse from the base class. The reply is
    /// then deserialized back into SuperVisionDistributionCommData.
    /// </summary>
    public class TaltatiaSuperVisionDistributionClient : TaltatiaTcpClientContractBase<ITaltatiaSuperVisionDistributionContract>, ITaltatiaSuperVisionDistributionContract
    {
        public TaltatiaSuperVisionDistributionClient(SyviRo.Loader.CommunicationCore.Tcp.Client.ITaltatiaEndpoint endpoint) : base(endpoint, TaltatiaTcpMessageType.SuperVisionDistributionContract)
        {
        }

        #region ITaltatiaSuperVisionDistribution Members

        /// <summary>
        /// Each serialization and transport step reports failure as a non-null error string, turned
        /// here into an ApplicationException naming that step. A reply with MessageType Exception
        /// and exception details is thrown as well. In OpenConnectionAndCommunicate a server-side
        /// error therefore counts as a failed call and starts a correction thread.
        /// </summary>
        public SuperVisionDistributionCommData ProcessCommunicationWithResponse(SuperVisionDistributionCommData commData, SyviRo.Loader.CommunicationCore.Tcp.Server.TaltatiaTcpConnectedSocket connectedSocket)
        {
            string error;
            var queryData = SyviRo.Loader.CommunicationCore.Tcp.Shared.TaltatiaByteArray.GetTaltatiaByteArray();
            // The command number is written before the payload, and the same number is passed to
            // SendWithResponse.
            if ((error = queryData.WriteVarInt((int)TaltatiaSuperVisionDistributionCommands.ProcessCommunicationWithResponse)) != null) { throw new System.ApplicationException("ProcessCommunicationWithResponse WriteEnum failed\r\n--\r\n" + error); }
            if ((error = queryData.WriteTaltatiaByteArraySerializable(commData)) != null) { throw new System.ApplicationException("ProcessCommunicationWithResponse WriteTaltatiaByteArraySerializable failed\r\n--\r\n" + error); }
            SyviRo.Loader.CommunicationCore.Tcp.Shared.TaltatiaByteArray responseData;
            byte rsContractVersion;
            if ((error = SendWithResponse(queryData, (int)TaltatiaSuperVisionDistributionCommands.ProcessCommunicationWithResponse, out responseData, out rsContractVersion)) != null) { throw new System.ApplicationException("ProcessCommunicationWithResponse SendWithResponse failed\r\n--\r\n" + error); }
            SuperVisionDistributionCommData returnData = null;
            // With no response buffer, returnData stays null, which OpenConnectionAndCommunicate
            // reports as an unavailable server.
            if (responseData != null)
            {
                if ((error = responseData.ReadTaltatiaByteArraySerializable(out returnData)) != null) { throw new System.ApplicationException("ProcessCommunicationWithResponse ReadTaltatiaByteArraySerializable failed\r\n--\r\n" + error); }
            }
            if (returnData != null && returnData.MessageType == "Exception" && returnData.MsgException != null)
            {
                throw new ApplicationException(returnData.MsgException.Message, new Exception(returnData.MsgException.ExceptionString));
            }
            return returnData;
        }

        /// <summary>
        /// Asks to stop reconnecting once more than 20000 milliseconds have elapsed, then passes
        /// that flag on to the base handling.
        /// </summary>
        protected override void OnReconnecting(bool isFirst, int elapsedMilliseconds, int timeoutMilliseconds, ref bool stop)
        {
            if (elapsedMilliseconds > 20000)
            {
                stop = true;
            }

            base.OnReconnecting(isFirst, elapsedMilliseconds, timeoutMilliseconds, ref stop);
        }

        /// <summary>
        /// Forwards to ProcessCommunicationWithResponse with the same arguments and behaviour.
        /// </summary>
        public SuperVisionDistributionCommData ProcessDataWithResponse(SuperVisionDistributionCommData commData, SyviRo.Loader.CommunicationCore.Tcp.Server.TaltatiaTcpConnectedSocket connectedSocket)
        {
            return ProcessCommunicationWithResponse(commData, connectedSocket);
        }

        #endregion ITaltatiaSuperVisionDistribution Members
    }


}
