/*
 * Sends NamedPipeEnvelope messages over a stream as UTF-8 JSON, each frame preceded by a 4-byte
 * length prefix in host byte order. WriteAsync sends a message of up to 32 MiB as one frame and
 * splits a larger one into consecutive frames, each starting with a 20-byte chunk header.
 * ReadAsync reads one frame. If that frame carries a chunk header, it pulls the remaining chunks
 * through ReadChunkedPayloadAsync, which checks their order and offsets before the bytes are
 * reassembled and deserialized.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyviRo.Loader.Win.NamedPipes;

public static class NamedPipeFraming
{
    /// <summary>
    /// This is the upper bound for any frame body, 33,554,432 bytes. A full chunk frame is exactly
    /// this size: 20 header bytes plus 33,554,412 data bytes.
    /// </summary>
    private const Int32 MaxPayloadSize=32*1024*1024;
    private const Int32 ChunkMagic=0x4B4E4843;
    /// <summary>
    /// The header holds five Int32 values: magic, total length, chunk index, chunk count and data
    /// offset, at byte offsets 0, 4, 8, 12 and 16.
    /// </summary>
    private const Int32 ChunkHeaderSize=20;

    public static Byte[] SerializeEnvelope<TPayload>(NamedPipeEnvelope<TPayload> envelope)
    {
        if(envelope==null) throw new ArgumentNullException(nameof(envelope));
        var json=WinJson.Serialize(envelope);
        return Encoding.UTF8.GetBytes(json);
    }
    public static Boolean IsChunkedPayload(Byte[] payload)
    {
        // A frame counts as chunked only if it is at least one header long and starts with the
        // magic value. A null or shorter frame is treated as plain.
        return payload!=null && payload.Length>=ChunkHeaderSize && BitConverter.ToInt32(payload,0)==ChunkMagic;
    }

    public static NamedPipeEnvelope<TPayload> DeserializeEnvelope<TPayload>(Byte[] payload)
    {
        if(payload==null) throw new ArgumentNullException(nameof(payload));
        var json=Encoding.UTF8.GetString(payload);
        return WinJson.Deserialize<NamedPipeEnvelope<TPayload>>(json);
    }
    public static async Task WriteAsync<TPayload>(System.IO.Stream stream,NamedPipeEnvelope<TPayload> envelope,CancellationToken cancellationToken)
    {
        if(stream==null) throw new ArgumentNullException(nameof(stream));
        var payload=SerializeEnvelope(envelope);
        if(payload.Length<=MaxPayloadSize)
        {
            var lengthBuffer=BitConverter.GetBytes(payload.Length);
            await stream.WriteAsync(lengthBuffer,0,lengthBuffer.Length,cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload,0,payload.Length,cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        var maxChunkData=MaxPayloadSize-ChunkHeaderSize;
        if(maxChunkData<=0) throw new InvalidOperationException(Resource.namedPipeChunkSizeInvalid);
        var totalLength=payload.Length;
        // This is ceiling division. Example: 70,000,000 bytes at 33,554,412 per chunk gives 3
        // chunks of 33,554,412, 33,554,412 and 2,891,176 bytes, at offsets 0, 33,554,412 and
        // 67,108,824.
        var chunkCount=(totalLength+maxChunkData-1)/maxChunkData;
        var offset=0;
        for(var chunkIndex=0;chunkIndex<chunkCount;chunkIndex++)
        {
            var remaining=totalLength-offset;
            var chunkDataLength=remaining>maxChunkData?maxChunkData:remaining;
            var chunkPayload=new Byte[ChunkHeaderSize+chunkDataLength];
            // Every chunk repeats the total length and the chunk count, so the reader can check
            // each chunk against the first.
            WriteChunkHeader(chunkPayload,totalLength,chunkIndex,chunkCount,offset);
            Buffer.BlockCopy(payload,offset,chunkPayload,ChunkHeaderSize,chunkDataLength);
            var lengthBuffer=BitConverter.GetBytes(chunkPayload.Length);
            await stream.WriteAsync(lengthBuffer,0,lengthBuffer.Length,cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(chunkPayload,0,chunkPayload.Length,cancellationToken).ConfigureAwait(false);
            offset+=chunkDataLength;
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<NamedPipeEnvelope<TPayload>> ReadAsync<TPayload>(System.IO.Stream stream,CancellationToken cancellationToken)
    {
        if(stream==null) throw new ArgumentNullException(nameof(stream));
        var lengthBuffer=await ReadExactAsync(stream,4,cancellationToken).ConfigureAwait(false);
        var length=BitConverter.ToInt32(lengthBuffer,0);
        // The length is checked before the buffer is allocated, so a negative prefix or one above
        // MaxPayloadSize fails without reading the body.
        if(length<0 || length>MaxPayloadSize) throw new InvalidOperationException(Resource.namedPipePayloadLengthInvalid);
        var payload=await ReadExactAsync(stream,length,cancellationToken).ConfigureAwait(false);
        if(!IsChunkedPayload(payload)) return DeserializeEnvelope<TPayload>(payload);
        // The frame already read is passed in as chunk 0.
        return DeserializeEnvelope<TPayload>(await ReadChunkedPayloadAsync(stream,payload,cancellationToken).ConfigureAwait(false));
    }
    public static async Task<Byte[]> ReadChunkedPayloadAsync(System.IO.Stream stream,Byte[] firstPayload,CancellationToken cancellationToken)
    {
        if(!TryParseChunkHeader(firstPayload,out var header))
        {
            throw new InvalidOperationException(Resource.namedPipeChunkedPayloadHeaderInvalid);
        }
        var maxChunkData=MaxPayloadSize-ChunkHeaderSize;
        // The first chunk must have index 0, and its count must equal the writer's formula for its
        // total. The sum is done in Int64, so a total near Int32.MaxValue does not wrap.
        if(header.ChunkIndex!=0 || header.ChunkCount!=((Int64)header.TotalLength+maxChunkData-1)/maxChunkData)
        {
            throw new InvalidOperationException(Resource.namedPipeChunkedPayloadHeaderInvalid);
        }
        // The initial capacity is capped at MaxPayloadSize, so a large declared total does not
        // cause a large allocation up front.
        using var fullPayload=new System.IO.MemoryStream(Math.Min(header.TotalLength,MaxPayloadSize));
        CopyChunkToBuffer(firstPayload,header,fullPayload,header.TotalLength);
        var chunksRead=1;
        while(chunksRead<header.ChunkCount)
        {
            var lengthBuffer=await ReadExactAsync(stream,4,cancellationToken).ConfigureAwait(false);
            var length=BitConverter.ToInt32(lengthBuffer,0);
            if(length<0 || length>MaxPayloadSize) throw new InvalidOperationException(Resource.namedPipeChunkLengthInvalid);
            var chunkPayload=await ReadExactAsync(stream,length,cancellationToken).ConfigureAwait(false);
            if(!TryParseChunkHeader(chunkPayload,out var chunkHeader))
            {
                throw new InvalidOperationException(Resource.namedPipeChunkHeaderInvalid);
            }
            // Later chunks must repeat the same total and count and arrive strictly in index
            // order: 1, 2 and so on.
            if(chunkHeader.TotalLength!=header.TotalLength || chunkHeader.ChunkCount!=header.ChunkCount || chunkHeader.ChunkIndex!=chunksRead)
            {
                throw new InvalidOperationException(Resource.namedPipeChunkHeaderMismatch);
            }
            CopyChunkToBuffer(chunkPayload,chunkHeader,fullPayload,header.TotalLength);
            chunksRead++;
        }
        // This rejects a sequence whose chunks each passed their checks but add up to less than
        // the declared total.
        if(fullPayload.Length!=header.TotalLength)
        {
            throw new InvalidOperationException(Resource.namedPipeChunkPayloadOutOfBounds);
        }
        return fullPayload.ToArray();
    }

    private static void WriteChunkHeader(Byte[] buffer,Int32 totalLength,Int32 chunkIndex,Int32 chunkCount,Int32 offset)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(ChunkMagic),0,buffer,0,4);
        Buffer.BlockCopy(BitConverter.GetBytes(totalLength),0,buffer,4,4);
        Buffer.BlockCopy(BitConverter.GetBytes(chunkIndex),0,buffer,8,4);
        Buffer.BlockCopy(BitConverter.GetBytes(chunkCount),0,buffer,12,4);
        Buffer.BlockCopy(BitConverter.GetBytes(offset),0,buffer,16,4);
    }

    private static Boolean TryParseChunkHeader(Byte[] buffer,out ChunkHeader header)
    {
        header=default;
        if(buffer==null || buffer.Length<ChunkHeaderSize) return false;
        if(BitConverter.ToInt32(buffer,0)!=ChunkMagic) return false;
        header=new ChunkHeader
        {
            TotalLength=BitConverter.ToInt32(buffer,4),
            ChunkIndex=BitConverter.ToInt32(buffer,8),
            ChunkCount=BitConverter.ToInt32(buffer,12),
            Offset=BitConverter.ToInt32(buffer,16)
        };
        // A header is invalid if it has zero chunks or any negative field.
        if(header.TotalLength<0 || header.ChunkIndex<0 || header.ChunkCount<=0 || header.Offset<0) return false;
        return true;
    }

    private static void CopyChunkToBuffer(Byte[] payload,ChunkHeader header,System.IO.MemoryStream destination,Int32 totalLength)
    {
        var dataLength=payload.Length-ChunkHeaderSize;
        // Each chunk's data must start exactly where the buffer ends, so there are no gaps or
        // overlaps, and it must not run past the total.
        if(dataLength<0 || header.Offset!=destination.Length || (Int64)header.Offset+dataLength>totalLength)
        {
            throw new InvalidOperationException(Resource.namedPipeChunkPayloadOutOfBounds);
        }
        destination.Write(payload,ChunkHeaderSize,dataLength);
    }

    private struct ChunkHeader
    {
        public Int32 TotalLength;
        public Int32 ChunkIndex;
        public Int32 ChunkCount;
        public Int32 Offset;
    }

    private static async Task<Byte[]> ReadExactAsync(System.IO.Stream stream,Int32 length,CancellationToken cancellationToken)
    {
        // Stream.ReadAsync may return fewer bytes than requested, so this loops until the buffer
        // is full. A length of 0 returns an empty array, and a read that returns 0 bytes means the
        // stream closed.
        var buffer=new Byte[length];
        var offset=0;
        while(offset<length)
        {
            var read=await stream.ReadAsync(buffer,offset,length-offset,cancellationToken).ConfigureAwait(false);
            if(read==0) throw new System.IO.EndOfStreamException(Resource.namedPipeStreamClosedWhileReading);
            offset+=read;
        }
        return buffer;
    }
}
