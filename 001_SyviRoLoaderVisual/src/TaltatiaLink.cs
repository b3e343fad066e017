/*
 * Hands a request from a newly started process to an already running one through a shared 64 KiB
 * memory mapping, a named mutex and named manual-reset events. The listening side calls
 * WaitForSignals. It creates the mapping and mutex, holds one wake-up event per identity suffix
 * and, when one is set, reads the request, checks firm and user, and either claims the request as
 * Processed or answers Wait. The requesting side calls TryProcess. It writes a Request record,
 * sets each matching listener event that already exists, and reads the status back after a
 * callback event or a timeout. Every read and write of the record happens while holding the mutex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.Visual
{
    public sealed class TaltatiaLink: IDisposable
    {
        #region constructor

        public TaltatiaLink()
        {
            TaltatiaTcpShared.Info("TaltatiaLink: ctor");
        }

        #endregion

        #region private section

        /// <summary>
        /// Written to byte 0 of each record; readData ignores records whose byte 0 differs.
        /// </summary>
        private const int memoryMappedFileVersion = 1; //version 1
        /// <summary>
        /// Stored in byte 1 of the record. writeData writes Request, a listener that is not ready
        /// writes Wait, and Processed marks a request as claimed or abandoned.
        /// </summary>
        private enum memoryMappedFileStatus : byte { Request = 1, Processed = 2, Wait = 3 }
        private const string memoryMappedFileName = "Local\\TaltatiaLinkMemoryFile";
        /// <summary>
        /// 0x10000 is 65536 bytes: a 6-byte header, then UTF-8 data whose length sits in bytes 4
        /// and 5, so at most 65530 data bytes fit.
        /// </summary>
        private const int memoryMappedFileSize = 0x10000;
        private const string memoryMappedFileMutexName = "Local\\TaltatiaLinkMemoryFileMutex";
        /// <summary>
        /// The normalized suffix is appended directly to this prefix to name each listener's
        /// wake-up event.
        /// </summary>
        private const string memoryWakeUpHandleName = "Local\\TaltatiaLinkWakeUpHandle";
        /// <summary>
        /// A single event shared by all listeners; a listener sets it after claiming a request so
        /// that the requester's wait ends early.
        /// </summary>
        private const string memoryWakeUpCallbackName = "Local\\TaltatiaLinkWakeUpCallack";
        private const int maxWriteDataTimeMS = 2000;
        private const int maxWriteProcessedTimeMS = 200;
        private const int maxReadDataTimeMS = 250;
        /// <summary>
        /// waitForSignal waits in 1000 ms slices, so the disposed flag is rechecked about once a
        /// second.
        /// </summary>
        private const int waitSignalIntervalMs = 1000;
        /// <summary>
        /// wakeUp waits 20 ms for the callback after each event it sets, then up to 300 ms more
        /// after setting them all.
        /// </summary>
        private const int wakeUpDelayMS = 20;
        private const int maxWakeUpTimeMS = 300;
        private const int waitAfterSignalWait = 400;
        private const int waitAfterSignal = 1000;

        private bool disposed = false;
        /// <summary>
        /// Opened lazily by the prepare methods and reused afterwards; the reader and writer are
        /// two views over the same full range.
        /// </summary>
        private MemoryMappedFile memoryMappedFile;
        private MemoryMappedViewAccessor memoryMappedFileReader;
        private MemoryMappedViewAccessor memoryMappedFileWriter;
        private Mutex memoryMappedFileMutex;

        /// <summary>
        /// Opens the mutex, the existing mapping and a read view, skipping whatever is already
        /// open. With onlyExisting set, it returns false when this call would create the mutex,
        /// because then no listener has set the link up. OpenExisting also fails, with an
        /// IOException-derived exception, when the mapping is missing.
        /// </summary>
        private bool prepareReadMMF(bool onlyExisting)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: prepareReadMMF");
            try
            {
                if (memoryMappedFileMutex == null)
                {
                    var mutex = new Mutex(false, memoryMappedFileMutexName, out var createdNew);
                    // Disposing the mutex that was just created drops the name again, so a later
                    // onlyExisting check still finds no listener.
                    if (createdNew && onlyExisting)
                    {
                        mutex.Dispose();
                        TaltatiaTcpShared.Info("TaltatiaLink: prepareReadMMF not exists");
                        return false;
                    }
                    memoryMappedFileMutex = mutex;
                }
                if(memoryMappedFile == null)
                {
                    memoryMappedFile = MemoryMappedFile.OpenExisting(memoryMappedFileName);
                }
                if(memoryMappedFileReader == null)
                {                    
                    memoryMappedFileReader = memoryMappedFile.CreateViewAccessor(0, memoryMappedFileSize);
                }
                TaltatiaTcpShared.Info("TaltatiaLink: prepareReadMMF OK");
                return true;
            }
            catch (Exception ex) when (IsSharedMemoryOpenException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike prepareReadMMF, this creates the mutex and mapping when they are missing;
        /// listeners rely on that in waitForSignal.
        /// </summary>
        private bool prepareWriteMMF()
        {
            TaltatiaTcpShared.Info("TaltatiaLink: prepareWriteMMF");
            try
            {
                if (memoryMappedFileMutex == null)
                {
                    memoryMappedFileMutex = new Mutex(false, memoryMappedFileMutexName);
                }
                if(memoryMappedFile == null)
                {
                    memoryMappedFile = MemoryMappedFile.CreateOrOpen(memoryMappedFileName, memoryMappedFileSize);
                }
                if (memoryMappedFileWriter == null)
                {
                    memoryMappedFileWriter = memoryMappedFile.CreateViewAccessor(0, memoryMappedFileSize);
                }
                TaltatiaTcpShared.Info("TaltatiaLink: prepareWriteMMF OK");
                return true;
            }
            catch (Exception ex) when (IsSharedMemoryOpenException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Open failures that the prepare methods and wakeUp turn into a failure result; other
        /// exceptions propagate.
        /// </summary>
        private static bool IsSharedMemoryOpenException(Exception ex) =>
            ex is UnauthorizedAccessException ||
            ex is IOException ||
            ex is WaitHandleCannotBeOpenedException ||
            ex is ArgumentException;

        private static bool IsSharedMemoryAccessorException(Exception ex) =>
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is ObjectDisposedException;
                
        /// <summary>
        /// Maps each character into a-z, 0-9 or '_' and keeps the length. Upper-case ASCII is
        /// lower-cased and every other character, including non-ASCII letters, becomes '_'. Both
        /// sides normalize before naming events, so SRV1_Acme-Co_Jo becomes srv1_acme_co_jo on each
        /// side. Distinct inputs can collide, for example a-b and a.b.
        /// </summary>
        private string normalizeSuffix(string suffix)
        {
            var sb = new StringBuilder(suffix.Length);
            for (int i = 0; i < suffix.Length; i++)
            {
                //[a-z0-9_]+
                char ch = suffix[i];
                if (ch == '_' || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                }
                else if (ch >= 'A' && ch <= 'Z')
                {
                    sb.Append(char.ToLowerInvariant(ch));
                }
                else
                {
                    sb.Append('_');
                }
            }
            return sb.ToString();
        }
        #endregion

        #region internal section

        //return true if caller should exit
        public bool TryProcess(string data)
        {
            // Runs in the requesting process. Returns false when there is no URL_PATH, no listener
            // mutex, a failed write, no claim, or the user chooses No.
            TaltatiaTcpShared.Info("TaltatiaLink: TryProcess");
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }
            string dataUrlPath = ClientHelper.GetDirective(data, "URL_PATH");
            if (string.IsNullOrEmpty(dataUrlPath))
            {
                return false;
            }
            string dataSA = ClientHelper.GetDirective(data, "SA");
            string dataFirm = ClientHelper.GetDirective(data, "F");
            string dataUsr = ClientHelper.GetDirective(data, "U");
            // A firm directive counts only when it starts with '!'. Any other value is dropped, so
            // the request is treated as one for the default firm.
            if (!string.IsNullOrEmpty(dataFirm) && !dataFirm.StartsWith("!", StringComparison.Ordinal))
            {
                dataFirm = "";
            }
            // Only SA, F, U and URL_PATH are forwarded in the record, in that order; other
            // directives in data are not.
            string wakeUpData = "";
            if (!string.IsNullOrEmpty(dataSA))
            {
                wakeUpData += ClientHelper.ToDirective(dataSA, "SA");
            }
            if (!string.IsNullOrEmpty(dataFirm))
            {
                wakeUpData += ClientHelper.ToDirective(dataFirm, "F");
            }
            if (!string.IsNullOrEmpty(dataUsr))
            {
                wakeUpData += ClientHelper.ToDirective(dataUsr, "U");
            }
            wakeUpData += ClientHelper.ToDirective(dataUrlPath, "URL_PATH");
            TaltatiaTcpShared.Info("TaltatiaLink: TryProcess data {0}", wakeUpData);
            // The '!' stays in the record, where WaitForSignals compares against '!' plus its
            // firm, but it is removed before suffixes are built.
            if (!string.IsNullOrEmpty(dataFirm))
            {
                dataFirm = dataFirm.Substring(1);
            }
            // Adds one suffix with the server when SA is present and always one with anysrv, using
            // deffrm when there is no firm and anyusr when there is no user. For SA=S1, F=!Acme
            // and no U, this gives S1_Acme_anyusr and anysrv_Acme_anyusr, which match entries that
            // WaitForSignals builds for sa S1 and firm Acme.
            var suffixes = new List<string>();
            if (!string.IsNullOrEmpty(dataSA))
            {
                if (!string.IsNullOrEmpty(dataFirm))
                {
                    if (!string.IsNullOrEmpty(dataUsr))
                    {
                        suffixes.Add($"{dataSA}_{dataFirm}_{dataUsr}");
                    }
                    else
                    {
                        suffixes.Add(dataSA + "_" + dataFirm + "_anyusr");
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(dataUsr))
                    {
                        suffixes.Add(dataSA + "_deffrm_" + dataUsr);
                    }
                    else
                    {
                        suffixes.Add(dataSA + "_deffrm_anyusr");
                    }
                }
            }
            if (!string.IsNullOrEmpty(dataFirm))
            {
                if (!string.IsNullOrEmpty(dataUsr))
                {
                    suffixes.Add("anysrv_" + dataFirm + "_" + dataUsr);
                }
                else
                {
                    suffixes.Add("anysrv_" + dataFirm + "_anyusr");
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(dataUsr))
                {
                    suffixes.Add("anysrv_deffrm_" + dataUsr);
                }
                else
                {
                    suffixes.Add("anysrv_deffrm_anyusr");
                }
            }
            // prepareReadMMF(true) fails unless a listener created the mutex, so without a
            // listener nothing is written.
            if (suffixes.Count > 0 && prepareReadMMF(true))
            {
                TaltatiaTcpShared.Info("TaltatiaLink: TryProcess suffixes.count {0}", suffixes.Count);
                do
                {
                    if (!writeData(wakeUpData))
                    {
                        break;
                    }
                    // wakeUp returns Processed when a listener claimed the request, Wait when one
                    // answered not ready, and Request when nobody answered or the link failed.
                    memoryMappedFileStatus status = wakeUp(suffixes, out var lang);
                    TaltatiaTcpShared.Info("TaltatiaLink: TryProcess status {0}", status);
                    if (status == memoryMappedFileStatus.Processed)
                    {
                        return true;
                    }
                    if (status != memoryMappedFileStatus.Wait)
                    {
                        break;
                    }
                    if (string.IsNullOrEmpty(lang))
                    {
                        lang = "EN";
                    }
                    lang = lang.Trim().ToUpperInvariant();
                    string msg;
                    switch (lang)
                    {
                        case "CZ":
                            msg = "Aplikace je nyní zaneprázdněna. Zkusit znovu?\r\n(Ne = spustit novou aplikaci)";
                            break;
                        case "SK":
                            msg = "Aplikácia je teraz zaneprázdnená. Skúsiť znova?\r\n(Nie = spustiť novú aplikáciu)";
                            break;
                        default://en
                            msg = "The application is now busy. Try again?\r\n(No = start a new application)";
                            break;
                    }
                    // Yes rewrites the record and wakes the listeners again. Cancel returns true
                    // so the caller exits, and No breaks out to return false.
                    MessageBoxResult res = MessageBox.Show(msg, "TALTATIA", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (res == MessageBoxResult.Yes)
                    {
                        continue;
                    }
                    if (res == MessageBoxResult.Cancel)
                    {
                        return true;
                    }
                    break;
                }
                while (true);
            }
            return false;
        }


        /// <summary>
        /// Sets the listener events and reads byte 1 of the record back. After each event it sets,
        /// it waits 20 ms for the callback and returns at once on Processed. After all of them, it
        /// waits up to 300 ms and reads again. If the record is still not Processed, it marks it
        /// Processed itself, so a listener reading later finds nothing pending, and it returns the
        /// status read before, such as Wait.
        /// </summary>
        private memoryMappedFileStatus wakeUp(IList<string> suffixes, out string lang)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: wakeUp");
            lang = null;
            if (!prepareReadMMF(true) || !prepareWriteMMF())
            {
                return memoryMappedFileStatus.Request;
            }
            EventWaitHandle eventWakeUpCallback = null;
            List<EventWaitHandle> eventWakeUpHandles = null;
            memoryMappedFileStatus status = memoryMappedFileStatus.Request;
            try
            {
                // The callback event is created if absent and reset, so a signal left from an
                // earlier round does not end the waits early.
                eventWakeUpCallback = new EventWaitHandle(false, EventResetMode.ManualReset, memoryWakeUpCallbackName);
                eventWakeUpCallback.Reset();
                TaltatiaTcpShared.Info("TaltatiaLink: wakeUp suffixes.Count {0}", suffixes.Count);
                for (int i = 0; i < suffixes.Count; i++)
                {
                    string suffix = normalizeSuffix(suffixes[i]);
                    TaltatiaTcpShared.Info("TaltatiaLink: wakeUp {0}", suffix);
                    // Null means no process holds that event name, so only suffixes with a
                    // listener are set and later reset.
                    EventWaitHandle eventWakeUpHandle = wakeUp(suffix);
                    if (eventWakeUpHandle != null)
                    {
                        if (eventWakeUpHandles == null)
                        {
                            eventWakeUpHandles = new List<EventWaitHandle>(suffixes.Count);
                        }
                        eventWakeUpHandles.Add(eventWakeUpHandle);
                        bool waitDone = eventWakeUpCallback.WaitOne(wakeUpDelayMS);
                        TaltatiaTcpShared.Info("TaltatiaLink: wakeUp delay waitDone {0}", waitDone);
                        if (waitDone)
                        {
                            memoryMappedFileStatus status2 = readProcessed(out lang);
                            TaltatiaTcpShared.Info("TaltatiaLink: wakeUp status2 {0} {1}", status2, lang);
                            if (status2 == memoryMappedFileStatus.Processed)
                            {
                                return memoryMappedFileStatus.Processed;
                            }
                        }
                    }
                }
                bool waitDoneAll = eventWakeUpCallback.WaitOne(maxWakeUpTimeMS);
                TaltatiaTcpShared.Info("TaltatiaLink: wakeUp waitDoneAll {0}", waitDoneAll);
                status = readProcessed(out lang);
                TaltatiaTcpShared.Info("TaltatiaLink: wakeUp status {0} {1}", status, lang);
                if (status == memoryMappedFileStatus.Processed)
                {
                    return memoryMappedFileStatus.Processed;
                }

                TaltatiaTcpShared.Info("TaltatiaLink: wakeUp my");
                writeProcessed(false, null);
            }
            catch (Exception ex) when (IsSharedMemoryOpenException(ex))
            {
                return memoryMappedFileStatus.Request;
            }
            finally
            {
                // This also runs after the early Processed returns. It puts the callback and every
                // event that was set back to non-signalled before closing the handles.
                if(eventWakeUpCallback != null)
                {
                    eventWakeUpCallback.Reset();
                    eventWakeUpCallback.Dispose();
                }
                if(eventWakeUpHandles != null)
                {
                    for (int i = 0; i < eventWakeUpHandles.Count; i++)
                    {
                        EventWaitHandle ewh = eventWakeUpHandles[i];
                        ewh.Reset();
                        ewh.Dispose();
                    }                    
                }
            }
            return status;
        }

        /// <summary>
        /// If the constructor reports that it created the event, no listener holds that name, so
        /// the new event is closed and null returned.
        /// </summary>
        private EventWaitHandle wakeUp(string suffix)
        {            
            try
            {
                TaltatiaTcpShared.Info("TaltatiaLink: wakeUp {0}", suffix);
                EventWaitHandle eventWakeUpHandle = new EventWaitHandle(false, EventResetMode.ManualReset, memoryWakeUpHandleName + suffix, out bool createdNew);
                if (createdNew)
                {
                    eventWakeUpHandle.Dispose();
                    TaltatiaTcpShared.Info("TaltatiaLink: wakeUp not exists");
                    return null;
                }
                TaltatiaTcpShared.Info("TaltatiaLink: wakeUp Set");
                eventWakeUpHandle.Set();
                return eventWakeUpHandle;
            }
            catch (Exception ex) when (IsSharedMemoryOpenException(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the whole record under the mutex: version, Request, zeroed language bytes,
        /// length, UTF-8 data, and zeros after that. Returns false on a prepare failure, a mutex
        /// wait over 2000 ms, or data that does not fit.
        /// </summary>
        private bool writeData(string data)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: writeData data {0}", data);
            if (prepareWriteMMF())
            {
                bool waitDone = memoryMappedFileMutex.WaitOne(maxWriteDataTimeMS);
                TaltatiaTcpShared.Info("TaltatiaLink: writeData waitDone {0}", waitDone);
                if (waitDone)
                {
                    try
                    {
                        byte[] writeBuf = new byte[memoryMappedFileSize];
                        writeBuf[0] = memoryMappedFileVersion;
                        writeBuf[1] = (byte)memoryMappedFileStatus.Request;
                        writeBuf[2] = 0;
                        writeBuf[3] = 0;
                        writeBuf[4] = 0;
                        writeBuf[5] = 0;
                        // GetBytes throws ArgumentException when the data needs more than the
                        // remaining 65530 bytes, and the catch turns that into false.
                        int count = Encoding.UTF8.GetBytes(data, 0, data.Length, writeBuf, 6);
                        // The length is stored low byte first: 300 bytes gives 44 in byte 4 and 1
                        // in byte 5.
                        writeBuf[4] = (byte)(count % 256);
                        writeBuf[5] = (byte)(count / 256);
                        memoryMappedFileWriter.WriteArray(0, writeBuf, 0, writeBuf.Length);
                        TaltatiaTcpShared.Info("TaltatiaLink: writeData write done");
                        return true;
                    }
                    catch (Exception ex) when (IsSharedMemoryAccessorException(ex))
                    {
                        return false;
                    }
                    finally
                    {
                        memoryMappedFileMutex.ReleaseMutex();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The version byte is read but not checked. The language is set only when both bytes are
        /// non-zero. A failure or a mutex wait over 250 ms yields Request.
        /// </summary>
        private memoryMappedFileStatus readProcessed(out string lang)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: readProcessed");
            lang = null;
            if (prepareReadMMF(true))
            {
                bool waitDone = memoryMappedFileMutex.WaitOne(maxReadDataTimeMS);
                TaltatiaTcpShared.Info("TaltatiaLink: readProcessed waitDone {0}", waitDone);
                if (waitDone)
                {
                    try
                    {
                        memoryMappedFileReader.ReadByte(0);//version must be memoryMappedFileVersion
                        memoryMappedFileStatus status = (memoryMappedFileStatus)memoryMappedFileReader.ReadByte(1);
                        byte langC1 = memoryMappedFileReader.ReadByte(2);
                        byte langC2 = memoryMappedFileReader.ReadByte(3);
                        if (langC1 != 0 && langC2 != 0)
                        {
                            lang = new string(new char[] { (char)langC1, (char)langC2 });
                        }
                        TaltatiaTcpShared.Info("TaltatiaLink: readProcessed status {0} {1}", status, lang);
                        return status;
                    }
                    catch (Exception ex) when (IsSharedMemoryAccessorException(ex))
                    {
                        return memoryMappedFileStatus.Request;
                    }
                    finally
                    {
                        memoryMappedFileMutex.ReleaseMutex();
                    }
                }
            }
            return memoryMappedFileStatus.Request;
        }
        #endregion

        #region public section

        /// <summary>
        /// Runs in the listening process until Dispose or until waitForSignal fails. Each wake-up
        /// rereads the record and rechecks firm and user, because several listeners can be woken by
        /// one request. When readyCallback is false, it answers Wait; otherwise it tries to claim
        /// the request.
        /// </summary>
        public void WaitForSignals(string sa, string firm, bool isDefaFirm, string user, string lang, Func<bool> readyCallback, Action<string> actionCallback)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: WaitForSignals sa={0} firm={1} isDefaFirm={2} user={3}", sa, firm, isDefaFirm, user);
            // The suffixes run from most to least specific: four entries, or eight with
            // isDefaFirm, whose deffrm entries let requests that name no firm reach this listener.
            // waitForSignal returns an index into this list.
            var suffixes = new List<string>();
            suffixes.Add($"{sa}_{firm}_{user}");
            suffixes.Add(sa + "_" + firm + "_anyusr");
            if (isDefaFirm)
            {
                suffixes.Add(sa + "_deffrm_" + user);
                suffixes.Add(sa + "_deffrm_anyusr");
            }
            suffixes.Add("anysrv_" + firm + "_" + user);
            suffixes.Add("anysrv_" + firm + "_anyusr");
            if (isDefaFirm)
            {
                suffixes.Add("anysrv_deffrm_" + user);
                suffixes.Add("anysrv_deffrm_anyusr");
            }
            while (!disposed)
            {
                int idx = waitForSignal(suffixes);
                if (idx < 0)
                {
                    break;
                }
                // The result is empty when the record is already Processed, has another version,
                // or the mutex is busy; the loop then waits for the next signal.
                string data = readData();
                if(string.IsNullOrEmpty(data))
                {
                    continue;
                }
                string dataUrlPath = ClientHelper.GetDirective(data, "URL_PATH");
                if (string.IsNullOrEmpty(dataUrlPath))
                {
                    continue;
                }
                string dataSA = ClientHelper.GetDirective(data, "SA");
                string dataFirm = ClientHelper.GetDirective(data, "F");
                string dataUsr = ClientHelper.GetDirective(data, "U");
                if (!string.IsNullOrEmpty(dataFirm) && !dataFirm.StartsWith("!", StringComparison.Ordinal))
                {
                    dataFirm = "";
                }
                TaltatiaTcpShared.Info("TaltatiaLink: WaitForSignals data sa={0} firm={1} user={2} dataUrlPath={3}", dataSA, dataFirm, dataUsr, dataUrlPath);
                // A named firm must equal '!' plus this firm, ignoring case. A request with no
                // firm is accepted only when isDefaFirm is set. A named user must match, ignoring
                // case.
                if (!string.IsNullOrEmpty(dataFirm)
                    && !string.Equals(dataFirm, "!" + firm, StringComparison.OrdinalIgnoreCase)
                    )
                {
                    continue;
                }
                if (string.IsNullOrEmpty(dataFirm) && !isDefaFirm)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(dataUsr)
                    && !string.Equals(dataUsr, user, StringComparison.OrdinalIgnoreCase)
                    )
                {
                    continue;
                }
                TaltatiaTcpShared.Info("TaltatiaLink: WaitForSignals ready?");
                if (!readyCallback())
                {
                    TaltatiaTcpShared.Info("TaltatiaLink: WaitForSignals wait");
                    // This is written only if the record is not already Processed; the requester
                    // shows its busy prompt in this language.
                    writeProcessed(true, lang); //request wait
                    Thread.Sleep(waitAfterSignalWait);
                    continue;
                }
                TaltatiaTcpShared.Info("TaltatiaLink: WaitForSignals ready/my");
                // This returns true only when it turned a non-Processed status into Processed, so
                // among listeners woken together only the first runs the action.
                if (writeProcessed(false, lang)) //request close!
                {
                    string idxSuffix = normalizeSuffix(suffixes[idx]);
                    // Resets the event this listener woke on, and sets the callback so that the
                    // requester's wait in wakeUp ends early.
                    EventWaitHandle eventWakeUpHandle = new EventWaitHandle(false, EventResetMode.ManualReset, memoryWakeUpHandleName + idxSuffix);
                    eventWakeUpHandle.Reset();
                    EventWaitHandle eventWakeUpCallback = new EventWaitHandle(false, EventResetMode.ManualReset, memoryWakeUpCallbackName);
                    eventWakeUpCallback.Set();
                    TaltatiaTcpShared.Info("TaltatiaLink: WaitForSignals action callback {0}", dataUrlPath);
                    actionCallback(dataUrlPath);
                }
                Thread.Sleep(waitAfterSignal);
            }
        }

        /// <summary>
        /// prepareWriteMMF runs first so that the mapping exists before prepareReadMMF opens it.
        /// Holding one open event per suffix is what lets the requester's wakeUp find this
        /// listener. The result is a set index, or -1 on dispose or failure.
        /// </summary>
        private int waitForSignal(IList<string> suffixes)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: waitForSignal");
            if (!prepareWriteMMF() || !prepareReadMMF(false))
            {
                return -1;
            }
            EventWaitHandle[] wh = new EventWaitHandle[suffixes.Count];
            try
            {
                for (int i = 0; i < suffixes.Count; i++)
                {
                    string suffix = normalizeSuffix(suffixes[i]);
                    TaltatiaTcpShared.Info("TaltatiaLink: waitForSignal {0}", suffix);
                    EventWaitHandle eventWakeUpHandle = new EventWaitHandle(false, EventResetMode.ManualReset, memoryWakeUpHandleName + suffix);
                    wh[i] = eventWakeUpHandle;
                }
                TaltatiaTcpShared.Info("TaltatiaLink: waitForSignal wait");
                while (!disposed)
                {
                    // WaitAny reports the lowest set index, so the most specific matching suffix
                    // wins; a timeout only rechecks disposed.
                    int res = WaitHandle.WaitAny(wh, waitSignalIntervalMs);
                    if (res != EventWaitHandle.WaitTimeout)
                    {
                        TaltatiaTcpShared.Info("TaltatiaLink: waitForSignal res {0}", res);
                        return res;
                    }
                }
                TaltatiaTcpShared.Info("TaltatiaLink: waitForSignal disposed");
                return -1;
            }
            catch (Exception ex) when (IsSharedMemoryOpenException(ex))
            {
                return -1;
            }
            finally
            {            
                for (int i = 0; i < wh.Length; i++)
                {
                    wh[i]?.Dispose();
                }
            }
        }

        /// <summary>
        /// Under the mutex (200 ms), writes Wait or Processed unless byte 1 already holds
        /// Processed. The language is written only when it is exactly two characters; otherwise
        /// bytes 2 and 3 keep their value. Returns true only when it wrote.
        /// </summary>
        private bool writeProcessed(bool wait, string lang)
        {
            TaltatiaTcpShared.Info("TaltatiaLink: writeProcessed wait={0}", wait);
            if (prepareReadMMF(true) && prepareWriteMMF())
            {
                bool waitDone = memoryMappedFileMutex.WaitOne(maxWriteProcessedTimeMS);
                TaltatiaTcpShared.Info("TaltatiaLink: writeProcessed waitDone {0}", waitDone);
                if (waitDone)
                {
                    try
                    {
                        memoryMappedFileStatus status = (memoryMappedFileStatus)memoryMappedFileReader.ReadByte(1);
                        TaltatiaTcpShared.Info("TaltatiaLink: writeProcessed status {0}", status);
                        if (status != memoryMappedFileStatus.Processed)
                        {
                            TaltatiaTcpShared.Info("TaltatiaLink: writeProcessed write wait={0}", wait);
                            memoryMappedFileWriter.Write(1, wait ? (byte)memoryMappedFileStatus.Wait : (byte)memoryMappedFileStatus.Processed);
                            if (!string.IsNullOrEmpty(lang) && lang.Length == 2)
                            {
                                memoryMappedFileWriter.Write(2, (byte)lang[0]);
                                memoryMappedFileWriter.Write(3, (byte)lang[1]);
                            }
                            return true;
                        }
                    }
                    catch (Exception ex) when (IsSharedMemoryAccessorException(ex))
                    {
                        return false;
                    }
                    finally
                    {
                        memoryMappedFileMutex.ReleaseMutex();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the payload of a matching-version record that is not Processed, so a Request or
        /// Wait record can be read repeatedly. Returns null on a mutex wait over 250 ms or on an
        /// accessor failure.
        /// </summary>
        private string readData()
        {
            TaltatiaTcpShared.Info("TaltatiaLink: readData");
            if (prepareReadMMF(true))
            {
                bool waitDone = memoryMappedFileMutex.WaitOne(maxReadDataTimeMS);
                TaltatiaTcpShared.Info("TaltatiaLink: readData waitDone {0}", waitDone);
                if (waitDone)
                {
                    try
                    {
                        byte ver = memoryMappedFileReader.ReadByte(0);//version must be memoryMappedFileVersion
                        TaltatiaTcpShared.Info("TaltatiaLink: readData ver {0}", ver);
                        memoryMappedFileStatus status = (memoryMappedFileStatus)memoryMappedFileReader.ReadByte(1);
                        TaltatiaTcpShared.Info("TaltatiaLink: readData status {0}", status);
                        if (ver == memoryMappedFileVersion && status != memoryMappedFileStatus.Processed)
                        {
                            byte[] writeBuf = new byte[memoryMappedFileSize];
                            memoryMappedFileReader.ReadArray(0, writeBuf, 0, writeBuf.Length);
                            // This reverses writeData's encoding: 44 + 1 * 256 = 300.
                            int dataLen = writeBuf[4] + writeBuf[5] * 256;
                            string data = Encoding.UTF8.GetString(writeBuf, 6, dataLen);
                            TaltatiaTcpShared.Info("TaltatiaLink: readData data {0}", data);
                            return data;
                        }
                    }
                    catch (Exception ex) when (IsSharedMemoryAccessorException(ex))
                    {
                        return null;
                    }
                    finally
                    {
                        memoryMappedFileMutex.ReleaseMutex();
                    }
                }
            }
            return null;
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Setting disposed lets waitForSignal and WaitForSignals stop at their next check of the
        /// flag.
        /// </summary>
        public void Dispose()
        {
            TaltatiaTcpShared.Info("TaltatiaLink: dispose");
            disposed = true;
            memoryMappedFileMutex?.Dispose();
            memoryMappedFile?.Dispose();
            memoryMappedFileReader?.Dispose();
            memoryMappedFileWriter?.Dispose();
        }
        #endregion
    }
}
