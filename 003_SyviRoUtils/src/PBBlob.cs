/*
 * Holds binary content either as a byte array or as a stream that has not yet been read, which may
 * come from a file. It offers blob operations with 1-based positions, plus static helpers that
 * detect and strip byte order mark headers and guess text encodings. At most one of the stream and
 * the array is held at a time: reading data copies the stream into an array and closes it, while
 * assigning stream drops the array. Equality, hashing, PBBlobLen and string conversion all look
 * past a leading UTF-8 or UTF-16 header, so the header helpers feed most instance members.
 * PBBlobMid, the binary lengths and the SHA-512 hash can read a seekable stream without loading
 * it. Close releases the stream and deletes the named file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace SyviRo.Utils {
    using System;
    using System.IO;
    using System.Text;
    // realized using MemoryStream, Lazy reading (when needed)

    public class PBBlob
    {
      // if a vector of stream exists, then it is the valid source 
      // if not, this byte[] variable will contain the data
      private byte[] dataBytes;
      /// <summary>
      /// Pending source not yet copied into dataBytes; every shown path that sets one of dataStream
      /// and dataBytes clears the other, and the data getter turns this stream into bytes on first
      /// access.
      /// </summary>
      private Stream dataStream;
      /// <summary>
      /// Close deletes the file named here whenever it is set; it is cleared whenever the stream is
      /// read into bytes or replaced, so after that Close leaves the file alone.
      /// </summary>
      private string dataFileName;

      // Default constructor
      public PBBlob()
      {
        data = null;
      }
      public static PBBlob DefaultValue
      {get {
        // A fresh instance with null data on each access, so callers that modify it share nothing.
        PBBlob blb = new PBBlob();
        return blb;
      }}
      // UTF8 headers and utilities
      public static bool HasUtf8Header(byte[] data)
      {
        if (data == null) return false;
        // Data shorter than the preamble cannot carry it, which also makes an empty array return
        // false.
        if (data.Length < EncodingExtensions.UTF8Preamble.Length) return false;
        for(int i=0; i<EncodingExtensions.UTF8Preamble.Length; ++i) {
          var c = EncodingExtensions.UTF8Preamble[i];
          if (c != data[i]) return false;
        }
        return true;
      }
      /// <summary>
      /// Returns a new array without the UTF-8 header, or the same reference when there is no
      /// header.
      /// </summary>
      public static byte[] RemoveUtf8Header(byte[] data)
      {
        if (HasUtf8Header(data)) {
          byte[] d = new byte[data.Length-EncodingExtensions.UTF8Preamble.Length];
          Buffer.BlockCopy(data, EncodingExtensions.UTF8Preamble.Length, d, 0, data.Length-EncodingExtensions.UTF8Preamble.Length);
          return d;
        } else return data;
      }
      /// <summary>
      /// Decides UTF-8 by decoding a sample of up to maxByteLen bytes and re-encoding it: an
      /// invalid sequence decodes to a replacement character whose bytes differ, so the round trip
      /// only matches for valid UTF-8. Empty data counts as UTF-8, and a UTF-16 header rules it
      /// out.
      /// </summary>
      public static bool DetectUtf8(byte[] data, int maxByteLen = 65536)
      {
        if (data == null) return false;
        if (HasUtf8Header(data)) return true;
        if (HasUnicodeHeaderLE(data)) return false;
        if (HasUnicodeHeaderBE(data)) return false;
        int N = data.Length;
        int L = maxByteLen;
        if (L > N) L = N;
        if (L == 0) return true;
        // Backs the sample end off bytes of 128 or more so a multibyte character is not cut in
        // half, unless the sample already reaches the end; e.g. bytes 41 C3 A9 with maxByteLen 2
        // shrink L from 2 to 1, leaving just 41.
        for (;L>0 && L != N && data[L-1] >= 128; --L);
        // The whole sample was high bytes, so the end is pushed forward past them instead, to the
        // next byte below 128 or to the end of the data.
        if (L == 0) 
        {
          L = maxByteLen;
          if (L > N) L = N;
          for (;L<N && data[L] >= 128; ++L);
        }
        var s = System.Text.Encoding.UTF8.GetString(data, 0, L);
        var b = System.Text.Encoding.UTF8.GetBytes(s);
        var N_s = b.Length;
        // A length change after the round trip means some bytes were replaced during decoding.
        if (N_s != L) return false;
        for(int x=0; x < N_s; ++x) {
          if (data[x] != b[x]) return false;
        }
        return true;
      }
      // UNICODE-16 LE/BE headers and utilities (Windows, Java, etc.)
      public static bool HasUnicodeHeader(byte[] data)
      {
        return HasUnicodeHeaderLE(data) || HasUnicodeHeaderBE(data);
      }
      public static bool HasUnicodeHeaderLE(byte[] data)
      {
        if (data == null) return false;
        var N = EncodingExtensions.UTF16LEPreamble.Length;
        if (data.Length < N) return false;
        for(int i=0; i<N; ++i) 
        {
          var c = EncodingExtensions.UTF16LEPreamble[i];
          if (c != data[i]) return false;
        }
        return true;
      }
      public static bool HasUnicodeHeaderBE(byte[] data)
      {
        if (data == null) return false;
        var N = EncodingExtensions.UTF16BEPreamble.Length;
        if (data.Length < N) return false;
        for (int i=0; i < N; ++i) 
        {
          var c = EncodingExtensions.UTF16BEPreamble[i];
          if (c != data[i]) return false;
        }
        return true;
      }
      public static byte[] RemoveUnicodeHeader(byte[] data)
      {
        if (HasUnicodeHeaderLE(data)) {
          byte[] d = new byte[data.Length-EncodingExtensions.UTF16LEPreamble.Length];
          Buffer.BlockCopy(data, EncodingExtensions.UTF16LEPreamble.Length, d, 0, data.Length-EncodingExtensions.UTF16LEPreamble.Length);
          return d;
        }
        if (HasUnicodeHeaderBE(data)) {
          byte[] d = new byte[data.Length-EncodingExtensions.UTF16BEPreamble.Length];
          Buffer.BlockCopy(data, EncodingExtensions.UTF16BEPreamble.Length, d, 0, data.Length-EncodingExtensions.UTF16BEPreamble.Length);
          return d;
        }
        return data;
      }
      // Code Page 1250 detection
      // CP1250 codes:
      // 81,83,86,87,88,8b,90,98,99,9b,a1,a2,a4,a8,a9,ab,ac,ae,b0,b2,b4,b7,b8,bb,bd,ff
      public static bool DetectCp1250(byte[] data, int maxByteLen = 65536)
      {
        if (data == null) return false;
        if (HasUtf8Header(data)) return false;
        if (HasUnicodeHeaderLE(data)) return false;
        if (HasUnicodeHeaderBE(data)) return false;
        int N = data.Length;
        int L = maxByteLen;
        if (L > N) L = N;
        if (L == 0) return false;
        for (int i = 0; i < L; i++)
        {
          byte b = data[i];
          switch (b)
          {
            case 0x81: case 0x83: case 0x86: case 0x87: case 0x88: case 0x8b:
            case 0x90: case 0x98: case 0x99: case 0x9b:
            case 0xa1: case 0xa2: case 0xa4: case 0xa8: case 0xa9: case 0xab: 
            case 0xac: case 0xae:
            case 0xb0: case 0xb2: case 0xb4: case 0xb7: case 0xb8: case 0xbb:
            case 0xbd: case 0xff:
              return false; // not CP1250
            default:
              break;
          }
        }
        return true;
      }
      // ASCII detection
      public static bool DetectAscii(byte[] data, int maxByteLen = 65536)
      {
        if (data == null) return false;
        // Data with a UTF-8 header counts as ASCII here, unlike data with a UTF-16 header; empty
        // data returns false.
        if (HasUtf8Header(data)) return true;   // prevent mojibake
        if (HasUnicodeHeaderLE(data)) return false;
        if (HasUnicodeHeaderBE(data)) return false;
        int N = data.Length;
        int L = maxByteLen;
        if (L > N) L = N;
        if (L == 0) return false;
        for (int i = 0; i < L; i++)
        {
          byte b = data[i];
          if (b >= 128) return false; // not ASCII
        }
        return true;
      }
      public static bool HasEncodingHeader(byte[] data)
      {
        return HasUtf8Header(data) || HasUnicodeHeaderLE(data) || HasUnicodeHeaderBE(data);
      }
      public static byte[] GetEncodingHeader(byte[] data)
      {
        if (HasUtf8Header(data)) return EncodingExtensions.UTF8Preamble;
        if (HasUnicodeHeaderLE(data)) return EncodingExtensions.UTF16LEPreamble;
        if (HasUnicodeHeaderBE(data)) return EncodingExtensions.UTF16BEPreamble;
        // Data without a known header, including null, yields an empty array, so the + operator
        // can take its Length without a null check.
        return Array.Empty<byte>();
      }
      // returns CP1250 if encoding is not specified or the above detect fails 
      public static System.Text.Encoding GetEncodingByHeader(string fileName)
      {
        // read start of file
        byte[] data;
        // Only the first five bytes are read; the two-flag overload below runs with both
        // detections off, so the result is a header encoding or Windows-1250.
        using (var s = File.OpenRead(fileName))
        {
          data = new byte[5];
          int N = s.Read(data, 0, data.Length);
          // A short read keeps only the bytes received, so later checks do not see the unused part
          // of the buffer; an empty file gives an empty array.
          if (N <= 0) data = Array.Empty<byte>(); else
          if (N < data.Length) {
            byte[] d = new byte[N];
            Buffer.BlockCopy(data, 0, d, 0, N);
            data = d;
          }
        }
        return GetEncodingByHeader(data);
      }
      // returns CP1250 if encoding is not specified or the above detect fails 
      public static System.Text.Encoding GetEncodingByHeader(byte[] data)
      {
        // Only header checks run here; anything without a header falls back to Windows-1250.
        return GetEncodingByHeader(data, false, false);
      }
      // returns Ascii (alias to Latin-2) or CP1250 if encoding is not specified or the above detect fails 
      public static System.Text.Encoding GetEncodingByHeader(byte[] data, bool detectUtf8, bool detect1250, bool detectLatin2=false, int maxByteLen = 65536, System.Text.Encoding defaEncoding = null)
      {
        // BOM headers
        if (HasUtf8Header(data)) return System.Text.Encoding.UTF8;
        if (HasUnicodeHeaderLE(data)) return System.Text.Encoding.Unicode;
        if (HasUnicodeHeaderBE(data)) return System.Text.Encoding.BigEndianUnicode;
        // Subsequent detections
        if (detectLatin2 && DetectAscii(data, maxByteLen)) return System.Text.Encoding.ASCII;
        // ASCII is tried before UTF-8 because pure ASCII also survives the UTF-8 round trip, and
        // Windows-1250 comes last because its check accepts any data free of the listed bytes;
        // e.g. bytes 41 C3 A9 fail ASCII and return UTF8 when detectUtf8 is set.
        if (detectUtf8 && DetectUtf8(data, maxByteLen)) return System.Text.Encoding.UTF8;
        if (detect1250 && DetectCp1250(data, maxByteLen)) return EncodingExtensions.Encoding1250; // fast reading!!!
        // default, returns Windows-1250
        return defaEncoding ?? EncodingExtensions.Encoding1250;
      }
      public static byte[] RemoveEncodingHeader(byte[] data)
      {
        // UTF-16 headers are stripped first, then a UTF-8 one; data without either, including
        // null, comes back as the same reference.
        return RemoveUtf8Header(RemoveUnicodeHeader(data));
      }
      public static string GetStringByHeader(byte[] data)
      {
        if (data == null) return null;
        var enc = GetEncodingByHeader(data);
        // The header is removed only after the encoding is chosen from it, so the decoded text
        // does not start with a byte order mark character.
        data = RemoveEncodingHeader(data);
        return enc.GetString(data);
      }
      // End of utilities
      public PBBlob(byte[] init_data)
      {
        data = init_data;
      }
      public PBBlob(byte[] init_data1, byte[] init_data2)
      {
        // Both arrays must be non-null; the result is a new array holding the first followed by
        // the second, which is how a header is put back in front of content.
        data = new byte[init_data1.Length+init_data2.Length];
        Buffer.BlockCopy(init_data1, 0, data, 0, init_data1.Length);
        Buffer.BlockCopy(init_data2, 0, data, init_data1.Length, init_data2.Length);
      }

      // Other members
      public string FileName 
      {
        get {return this.dataFileName;}
        set {this.dataFileName = value;}
      }
      /// <summary>
      /// Reading copies a pending stream from its current position to its end into an array, then
      /// closes the stream and clears FileName, so a later Close no longer deletes that file;
      /// writing likewise closes any stream.
      /// </summary>
      public byte[] data
      {
        get {
            if (this.dataStream != null && this.dataBytes == null)
            {
              using (var ms = new MemoryStream())
              {
                this.dataStream.CopyTo(ms);
                ms.Position = 0;
                this.dataBytes = ms.ToArray();
              }
              this.dataStream?.Close();
              this.dataStream = null;
              this.dataFileName = null;
            }
          return this.dataBytes;
        }
        set {
          this.dataBytes = value; 
          this.dataStream?.Close();
          this.dataStream = null;
          this.dataFileName = null;
        }
      }
      public Stream stream 
      {
        get {
          if (this.dataStream != null)
          {
            // A seekable stream is handed out as it is, so the caller shares the position that
            // PBBlobMid and GetSHA512String also move.
            if (this.dataStream.CanSeek) return this.dataStream;
            // A non-seekable stream can be read only once, so it is copied into bytes through the
            // data getter before a memory stream over those bytes is returned.
            this.dataBytes = this.data;
            this.dataStream?.Close();
            this.dataStream = null;
            this.dataFileName = null;
          }
          // Each call creates a new MemoryStream over the current array; null data gives a null
          // stream.
          if (this.dataBytes != null) return new MemoryStream(this.dataBytes);
          return null;
        }
        set {
          // Reassigning the same stream instance must not close it, so only a different previous
          // stream is closed.
          if (this.dataStream != value) this.dataStream?.Close();
          this.dataStream = value;
          this.dataBytes = null;
          this.dataFileName = null;
        }
      }
      // extensions
      public bool IsStream 
      {
        get {return dataStream != null;}
      }
      public bool IsFileName
      {
        get {return this.dataFileName.IsNotEmpty();}
      }
      // conversions
      public static implicit operator byte [] (PBBlob me)
      {
        return me.data;
      }
      // note that Stream is really an object and not an interface, it prevents implicit conversion to Stream
      public static implicit operator Stream (PBBlob me)
      {
        return me.stream;
      } 
      /// <summary>
      /// Two blobs are equal when their bytes match after any encoding header is removed, so a
      /// UTF-8 headed blob equals the same bytes without a header; reading data here also loads any
      /// pending stream into memory. Two null arrays are equal, while one null array is not.
      /// </summary>
      public override bool Equals(object obj)
      {
        var blb = obj as PBBlob;
        if (blb != null) {
          var d1 = RemoveEncodingHeader(this.data);
          var d2 = RemoveEncodingHeader(blb.data);
          if (d1 == null || d2 == null) return d1 == null && d2 == null;
          if (d1.Length == d2.Length) {
            for(int i = 0; i < d1.Length; ++i) {
              if (d1[i] != d2[i]) return false;
            }
            return true;
          } 
        }
        return false;
      }
      public static bool operator == (PBBlob p1, PBBlob p2)
      {
        // If both are null, or both are same instance, return true
        if (object.ReferenceEquals(p1, null) && object.ReferenceEquals(p2, null)) return true;
        if (object.ReferenceEquals(p1, null) || object.ReferenceEquals(p2, null)) return false;
        // Both are non-null here, so Equals does the content comparison.
        return p1.Equals(p2); // includes null
      }
      public static bool operator !=(PBBlob p1, PBBlob p2)
      {
        // If both are null, or both are same instance, return true
        if (object.ReferenceEquals(p1, null) && object.ReferenceEquals(p2, null)) return false;
        if (object.ReferenceEquals(p1, null) || object.ReferenceEquals(p2, null)) return true;
        return !p1.Equals(p2); // includes null
      }
      // hash code
      public override int GetHashCode()
      {
        // Hashes the same header-free bytes that Equals compares, so equal blobs get equal codes;
        // e.g. the single byte 1 gives 17*31+1 = 528.
        var d = RemoveEncodingHeader(data);
        if (d == null) return 0;
        int h = 17;
        foreach (var b in d) h = unchecked(h * 31 + b);
        return h;
      }
      /// <summary>
      /// Concatenation keeps the left operand's header and drops the right one's, so header plus A
      /// added to header plus B yields header plus AB. If either side has null data, the result
      /// wraps the other side's array itself, not a copy.
      /// </summary>
      public static PBBlob operator + (PBBlob p1, PBBlob p2)
      {
        if (p1.data == null) return new PBBlob(p2.data);
        if (p2.data == null) return new PBBlob(p1.data);
        byte[] d1 = GetEncodingHeader(p1.data);
        byte[] d2 = RemoveEncodingHeader(p1.data);
        byte[] d3 = RemoveEncodingHeader(p2.data);
        byte[] d = new byte[d1.Length+d2.Length+d3.Length];
        Buffer.BlockCopy(d1, 0, d, 0, d1.Length);
        Buffer.BlockCopy(d2, 0, d, d1.Length, d2.Length);
        Buffer.BlockCopy(d3, 0, d, d1.Length+d2.Length, d3.Length);
        return new PBBlob(d);
      }
      // Other methods
      // testing fo nullity (valid in both consructors)
      public bool IsNull()
      {
        // Reading data loads a pending stream first, so this is true only when there is neither a
        // stream nor bytes.
        return data == null;
      }
      public int PBBlobEdit(int n, int i_data)
      {
        byte[] insert_data = new byte[4];
        // Packs the integer as four bytes, lowest first: 0x01020304 becomes 04 03 02 01.
        insert_data[0] = (byte)(i_data & 0xFF);
        insert_data[1] = (byte)((i_data>>8) & 0xFF);
        insert_data[2] = (byte)((i_data>>16) & 0xFF);
        insert_data[3] = (byte)((i_data>>24) & 0xFF);
        return PBBlobEdit(n, insert_data);
      }
      /// <summary>
      /// Inserts the header-free insert_data before the 1-based position n of the raw bytes, which
      /// include any header, so n equal to the length plus one appends. It returns 0 without change
      /// for null data, null insert_data or n below 1. Otherwise it returns the 1-based position
      /// just after the inserted bytes: n 3 with four bytes gives 4 + 2 + 1 = 7.
      /// </summary>
      public int PBBlobEdit(int n, byte[] insert_data)
      {
        insert_data = RemoveEncodingHeader(insert_data);
        MemoryStream s = null;
        try {
          if (data == null) return 0;  
          if (n <= 0) return 0;  //  this protection is failing due the blob structure with an unicode null prefix 
          if (n > 0) --n;  // PowerBuilder indexes are from 1
          if (insert_data == null) return 0; 
          // After the decrement n may equal data.Length, which appends; anything larger throws.
          if (n > data.Length) throw new IndexOutOfRangeException("PBBlobEdit index is too big (n="+n.ToString()+" data.Length="+data.Length.ToString()+")");
          s = new MemoryStream();
          if (n > 0) s.Write(data, 0, n);
          s.Write(insert_data, 0, insert_data.Length);
          if (n < data.Length) s.Write(data, n, data.Length-n);
          // !!! must be here, otherwise data = s.GetBuffer(x, y) gives very long array
          if (s.Length > Int32.MaxValue) throw new OverflowException("PBBlobEdit result too big (" + s.Length.ToString() + " bytes)");
          data = new byte[(int)s.Length];
          s.Position = 0;
          int N = 0;
          int K;
          // The result is copied out in a loop because Stream.Read may return fewer bytes than
          // requested.
          while((K = s.Read(data, N, data.Length-N)) > 0) {
            N += K;
          }
        }
        finally {
          if (s != null) s.Close();
        }
        return insert_data.Length + n + 1; 
      }
      /// <summary>
      /// Returns length bytes from 1-based position n as a new blob, or null when n or length is
      /// below 1. A start past the end gives a blob with null data, and a longer length is cut at
      /// the end; e.g. 10 bytes with n 8 and length 5 give bytes 8 to 10.
      /// </summary>
      public PBBlob PBBlobMid(int n, int length, bool correctHeader = true)
      {
        byte[] d;
        // With correctHeader off and an unread seekable stream, the slice is read straight from
        // the stream without loading the rest, and the position is set back to 0 afterwards.
        if (!correctHeader && dataBytes == null && dataStream != null && this.stream.CanSeek)
        {
          if (n <= 0) return null;  
          if (n > 0) --n;  // PowerBuilder indexes are from 1
          if (length <= 0) return null;  
          if (n >= dataStream.Length) return new PBBlob();
          dataStream.Position = n;
          if (n + length > dataStream.Length) length = (int)(dataStream.Length - n);
          if (length < 0) length = 0;
          byte[] d2 = new byte[length];
          int N5 = 0;
          // Reads loop until the slice is full, since a read may return fewer bytes; a zero-byte
          // read means the stream ended early.
          while (length > 0)
          {
            var n4 = dataStream.Read(d2, N5, length);
            if (n4 == 0) throw new ApplicationException("Read failed");
            N5 += n4;
            length -= n4;
          }
          dataStream.Position = 0;
          return new PBBlob(d2);
        } else if (correctHeader && n <= 1 && HasEncodingHeader(data)) {
            // When the slice starts at the first byte, n and length count bytes after the header
            // and the header is put back in front; e.g. header plus ABCD with n 1 and length 2
            // gives header plus AB. A null result from the inner call is passed through.
            var mid = new PBBlob(RemoveEncodingHeader(data)).PBBlobMid(n, length);
            if (mid == null || mid.data == null) return mid;
            return new PBBlob(GetEncodingHeader(data), mid);
        } else {
        // For n above 1 the offsets count raw bytes, including any header.
        if (data == null) return null;  
        if (n <= 0) return null;  
        if (n>0) --n;  // PowerBuilder indexes are from 1
        if (length <= 0) return null;  
        if (n >= data.Length) return new PBBlob();
        if (n + length > data.Length) length = data.Length - n;
        d = new byte[length];
        Buffer.BlockCopy(data, n, d, 0, length);
        return new PBBlob(d);
        }
      }
      /// <summary>
      /// Replaces this blob's content with a copy of nb's bytes, so later edits to either do not
      /// affect the other. A null nb or null data leaves this blob with null data, since
      /// DefaultValue converts to null. Assigning data closes any pending stream, and the method
      /// returns this for chaining.
      /// </summary>
      public PBBlob AssignFrom(PBBlob nb)
      {
        if (nb == null)
        {
          this.data = (byte[])DefaultValue;
          return this;
        }
        if (nb.data == null)
        {
          this.data = (byte[])DefaultValue;
          return this;
        }

        this.data = new byte[nb.data.Length];
        if (nb.data.Length != 0) Buffer.BlockCopy(nb.data, 0, this.data, 0, nb.data.Length);
        return this;
      }
      public int PBBlobLen
      {
        get {
          // Counts content without any header; a pending stream is loaded into memory first.
          byte[] d = RemoveEncodingHeader(data);
          if (d == null) return 0;
          return d.Length;
        }
      }
      public int PBBlobBinaryLen
      {
        get {
          // An unread seekable stream reports its length without being loaded; otherwise the raw
          // length, header included, is returned.
          if (dataStream != null && dataBytes == null && dataStream.CanSeek) return (int)dataStream.Length;
          return data == null ? 0 : data.Length;
        }
      }
      public long PBBlobBinaryLenLong
      {
        get {
          // Same as PBBlobBinaryLen, but without narrowing the stream length to int.
          if (dataStream != null && dataBytes == null && dataStream.CanSeek) return dataStream.Length;
          return data == null ? 0 : data.Length;
        }
      }
      // SHA family
      public string GetSHA512String(bool lower = true)
      {
        // A seekable stream is hashed from position 0 and then rewound, so the digest covers all
        // raw bytes without loading them; otherwise the byte array extension computes it.
        if (dataStream != null && dataStream.CanSeek) {
          using (var sha = SHA512.Create())
          {
            dataStream.Position = 0;
            var hash = sha.ComputeHash(dataStream);
            dataStream.Position = 0;
            return ByteArrayExtensions.ToHexString(hash, null, !lower);
          }
        }
        else return this.data.GetSHA512String(lower);
      }
      // StringToBlob, BlobToString
      public static PBBlob StringToBlob(char xch)
      {
        return StringToBlob(new string(xch, 1));
      }
      public static PBBlob StringToBlob(string xstr)
      {
        return StringToBlob(xstr, System.Text.Encoding.UTF8);
      }
      public static PBBlob StringToBlob(string xstr, System.Text.Encoding enc)
      {
        // A null string gives a blob with null data rather than null.
        if (xstr == null) return PBBlob.DefaultValue;
        // Only UTF-8 output gets a header, which lets BlobToString pick UTF-8 again: é becomes the
        // header plus C3 A9 and decodes back to é.
        if (System.Text.Encoding.UTF8.Equals(enc)) return new PBBlob(EncodingExtensions.UTF8Preamble, System.Text.Encoding.UTF8.GetBytes(xstr));
        return new PBBlob(enc.GetBytes(xstr));
      }
      public static string BlobToString(PBBlob xblb)
      {
        if (xblb == null) return null;
        // Without a header the encoding falls back to Windows-1250.
        return BlobToString(xblb, PBBlob.GetEncodingByHeader(xblb.data));
      }
      public static string BlobToString(PBBlob xblb, System.Text.Encoding enc)
      {
        if (xblb == null) return null;
        byte[] barr = xblb.data;
        barr = RemoveEncodingHeader(barr);
        // Null or empty content after header removal yields an empty string, while a null blob
        // yields null.
        if (barr == null) return "";
        if (barr.Length == 0) return "";
        return enc.GetString(barr);
      }
      public static PBBlob CreateFileNameBlobForRead(string fileName)
      {
        var rv = new PBBlob();
        // The file stays open until data is read, the stream is replaced or Close is called;
        // because FileName is set, Close on an unread blob also deletes the file.
        rv.dataStream = File.OpenRead(fileName);
        rv.dataFileName = fileName;
        return rv;
      }
      // conversion to string
      public override string ToString()
      {
        // Loads any pending stream, then decodes by header as BlobToString does.
        return BlobToString(this);
      }
      // BlobToString end
      // file close
      public void Close() {
        // Drops both sources, then deletes the file named in FileName, whether it was set at
        // creation or through the FileName setter.
        this.dataStream?.Close();
        this.dataStream = null;
        this.dataBytes = null;
        if (this.dataFileName.IsNotEmpty()) {
          try {
            // Delete failures are ignored so Close does not throw, but a thread abort is rethrown.
            if (File.Exists(this.dataFileName)) File.Delete(this.dataFileName);
          }
          catch (System.Threading.ThreadAbortException) { throw; }
          catch { /* ignored */ }
          // Clearing the name keeps a second Close from trying to delete the file again.
          this.dataFileName = null;
        }
      }
    }
}
