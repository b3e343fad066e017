/*
 * Static file helpers built on System.IO and PBFileHandler. They read and write text, XML and BLOB
 * data, steered by a parm string of directives, and they also resolve and shorten paths, copy and
 * clean folders, and retry reads, copies and deletes. Directives are read with HasDirective and
 * GetDirective, and getEncoding turns them into an Encoding. writeFormatedXml does the XML
 * formatting and XSLT work for both the file writer and FormatXml. Relative names pass through
 * CorrectPath, which resolves them under the application data directory and can create parent
 * folders. Most methods report failure as false, -1 or an "ERROR: " text instead of throwing, and
 * the catch blocks that name ThreadAbortException rethrow it.
 */
using System;
using System.Collections.Generic;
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
using System.Xml;
using System.Xml.Xsl;
using SyviRo.Loader.CommunicationCore;
using static System.Net.Mime.MediaTypeNames;


namespace SyviRo.Utils;

public sealed partial class PBFile : IDisposable
{
    /// <summary>
    /// Drops the error text; callers that need the reason call WriteStringToFile with the out
    /// parameter instead.
    /// </summary>
    public static bool WriteStringTofile(string filename, string xdata, string parm)
    {
        return WriteStringToFile(filename, xdata, parm, out _);
    }

    /// <summary>
    /// Zapis string do souboru, parm mohou být hodnoty
    /// +         = append
    /// OMIT_DECLARATION = nezapise deklaraci na začátek souboru, 
    /// XML = formátuje string jako xml
    /// INDENT[...znaky...]
    /// LINE[..znaky...]                 parm dokument s novými řádky
    /// UTF8 = kodovani UTF8
    /// ENCODING name
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="xdata"></param>
    /// <param name="parm"></param>
    /// <param name="err"></param>
    /// <returns></returns>
    public static bool WriteStringToFile(string filename, string xdata, string parm, out string err)
    {
        err = "";
        // Relative names are resolved under the application data directory, and missing parent
        // folders are created before any branch writes.
        filename = CorrectPath(filename, true);

        if (parm == null) parm = "";
        // BASE64 and HEX are checked before everything else: when either is present, xdata is
        // decoded to raw bytes and written as they are, and the APPEND, encoding and XML
        // directives are not looked at.
        bool binaryBase64 = parm.HasDirective("BASE64");
        bool binaryHex = parm.HasDirective("HEX");

        if (binaryBase64 || binaryHex)
        {
            try
            {
                // The style depends on which of the two directives are present, and HEX alone
                // selects Hex. The decoded bytes replace the file, because APPEND is not read on
                // this path.
                TaltatiaEncryption.BytesEncodingStyle bytesEncodingStyle = binaryBase64
                                                                                ? binaryHex
                                                                                    ? TaltatiaEncryption.BytesEncodingStyle.Base64
                                                                                    : TaltatiaEncryption.BytesEncodingStyle.Base64Hex
                                                                                : TaltatiaEncryption.BytesEncodingStyle.Hex;
                byte[] data = TaltatiaEncryption.ProcessStringToBytes(xdata, bytesEncodingStyle);
                File.WriteAllBytes(filename, data);
                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                err = string.Format("ERROR: {0}", exc.Message);
                return false;
            }
        }

        int textLen = xdata.PBLen();
        // A trailing '+' on the name asks for append and is stripped here, so "log.txt+" appends
        // to "log.txt"; without it the APPEND directive decides.
        bool bApd = filename.EndsWithOrdinal('+');

        if (bApd)
        {
            filename = filename.PBLeft(filename.PBLen() - 1);
        }
        else
        {
            bApd = parm.HasDirective("APPEND");
        }

        // Null when no ENCODING, UTF8 or UTF8_NOBOM directive is given; that null is passed on to
        // the XML writer and to PBFileHandler.FileWrite.
        Encoding encoding = getEncoding(parm);

        #region XML


        if (parm != null && parm.HasDirective("XML"))
        {
            try
            {
                string xmlErr;
                // The XML branch opens with FileMode.Create, which replaces any earlier content,
                // and the whole formatted document is written through writeFormatedXml.
                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (StreamWriter swr = new StreamWriter(fs, encoding))
                    {
                        xmlErr = writeFormatedXml(xdata, parm, encoding, swr);
                        swr.Close();
                        fs.Close();
                    }
                }
                // writeFormatedXml returns an empty string on success. Any other text means
                // parsing or transforming failed, and the already created file is removed so no
                // partial XML is left behind.
                if (!string.IsNullOrEmpty(xmlErr))
                {
                    File.Delete(filename);
                    err = xmlErr;
                    return false;
                }
                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                err = "ERROR: " + exc.Message;
                return false;
            }
        }

        #endregion

        int filehandle;

        if (bApd)
        {
            // Append mode writes no preamble, so a byte order mark does not end up in the middle
            // of an existing file.
            filehandle = PBFileHandler.FileOpen(filename, PBFileMode.StreamMode, PBFileAccess.Write, PBFileLock.LockReadwrite, PBWriteMode.Append);
        }
        else
        {
            // Replace mode deletes the old file first, then writes the encoding preamble once at
            // offset 0 before any text.
            PBFileHandler.FileDelete(filename);

            filehandle = PBFileHandler.FileOpen(filename, PBFileMode.StreamMode, PBFileAccess.Write, PBFileLock.LockReadwrite, PBWriteMode.Replace);

            if (encoding is not null)
            {
                byte[] preamble = encoding.GetPreamble();
                if (preamble is not null && preamble.Length > 0)
                    PBFileHandler.FileWrite(filehandle, new PBBlob(preamble));
            }
        }

        // When the handle could not be opened, the method returns false without filling err.
        if (filehandle == -1) return false;

        int i = 0;

        // Text goes out in pieces of up to 32000 characters, and i counts characters written, so
        // 70000 characters go out as 32000, 32000 and 6000. PBMid receives i + 1 because the
        // positions passed to it count from 1 here.
        while (i < textLen)
        {
            string chunk = xdata.PBMid(i + 1, 32000);
            int nextLen = PBFileHandler.FileWrite(filehandle, chunk, encoding);
            // A failed write ends the loop early. i then stays below textLen, which the checks
            // after closing turn into a deleted file and a false result.
            if (nextLen == -1)
            {
                break;
            }
            i += chunk.Length;
        }

