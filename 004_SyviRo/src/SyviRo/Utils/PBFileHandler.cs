/*
 * Gives callers integer handles for open files and offers path-based helpers for checking, sizing,
 * moving, copying, creating and deleting files. FileOpen corrects the path with PBFile.CorrectPath
 * and maps the PB access, lock and write modes onto FileStream settings. It then stores the new
 * PBFile in a static table under the next counter value. FileRead, FileWrite, FileSeek and
 * FileClose look the handle up in that table under the same lock and return -1 for unknown
 * handles, so FileOpen must come first. Several helpers retry with a growing sleep, and most
 * catch-all handlers rethrow ThreadAbortException while turning other failures into false or a
 * negative code.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using SyviRo.Loader.CommunicationCore;

// ReSharper disable once CheckNamespace
namespace SyviRo.Utils
{
    public static class PBFileHandler
    {
        /// <summary>
        /// Guards both openFiles and fileCounter; every read or write of either happens inside
        /// EnterScope on this lock.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly Lock openFilesLock = new Lock();
        /// <summary>
        /// Maps handles returned by FileOpen to their PBFile; only FileClose removes entries.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly Dictionary<int, PBFile> openFiles = new Dictionary<int, PBFile>();
        /// <summary>
        /// Last handle handed out; it is pre-incremented, so the first handle is 1.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static int fileCounter;

        /// <summary>
        /// Read shortcut: the path is corrected as a read path, and the file is opened for reading
        /// with LockWrite, so others may still read but not write.
        /// </summary>
        public static int FileOpen(string f, PBFileMode m)
        {
            f = PBFile.CorrectPath(f, false, TaltatiaLayer.Application);
            return PBFileHandler.FileOpen(f, m, PBFileAccess.Read, PBFileLock.LockWrite, PBWriteMode.Append);
        }

        /// <summary>
        /// Reading locks out other writers (LockWrite); any other access asks for LockNone, which
        /// the main overload's switch leaves at FileShare.Inheritable.
        /// </summary>
        public static int FileOpen(string f, PBFileMode m, PBFileAccess a)
        {
            f = PBFile.CorrectPath(f, a == PBFileAccess.Write, TaltatiaLayer.Application);
            return PBFileHandler.FileOpen(f, m, a, a == PBFileAccess.Read ? PBFileLock.LockWrite : PBFileLock.LockNone, PBWriteMode.Append);
        }

        public static int FileOpen(string f, PBFileMode m, PBFileAccess a, PBFileLock l)
        {
            f = PBFile.CorrectPath(f, a == PBFileAccess.Write, TaltatiaLayer.Application);
            return PBFileHandler.FileOpen(f, m, a, l, PBWriteMode.Append);
        }

        public static int FileOpen(string f, PBFileMode m, PBFileAccess a, PBFileLock l, PBWriteMode w)
        {
            f = PBFile.CorrectPath(f, a == PBFileAccess.Write, TaltatiaLayer.Application);
            bool isLineMode = m == PBFileMode.LineMode;
            FileAccess fileAccess;
            FileMode fileMode;
            // Read opens an existing file only. Any other access writes: Append keeps the existing
            // content, and any other write mode truncates or creates the file via FileMode.Create.
            if (a == PBFileAccess.Read)
            {
                fileAccess = FileAccess.Read;
                fileMode = FileMode.Open;
            }
            else
            {
                fileAccess = FileAccess.Write;
                fileMode = w == PBWriteMode.Append ? FileMode.Append : FileMode.Create;
            }
            // Each lock names what others are barred from, so it becomes the complementary
            // FileShare; for example, LockRead leaves others only write access. Lock values not
            // listed below keep this default.
            FileShare fileShare = FileShare.Inheritable;
            switch (l)
            {
                case PBFileLock.LockRead:
                    fileShare = FileShare.Write;
                    break;
                case PBFileLock.LockReadwrite:
                    fileShare = FileShare.None;
                    break;
                case PBFileLock.LockWrite:
                    fileShare = FileShare.Read;
                    break;
                case PBFileLock.Shared:
                    fileShare = FileShare.ReadWrite;
                    break;
            }
            PBFile file = new PBFile(f, fileMode, fileAccess, fileShare, isLineMode);
            // A failed open shows up as a negative value of the PBFile's int conversion; that code
            // is returned unchanged and nothing is registered.
            if ((int)file < 0)
            {
                return (int)file;
            }
            int lockFile;
            // Incrementing and inserting under one lock keeps two concurrent opens from receiving
            // the same handle.
            using (openFilesLock.EnterScope())
            {
                lockFile = ++fileCounter;
                openFiles[lockFile] = file;
            }
            return lockFile;
        }

        /// <summary>
        /// Shared lookup for every handle-based call. The lock is held only for the dictionary
        /// read, the PBFile is used afterwards outside it, and a stored null counts as missing.
        /// </summary>
        private static bool tryGetOpenFile(int f, out PBFile pf)
        {
            using (openFilesLock.EnterScope())
            {
                return openFiles.TryGetValue(f, out pf) && pf != null;
            }
        }

        /// <summary>
        /// Unknown handles give -1; otherwise the result of the file's own Close is returned, and
        /// the entry is removed once Close has returned, whatever code it reported.
        /// </summary>
        public static int FileClose(int f)
        {
            if (!tryGetOpenFile(f, out var pf))
                return -1;

            int result = pf.Close();
            using (openFilesLock.EnterScope())
            {
                openFiles.Remove(f);
            }
            return result;
        }

        public static bool FileDelete(string f)
        {
            return PBFile.Delete(PBFile.CorrectPath(f, false, TaltatiaLayer.Application));
        }

        /// <summary>
        /// Null, empty or invalid-character paths return false before CorrectPath is called. Each
        /// try checks FileInfo.Exists, then refreshes it and checks again, and any exception counts
        /// as a miss. The sleep after try i is i, so repeatCount 3 sleeps 1 and then 2, with no
        /// sleep after the last try.
        /// </summary>
        public static bool FileExists(string f, int repeatCount = 1)
        {
            if (string.IsNullOrEmpty(f))
                return false;

            if (f.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            
            string path = PBFile.CorrectPath(f, false, TaltatiaLayer.Application);

            for (int i = 1; i <= repeatCount; i++)
            {
                try
                {
                    FileInfo fi = new FileInfo(path);

                    if (fi.Exists)
                        return true;

                    fi.Refresh();

                    if (fi.Exists)
                        return true;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch
                {
//                    ignored
                }

                if (i < repeatCount)
                    TaltatiaThread.Sleep(i);
            }
            return false;
        }

        /// <summary>
        /// Uses the name as given, without CorrectPath. It opens the existing file for reading, or
        /// for read-write when testWrite is set, while allowing others only to read. Returns true
        /// if that open succeeds and false on any failure, a missing file included.
        /// </summary>
        public static bool FileTestLock(string fileName, bool testWrite)
        {
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, testWrite ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read))
                {
                    fs.Close();
                    return true;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On an unknown handle s is still assigned, as an empty string, before -1 is returned.
        /// </summary>
        public static int FileRead(int f, out string s, Encoding encoding = null)
        {
            if (tryGetOpenFile(f, out var pf))
            {
                return pf.Read(out s, encoding);
            }
            s = string.Empty;
            return -1;
        }

        /// <summary>
        /// On an unknown handle the caller's blob is overwritten with PBBlob.DefaultValue before -1
        /// is returned, so s must not be null.
        /// </summary>
        public static int FileRead(int f, PBBlob s)
        {
            if (tryGetOpenFile(f, out var pf))
            {
                return pf.Read(s);
            }
            s.AssignFrom(PBBlob.DefaultValue);
            return -1;
        }

        public static int FileWrite(int f, PBBlob s)
        {
            if (tryGetOpenFile(f, out var pf))
            {
                return pf.Write(s);
            }
            return -1;
        }

        public static int FileWrite(int f, string s, Encoding encoding = null)
        {
            if (tryGetOpenFile(f, out var pf))
            {
                return pf.Write(s, encoding);
            }
            return -1;
        }

        public static int FileSeek(int f, long p, PBSeekType s = PBSeekType.FromBeginning)
        {
            if (tryGetOpenFile(f, out var pf))
            {
                // Only FromBeginning maps to SeekOrigin.Begin; every other seek type seeks from
                // the end.
                SeekOrigin origin = s == PBSeekType.FromBeginning ? SeekOrigin.Begin : SeekOrigin.End;
                return (int)pf.Seek(p, origin);
            }
            return -1;
        }

        /// <summary>
        /// The target is corrected as a write path and the source as a read path. A failure during
        /// correction returns at once: -1 for FileNotFoundException, -2 for anything else.
        /// </summary>
        public static int FileMove(string s, string t, int repeatCount = 1)
        {
            int result;
            try
            {
                s = PBFile.CorrectPath(s, false, TaltatiaLayer.Application);
                t = PBFile.CorrectPath(t, true, TaltatiaLayer.Application);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex is FileNotFoundException ? -1 : -2;
            }
            // Each failed attempt sleeps i before the next one, and the last failure is mapped to
            // -1 or -2 the same way; success gives 1. With repeatCount below 1 the loop never runs
            // and the method returns -2.
            for (int i = 1; i <= repeatCount; i++)
            {
                try
                {
                    File.Move(s, t);
                    result = 1;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex2)
                {
                    if (i >= repeatCount)
                    {
                        return ex2 is FileNotFoundException ? -1 : -2;
                    }
                    TaltatiaThread.Sleep(i);
                    continue;
                }
                return result;
            }
            return -2;
        }

        public static int FileLength(string f)
        {
            try
            {
                f = PBFile.CorrectPath(f, false, TaltatiaLayer.Application);
                FileInfo fi = new FileInfo(f);
                if (!fi.Exists)
                    return -1;
                // The size is capped at 999999999 so it fits the int result; for example, a 2 GB
                // file reports 999999999, while a missing file or any error gives -1.
                return fi.Length < 999999999L ? (int)fi.Length : 999999999;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Same lookup as FileLength but returns the full long size; -1 means the file is missing
        /// or an error occurred.
        /// </summary>
        public static long FileLengthLong(string f)
        {
            try
            {
                f = PBFile.CorrectPath(f, false, TaltatiaLayer.Application);
                FileInfo fileInfo = new FileInfo(f);
                if (!fileInfo.Exists)
                    return -1;
                return fileInfo.Length;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Corrects the name as a write path for the given layer and creates the parent folder only
        /// when createFolder is set and the folder is absent. File.Create makes or truncates the
        /// file, and the stream is closed at once so no handle stays open. Each caught exception is
        /// logged at Info level and yields false.
        /// </summary>
        public static bool FileCreate(string fileName, bool createFolder, TaltatiaLayer layer = TaltatiaLayer.Application)
        {
            try
            {
                fileName = PBFile.CorrectPath(fileName, true, layer);

                string folder = Path.GetDirectoryName(fileName);

                if (createFolder && !string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                FileStream fileStream = File.Create(fileName);
                fileStream.Close();
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "UnauthorizedAccessException: \r\n" + e);
                return false;
            }
            catch (ArgumentNullException e)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "ArgumentNullException: \r\n" + e);
                return false;
            }
            catch (ArgumentException e)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "ArgumentException: \r\n" + e);
                return false;
            }
            catch (PathTooLongException e)
            {
                // PathTooLongException and DirectoryNotFoundException derive from IOException, and
                // ArgumentNullException from ArgumentException, so these handlers must stay ahead
                // of their base types.
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "PathTooLongException: \r\n" + e);
                return false;
            }
            catch (DirectoryNotFoundException e)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "DirectoryNotFoundException: \r\n" + e);
                return false;
            }
            catch (NotSupportedException e)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "NotSupportedException: \r\n" + e);
                return false;
            }
            catch (IOException e)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info, SyviRo.Utils.Logging.LogMessageType.Misc,
                                                     "IOException: \r\n" + e);
                return false;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                SyviRo.Utils.Logging.LogManager.Log(default, SyviRo.Utils.Logging.LogMessageLevel.Info,
                                                     SyviRo.Utils.Logging.LogMessageType.Misc, exc.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uses both names as given, without CorrectPath. Retries up to repeatCount times, sleeping
        /// i between attempts, and returns false on the last failure or when repeatCount is below
        /// 1.
        /// </summary>
        public static bool FileCopy(string fileNameSource, string fileNameTarget, bool overwrite = true, int repeatCount = 1)
        {
            for (int i = 1; i <= repeatCount; i++)
            {
                try
                {
                    File.Copy(fileNameSource, fileNameTarget, overwrite);
                    return true;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                    if (i >= repeatCount)
                        return false;
                    TaltatiaThread.Sleep(i);
                }
            }
            return false;
        }

        /// <summary>
        /// Repariert Dateinamen ".doc" die tatsächlich vom Typ OpenXML sind (Word, Excel)
        /// OpenXML-Dateien sind Zip-Dateien, die mit "PK" beginnen
        /// </summary>
        public static string FixOfficeFilename(string fileName)
        {
            fileName = fileName.PBTrim();

            // Only these four extensions are checked, case-insensitively, after trimming; any
            // other name comes back trimmed and untouched.
            if (fileName.EndsWithOrdinalIgnoreCase(".DOC") || fileName.EndsWithOrdinalIgnoreCase(".DOT") || fileName.EndsWithOrdinalIgnoreCase(".XLS") || fileName.EndsWithOrdinalIgnoreCase(".XLT"))
            {
                int file = PBFileHandler.FileOpen(fileName, PBFileMode.StreamMode, PBFileAccess.Read, PBFileLock.Shared);
                if (file == -1)
                    return fileName;

                PBBlob blob = new PBBlob();
                if (PBFileHandler.FileRead(file, blob) > 0)
                {
                    // Closing the handle first means the file is no longer held through this table
                    // when File.Move runs.
                    PBFileHandler.FileClose(file);

                    // On a match, x is appended, so report.doc becomes report.docx; if the move
                    // fails, the original name is returned.
                    if (PBBlob.BlobToString(blob.PBBlobMid(1, 2, true)) == "PK")
                    {
                        try
                        {
                            File.Move(fileName, fileName + "x");
                            fileName = fileName + "x";
                        }
                        catch (ThreadAbortException)
                        {
                            throw;
                        }
                        catch
                        {
//                            ignored
                        }
                    }
                }
                else
                    PBFileHandler.FileClose(file);
            }

            return fileName;
        }

        /// <summary>
        /// Extension method that empties directories depth-first, recursing into every child before
        /// the directory itself. Each item gets Normal attributes to clear read-only and is then
        /// deleted.
        /// </summary>
        public static void DeleteReadOnly(this FileSystemInfo fileSystemInfo)
        {
            DirectoryInfo dir = fileSystemInfo as DirectoryInfo;
            if (dir != null)
            {
                foreach (FileSystemInfo childInfo in dir.GetFileSystemInfos())
                {
                    DeleteReadOnly(childInfo);
                }
            }

            // Up to 10 attempts; failures 1 to 9 sleep i*40 (40, 80, up to 360), and the tenth
            // failure rethrows.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    fileSystemInfo.Attributes = FileAttributes.Normal;
                    fileSystemInfo.Delete();
                }
                catch (ThreadAbortException)
                {
                    continue;
                }
                catch
                {
                    if (i == 10)
                        throw;
                    TaltatiaThread.Sleep(i * 40);
                    continue;
                }
                return;
            }
        }

        /// <summary>
        /// Returns the DirectoryInfo even when the path does not exist, in which case nothing is
        /// deleted.
        /// </summary>
        public static DirectoryInfo DeleteReadOnlyDirectory(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);

            if (info.Exists)
            {
                DeleteReadOnly(info);
            }

            return info;
        }
    }
}
