/*
 * Extension helpers for byte arrays: file reads and writes that report failure as an error string
 * instead of throwing, SHA-256 and SHA-512 hex digests of arrays, files and whole directory trees,
 * Base32, Base64 and hex conversions, GZip compression, prefix and substring search, stream
 * copying, and a length-prefixed packing of a list of arrays. Every digest method turns its hash
 * into text through ToHexString. The directory digest is built from the file digest and then
 * hashed with the array digest. SerializeListBytes and DeserializeListBytes share one binary
 * layout, so a change to one must be made in the other.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SyviRo.Utils
{
  public static class ByteArrayExtensions
  {
    /// <summary>
    /// Calls FileWriteByteArray with the arguments in array-first order; the returned string is
    /// empty on success and holds the error message otherwise.
    /// </summary>
    public static string ToFile(this byte[] fileBody, string fileName)
    {
      return FileWriteByteArray(fileName, fileBody);
    }

    /// <summary>
    /// FileMode.Create truncates an existing file before writing. Any failure, including a null
    /// fileBody, is reported through the returned message, and an empty string means the write
    /// succeeded.
    /// </summary>
    public static string FileWriteByteArray(this string fileName, byte[] fileBody)
    {
      string err = "";
      FileStream fileStream = null;
      try
      {
        fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
        fileStream.Write(fileBody, 0, fileBody.Length);
        fileStream.Flush();
      }
      catch (System.Threading.ThreadAbortException)
      {
        // A thread abort is passed on instead of being turned into an error message.
        throw;
      }
      // In no case should any kind of exception escape this function.
      catch (Exception ex)
      {
        err = string.Format("Error writing file [{0}] : {1}", fileName, ex.Message);
      }
      finally
      {
        // fileStream is still null if the constructor threw, so Close runs only for a stream that
        // was opened, whether or not the write failed.
        if (fileStream != null)
        {
          fileStream.Close();
        }
      }

      return err;
    }

    /// <summary>
    /// The buffer is sized from the file length at open time. On failure err is set, and the result
    /// is null if the open failed or the allocated, partly filled array if a later read failed, so
    /// callers should test err rather than the result.
    /// </summary>
    public static byte[] FileReadByteArray(this string fileName, out string err)
    {
      err = "";
      FileStream fileStream = null;
      byte[] res = null;
      try
      {
        fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        res = new byte[(int)fileStream.Length];
        int pos = 0;
        int count;
        // Read may return fewer bytes than requested, so the loop runs until it returns 0; once
        // pos reaches res.Length the requested count is 0 and the loop ends even if the file has
        // grown.
        while ((count = fileStream.Read(res, pos, res.Length - pos)) > 0)
        {
          pos += count;
        }
      }
      catch (System.Threading.ThreadAbortException)
      {
        throw;
      }
      // In no case should any kind of exception escape this function.
      catch (Exception ex)
      {
        err = string.Format("Error reading file [{0}] : {1}", fileName, ex.Message);
      }
      finally
      {
        if (fileStream != null)
        {
          fileStream.Close();
        }
      }

      return res;
    }

    /// <summary>
    /// lower selects lowercase hex by passing upper: !lower to ToHexString; a null array yields an
    /// empty string.
    /// </summary>
    public static string GetSHA256String(this byte[] byteArray, bool lower = true)
    {
      if (byteArray == null)
        return "";

      SHA256 sha = SHA256.Create();
      var hashValue = sha.ComputeHash(byteArray);
      return hashValue.ToHexString(upper: !lower);
    }

    /// <summary>
    /// Same scheme as GetSHA256String with a 512-bit digest, giving 128 hex characters.
    /// </summary>
    public static string GetSHA512String(this byte[] byteArray, bool lower = true)
    {
      if (byteArray == null)
        return "";

      SHA512 sha = SHA512.Create();
      var hashValue = sha.ComputeHash(byteArray);
      return hashValue.ToHexString(upper: !lower);
    }

    /// <summary>
    /// A null or empty path yields an empty string. FileShare.ReadWrite lets the file be hashed
    /// while other handles have it open for writing, and the hash reads the stream through a 1 MB
    /// buffer instead of loading the file whole.
    /// </summary>
    public static string GetSHA512StringFromFile(string file, bool lower = true)
    {
      if (string.IsNullOrEmpty(file))
        return "";

      using (SHA512 sha = SHA512.Create())
      {
        using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, false))
        {
          var hashValue = sha.ComputeHash(fileStream);
          fileStream.Close();
          return hashValue.ToHexString(upper: !lower);
        }
      }
    }

    /// <summary>
    /// Every file under the directory, recursively, adds two lines: its path passed through
    /// RemoveFromBegin against the directory, then its own lowercase SHA-512. The UTF-8 text of all
    /// lines is hashed again, and only this final digest honours lower. A directory with no files
    /// yields an empty string.
    /// </summary>
    public static string GetSHA512StringFromDirectory(string directory, bool lower = true)
    {
      if (string.IsNullOrEmpty(directory))
        return "";

      var stringBuilder = new StringBuilder();
      // Sorting by case-insensitive ordinal order makes the text, and so the digest, independent
      // of the order in which the file system lists entries.
      var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
      // Trimming one trailing separator gives RemoveFromBegin the same prefix whether or not the
      // caller wrote the directory with one, so both forms produce the same digest.
      if (directory.EndsWith(Path.DirectorySeparatorChar.ToString()) || directory.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
      {
        directory = directory.Remove(directory.Length - 1); // Remove last dir separator
      }
      foreach (var fileName in files)
      {
        stringBuilder.AppendLine(fileName.RemoveFromBegin(directory, true));
        // AppendLine ends each line with Environment.NewLine, so the combined digest differs
        // between platforms with different line endings.
        stringBuilder.AppendLine(GetSHA512StringFromFile(fileName));
      }

      if (stringBuilder.Length == 0)
        return "";

      var str = stringBuilder.ToString();
      var bytes = Encoding.UTF8.GetBytes(str);
      string hashString = bytes.GetSHA512String(lower: lower);
      return hashString;
    }

    /// <summary>
    /// Packs bits most significant first, five per character, from an alphabet of digits then A to
    /// V. No padding is added, and the missing bits of the last character are zero. Example: {0xFF}
    /// runs i = 0 and 5; 0xFF00 &gt;&gt; 11 is 31 ('V'), and 0xFF00 &gt;&gt; 6 &amp; 31 is 28
    /// ('S'), giving "VS".
    /// </summary>
    public static string BytesToBase32(this byte[] bytes)
    {
      var s = "";
      for (var i = 0; i < bytes.Length * 8; i += 5)
      {
        // x is a 16-bit window over this byte and the next, so a 5-bit group that crosses a byte
        // boundary comes out in one shift; the shift amount is 16 - offset - 5 because subtraction
        // binds tighter than >>.
        var x = bytes[i / 8] << 8;
        if ((i / 8 + 1) < bytes.Length)
          x |= bytes[i / 8 + 1];
        x = (x >> 16 - i % 8 - 5) & 0x1f;
        s += "0123456789ABCDEFGHIJKLMNOPQRSTUV"[x];
      }

      return s;
    }

    /// <summary>
    /// Same bit packing as BytesToBase32 with the RFC 4648 alphabet and no '=' padding, so {0xFF}
    /// becomes "74".
    /// </summary>
    public static string BytesToBase32Rfc4648(this byte[] bytes)
    {
      var s = "";
      for (var i = 0; i < bytes.Length * 8; i += 5)
      {
        var x = bytes[i / 8] << 8;
        if ((i / 8 + 1) < bytes.Length)
          x |= bytes[i / 8 + 1];
        x = (x >> 16 - i % 8 - 5) & 0x1f;
        s += "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[x]; //RFC 4648
      }

      return s;
    }

    /// <summary>
    /// Accepts the URL-safe alphabet and missing padding: '-' and '_' are mapped back to '+' and
    /// '/', and a length of 2 or 3 mod 4 is padded, so "AQ" becomes "AQ==" and decodes to {0x01}. A
    /// length of 1 mod 4 is left unchanged, and Convert.FromBase64String rejects it.
    /// </summary>
    public static byte[] Base64ToBytes(this string base64)
    {
      // https://stackoverflow.com/questions/30198333/invalid-length-for-a-base-64-char-array-or-string
      base64 = base64.Replace('-', '+').Replace('_', '/');
      switch (base64.Length % 4)
      {
        case 2:
          base64 += "==";
          break;
        case 3:
          base64 += "=";
          break;
      }
      return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Reverses BytesToBase32. i counts output bits, and a byte is produced only while 8 whole bits
    /// remain, so the zero bits that filled the last character are dropped. Example: "VS" holds 10
    /// bits, so only i = 0 runs, and (31 &lt;&lt; 10 | 28 &lt;&lt; 5) &gt;&gt; 7 = 0xFF.
    /// </summary>
    public static byte[] Base32ToBytes(this string base32)
    {
      var bytes = new List<byte>();
      string str = base32;
      for (var i = 0; i + 8 <= base32.Length * 5; i += 8)
      {
        int ind = "0123456789ABCDEFGHIJKLMNOPQRSTUV".IndexOf(str[i / 5]) << 10;
        if ((i / 5 + 1) < str.Length)
          ind |= "0123456789ABCDEFGHIJKLMNOPQRSTUV".IndexOf(str[i / 5 + 1]) << 5;
        if ((i / 5 + 2) < str.Length)
          ind |= "0123456789ABCDEFGHIJKLMNOPQRSTUV".IndexOf(str[i / 5 + 2]);
        // Three characters form 15 bits so a byte spanning them can be extracted; trailing padding
        // bits of the last character are dropped.
        ind = (ind >> 15 - i % 5 - 8) & 0xff;
        bytes.Add((byte)ind);
      }
      return bytes.ToArray();
    }

    /// <summary>
    /// Same decoding as Base32ToBytes with the RFC 4648 alphabet, so "74" decodes to {0xFF}.
    /// </summary>
    public static byte[] Base32ToBytesRfc4648(this string base32)
    {
      var bytes = new List<byte>();
      string str = base32;
      for (var i = 0; i + 8 <= base32.Length * 5; i += 8)
      {
        int ind = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(str[i / 5]) << 10; //RFC 4648
        if ((i / 5 + 1) < str.Length)
          ind |= "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(str[i / 5 + 1]) << 5;
        if ((i / 5 + 2) < str.Length)
          ind |= "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(str[i / 5 + 2]);
        ind = (ind >> 15 - i % 5 - 8) & 0xff;
        bytes.Add((byte)ind);
      }
      return bytes.ToArray();
    }

    /// <summary>
    /// Writes two hex digits per byte from startIndex to lastIndex, after an optional prefix and
    /// optionally in reverse byte order. When sb is given, the text is appended to it and null is
    /// returned. Example: {0x0A, 0xFF} with prefix "0x" and reversed set gives "0xFF0A".
    /// </summary>
    public static string ToHexString(this byte[] bytes, string prefix = null, bool upper = true
      , string nullValue = null, bool reversed = false, int startIndex = 0, int lastIndex = int.MaxValue, StringBuilder sb = null)
    {
      if (bytes == null)
        return nullValue;

      int count = bytes.Length;
      // An empty array returns only the prefix, or an empty string, and appends nothing to a
      // supplied sb.
      if (count == 0)
        return prefix ?? string.Empty;

      if (prefix == null)
        prefix = string.Empty;

      // Normalize params
      if (startIndex < 0)
        startIndex = 0;
      else if (startIndex >= count)
        startIndex = count - 1;

      // Both indices are clamped into the array, so a non-empty array always yields at least one
      // byte. Example: with 3 bytes, startIndex 5 becomes 2 and the default lastIndex int.MaxValue
      // becomes 2, so only the last byte is written.
      if (lastIndex < startIndex)
        lastIndex = startIndex;
      else if (lastIndex >= count)
        lastIndex = count - 1;

      var sb1 = sb ?? new StringBuilder(prefix.Length + (lastIndex - startIndex + 1) * 2);
      if (!string.IsNullOrEmpty(prefix)) sb1.Append(prefix);
      // The table is indexed by nibble values 0 to 15: val1 is the high four bits and val2 the low
      // four, so 0xA7 gives 10 and 7.
      char[] hex = upper ? TaltatiaConstants.IntToHexCharsUpper : TaltatiaConstants.IntToHexChars;
      if (reversed)
      {
        for (var i = lastIndex; i >= startIndex; i--)
        {
          byte b = bytes[i];
          int val1 = (b & 240) >> 4,
              val2 = b & 15;
          sb1.Append(hex[val1]);
          sb1.Append(hex[val2]);
        }
      }
      else
      {
        for (var i = startIndex; i <= lastIndex; i++)
        {
          byte b = bytes[i];
          int val1 = (b & 240) >> 4,
              val2 = b & 15;
          sb1.Append(hex[val1]);
          sb1.Append(hex[val2]);
        }
      }

      // A caller-supplied builder already holds the text, so null is returned instead of a string.
      if (sb != null)
        return null;

      var str = sb1.ToString();
      sb1.Length = 0;
      sb1.Capacity = 1;
      return str;
    }

    /// <summary>
    /// Reads pairs of hex digits from the start. An odd trailing character is ignored, so "ABC"
    /// gives {0xAB}, and byte.Parse throws on a pair that is not hex.
    /// </summary>
    public static byte[] HexStringToBytes(this string hexString)
    {
      byte[] b = new byte[hexString.Length / 2];
      for (int i = 0; i < b.Length; i++)
      {
        string ss = hexString.Substring(i * 2, 2);
        b[i] = byte.Parse(ss, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
      }
      return b;
    }

    /// <summary>
    /// Returns null if sourceArray is null. Returns empty if sourceArray is empty.
    /// </summary>
    public static byte[] ToGZip(this byte[] sourceArray, CompressionLevel compressionLevel = CompressionLevel.Fastest)
    {
      if (sourceArray == null)
        return null;
      if (sourceArray.Length == 0)
        return Array.Empty<byte>();

      using (var outMem = new MemoryStream())
      using (GZipStream gzip = new GZipStream(outMem, compressionLevel))
      using (MemoryStream memstreamin = new MemoryStream(sourceArray))
      {
        memstreamin.Position = 0;
        memstreamin.CopyTo(gzip);
        // Closing the GZip stream writes its last block and footer into outMem, and ToArray taken
        // before that would miss them. MemoryStream.ToArray still works after the stream has been
        // closed.
        gzip.Close();
        return outMem.ToArray();
      }
    }

    /// <summary>
    /// Returns null if sourceArray is null. Returns empty if sourceArray is empty.
    /// </summary>
    public static byte[] FromGZip(this byte[] sourceArray)
    {
      if (sourceArray == null)
        return null;
      if (sourceArray.Length == 0)
        return Array.Empty<byte>();

      using (MemoryStream outStream = new MemoryStream(sourceArray))
      using (var inputStream = new GZipStream(outStream, CompressionMode.Decompress))
      using (var outMem = new MemoryStream())
      {
        outStream.Position = 0;
        // The whole archive is decompressed in memory; input that is not GZip data makes the copy
        // throw.
        inputStream.CopyTo(outMem);
        inputStream.Close();
        return outMem.ToArray();
      }
    }

    /// <summary>
    /// Decompresses each array in enumeration order into the matching slot of the result. A null
    /// entry stays null and an empty one becomes empty, as in the single-array FromGZip.
    /// </summary>
    public static byte[][] FromGZip(this ICollection<byte[]> sourceArrays)
    {
      if (sourceArrays == null)
        return null;

      int count = sourceArrays.Count;
      if (count == 0)
        return Array.Empty<byte[]>();

      byte[][] res = new byte[count][];
      int i = 0;
      foreach (var buff in sourceArrays)
      {
        res[i++] = FromGZip(buff);
      }
      return res;
    }

    /// <summary>
    /// Compares the leading bytes one by one. An empty values list matches any non-null array, and
    /// a null array never matches.
    /// </summary>
    public static bool StartsWith(this byte[] byteArray, params byte[] values)
    {
      if (byteArray == null)
        return false;
      if (byteArray.Length < values.Length)
        return false;

      for (int i = 0; i < values.Length; i++)
      {
        if (byteArray[i] != values[i])
          return false;
      }

      return true;
    }

    /// <summary>
    /// Same as the byte overload with each char converted to a byte. Convert.ToByte throws for
    /// character codes above 255.
    /// </summary>
    public static bool StartsWith(this byte[] byteArray, params char[] values)
    {
      if (byteArray == null)
        return false;
      if (byteArray.Length < values.Length)
        return false;

      for (int i = 0; i < values.Length; i++)
      {
        if (byteArray[i] != Convert.ToByte(values[i]))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Knuth–Morris–Pratt substring search: arr is the failure table over values, and the scan
    /// never steps back in byteArray. values must hold at least one element, since arr[0] is
    /// written before any length check.
    /// </summary>
    public static bool Contains(this byte[] byteArray, params byte[] values)
    {
      byte[] array1 = byteArray, array2 = values;
      int[] arr = new int[array2.Length];

      arr[0] = -1;
      // arr[i] is the pattern index to compare next after a mismatch at i, or -1 to move on to the
      // next input byte. When values[i] equals values[j], the same mismatch would repeat, so
      // arr[i] takes arr[j]. Example: {1, 2, 1, 3} gives {-1, 0, -1, 1}, so a mismatch at index 3
      // resumes at index 1 because the input has just matched a 1.
      for (int i = 1, j = 0; i < array2.Length; i++, j++)
      {
        if (array2[i] == array2[j])
          arr[i] = arr[j];
        else
        {
          arr[i] = j;
          while (j >= 0 && array2[i] != array2[j])
          {
            j = arr[j];
          }
        }
      }
      int i1 = 0, j1 = 0;
      while (i1 < array1.Length)
      {
        if (array2[j1] == array1[i1])
        {
          i1++;
          j1++;
          if (j1 == array2.Length)
            return true;
        }
        else
        {
          // At -1 the current input byte cannot start a match, so both indices advance and j1 goes
          // back to 0.
          j1 = arr[j1];
          if (j1 < 0)
          {
            i1++;
            j1++;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Same search as the byte overload. The failure table compares chars directly, and matching
    /// converts each pattern char with Convert.ToByte, which throws for codes above 255.
    /// </summary>
    public static bool Contains(this byte[] byteArray, params char[] values)
    {
      byte[] array1 = byteArray;
      char[] array2 = values;
      int[] arr = new int[array2.Length];

      arr[0] = -1;
      for (int i = 1, j = 0; i < array2.Length; i++, j++)
      {
        if (array2[i] == array2[j])
          arr[i] = arr[j];
        else
        {
          arr[i] = j;
          while (j >= 0 && array2[i] != array2[j])
          {
            j = arr[j];
          }
        }
      }
      int i1 = 0, j1 = 0;
      while (i1 < array1.Length)
      {
        if (Convert.ToByte(array2[j1]) == array1[i1])
        {
          i1++;
          j1++;
          if (j1 == array2.Length)
            return true;
        }
        else
        {
          j1 = arr[j1];
          if (j1 < 0)
          {
            i1++;
            j1++;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// A MemoryStream is copied whole from its start; other streams are rewound when positioned
    /// and seekable, else read from where they are.
    /// </summary>
    public static byte[] ReadAllBytes(this Stream stream)
    {
      // A null stream yields an empty array.
      if (stream == null)
        return Array.Empty<byte>();

      MemoryStream ms1 = stream as MemoryStream;
      if (ms1 != null)
      {
        var bytes = ms1.ToArray();
        // Leaves the MemoryStream at its end, where CopyTo leaves the other streams.
        stream.Position = ms1.Length;
        return bytes;
      }

      if (stream.CanSeek && stream.Position > 0) stream.Position = 0;
      using (ms1 = new MemoryStream())
      {
        stream.CopyTo(ms1);
        var bytes = ms1.ToArray();
        return bytes;
      }
    }

    public static void WriteAllBytes(this Stream stream, byte[] bytes)
    {
      stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Layout: an Int32 count, then for each entry an Int32 length followed by its bytes, with
    /// integers little-endian as BinaryWriter writes them. A null entry is stored with length 0, so
    /// it comes back as an empty array. Example: {[0xAA], null} takes 4 + 4 + 1 + 4 = 13 bytes.
    /// </summary>
    public static byte[] SerializeListBytes(this List<byte[]> list)
    {
      using (MemoryStream memoryStream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(memoryStream))
      {
        writer.Write(list.Count);

        for (int i = 0; i < list.Count; i++)
        {
          var data = list[i] ?? Array.Empty<byte>();
          writer.Write(data.Length);
          writer.Write(data);
        }

        return memoryStream.ToArray();
      }
    }

    /// <summary>
    /// Reads the layout written by SerializeListBytes. A truncated length makes ReadInt32 throw
    /// EndOfStreamException, while a truncated body makes ReadBytes return fewer than len bytes.
    /// </summary>
    public static List<byte[]> DeserializeListBytes(this byte[] bytes)
    {
      var list = new List<byte[]>();
      using (var memoryStream = new MemoryStream(bytes))
      using (var reader = new BinaryReader(memoryStream))
      {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
          int len = reader.ReadInt32();
          list.Add(reader.ReadBytes(len));
        }
      }
      return list;
    }

  }
}
