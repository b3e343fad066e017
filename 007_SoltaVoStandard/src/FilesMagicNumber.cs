/*
 * Checks whether a file's leading bytes match a known signature for one of the extensions a caller
 * allows. The collection builds a table of hex signatures with spaces removed, one entry per
 * extension. CheckFile turns the data into hex text with MyUtility.ByteToHex, then tries every
 * allowed extension against every table entry until one signature matches the start of that text.
 * Any failure, including a missing file or an exception, yields false rather than an error.
 */
using System.Collections.Generic;
using System.IO;
using SyviRo.Utils;

namespace SoltaVo.Standard
{
    /// <summary>
    /// One signature and extension pair. len is the length of the hex text as passed in, and Add
    /// passes it without spaces, so "FF D8" gives 4.
    /// </summary>
    public class FilesMagicNumber
    {
        public int len = 0;
        public string hex = string.Empty;
        public string ext = string.Empty;

        public FilesMagicNumber(string _hex, string _ext)
        {
            hex = _hex;
            len = _hex.Length;
            ext = _ext;
        }
    }
    public class FilesMagicNumberCollection
    {
        private List<FilesMagicNumber> list = new List<FilesMagicNumber>();

        public FilesMagicNumberCollection()
        {
            list = new List<FilesMagicNumber>();
            // A signature shared by several extensions is written once with a comma-separated
            // extension string, and Add expands it.
            Add("00 00 01 00", "ico");
            Add("47 49 46 38 37 61", "gif");
            Add("47 49 46 38 39 61", "gif");
            Add("49 49 2A 00", "tif,tiff");
            Add("4D 4D 00 2A", "tif,tiff");
            Add("FF D8 FF DB", "jpg,jpeg");
            Add("FF D8 FF E0 00 10 4A 46 49 46 00 01", "jpg,jpeg");
            Add("FF D8 FF EE", "jpg,jpeg");
            // "??" marks a byte position that accepts any value, because MatchesSignature skips
            // '?' characters.
            Add("FF D8 FF E1 ?? ?? 45 78 69 66 00 00", "jpg,jpeg");
            Add("50 4B 03 04", "zip,docx,xlsx");
            Add("50 4B 05 06", "zip,docx,xlsx");
            Add("50 4B 07 08", "zip,docx,xlsx");
            Add("52 61 72 21 1A 07 00", "rar");
            Add("52 61 72 21 1A 07 01 00", "rar");
            Add("89 50 4E 47 0D 0A 1A 0A", "png");
            Add("25 50 44 46 2d", "pdf");
            Add("38 42 50 53", "psd");
            Add("52 49 46 46 ?? ?? ?? ?? 57 41 56 45", "wav");
            Add("52 49 46 46 ?? ?? ?? ?? 41 56 49 20", "avi");
            Add("FF FB", "mp3");
            Add("49 44 33", "mp3");
            Add("42 4D", "bmp,dib");
            Add("43 44 30 30 31", "iso");
            Add("D0 CF 11 E0 A1 B1 1A E1", "doc,xls,ppt,msg");
            Add("1A 45 DF A3", "mkv,mka,mks,mk3d,webm");
            Add("30 82", "der");
            Add("3c 3f 78 6d 6c 20", "XML");
            Add("7B 5C 72 74 66 31", "rtf");
            Add("00 00 01 BA", "mpg,mpeg");
            Add("00 00 01 B3", "mpg,mpeg");

        }

        /// <summary>
        /// Adds one entry per item MySplit yields from ext, each holding the hex with spaces
        /// stripped. For example, "50 4B 03 04" with "zip,docx,xlsx" becomes three entries, each
        /// holding "504B0304".
        /// </summary>
        public void Add(string hex, string ext)
        {
            foreach (string e in ext.MySplit(","))
            {
                list.Add(new FilesMagicNumber(hex.Replace(" ", ""), e));
            }
        }

        /// <summary>
        /// Reads the whole file into memory before checking, and returns false when the file does
        /// not exist or reading throws.
        /// </summary>
        public bool CheckFile(string file, string[] allowedExtension)
        {
            try
            {
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    return CheckFile(data, allowedExtension);
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Extensions are compared ignoring case, so the table's "XML" matches an allowed "xml".
        /// The method returns true on the first hit, and false for an empty extension list or when
        /// the conversion throws.
        /// </summary>
        public bool CheckFile(byte[] data, string[] allowedExtension)
        {
            try
            {
                string hex = MyUtility.ByteToHex(data);
                foreach (string e in allowedExtension)
                {
                    foreach (FilesMagicNumber i in list)
                    {
                        if (e.ToLower() == i.ext.ToLower() && MatchesSignature(hex, i.hex))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Compares the signature character by character with the start of the hex text, ignoring
        /// case and skipping '?'. Text shorter than the signature never matches. For example,
        /// "FFD8" matches text starting "ffd8ffdb".
        /// </summary>
        private static bool MatchesSignature(string hex, string signature)
        {
            if (hex == null || hex.Length < signature.Length)
                return false;
            for (int c = 0; c < signature.Length; c++)
            {
                if (signature[c] != '?' && char.ToUpperInvariant(hex[c]) != char.ToUpperInvariant(signature[c]))
                    return false;
            }
            return true;
        }
    }
}
