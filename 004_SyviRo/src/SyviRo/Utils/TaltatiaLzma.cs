/*
 * Compresses and decompresses data with the SevenZip LZMA encoder and decoder, for byte arrays,
 * file paths or open streams. The byte-array and file overloads only open streams and forward to
 * the stream versions. In the default format the output is 5 encoder property bytes, then the
 * uncompressed length as 8 little-endian bytes, then the compressed data. With pbsq set, the
 * property bytes are left out and only the low 2 bytes of the length are written, so Encode and
 * Decode must be called with the same pbsq value.
 */
using System.IO;
using SevenZip.Compression.LZMA;
using SevenZip;

namespace SyviRo.Utils ;
public static class TaltatiaLzma
{
    public static byte [] Encode (byte [] inBytes, bool pbsq = false)
    {
        using (MemoryStream inStream = new (inBytes, false))
        {
            using (MemoryStream outStream = new ())
            {
                Encode (inStream, outStream, pbsq) ;
                return outStream.ToArray () ;
            }
        }
    }

    public static void Encode (string inFileName, string outFileName)
    {
        using (FileStream inStream = new (inFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (FileStream outStream = new (outFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Encode (inStream, outStream, false) ;
            }
        }
    }

    public static void Encode (Stream inStream, Stream outStream, bool pbsq = false)
    {
        Encoder coder = new () ;

        // The default dictionary is 1 << 23 bytes (8 MiB). The pbsq branch shrinks it to 1 << 17
        // (128 KiB) and sets the other three values to the numbers they already have.
        System.Int32 dictionary = 1 << 23 ;
        System.Int32 posStateBits = 2 ;
        System.Int32 litContextBits = 3 ; // for normal files
        System.Int32 litPosBits = 0 ;
        System.Int32 algorithm = 2 ;
        System.Int32 numFastBytes = 0x80 ;
        System.String mf = "bt4" ;
        // No end marker is written, so the decoder knows where to stop only from the stored
        // length.
        System.Boolean eos = false ;

        if (pbsq)
        {
            litContextBits = 3 ;
            litPosBits = 0 ;
            posStateBits = 2 ;
            dictionary = 1 << 17 ;
        }

        CoderPropID [] propIDs =
        {
                    CoderPropID.DictionarySize,
                    CoderPropID.PosStateBits,
                    CoderPropID.LitContextBits,
                    CoderPropID.LitPosBits,
                    CoderPropID.Algorithm,
                    CoderPropID.NumFastBytes,
                    CoderPropID.MatchFinder,
                    CoderPropID.EndMarker
                } ;
        System.Object [] properties =
        {
                    dictionary,
                    posStateBits,
                    litContextBits,
                    litPosBits,
                    algorithm,
                    numFastBytes,
                    mf,
                    eos
                } ;
        coder.SetCoderProperties (propIDs, properties) ;

        if (!pbsq)
        {
            // Decode uses these property bytes to configure itself. The pbsq format leaves them
            // out, and Decode hardcodes matching values instead.
            coder.WriteCoderProperties (outStream) ;
        }

        System.Int64 fileSize = inStream.Length ;
        for (System.Int32 i = 0 ; i < 8 ; i++)
        {
            // The length is written least significant byte first: 300 (0x012C) becomes 0x2C, 0x01,
            // followed by six zero bytes unless pbsq stops after the second byte.
            outStream.WriteByte ((System.Byte) (fileSize >> (8 * i))) ;
            if (i == 1 & pbsq) // sqhwqsm.alz with MSIZE_OFFSET 2 missconfigured
                break ;
        }
        // Sizes of -1 make the encoder read inStream to its end.
        coder.Code (inStream, outStream, -1, -1, null) ;
    }

    public static byte [] Decode (byte [] inBytes, bool pbsq = false)
    {
        using (MemoryStream inStream = new (inBytes, false))
        {
            using (MemoryStream outStream = new ())
            {
                Decode (inStream, outStream, pbsq) ;
                return outStream.ToArray () ;
            }
        }
    }

    public static void Decode (string inFileName, string outFileName)
    {
        using (FileStream inStream = new (inFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (FileStream outStream = new (outFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Decode (inStream, outStream, false) ;
            }
        }

    }

    public static void Decode (Stream inStream, Stream outStream, bool pbsq = false)
    {
        Decoder decoder = new () ;

        System.Int64 outSize ;

        if (pbsq)
        {
            // These values must equal what Encode sets for pbsq: lc 3, lp 0, pb 2 and a 1 << 17
            // dictionary.
            System.Int32 propIDLc = 3 ;
            System.Int32 propIDLp = 0 ;
            System.Int32 propIDPb = 2 ;
            System.UInt32 dictionarySize = 1 << 17 ;
            decoder.SetDictionarySize (dictionarySize) ;
            decoder.SetLiteralProperties (propIDLp, propIDLc) ;
            decoder.SetPosBitsProperties (propIDPb) ;
        }

        else
        {
            System.Byte [] properties = new System.Byte [5] ;
            // Fewer than five bytes means the property header is missing or cut short.
            if (inStream.Read (properties, 0, 5) != 5)
                throw new System.ApplicationException ("input .lzma is too short") ;
            decoder.SetDecoderProperties (properties) ;
        }

        outSize = 0 ;
        for (System.Int32 i = 0 ; i < 8 ; i++)
        {
            System.Int32 v = inStream.ReadByte () ;
            if (v < 0)
                throw new System.ApplicationException ("Can't Read 1") ;
            outSize |= ((System.Int64) (System.Byte) v) << (8 * i) ;
            if (i == 1 & pbsq) // sqhwqsm.alz with MSIZE_OFFSET 2 missconfigured
                break ;
        }
        // Everything after the header is treated as compressed data, which needs a stream that
        // supports Length and Position.
        System.Int64 compressedSize = inStream.Length - inStream.Position ;
        // Decoding stops once outSize bytes have been written, because Encode writes no end
        // marker.
        decoder.Code (inStream, outStream, compressedSize, outSize, null) ;
    }
}
