/*
 * Wraps one FileStream behind an integer status. Failures to open are caught and recorded as -1 (1
 * after success), and the implicit int conversion lets callers test the object against -1. Write
 * and Read return byte counts, 0 when no file is open, -1 on error and -100 at end of data. String
 * reads keep a Decoder between calls so a multi-byte character split across reads is decoded
 * whole, and Seek or any outside position change resets it. Dispose, Close and the finalizer share
 * one disposed flag, and static helpers delete files and folders with retries and open exclusive
 * output streams.
 */
using SyviRo.Loader.CommunicationCore;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Xsl;



namespace SyviRo.Utils;
/// <summary>
/// Simulace PB Filehandler
/// </summary>
public sealed partial class PBFile : IDisposable
{

    /// <summary>
    /// Otevře/vytvoří soubor pro zápis (minimalizuje okno rozdílů mezi zkoumáním existence a otevřením; řeší problém „dívané“ cíle).
    /// Mělo by se používat všude tam, kde se cílový soubor pouze zapisuje a neustále monitoruje (dívá) a případně čte (FileSystemWatcher).
    /// </summary>
    public static Stream GetOutputFileStream(string outFileName)
    {
        //  Pokud cílový adresář neexistuje, pokusí se jej vytvořit
        try
        {
            // The target folder is created when missing, and any failure is ignored because the
            // open below reports the real error.
            string outDir = Path.GetDirectoryName(outFileName);
            if (!string.IsNullOrEmpty(outDir))
                Directory.CreateDirectory(outDir);
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch
        {
        }

        //  Nejprve se pokusí soubor založit sám; pokud se to nedaří, zkusí jej otevřit...
        SafeFileHandle fileHandle = TaltatiaWindowsAPI.CreateFile(outFileName,
                                                                FileAccess.Write,
                                                                FileShare.None,
                                                                IntPtr.Zero,
                                                                FileMode.Create,
                                                                FileAttributes.Normal,
                                                                IntPtr.Zero);
        // On an invalid handle the open is repeated with FileStream only to obtain a readable
        // error message. That stream is closed at once if it opens, and an ApplicationException is
        // thrown in either case.
        if (fileHandle.IsInvalid)
        {
            //  Pokud by bylo nutné znát chybu, je nutné toto otevřít:
            FileStream fst = null;
            string errMsg = null;
            try
            {
                try
                {
                    fst = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    errMsg = exc.Message;
                }
            }
            finally
            {
                try
                {
                    fst?.Close();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                }
            }

            if (errMsg != null)
            {
                // Pokud je to zajímavé...
                throw new ApplicationException(string.Format("Error [{1}] WriteToFile [{0}]", outFileName, errMsg));
            }
            throw new ApplicationException(string.Format("Error [{1}] WriteToFile [{0}]", outFileName, Marshal.GetLastWin32Error()));
        }

        // The returned stream takes over the handle and the caller must dispose it. The open used
        // FileMode.Create and FileShare.None, so the file starts empty and no other process can
        // open it meanwhile.
        FileStream fileStream = new FileStream(fileHandle, FileAccess.Write);
        return fileStream;
    }



    //****************  static **************

    //****************  instance   **************
    #region instance


    private readonly int myHandle = -1;
    /// <summary>
    /// myHandle above is 1 after a successful open and -1 otherwise, and myFile stays null when the
    /// open failed or the file was missing for reading.
    /// </summary>
    private readonly FileStream myFile = null;
    /// <summary>
    /// Upper bound in bytes for one block read and for one line in line mode.
    /// </summary>
    private const int maxLen = 32_765;
    private readonly FileMode mode;
    private readonly FileAccess access;
    private readonly FileShare fileShare;
    /// <summary>
    /// In line mode each string Write appends CRLF and each string Read returns one line.
    /// </summary>
    private readonly bool linemode;
    /// <summary>
    /// Encoding detected from the file header at offset 0, reused for later reads when the caller
    /// passes none.
    /// </summary>
    private Encoding fileEncoding = null;
    /// <summary>
    /// The decoder holds the bytes of an unfinished character between reads, and it is rebuilt when
    /// the encoding changes.
    /// </summary>
    private Decoder fileDecoder = null;
    private Encoding fileDecoderEncoding = null;
    /// <summary>
    /// File position after the last string read, or -1 before any read and after Seek. A different
    /// position at the next read means the stream was moved, so the pending decoder bytes are
    /// discarded.
    /// </summary>
    private long fileDecoderLastPosition = -1L;

    public PBFile(string path, FileMode mode, FileAccess access, FileShare share, bool linemode = false)
    {
        // Parent folders are created only for FileAccess.Write, not for ReadWrite.
        path = CorrectPath(path, access == FileAccess.Write);
        try
        {
            this.linemode = linemode;
            this.mode = mode;
            fileShare = share;

            this.access = access;

            switch (access)
            {
                case FileAccess.Read:
                    // Opening a missing file for reading is not an error here; the object just
                    // reports -1.
                    if (File.Exists(path) == false)
                    {
                        myHandle = -1;
                        return;
                    }
                    break;
                case FileAccess.Write:
                case FileAccess.ReadWrite:
                    break;
            }

            myFile = File.Open(path, mode, access, share);
            myHandle = 1;
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch
        {
            // Any failure to open, such as a lock or a bad path, is recorded as -1 instead of
            // thrown.
            myHandle = -1;
        }
    }
    /// <summary>
    /// Returns 1 after closing, and -1 when the object was already disposed or closing failed.
    /// </summary>
    public int Close()
    {
        try
        {
            if (disposed == true) return -1;

            Dispose();
            return 1;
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
    /// Pokud by se třída používala následujícím způsobem: 
    ///  PBFile file = ....; if (file != -1) file.Close();
    /// pak musí existovat converzní operátor...
    /// </summary>
    public static implicit operator int(PBFile me)
    {
        // A null object also converts to -1, so a test against -1 covers both a failed open and a
        // missing instance.
        if (me == null)
            return -1;

        return me.myHandle;
    }

    #region static functions

    /// <summary>
    /// Returns false both for a missing file and for a delete that failed.
    /// </summary>
    public static bool Delete(string path)
    {
        try
        {
            path = CorrectPath(path);
            if (File.Exists(path) == false)
                return false;

            File.Delete(path);
            return true;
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
    /// 
    /// </summary>
    /// <returns>true = deleted, false = not exits - or error</returns>
    public static bool Delete(string path, bool fireException, int repeatCount = 1)
    {
        // The path is resolved and its existence checked only on the first attempt; later attempts
        // only repeat the delete, pausing TaltatiaThread.Sleep(i), which grows with the attempt
        // number. With a repeatCount below 1 nothing is tried and false is returned.
        for (int i = 1; i <= repeatCount; i ++)
        {
            try
            {
                if (i == 1)
                {
                    path = CorrectPath(path);
                    if (File.Exists(path) == false)
                        return false;
                }
                File.Delete(path);
                return true;      //  OK, end from for
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                if (i >= repeatCount)       // poslední pokus
                {
                    if (fireException) throw new ApplicationException(exc.Message, exc);
                    return false;
                }
                // jiné než poslední pokusy
                TaltatiaThread.Sleep(i);
                continue;
            }
        }
        return false;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns>true = deleted, false = not exits - or error</returns>
    public static bool DeleteDir(string path, bool fireException, int repeatCount = 1)
    {
        // Same retry scheme as Delete, except the path is used as given and the directory is
        // removed with its whole tree.
        for (int i = 1; i <= repeatCount; i ++)
        {
            try
            {
                if (i == 1)
                {
                    if (Directory.Exists(path) == false)
                        return false;
                }
                Directory.Delete(path, true);
                return true;      //  OK, end from for
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                if (i >= repeatCount)       // poslední pokus
                {
                    if (fireException) throw new ApplicationException(exc.Message, exc);
                    return false;
                }
                // jiné než poslední pokusy
                TaltatiaThread.Sleep(i);
                continue;
            }
        }
        return false;
    }



    #endregion


    #region sada funkcí převzatých z třídy PBFILE

    /// <summary>
    /// Returns the number of text bytes written, not counting a preamble. When the stream is at
    /// offset 0 the encoding's preamble goes first, so Encoding.UTF8 with "ab" puts 3 preamble
    /// bytes and 2 text bytes into an empty file and returns 2.
    /// </summary>
    public int Write(string array, Encoding encoding = null)
    {
        if (myFile == null)
            return 0;

        if (array is null)
            return 0;

        try
        {
            // In line mode CRLF is added before encoding, so it is counted in the returned length.
            if (linemode) array += "\r\n";

            if (encoding == null) encoding = EncodingExtensions.Encoding1250;

            byte[] strbytes = encoding.GetBytes(array);

            if (myFile.CanWrite == false) return -1;
            if (myFile.Position == 0 && encoding is not null)
            {
                byte[] preamble = encoding.GetPreamble();
                if (preamble is not null && preamble.Length > 0)
                    myFile.Write(preamble, 0, preamble.Length);
            }
            myFile.Write(strbytes, 0, strbytes.Length);

            return strbytes.Length;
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
    /// In line mode, any encoding header in the blob is removed unless the stream is at offset 0,
    /// so a header is kept only at the start of the file.
    /// </summary>
    public int Write(PBBlob array)
    {
        if (myFile == null)
            return 0;

        if (array == null)
            return 0;

        try
        {
            if (myFile.CanWrite == false) return -1;

            byte[] data = array.data;
            if (myFile.Position != 0 && linemode)
                data = PBBlob.RemoveEncodingHeader(data);

            myFile.Write(data, 0, data.Length);

            return data.Length;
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

    public int Read(out string array, Encoding encoding = null)
    {
        array = "";

        if (myFile == null)
            return 0;

        try
        {
            if (myFile.CanRead == false) return -1;

            // A position different from where the last read ended means something else moved the
            // stream, so the decoder state from before is dropped.
            long currentPosition = myFile.Position;
            if (fileDecoderLastPosition >= 0L && fileDecoderLastPosition != currentPosition)
                fileDecoder?.Reset();

            bool atBeginning = currentPosition == 0L;

            if (!linemode)
            {
                // Block mode reads up to maxLen bytes and returns how many were used; 0 bytes read
                // means end of file, reported as -100.
                byte[] data = new byte[maxLen];
                int xlen = myFile.Read(data, 0, data.Length);
                if (xlen == 0)
                    return -100;

                if (atBeginning)
                {
                    if (fileEncoding == null && encoding == null)
                        fileEncoding = PBBlob.GetEncodingByHeader(data);

                    // At offset 0 the encoding is detected once from the header, unless one was
                    // given, and the header bytes are removed. xlen shrinks by as many bytes as
                    // the removal dropped from the array, so a 10-byte read that loses 3 header
                    // bytes becomes 7.
                    data = PBBlob.RemoveEncodingHeader(data);
                    xlen -= (maxLen - data.Length);
                }

                // The caller's encoding comes first, then the detected one, then Encoding1250.
                if (encoding is null)
                    encoding = fileEncoding;

                if (encoding is null)
                    encoding = EncodingExtensions.Encoding1250;

                // The decoder is flushed only at end of file, so a character split across two
                // blocks is completed on the next read.
                bool lastBlock = myFile.Position >= myFile.Length;
                array = decodeBlock(encoding, data, xlen, lastBlock);

                fileDecoderLastPosition = myFile.Position;
                return xlen;
            }

            // In line mode, end of file returns -100 before any byte is read.
            if (myFile.Position >= myFile.Length)
                return -100;

            byte[] lineData = new byte[maxLen];
            int lineLen = 0;
            // Bytes are read one at a time up to LF or maxLen. The LF itself is not counted and a
            // trailing CR is dropped, so "ab\r\n" yields the 2 bytes "ab" and leaves the stream
            // after the LF.
            for (; lineLen < maxLen; lineLen ++)
            {
                int read = myFile.ReadByte();
                if (read <= 0)
                    break;

                lineData[lineLen] = (byte)read;
                if (lineData[lineLen] == 10)
                    break;
            }

            if (lineLen > 0 && lineData[lineLen - 1] == 13)
                lineLen -= 1;

            int rawLineLen = lineLen;
            if (atBeginning && lineLen > 0)
            {
                if (fileEncoding == null && encoding == null)
                    fileEncoding = PBBlob.GetEncodingByHeader(lineData);

                lineData = PBBlob.RemoveEncodingHeader(lineData);
                lineLen -= (maxLen - lineData.Length);
            }

            if (encoding is null)
                encoding = fileEncoding;

            if (encoding is null)
                encoding = EncodingExtensions.Encoding1250;

            // A line cut at maxLen without an LF is not flushed, so a character split at the cut
            // continues into the next call; any other line flushes the decoder.
            bool flushLine = rawLineLen < maxLen || myFile.Position >= myFile.Length;
            array = decodeBlock(encoding, lineData, lineLen, flushLine);

            fileDecoderLastPosition = myFile.Position;
            return lineLen;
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
    /// Decodes length bytes of data through the shared decoder. With no bytes and a flush
    /// requested, it returns whatever the decoder still holds; with no bytes and either no flush or
    /// no decoder yet, it returns an empty string.
    /// </summary>
    private string decodeBlock(Encoding encoding, byte[] data, int length, bool flush)
    {
        if (length <= 0)
        {
            if (!flush || fileDecoder is null)
                return string.Empty;

            ensureDecoder(encoding);
            char[] flushChars = new char[encoding.GetMaxCharCount(0)];
            int flushCount = fileDecoder.GetChars(data, 0, 0, flushChars, 0, true);

            return flushCount > 0 ? new string(flushChars, 0, flushCount) : string.Empty;
        }

        ensureDecoder(encoding);
        char[] chars = new char[encoding.GetMaxCharCount(length)];
        int count = fileDecoder.GetChars(data, 0, length, chars, 0, flush);

        return new string(chars, 0, count);
    }

    /// <summary>
    /// Keeps the decoder while the encoding is equal, so its pending bytes carry over between
    /// calls; a different encoding starts a fresh decoder.
    /// </summary>
    private void ensureDecoder(Encoding encoding)
    {
        if (fileDecoder != null
            && fileDecoderEncoding != null
            && fileDecoderEncoding.Equals(encoding))
        {
            return;
        }

        fileDecoder = encoding.GetDecoder();
        fileDecoderEncoding = encoding;
    }

    /// <summary>
    /// Replaces array.data with a buffer the size of the whole file and fills it from the current
    /// position in one Read. Returns the byte count, or -100 when nothing was read.
    /// </summary>
    public int Read(PBBlob array)
    {
        if (myFile == null)
            return 0;

        if (array == null)
            return 0;

        try
        {
            if (myFile.CanRead == false) return -1;

            long length = myFile.Length;

            array.data = new byte[length];
            int xlen = myFile.Read(array.data, 0, array.data.Length);
            if (xlen == 0) return -100;

            return xlen;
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
    /// Seeking is refused with -1 for streams opened in Append mode or that cannot seek. Otherwise
    /// the decoder state and the last-position marker are cleared, so the next read starts fresh at
    /// the new offset.
    /// </summary>
    public long Seek(long offset, SeekOrigin origin)
    {
        if (myFile != null && myFile.CanSeek && mode != FileMode.Append)
        {
            fileDecoder?.Reset();
            fileDecoderLastPosition = -1L;
            return myFile.Seek(offset, origin);
        }
        return -1;
    }
    /// <summary>
    /// The operating-system handle of the open stream cast to int, or -1 when no stream is open.
    /// </summary>
    public int Handle
    {
        get
        {
            if (myFile != null)
                return (int)myFile.SafeFileHandle.DangerousGetHandle();
            return -1;
        }
    }

    #endregion
    
    #endregion
    #region Interfaces

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Errors from closing are swallowed when called from Dispose but rethrown from the finalizer.
    /// </summary>
    private void Dispose(bool disposing)
    {
        try
        {
            if (!disposed)
            {
                myFile?.Close();
                disposed = true;
            }
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch
        {
            if (disposing == false) throw;       // jen v případě destruktoru se vyvolává výjimka (pro uživatele, který nedělá Close atd.)
        }
    }
    /// <summary>
    /// Shared by Close, Dispose and the finalizer so the stream is closed at most once; Close uses
    /// it to return -1 on a second call.
    /// </summary>
    private bool disposed = false;     // to detect redundant calls

    /// <summary>
    /// Closes the stream when the object was never disposed.
    /// </summary>
    ~PBFile()
    {
        Dispose(false);
    }

    #endregion


}