        PBFileHandler.FileClose(filehandle);

        // A short write leaves no partial file behind.
        if (i < textLen)
            PBFileHandler.FileDelete(filename);

        if (i == textLen) return true;

        err = "ERROR: Length not match";
        return false;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="xdata"></param>
    /// <param name="parm">ENCODING BASE64 XML INDENT LINE BINARY</param>
    /// <returns></returns>
    public static bool ReadStringFromFile(string filename, out string xdata, string parm)
    {
        // Unlike writing, reading does not create directories.
        filename = CorrectPath(filename);

        if (parm == null)
            parm = "";

        Encoding encoding = getEncoding(parm);

        bool binaryBase64 = parm.HasDirective("BASE64");
        bool binaryHex = parm.HasDirective("HEX");

        // Binary mode reads the raw bytes and turns them into a BASE64 or HEX string; the encoding
        // from getEncoding is not used on this path.
        if (binaryBase64 || binaryHex)
        {
            try
            {
                TaltatiaEncryption.BytesEncodingStyle bytesEncodingStyle = binaryBase64
                                                                                ? binaryHex
                                                                                    ? TaltatiaEncryption.BytesEncodingStyle.Base64
                                                                                    : TaltatiaEncryption.BytesEncodingStyle.Base64Hex
                                                                                : TaltatiaEncryption.BytesEncodingStyle.Hex;
                byte[] data = File.ReadAllBytes(filename);
                xdata = TaltatiaEncryption.ProcessBytesToString(data, bytesEncodingStyle);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                xdata = string.Format("ERROR: {0}", exc.Message);
                return false;
            }
        }
        else
        {
            #region ENCODING
            // Pokud je načítán celý soubor je vhodné EncodingByHeader
            try
            {
                // With no explicit encoding the file header is inspected. Any failure here is
                // ignored and the fallback below applies.
                if (encoding == null && File.Exists(filename)) encoding = PBBlob.GetEncodingByHeader(filename);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
            }
            #endregion

            try
            {
                // A missing file yields an empty string and false rather than an exception.
                if (File.Exists(filename) == false)
                {
                    xdata = string.Empty;
                    return false;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                xdata = string.Empty;
                return false;
            }

            // Encoding1250 is the fallback when neither a directive nor a recognised header
            // supplied an encoding.
            xdata = File.ReadAllText(filename, encoding ?? EncodingExtensions.Encoding1250);
        }

        // TEXT_TO_XML runs before XML, so with both directives the delimited text is first turned
        // into XML and then reformatted or transformed.
        if (parm != null && parm.HasDirective("TEXT_TO_XML"))
        {
            xdata = TextToXml(xdata, parm);
        }

        if (parm != null && parm.HasDirective("XML"))
        {
            #region XML

            // On failure FormatXml replaces xdata with the error text, so the caller receives the
            // message instead of content.
            if (!FormatXml(ref xdata, parm))
                return false;

            #endregion
        }

        return true;
    }

    /// <summary>
    /// Formats or transforms xdata in memory with the same directives used for files. Returns true
    /// with the new text in xdata, or false with an "ERROR: ..." message in xdata.
    /// </summary>
    public static bool FormatXml(ref string xdata, string parm)
    {
        Encoding encoding = getEncoding(parm);

        StringBuilder xsb = new StringBuilder();

        using (StringWriter swr = new StringWriter(xsb))
        {
            string sx = writeFormatedXml(xdata, parm, encoding, swr);
            swr.Close();

            if (!string.IsNullOrEmpty(sx))
            {
                xdata = sx;
                return false;
            }
        }

        xdata = xsb.ToString();
        return true;
    }

    /// <summary>
    /// Writes xdata to swr, either reformatted through XmlDocument or passed through an XSLT.
    /// Failure comes back as a returned "ERROR: ..." string rather than an exception, and an empty
    /// string means success. The caller owns swr and closes it.
    /// </summary>
    private static string writeFormatedXml(string xdata, string parm, Encoding encoding, TextWriter swr)
    {
        try
        {
            string sindint = parm.GetDirective("INDENT");
            string sindline = parm.GetDirective("LINE");
            bool attribNweLine = parm.HasDirective("LINE_ATTR");
            bool omitDeclar = parm.HasDirective("OMIT_DECLARATION");

            XmlWriterSettings sett = new XmlWriterSettings();
            // An INDENT or LINE value of "empty" switches indentation off entirely. Any other
            // non-empty value becomes the indent characters or the newline characters.
            bool indent0 = sindint.EqualsIgnoreCase("empty");
            bool lines0 = sindline.EqualsIgnoreCase("empty");

            sett.Indent = !indent0 && !lines0;
            if (!indent0 && !string.IsNullOrEmpty(sindint)) sett.IndentChars = sindint;
            if (!lines0 && !string.IsNullOrEmpty(sindline)) sett.NewLineChars = sindline;
            // Attributes go on separate lines only when indentation is active and LINE_ATTR is
            // present.
            sett.NewLineOnAttributes = sett.Indent && attribNweLine;
            sett.OmitXmlDeclaration = omitDeclar;
            // With no chosen encoding the settings get Encoding1250, the same default used for
            // text reads and writes.
            if (encoding == null) encoding = EncodingExtensions.Encoding1250;
            sett.Encoding = encoding;

            string xsltfile = parm.GetDirective("XSLT_FILE");
            string xslttext = parm.GetDirective("XSLT_BODY");
            bool xslt_xml = parm.HasDirective("XSLT_XML");
            bool doXslt = false;

            // Either XSLT_FILE or XSLT_BODY turns the transform on, and when both are given the
            // file is loaded and the body ignored.
            if (!string.IsNullOrEmpty(xsltfile))
            {
                doXslt = true;
            }

            if (!string.IsNullOrEmpty(xslttext))
            {
                doXslt = true;
            }

            if (doXslt)
            {
                XslCompiledTransform xsl = new XslCompiledTransform();

                if (!string.IsNullOrEmpty(xsltfile))
                {
                    xsl.Load(xsltfile);
                }
                else
                {
                    using (StringReader sr = new StringReader(xslttext))
                    {
                        using (XmlReader reader = XmlReader.Create(sr))
                        {
                            xsl.Load(reader);
                        }
                    }
                }

                using (StringReader sr = new StringReader(xdata))
                {
                    using (XmlReader reader = XmlReader.Create(sr))
                    {
                        // XSLT_XML sends the result through an XmlWriter so the indent, newline
                        // and declaration settings apply. Without it the transform writes straight
                        // to swr and those settings are not used.
                        if (xslt_xml)
                        {
                            using (XmlWriter writer = XmlWriter.Create(swr, sett))
                            {
                                xsl.Transform(reader, null, writer);
                                writer.Close();
                            }
                        }
                        else
                        {
                            xsl.Transform(reader, null, swr);
                        }
                    }
                }
            }
            else
            {
                // Without XSLT the input is parsed into an XmlDocument and written out again, so
                // malformed input fails at LoadXml and comes back as the error string.
                using (XmlWriter xw = XmlWriter.Create(swr, sett))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(xdata);
                    xmldoc.WriteTo(xw);

                    xw.Close();
                }
            }
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch (Exception exc)
        {
            return "ERROR: " + exc.Message;
        }

        return "";
    }

    /// <summary>
    /// Maps the encoding directives to an Encoding, with an ENCODING name taking priority over UTF8
    /// and UTF8 over UTF8_NOBOM. Returns null when none is present, so each caller can pick its own
    /// default or detect the encoding from the file.
    /// </summary>
    private static Encoding getEncoding(string parm)
    {
        Encoding encoding = null;

        if (parm != null)
        {
            string sencoding = parm.GetDirective("ENCODING");
            if (sencoding.IsNotEmpty())
            {
                encoding = EncodingExtensions.GetEncoding(sencoding);
            }
            else if (parm.HasDirective("UTF8"))
            {
                encoding = Encoding.UTF8;
            }
            else if (parm.HasDirective("UTF8_NOBOM"))
            {
                encoding = EncodingExtensions.UTF8WithoutPreamble;
            }
        }

        return encoding;
    }

    /// <summary>
    /// Turns delimited or fixed-width text into XML shaped as root, then row, then col. Rows are
    /// split on ROW_SEPAR, which defaults to CRLF, and the first ROW_SKIP rows are dropped. Each
    /// row is cut either by COL_FIXED widths or by COL_SEPAR, and TRIM trims every value.
    /// </summary>
    public static string TextToXml(string xdata, string parm)
    {
        string srowsep = parm.GetDirective("ROW_SEPAR");
        int rowskip = parm.GetDirective("ROW_SKIP").PBToInt();

        string scolsep = parm.GetDirective("COL_SEPAR");
        string scolfixd = parm.GetDirective("COL_FIXED");

        bool trim = parm.HasDirective("TRIM");

        if (string.IsNullOrEmpty(srowsep)) srowsep = "\r\n";

        string[] rows = xdata.Split(srowsep);
        int[] colfixd = null;

        // COL_FIXED is a comma-separated list of widths; each entry is parsed with PBToInt(1) and
        // empty entries are dropped.
        if (!string.IsNullOrEmpty(scolfixd)) colfixd = scolfixd.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(s => s.PBToInt(1)).ToArray();

        StringBuilder xsb = new StringBuilder();

        using (XmlWriter xw = XmlWriter.Create(xsb))
        {
            xw.WriteStartDocument();
            xw.WriteStartElement("root");

            for (int i = 0; i < rows.Length; i ++)
            {
                // rowskip counts down, so a ROW_SKIP of 1 drops only the first row.
                if (rowskip > 0)
                    rowskip --;
                else
                {
                    xw.WriteStartElement("row");
                    string txt = rows[i];

                    // Fixed widths win over a separator when both are given. For COL_FIXED "3,2"
                    // the row "abcdefg" yields col elements "abc", "de" and "fg": each width takes
                    // the next slice, and the remainder always becomes one extra column.
                    if (colfixd != null)
                    {
                        int idx = 1;

                        for (int col = 0; col < colfixd.Length; col ++)
                        {
                            int len = colfixd[col];

                            // Widths of zero or below are treated as 1, so idx always moves
                            // forward.
                            if (len <= 0)
                                len = 1;

                            string value = txt.PBMid(idx, len);

                            if (trim) value = value.PBTrim();

                            xw.WriteElementString("col", value);
                            idx += len;
                        }

                        string vallast = txt.PBMid(idx);
                        if (trim) vallast = vallast.PBTrim();

                        xw.WriteElementString("col", vallast);
                    }
                    else
                    if (!string.IsNullOrEmpty(scolsep))
                    {
                        // Each separator found ends a column and idx jumps past it, and after the
                        // last separator the rest of the row becomes the final column. So "a;b;"
                        // with separator ";" gives "a", "b" and an empty column.
                        int idx = 1;

                        while (true)
                        {
                            int cols = txt.PBPos(scolsep, idx);
                            if (cols <= 0)
                            {
                                break;
                            }

                            string sv = txt.PBMid(idx, cols - idx);
                            if (trim) sv = sv.PBTrim();
                            xw.WriteElementString("col", sv);
                            idx = cols + scolsep.Length;
                        }

                        string sv2 = txt.PBMid(idx);
                        if (trim) sv2 = sv2.PBTrim();
                        xw.WriteElementString("col", sv2);
                    }
                    else
                    {
                        // With neither COL_FIXED nor COL_SEPAR, the whole row text is written as a
                        // row element nested inside the row.
                        if (trim) txt = txt.PBTrim();
                        xw.WriteElementString("row", txt);
                    }

                    xw.WriteEndElement();
                }
            }

            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Close();
        }

        // The returned text begins with the XML declaration written by WriteStartDocument.
        xdata = xsb.ToString();
        string s = xdata;
        return s;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="path"></param>
    /// <param name="createDir">Vytvoř podadresář/adresáře, pokud neexistuje</param>
    /// <param name="layer"></param>
    /// <returns></returns>
    public static string CorrectPath(string path, bool createDir = false, TaltatiaLayer layer = TaltatiaLayer.Application)
    {
        // Path.IsPathRooted rejects some malformed strings with ArgumentException, which is
        // rethrown here with the offending path in the message.
        bool isPathRooted;
        try
        {
            isPathRooted = Path.IsPathRooted(path);
        }
        catch (ArgumentException argX)
        {
            throw new ArgumentException($"Path [{path}] is invalid. ({argX.Message})", argX);
        }
        if (isPathRooted == false)
        {
            // isPathRooted např pro "." == false, nelze se spolehnout, že to vždy zachytí ! 1.5.3
            if (path.StartsWithOrdinal(".\\")) path = path.Substring(2);

            // Relative paths are resolved under the application data directory of the given layer,
            // so "cfg\a.xml" becomes that directory joined with "cfg\a.xml".
            string dir = TaltatiaDirectories.GetApplicationDataDirectory(layer);

            string fullPath = Path.Combine(dir, path);

            // Windows API toto většinou přebere i v případě lomítka
            fullPath = fullPath.ReplaceAll("\\\\", "\\");

            // createDir makes the missing parent folders for both rooted and resolved paths; the
            // returned path itself is not checked for existence.
            if (createDir) subDirsControl(fullPath);
            return fullPath;
        }

        if (createDir)
            subDirsControl(path);

        return path;
    }

    /// <summary>
    /// Vrátí path ze řetězec o maximální délce maxFilePathLength.
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public static string ValidPath(string filePath, int maxFilePathLength = 259)
    {
        // Returns filePath unchanged when it is empty, already short enough, or contains no
        // separator. Otherwise the name is split into directory, base name and extension (dot
        // included), and ValidPathCombine shortens only the base name.
        if (string.IsNullOrEmpty(filePath) || filePath.Length <= maxFilePathLength) return filePath;
        int idx = filePath.PBRightPos(Path.DirectorySeparatorChar.ToString());
        if (idx == 0) return filePath;
        // PBRightPos gives the position of the last separator; the directory is everything before
        // it and the file name everything after it.
        string fileDir = filePath.PBLeft(idx - 1);
        string fileName = filePath.PBMid(idx + 1);
        string fileExtension = "";
        idx = fileName.PBRightPos(".");
        if (idx > 0)
        {
            fileExtension = fileName.PBMid(idx);
            fileName = fileName.PBLeft(idx - 1);
        }
        return ValidPathCombine(fileDir, fileName, fileExtension, maxFilePathLength);
    }

    /// <summary>
    /// Vrátí string FileDir + FileName o maximální délce maxFilePathLength. Nutná extenze v FileName
    /// </summary>
    /// <param name="fileDir"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string ValidPathCombine(string fileDir, string fileName, int maxFilePathLength = 259)
    {
        // Returns an empty string when either part is missing. The extension is split off fileName
        // so the shortening never cuts into it.
        if (string.IsNullOrEmpty(fileDir) || string.IsNullOrEmpty(fileName)) return "";
        string sfileName = Path.Combine(fileDir, fileName);
        if (string.IsNullOrEmpty(sfileName) || sfileName.Length <= maxFilePathLength) return sfileName;
        string fileExtension = "";
        int idx = fileName.PBRightPos(".");
        if (idx > 0)
        {
            fileExtension = fileName.PBMid(idx);
            fileName = fileName.PBLeft(idx - 1);
        }
        return ValidPathCombine(fileDir, fileName, fileExtension, maxFilePathLength);
    }

    /// <summary>
    /// Vrátí string FileDir + FileName + fileExtension o maximální délce maxFilePathLength
    /// </summary>
    /// <param name="fileDir"></param>
    /// <param name="fileName"></param>
    /// <param name="fileExtension"></param>
    /// <returns></returns>
    public static string ValidPathCombine(string fileDir, string fileName, string fileExtension, int maxFilePathLength = 259)
    {
        if (string.IsNullOrEmpty(fileDir) || string.IsNullOrEmpty(fileName)) return "";
        string sfileName = Path.Combine(fileDir, fileName + fileExtension);
        if (string.IsNullOrEmpty(sfileName) || sfileName.Length <= maxFilePathLength) return sfileName;
        // onDelete is how many characters too long the path is, and it is taken only from the base
        // name. With a limit of 20, "C:\dir" plus "abcdefghijklmnop" plus ".txt" is 27 characters,
        // so onDelete is 7, the name keeps 9 characters and the result is "C:\dir\abcdefghi.txt".
        int onDelete = sfileName.Length - maxFilePathLength;
        // When the base name is no longer than the excess, shortening cannot reach the limit, and
        // an ApplicationException is thrown instead of returning a path that is still too long.
        if (fileName.Length > onDelete)
        {
            fileName = fileName.PBLeft(fileName.Length - onDelete) + fileExtension;
        }
        else
        {
            string s = string.Format("Název souboru je příliš malý, aby mohl být zkrácen na maximální velikost {0} znaků v cestě k souboru:\r\n{1}", maxFilePathLength, sfileName);
            ApplicationException appExc = new ApplicationException(s);
            throw appExc;
        }
        return Path.Combine(fileDir, fileName);
    }

    /// <summary>
    /// Creates each missing folder on the way to a file path, one level at a time, so the file can
    /// be created afterwards.
    /// </summary>
    private static void subDirsControl(string path)      // Existence file by měla vždycky předcházet existenci všech rodičovských adresářů
    {
        // UNC paths starting with two backslashes are left alone.
        if (path.Length > 2 && path.Substring(0, 2) == @"\\") return;		//sitovy disk, neresi se

        int idx = path.LastIndexOfAny(new[] { '\\', '/' });        // za poslední '\\' je vždy jméno souboru a to se ověřovat nebude
        // The last segment is taken as a file name, so a folder path must end in a separator for
        // its last folder to be created; backslashes and slashes are both recognised.
        path = path.Substring(0, idx);

        // Both separator kinds split the path. The first segment, such as a drive like "C:", only
        // serves as the starting prefix and is never created.
        string[] parts = path.Split('\\', '/');
        string actualPath = string.Empty;

        for (int k = 0; k < parts.Length; k ++)
        {
            if (k == 0)
            {
                actualPath = parts[k];
            }
            else
            {
                actualPath = actualPath + Path.DirectorySeparatorChar + parts[k];
                if (!Directory.Exists(actualPath))
                {
                    try
                    {
                        Directory.CreateDirectory(actualPath);
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        // A folder that cannot be created surfaces as an ApplicationException
                        // wrapping the original error.
                        throw new ApplicationException(e.Message, e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Universální funkce mající smazat obsah daného adresáře včetně celého stromu podadresářů - zajišťuje tedy VYPRÁZDNĚNÍ adresáře. 
    /// POZOR! Sám adresář (dir_path) ale nemaže, 'pouze' jej vyprázdní. 
    /// </summary>
    /// <param name="dir_path">Cesta k adresáři, který má být 'vyprázdněn'</param>
    public static void DeleteDirContent(string dir_path)
    {
        //  Nejprve projdu zde všechny soubory, a zajistím jejich smazání 
        string[] files = Directory.GetFiles(dir_path);
        // Files directly in dir_path are removed one by one. The first failure stops the method
        // and is rethrown as ApplicationException, leaving the remaining files and all
        // subdirectories in place.
        foreach (string file in files)
        {
            try
            {
                File.Delete(file);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new ApplicationException(exc.Message, exc);
            }
        }

        //  A nyní CELÝ STROM PODADRESÁŘŮ (i včetně jejich obsahu) - 'Directory.Delete(file, true);'
        var dirs = Directory.GetDirectories(dir_path);
        // Each subdirectory is then removed with its whole tree, and dir_path itself stays, now
        // empty.
        foreach (string file in dirs)
        {
            try
            {
                Directory.Delete(file, true);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new ApplicationException(exc.Message, exc);
            }
        }
    }

    /// <summary>
    /// Removes dir_path only if its tree holds no files, and returns true when it was removed.
    /// Recursion works bottom-up, so empty branches go even when a sibling keeps the parent: with
    /// a\b holding a file and a\c empty, c is deleted, b and a stay, and the result is false.
    /// </summary>
    public static bool DeleteDirEmpty(string dir_path, bool recursive = true)
    {
        bool deleted = Directory.GetFiles(dir_path).Length == 0;

        var dirs = Directory.GetDirectories(dir_path);
        foreach (string dir in dirs)
        {
            if (recursive)
            {
                if (DeleteDirEmpty(dir, recursive) == false)
                    deleted = false;
            }
            else
            {
                deleted = false;         //  pokud existuje podadresář a není recursive, delete je false
                break;
            }
        }

        if (deleted)
        {
            try
            {
                // A non-recursive delete fails if anything appeared in the folder meanwhile, and
                // that failure is reported as false.
                Directory.Delete(dir_path, false);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                deleted = false;
            }
        }

        return deleted;
    }

    /// <summary>
    /// Provede rekurzivní kopii adresáře. Zadá se počáteční a cílový adresář. Zkopíruje obsah podadresáře i s obsahem.
    /// </summary>
    /// <param name="source_path">Adresář určený ke zkopírování</param>
    /// <param name="target_path">Adresář, kam budou soubory z 'source_path' zkopírovány</param>
    /// <param name="copy_types">čárkou oddělená např. "xml,js,html" - kopírovány jsou jen soubory s uvedenými příponami (prázdné = všechny)</param>
    /// <param name="subs_types">čárkou oddělená např. "xml,js" - soubory s uvedenými příponami </param>
    /// <param name="subsstitute">substituován je text; textové soubory (např. skripty a XMLka) v počáteční lokalitě nato
    /// Substituce je v takovém tvaru: zameňované_znaky | za_co || filtrované_znaky
    /// </param>
    /// <exception cref="InvalidOperationException"></exception>
    public static void CopyDir(string source_path, string target_path, string copy_types = "", string subs_types = "", string subsstitute = "")
    {
        // Recursively copies source_path into target_path, creating folders as needed and
        // overwriting existing files. Files are filtered by copy_types. When subsstitute is
        // non-empty, files matching subs_types (or all files if it is empty) are rewritten through
        // Substitute instead of copied byte for byte.
        if (!Directory.Exists(source_path))
        {
            throw new InvalidOperationException("CopyDir - source path " + source_path + " not exists.");
        }

        if (!Directory.Exists(target_path))
        {
            Directory.CreateDirectory(target_path);

            if (!Directory.Exists(target_path))
            {
                throw new InvalidOperationException("CopyDir - target path " + target_path + " not exists.");
            }
        }


        //  Nejprve se přenesou soubory v rámci daného adresáře
        string[] files = Directory.GetFiles(source_path);
        foreach (string s1 in files)
        {
            string fileName = Path.GetFileName(s1);
            // The extension without its dot is matched as a whole comma-delimited item, ignoring
            // case. For example, "page.HTML" passes copy_types "xml,html" because ",xml,html,"
            // contains ",html,".
            string extension = Path.GetExtension(s1).PBMid(2);
            if (copy_types != "" && ("," + copy_types + ",").PBPos("," + extension + ",", StringComparison.OrdinalIgnoreCase) == 0)
            {
                continue;
            }

            string destFile = Path.Combine(target_path, fileName);
            // The target file is deleted first because File.Copy without overwrite fails on an
            // existing file.
            if (File.Exists(destFile))
            {
                File.Delete(destFile);
            }

            if (subsstitute != "" && (subs_types == "" || ("," + subs_types + ",").PBPos("," + extension + ",", StringComparison.OrdinalIgnoreCase) > 0))
            {
                // Substituted files are read and written as UTF-8, and the substitution string is
                // split on "|".
                string file_content = StringExtensions.FileRead(Path.Combine(source_path, fileName), Encoding.UTF8);
                file_content = file_content.Substitute(subsstitute, "|");

                StringExtensions.FileWrite(Path.Combine(target_path, fileName), file_content, Encoding.UTF8);
            }
            else
            {
                File.Copy(Path.Combine(source_path, fileName), Path.Combine(target_path, fileName));        //  PŘENOS SOUBORŮ V RÁMCI CURRENT PODadresáře (source_path)
            }
        }


        //  A NYNÍ ZPRACOVÁNÍ JEDNOTLIVÝCH PODADRESÁŘŮ v RÁMCI 'source_path' ADRESÁŘE
        string[] subdirs = Directory.GetDirectories(source_path);
        // Subdirectories are created in the target even if none of their files pass the filter,
        // and they are copied with the same filters.
        foreach (string s2 in subdirs)
        {
            string subDirName = Path.GetFileName(s2) ?? "";     //DirName (= NESKLÁDÁM se s celou cestou) - a budu jenom konkatenovat...(Path.Combine)
            //  CÍLOVÝ SUB-adresář... :) 
            if (!Directory.Exists(Path.Combine(target_path, subDirName)))
            {
                Directory.CreateDirectory(Path.Combine(target_path, subDirName));
            }


            //  Rekurzivní kopie podadresáře včetně jeho souborů
            CopyDir(Path.Combine(source_path, subDirName), Path.Combine(target_path, subDirName), copy_types, subs_types, subsstitute);
        }
    }



    /// <summary>
    /// Načte obsah souboru. Pokusí se o čtení 20x, pauza mezi pokusy je 200ms
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="retryCount"></param>
    /// <param name="retryIntervalMilliseconds"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="ApplicationException"></exception>
    public static byte[] ReadAllFileData(string fileName, int retryCount = 20, int retryIntervalMilliseconds = 200)
    {
        // Reads a whole file, retrying while it cannot be opened; a retryCount below 1 still makes
        // one attempt. After the last failed attempt, the last exception is thrown wrapped in
        // ApplicationException.
        if (string.IsNullOrEmpty(fileName)) throw new InvalidOperationException("fileName is empty");
        if (retryCount <= 0) retryCount = 1;

        Exception able2openTheFile = null;
        while (retryCount > 0)
        {
            try
            {
                // FileShare.Read lets other readers share the file, but the open fails while
                // another process holds it for writing, and the retry loop waits that out.
                using (FileStream fstr = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] data = new byte[fstr.Length];
                    fstr.Read(data, 0, Convert.ToInt32(fstr.Length));
                    return data;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                able2openTheFile = exc;
                // A missing file ends the retrying: retryCount is set to 1 so the decrement below
                // ends the loop after this attempt.
                if (File.Exists(fileName) == false)
                    retryCount = 1;
            }
            retryCount--;
            // No pause follows the final attempt, so the defaults give 20 attempts with 19 pauses
            // of retryIntervalMilliseconds between them.
            if (retryIntervalMilliseconds > 0 && retryCount > 0)
                TaltatiaThread.Sleep(retryIntervalMilliseconds);
        }
        throw new ApplicationException(able2openTheFile.Message, able2openTheFile);
    }

    /// <summary>
    /// Copies odkud to kam through a temporary kam + ".partial" file. A stale partial is removed,
    /// the source is copied into it, the old destination is deleted, and the partial is moved into
    /// place, so kam is never written directly. Each step is tried up to 10 times with a short
    /// pause, and fire_exception chooses between throwing and returning false.
    /// </summary>
    public static bool CopyFileWithAttr(string odkud, string kam, bool fire_exception)
    {
        // Copying a file onto itself, compared ignoring case, counts as success.
        if (odkud.EqualsIgnoreCase(kam))
            return true;

        int num = 0;
        // The source is checked up to 10 times, with no pause between checks, before giving up
        // with false.
        while (!File.Exists(odkud))
        {
            num++;
            if (num >= 10)
                return false;
        }

        string path = "";
        path = kam + ".partial";
        num = 0;
        while (File.Exists(path))
        {
            num++;
            try
            {
                // Setting only the Archive attribute clears read-only and similar flags that would
                // make File.Delete fail.
                File.SetAttributes(path, FileAttributes.Archive);
                File.Delete(path);
                break;     //  OK - END FROM WHILE
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                if (num >= 10)
                {
                    if (fire_exception) throw new ApplicationException(exc.Message, exc);
                    return false;
                }
                TaltatiaThread.Sleep(20);
                continue;
            }
        }

        num = 0;
        while (true)
        {
            num++;
            try
            {
                // This File.Copy does not overwrite, which is why any leftover partial file was
                // removed above.
                File.Copy(odkud, path);
                File.SetAttributes(path, FileAttributes.Archive);
                break;          //  OK - END FROM WHILE
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                if (num >= 10)
                {
                    if (fire_exception)
                    {
                        // The final error also reports whether the source and the destination
                        // directory exist, to tell a missing folder from a locked file.
                        throw new ApplicationException(string.Format(
                            "{0}\r\nSource exists {1}\r\nDestination directory {2}\r\nDestination directory exists {3}"
                            , exc.Message
                            , File.Exists(odkud)
                            , Path.GetDirectoryName(path)
                            , Directory.Exists(Path.GetDirectoryName(path))), exc);
                    }
                    return false;
                }

                TaltatiaThread.Sleep(20);
                continue;
            }
        }

        // ostatne PB PBAgent 5.2 - nefunguje - FileCopy( odkud, path, true )
        num = 0;
        while (File.Exists(kam))
        {
            num++;
            try
            {
                File.SetAttributes(kam, FileAttributes.Archive);
                File.Delete(kam);
                break;     // OK, end from while    
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                if (num >= 10)
                {
                    if (fire_exception) throw new ApplicationException(exc.Message, exc);
                    return false;
                }
                TaltatiaThread.Sleep(20);
                continue;
            }
        }


        num = 0;
        while (true)
        {
            num++;
            try
            {
                // File.Move does not overwrite, so the destination had to be deleted first.
                File.Move(path, kam);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exc)
            {
                if (num >= 10)
                {
                    if (fire_exception) throw new ApplicationException(exc.Message, exc);
                    return false;
                }

                TaltatiaThread.Sleep(20);
                continue;
            }

            break;
        }

        // The final attribute reset is best effort, and its failure does not change the result.
        try
        {
            File.SetAttributes(kam, FileAttributes.Archive);
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch
        {
        }

        return true;
    }


    /// <summary>
    /// Same as the overload below, with no progress callback.
    /// </summary>
    public static bool BlobToFile(string filename, PBBlob xblob, string parm)
    {
        return BlobToFile(filename, xblob, parm, null);
    }

    /// <summary>
    /// Saves a blob in one of three ways, depending on what backs it. A blob backed by a file is
    /// moved to filename, a seekable stream is copied into a new file, and in-memory bytes are
    /// written in 32000-byte pieces with optional append. Returns true only when everything was
    /// written.
    /// </summary>
    public static bool BlobToFile(string filename, PBBlob xblob, string parm, OperationProgressDelegate progressCallback)
    {
        if (xblob == null) throw new ApplicationException("Blob is null");

        if (xblob.IsFileName)     // source is filename
        {
            // The blob's stream is closed before the move, since its open handle on the source
            // file could otherwise block the move.
            if (xblob.IsStream)
                xblob.stream.Close();

            // When the names differ, PBFileHandler.FileMove must return 1, or the method fails and
            // the blob keeps its file name.
            if (!xblob.FileName.EqualsIgnoreCase(filename))
            {
                int xret = PBFileHandler.FileMove(xblob.FileName, filename);
                if (xret != 1)
                    return false;
            }

            // after move clear source
            xblob.FileName = null;
            xblob.stream = null;
            return true;
        }

        // Only this path runs filename through CorrectPath with folder creation; the other two
        // paths pass filename on without it.
        if (xblob.IsStream && xblob.stream.CanSeek)
        {
            try
            {
                filename = CorrectPath(filename, true);
                using (var outFile = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var streamSource = xblob.stream;

                    ObjectExtensions.CopyToStream(streamSource, outFile, progressCallback);
                }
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

        int xlen = xblob.PBBlobBinaryLen;
        // As in WriteStringToFile, a trailing '+' or the APPEND directive selects append, and
        // replace mode deletes the old file first.
        bool bApd = filename.EndsWithOrdinal('+');

        if (bApd)
        {
            filename = filename.PBLeft(filename.PBLen() - 1);
        }
        else
        {
            bApd = parm.HasDirective("APPEND");
        }

        int filehandle;

        if (bApd)
        {
            filehandle = PBFileHandler.FileOpen(filename, PBFileMode.StreamMode, PBFileAccess.Write, PBFileLock.LockReadwrite, PBWriteMode.Append);
        }
        else
        {
            PBFileHandler.FileDelete(filename);
            filehandle = PBFileHandler.FileOpen(filename, PBFileMode.StreamMode, PBFileAccess.Write, PBFileLock.LockReadwrite, PBWriteMode.Replace);
        }

        if (filehandle == -1)
            return false;

        int start = 0;

        // start advances by the byte count each write reports, so a 70000-byte blob goes out as
        // 32000, 32000 and 6000 bytes when every write reports its full piece. A -1 result stops
        // the loop, and the incomplete file is deleted below.
        while (start < xlen)
        {
            int writeLen = PBFileHandler.FileWrite(filehandle, xblob.PBBlobMid(start + 1, 32000));
            if (writeLen == -1)
            {
                break;
            }
            start += writeLen;
        }

        PBFileHandler.FileClose(filehandle);

        if (start < xlen)
            PBFileHandler.FileDelete(filename);

        return start == xlen;
    }

    /// <summary>
    /// Same as the overload below, with no progress callback.
    /// </summary>
    public static bool BlobFromFile(string filename, ref PBBlob xbin, string parm, out string err, int repeatCount = 5)
    {
        return BlobFromFile(filename, ref xbin, parm, out err, repeatCount, null);
    }

    /// <summary>
    /// Loads filename into xbin after first resetting it to the default value. With the STREAM
    /// directive, xbin receives an open read stream, wrapped for progress reporting when a callback
    /// is given, and that stream stays open until its user closes it. Otherwise the whole file is
    /// read into a new PBBlob. Both paths try up to repeatCount times, with a pause that grows as k
    /// * 10.
    /// </summary>
    public static bool BlobFromFile(string filename, ref PBBlob xbin, string parm, out string err, int repeatCount, OperationProgressDelegate progressCallback)
    {
        err = "";

        xbin.AssignFrom(PBBlob.DefaultValue);

        filename = CorrectPath(filename);

        if (parm.HasDirective("STREAM"))
        {
            for (int k = 1; k <= repeatCount; k ++)
            {
                try
                {
                    Stream outStream = File.OpenRead(filename);
                    if (progressCallback != null)
                        outStream = new TaltatiaStreamProgress(outStream, progressCallback);

                    xbin.stream = outStream;
                    return true;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    // Only the last failed attempt reports: err gets the message and the result is
                    // false.
                    if (k == repeatCount)
                    {
                        err = exc.Message;
                        return false;
                    }

                    TaltatiaThread.Sleep(k * 10);
                    continue;
                }
            }
            // Reached only when repeatCount is below 1, in which case no attempt is made and err
            // stays empty.
            return false;
        }
        else  // !xstream
        {
            byte[] data = null;

            for (int k = 1; k <= repeatCount; k ++)
            {
                try
                {
                    data = File.ReadAllBytes(filename);
                    break;    // OK, end from For
                }
                catch (ThreadAbortException)
                { throw; }
                catch (Exception exc)
                {
                    if (k == repeatCount)
                    {
                        err = exc.Message;
                        return false;
                    }

                    TaltatiaThread.Sleep(k * 10);
                    continue;
                }
            }
            // xbin is replaced by a new PBBlob, which the ref parameter hands back to the caller.
            if (data != null)
                xbin = new PBBlob(data);

            return true;
        }
    }

    /// <summary>
    /// Reads through PBFileHandler in chunks, appending each one to xbin until a read returns 0 or
    /// less. Without the APPEND directive xbin is cleared first, so APPEND adds the file after the
    /// existing content. A -1 read clears xbin and returns false. Unlike the other overloads,
    /// filename is not passed through CorrectPath.
    /// </summary>
    public static bool BlobFromFile(string filename, ref PBBlob xbin, string parm)
    {
        if (parm.NotHasDirective("APPEND"))
            xbin.AssignFrom(PBBlob.DefaultValue);

        int fileHandle = PBFileHandler.FileOpen(filename, PBFileMode.StreamMode, PBFileAccess.Read);
        if (fileHandle == -1) return false;

        while (true)
        {
            PBBlob chunk = PBBlob.DefaultValue;
            int xlen = PBFileHandler.FileRead(fileHandle, chunk);

            if (xlen == -1)
            {
                PBFileHandler.FileClose(fileHandle);
                xbin.AssignFrom(PBBlob.DefaultValue);
                return false;
            }

            if (xlen <= 0)
                break;

            xbin.AssignFrom(xbin + chunk);
        }

        PBFileHandler.FileClose(fileHandle);
        return true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns> TRUE = same content</returns>
    public static bool CompareFilesByContent(string first, string second)
    {
        if (File.Exists(first) != File.Exists(second))      // nelze porovnat, pokud je jeden existuje a druhý nikoliv
            return false;

        // Both files are hashed with MD5 and the hashes compared byte by byte, and any error,
        // including two missing files, gives false. FileShare.ReadWrite allows hashing files that
        // other processes have open for writing.
        try
        {
            byte[] md5Array1 = null;
            using (FileStream stream1 = File.Open(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                md5Array1 = MD5.Create().ComputeHash(stream1);
            }

            byte[] md5Array2 = null;
            using (FileStream stream2 = File.Open(second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                md5Array2 = MD5.Create().ComputeHash(stream2);
            }

            for (int i = 0; i < md5Array1.Length; i++)
            {
                if (md5Array1[i] != md5Array2[i])
                    return false;
            }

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
    /// Takes the text after the last backslash, then after the last slash, then after the last dot,
    /// and looks it up lower-cased with a leading dot, so "C:\src\Main.CS" checks ".cs" and returns
    /// true. A name without a dot is looked up whole, so "Makefile" checks ".makefile".
    /// </summary>
    public static bool IsTextFileExtension(string filePathName)
    {
        string fileName = filePathName.PBMid(filePathName.PBRightPos("\\") + 1);
        string fileName2 = fileName.PBMid(fileName.PBRightPos("/") + 1);
        string sExtens = fileName2.PBMid(fileName2.PBRightPos(".") + 1);
        return TextFileExtensions.Contains("." + sExtens.PBTrim().PBLower());
    }

    /// <summary>
    /// Lower-case extensions with their leading dot. The HashSet uses the default case-sensitive
    /// comparer, which is why IsTextFileExtension lower-cases before the lookup.
    /// </summary>
    [TaltatiaStaticConstantOK] public static readonly IReadOnlyCollection<string> TextFileExtensions = new HashSet<string>()
    {
        // ---------------------- Plain text / logs ----------------------
            ".txt", ".text", ".txtile", ".log", ".md", ".properties", ".rst", ".tex", ".bib", ".ipynb", ".csv", ".tsv",

        // ---------------------- Config / data formats ----------------------
                ".xml", ".json", ".yaml", ".yml", ".ini", ".cfg", ".config", ".editorconfig", ".manifest", ".master",
                ".inf", ".env", ".toml", ".dockerfile", ".fdf", ".xfdf", ".xsl", ".xslt", ".xsd", ".dtd", ".cs", ".csproj", ".xaml",
                ".resx", ".wsdl", ".sln", ".c", ".h", ".cpp", ".hpp", ".vcproj", ".vb", ".vbproj", ".bat", ".cmd", ".vbs",
                ".ps1", ".psm1", ".psd1", ".sh", ".bash", ".zsh", ".reg", ".make", ".mk", ".gitignore", ".gitattributes", ".gitmodules",

        // ---------------------- Code files ----------------------
                 ".js", ".ts", ".css", ".less", ".scss", ".sass",
                ".htm", ".html", ".xhtml", ".mht", ".mhtml", ".svg", ".asp", ".ascx", ".aspx", ".jsp", ".php", ".sql", ".sqlplan", ".sqlproj",".xdl",
                ".py", ".pyw", ".pl", ".pm", ".rb", ".gradle", ".groovy", ".lua", ".r", ".rmd", ".swift", ".go", ".java", ".kt", ".kts",

        // ---------------------- Mrt files ----------------------

                 ".krd", ".kdc", ".mrt", ".srd"
    };

    /// <summary>
    /// Čte z inStream data až do maximální velikosti zadanou v maxBytes
    /// </summary>
    /// <param name="source">zdrojový Stream</param>
    /// <param name="maxBytes">Maximální délka načítání </param>
    /// <param name="truncated">false = Stream byl dočten do konce; true = bylo načteno maxBytes a Stream není na konci</param>
    /// <returns>Bytové pole o délce nejvýše maxBytes</returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static byte[] ReadStreamCapped(Stream source, long maxBytes, out bool truncated)
    {
        // Reads at most maxBytes from the current position of source into a new array, and reading
        // stops early at end of stream with truncated false.
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (maxBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));

        using var ms = new MemoryStream();
        var buffer = new byte[81_920];
        long remaining = maxBytes;

        while (remaining > 0)
        {
            // Each read asks for no more than what is left of the cap, so a maxBytes of 100000
            // reads 81920 bytes and then at most 18080.
            int chunk = (int)Math.Min(buffer.Length, remaining);
            int n = source.Read(buffer, 0, chunk);
            if (n <= 0)
            {
                truncated = false;
                return ms.ToArray();
            }
            ms.Write(buffer, 0, n);
            remaining -= n;
        }

        // Once the cap is reached, one extra byte is read to tell whether more data follows; that
        // byte is consumed and not returned. A 150-byte stream with maxBytes 100 gives 100 bytes
        // and truncated true, and a 100-byte stream gives truncated false. maxBytes 0 returns an
        // empty array, with truncated true whenever the stream has any data.
        truncated = source.ReadByte() >= 0;
        return ms.ToArray();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="fileZip">archiv</param>
    /// <param name="fileInZip">file v archivu</param>
    /// <param name="param">zatim neplatný</param>
    /// <returns></returns>
    public static string UnzipOneFile(string fileZip, string fileInZip, string param)
    {
        // Returns one archive entry as a data URL built from "data:", the MIME type taken from the
        // entry name, ";base64," and the content. Any error, including a missing entry, comes back
        // as "ERROR: " followed by the full exception text rather than being thrown.
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(fileZip);

            // Normalize path separators
            fileInZip = fileInZip.Replace('\\', '/');
            // Entry names in the archive use forward slashes, so backslashes in fileInZip are
            // converted before the exact-name lookup.
            ZipArchiveEntry? entry = archive.GetEntry(fileInZip);

            if (entry == null)
                throw new FileNotFoundException($"File '{fileInZip}' not found in {fileZip}.");

            using var ms = new MemoryStream();
            using var entryStream = entry.Open();
            entryStream.CopyTo(ms);

            // Convert to Base64 string
            string base64Data = Convert.ToBase64String(ms.ToArray());

            // Determine MIME type
            string mimeType = TaltatiaMimeMapping.GetMimeTypeByFileName(fileInZip);

            // Return combined data URL
            return $"data:{mimeType};base64,{base64Data}";
        }
        catch (Exception x)
        {
            return "ERROR: " + x.ToString();
        }
    }


}
