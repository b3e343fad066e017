// Stand-in for the LZMA SDK classes that SyviRo.Utils.TaltatiaLzma calls (CoderPropID, ICodeProgress,
// Compression.LZMA.Encoder and Decoder): only the called members, the coding itself is done by SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    /// <summary>Property ids passed to Encoder.SetCoderProperties.</summary>
    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        NumFastBytes,
        MatchFinder,
        Algorithm,
        EndMarker,
    }

    /// <summary>Progress callback type of Code; TaltatiaLzma passes none.</summary>
    public interface ICodeProgress
    {
    }
}

namespace SevenZip.Compression.LZMA
{
    /// <summary>Builds the 5 LZMA property bytes: (pb * 5 + lp) * 9 + lc, then the dictionary size, little-endian.</summary>
    internal static class LzmaProperties
    {
        public static byte[] Build(int lc, int lp, int pb, uint dictionarySize)
        {
            var properties = new byte[5];
            properties[0] = (byte)((pb * 5 + lp) * 9 + lc);
            for (var i = 0; i < 4; i++)
                properties[1 + i] = (byte)(dictionarySize >> (8 * i));
            return properties;
        }
    }

    /// <summary>
    /// LZMA encoder. SharpCompress encodes with lc 3, lp 0, pb 2 (the values TaltatiaLzma sets); other values are
    /// refused. The match finder and algorithm settings are taken as given: SharpCompress uses its own (bt4).
    /// </summary>
    public class Encoder
    {
        private int dictionarySize = 1 << 22;
        private int numFastBytes = 32;
        private bool endMarker;
        private int lc = 3, lp = 0, pb = 2;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (var i = 0; i < propIDs.Length; i++)
            {
                var value = properties[i];
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize: dictionarySize = (int)value; break;
                    case CoderPropID.NumFastBytes: numFastBytes = (int)value; break;
                    case CoderPropID.EndMarker: endMarker = (bool)value; break;
                    case CoderPropID.LitContextBits: lc = (int)value; break;
                    case CoderPropID.LitPosBits: lp = (int)value; break;
                    case CoderPropID.PosStateBits: pb = (int)value; break;
                }
            }
            if (lc != 3 || lp != 0 || pb != 2)
                throw new NotSupportedException("Only lc=3, lp=0, pb=2 are supported by this LZMA encoder.");
        }

        public void WriteCoderProperties(Stream outStream)
        {
            outStream.Write(LzmaProperties.Build(lc, lp, pb, (uint)dictionarySize), 0, 5);
        }

        /// <summary>Compresses inStream (to its end when inSize is -1) into outStream, without any header.</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, SevenZip.ICodeProgress progress)
        {
            var properties = new LzmaEncoderProperties(endMarker, dictionarySize, numFastBytes);
            var output = new NonClosingStream(outStream);
            using (var lzma = new LzmaStream(properties, false, output))
            {
                var buffer = new byte[81920];
                long done = 0;
                while (inSize < 0 || done < inSize)
                {
                    var toRead = inSize < 0 ? buffer.Length : (int)Math.Min(buffer.Length, inSize - done);
                    var read = inStream.Read(buffer, 0, toRead);
                    if (read <= 0) break;
                    lzma.Write(buffer, 0, read);
                    done += read;
                }
            }
        }
    }

    /// <summary>LZMA decoder; the properties come either from the 5 header bytes or from the three setters.</summary>
    public class Decoder
    {
        private uint dictionarySize = 1 << 22;
        private int lc = 3, lp = 0, pb = 2;

        public void SetDictionarySize(uint dictionarySize) => this.dictionarySize = dictionarySize;

        public void SetLiteralProperties(int lp, int lc)
        {
            this.lp = lp;
            this.lc = lc;
        }

        public void SetPosBitsProperties(int pb) => this.pb = pb;

        public void SetDecoderProperties(byte[] properties)
        {
            if (properties.Length < 5)
                throw new ArgumentException("LZMA properties need 5 bytes.", nameof(properties));
            var d = properties[0];
            lc = d % 9;
            lp = d / 9 % 5;
            pb = d / 45;
            dictionarySize = BitConverter.ToUInt32(properties, 1);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, SevenZip.ICodeProgress progress)
        {
            var decoder = new SharpCompress.Compressors.LZMA.Decoder();
            decoder.SetDecoderProperties(LzmaProperties.Build(lc, lp, pb, dictionarySize));
            decoder.Code(inStream, outStream, inSize, outSize, null);
        }
    }

    /// <summary>Keeps the caller's output stream open when the LZMA stream is disposed.</summary>
    internal sealed class NonClosingStream : Stream
    {
        private readonly Stream inner;

        public NonClosingStream(Stream inner) => this.inner = inner;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    }
}
