/*
 * Presents a string as a forward-only byte stream that encodes it lazily. Read drains the bytes of
 * the current chunk, then encodes the next block of up to 1024 characters with one Encoder. The
 * encoder's state carries from chunk to chunk. Position counts the bytes returned so far; seeking,
 * length and writing throw.
 */
using System;
using System.IO;
using System.Text;

namespace SyviRo.Utils {
    /// <summary>
    /// Read-only stream over the bytes of a string in an encoding (ASCII when none is given),
    /// encoded block by block as they are read; StringData gives the source text back.
    /// </summary>
    public sealed class StringCharToByteStream : Stream {
        private readonly string stringData;
        private readonly Encoder encoder;
        private readonly char[] chars;
        private int charPos;
        /// <summary>
        /// Bytes of the last encoded chunk, with pendingPos as the next unread index; empty at
        /// first, so the first Read encodes.
        /// </summary>
        private byte[] pending = Array.Empty<byte>();
        private int pendingPos;
        private long position;

        public StringCharToByteStream(string stringData, Encoding encoding = null) {
            this.stringData = stringData ?? string.Empty;
            encoder = (encoding ?? Encoding.ASCII).GetEncoder();
            chars = this.stringData.ToCharArray();
        }

        public string StringData => stringData;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) {
            int read = 0;
            while (read < count) {
                if (pendingPos == pending.Length) {
                    // Every character has been encoded and every byte handed out, so Read returns
                    // less than count, or 0 at the end of the stream.
                    if (charPos == chars.Length) break;
                    int n = Math.Min(1024, chars.Length - charPos);
                    // Only the final chunk flushes, so a surrogate pair split across a chunk
                    // boundary stays in the encoder until its second half arrives.
                    bool flush = charPos + n == chars.Length;
                    // A chunk can yield zero bytes; the loop then encodes the next one.
                    pending = new byte[encoder.GetByteCount(chars, charPos, n, flush)];
                    encoder.GetBytes(chars, charPos, n, pending, 0, flush);
                    charPos += n;
                    pendingPos = 0;
                    continue;
                }
                // With count 10 and 4 bytes pending, 4 are copied and the loop fetches another
                // chunk for the other 6.
                int take = Math.Min(count - read, pending.Length - pendingPos);
                Buffer.BlockCopy(pending, pendingPos, buffer, offset + read, take);
                pendingPos += take;
                read += take;
            }
            position += read;
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
