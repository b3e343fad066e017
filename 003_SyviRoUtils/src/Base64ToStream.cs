/*
 * Decodes base64 text as a readable stream and encodes streams back into base64 strings. The
 * constructors put a read-mode FromBase64Transform over a source stream, so each Read returns
 * decoded bytes while B64Stream still exposes the encoded source. GetBase64FromStream takes a
 * shortcut for such objects by reusing their source. Otherwise it wraps the input in a
 * ToBase64Transform CryptoStream. Both paths end in streamToBase64String, which reads the encoded
 * ASCII bytes block by block and turns them into characters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyviRo.Utils {
    public class Base64ToStream : CryptoStream {
        /// <summary>
        /// Encoded source kept so ReadAllStringBase64Data can return the base64 without decoding
        /// and re-encoding it.
        /// </summary>
        private readonly Stream b64Stream;
        public Stream B64Stream => b64Stream;
        public Base64ToStream(string b64String, Encoding encoding = null)
            : this(new StringCharToByteStream(b64String, encoding)) {
        }
        public Base64ToStream(Stream b64Stream)
            : base(b64Stream, new FromBase64Transform(), CryptoStreamMode.Read) {
            this.b64Stream = b64Stream;
        }
        /// <summary>
        /// Null or empty input yields null rather than an empty stream.
        /// </summary>
        public static Stream GetStreamFromBase64(string b64) {
            if (string.IsNullOrEmpty(b64))
                return null;

            return new Base64ToStream(b64);
        }
        public static string GetBase64FromStream(
            Stream stream,
            int blockSize = 4096) {
            if (stream == null)
                return null;

            var b64Stream = stream as Base64ToStream;
            if (b64Stream != null)
                return b64Stream.ReadAllStringBase64Data(blockSize);

            // Disposing this CryptoStream also closes the passed stream, so the caller's stream
            // cannot be used afterwards.
            using (var base64Stream = new CryptoStream(
                stream,
                new ToBase64Transform(),
                CryptoStreamMode.Read)) {
                return streamToBase64String(base64Stream, blockSize);
            }
        }
        public string ReadAllStringBase64Data(int blockSize = 4096) {
            // A source built from a string is answered from its StringData, so no bytes are read;
            // any other source is read from wherever its position is.
            var strStrm = b64Stream as StringCharToByteStream;
            if (strStrm != null)
                return strStrm.StringData;

            return streamToBase64String(b64Stream, blockSize);
        }
        /// <summary>
        /// Copies blockSize bytes at a time until Read returns zero. For example, 10000 bytes with
        /// the default 4096 take reads of 4096, 4096, 1808 and a final 0.
        /// </summary>
        public static byte[] ReadAllBytes(Stream stream, int blockSize = 4096) {
            var buffer = new byte[blockSize];

            using (var memoryStream = new MemoryStream()) {
                while (true) {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;
                    memoryStream.Write(buffer, 0, read);
                }
                return memoryStream.ToArray();
            }
        }
        private static string streamToBase64String(Stream stream, int blockSize) {
            StringBuilder builder;
            // Length is only a capacity hint. A seekable stream that still throws on Length falls
            // back to the default capacity.
            try {
                if (stream.CanSeek)
                    builder = new StringBuilder((int)stream.Length);
                else
                    builder = new StringBuilder();
            }
            catch {
                builder = new StringBuilder();
            }
            var buffer = new byte[blockSize];
            var charbuffer = new char[blockSize];
            while (true) {
                int bytesRead = stream.Read(
                    buffer,
                    0,
                    blockSize);
                if (bytesRead <= 0)
                    break;
                int charsRead = Encoding.ASCII.GetChars(
                    buffer,
                    0,
                    bytesRead,
                    charbuffer,
                    0);
                // NUL characters are dropped, so they never reach the returned string.
                for (int i = 0; i < charsRead; i++) {
                    char ch = charbuffer[i];
                    if (ch != '\0')
                        builder.Append(ch);
                }
            }
            return builder.ToString();
        }
    }
}
