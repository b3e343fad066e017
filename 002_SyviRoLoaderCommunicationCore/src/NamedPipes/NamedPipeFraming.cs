/*
 * Frames NamedPipeEnvelope messages over a stream. Each envelope is validated, serialized to UTF-8
 * JSON and written as a 4-byte length prefix followed by the body. Bodies larger than
 * NamedPipeLimits.MaxPayloadBytes are split into several frames, each holding a 20-byte chunk
 * header before its slice of data. ReadAsync reads one frame; if its body starts with a chunk
 * header, it keeps reading frames through ReadChunkedPayloadAsync until the whole body is rebuilt,
 * then deserializes it. Writer and reader must share the JSON options, the header layout and the
 * same MaxPayloadBytes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyviRo.Loader.CommunicationCore.NamedPipes
{
	public static class NamedPipeFraming
	{
		/// <summary>
		/// Compared against the first Int32 of a frame body to decide whether that body is a chunk
		/// or a whole JSON message.
		/// </summary>
		private const int ChunkMagic = 0x4B4E4843; // "CHNK" (little-endian)
		/// <summary>
		/// Five Int32 fields of 4 bytes each: marker at 0, total length at 4, index at 8, count at
		/// 12 and offset at 16.
		/// </summary>
		private const int ChunkHeaderSize = 20;

		/// <summary>
		/// Parsed form of a chunk header; the marker is only checked, not kept.
		/// </summary>
		private struct ChunkHeader
		{
			public int TotalLength;
			public int ChunkIndex;
			public int ChunkCount;
			public int Offset;
		}

		/// <summary>
		/// Used by both SerializeEnvelope and DeserializeEnvelope, so both directions agree on
		/// property names and field handling; null properties are left out when writing.
		/// </summary>
		[Utils.TaltatiaStaticConstantOK]
		private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
		{
			PropertyNamingPolicy = null, // PascalCase — совместимость с клиентом net48
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			IncludeFields = true, // Required for TaltatiaByteArray serialization
		};

		/// <summary>
		/// Rejects a null envelope, then lets NamedPipePayloadValidator check the payload; any
		/// non-blank message it returns becomes an InvalidOperationException, so no bytes are
		/// produced for that envelope.
		/// </summary>
		public static byte[] SerializeEnvelope<TPayload>(NamedPipeEnvelope<TPayload> envelope)
		{
			if (envelope == null)
			{
				throw new ArgumentNullException(nameof(envelope));
			}

			string payloadValidationError = NamedPipePayloadValidator.ValidateEnvelope(envelope);
			if (!string.IsNullOrWhiteSpace(payloadValidationError))
			{
				throw new InvalidOperationException(payloadValidationError);
			}

			string json = JsonSerializer.Serialize(envelope, SerializerOptions);
			return Encoding.UTF8.GetBytes(json);
		}

		/// <summary>
		/// A body shorter than the 20-byte header can never be a chunk, so it is treated as plain
		/// JSON.
		/// </summary>
		public static bool IsChunkedPayload(byte[] payload)
		{
			if (payload == null || payload.Length < ChunkHeaderSize)
			{
				return false;
			}

			return BitConverter.ToInt32(payload, 0) == ChunkMagic;
		}

		/// <summary>
		/// Decodes the whole body as UTF-8 in one step, so chunked frames must already be
		/// reassembled.
		/// </summary>
		public static NamedPipeEnvelope<TPayload> DeserializeEnvelope<TPayload>(byte[] payload)
		{
			if (payload == null)
			{
				throw new ArgumentNullException(nameof(payload));
			}

			string json = Encoding.UTF8.GetString(payload);
			return JsonSerializer.Deserialize<NamedPipeEnvelope<TPayload>>(json, SerializerOptions);
		}

		public static async Task WriteAsync<TPayload>(Stream stream, NamedPipeEnvelope<TPayload> envelope, CancellationToken cancellationToken)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			byte[] payload = SerializeEnvelope(envelope);
			// A body up to and including the limit goes out as a single frame, which ReadAsync
			// accepts because it allows lengths up to the same limit.
			if (payload.Length <= NamedPipeLimits.MaxPayloadBytes)
			{
				byte[] header = BitConverter.GetBytes(payload.Length);
				await stream.WriteAsync(header, 0, header.Length, cancellationToken).ConfigureAwait(false);
				await stream.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
				await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
				return;
			}

			// Each chunk frame must itself fit the limit, so data per chunk is the limit minus the
			// header: 33,554,412 bytes with a 32 MB limit.
			int maxChunkData = NamedPipeLimits.MaxPayloadBytes - ChunkHeaderSize;
			if (maxChunkData <= 0)
			{
				throw new InvalidOperationException("Named pipe chunk size is invalid.");
			}

			int totalLength = payload.Length;
			// Ceiling division. For a 70,000,000-byte body this gives 3 chunks of 33,554,412,
			// 33,554,412 and 2,891,176 bytes.
			int chunkCount = (totalLength + maxChunkData - 1) / maxChunkData;
			int offset = 0;
			for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
			{
				int remaining = totalLength - offset;
				int chunkDataLength = remaining > maxChunkData ? maxChunkData : remaining;
				byte[] chunkPayload = new byte[ChunkHeaderSize + chunkDataLength];
				WriteChunkHeader(chunkPayload, totalLength, chunkIndex, chunkCount, offset);
				Buffer.BlockCopy(payload, offset, chunkPayload, ChunkHeaderSize, chunkDataLength);

				// The prefix counts header plus data, so a full chunk frame is exactly
				// MaxPayloadBytes long.
				byte[] lengthBytes = BitConverter.GetBytes(chunkPayload.Length);
				await stream.WriteAsync(lengthBytes, 0, lengthBytes.Length, cancellationToken).ConfigureAwait(false);
				await stream.WriteAsync(chunkPayload, 0, chunkPayload.Length, cancellationToken).ConfigureAwait(false);

				offset += chunkDataLength;
			}

			// Flushed once after all chunks, not after each one.
			await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
		}

		public static async Task<NamedPipeEnvelope<TPayload>> ReadAsync<TPayload>(Stream stream, CancellationToken cancellationToken)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			// A negative length, or one above the limit, ends the read with an exception before
			// any body bytes are read.
			byte[] lengthBuffer = await ReadExactAsync(stream, 4, cancellationToken).ConfigureAwait(false);
			int payloadLength = BitConverter.ToInt32(lengthBuffer, 0);
			if (payloadLength < 0 || payloadLength > NamedPipeLimits.MaxPayloadBytes)
			{
				throw new InvalidOperationException("Named pipe payload length is invalid.");
			}

			byte[] payload = await ReadExactAsync(stream, payloadLength, cancellationToken).ConfigureAwait(false);
			if (!IsChunkedPayload(payload))
			{
				return DeserializeEnvelope<TPayload>(payload);
			}

			// The frame just read is the first chunk; the remaining chunks are read from the same
			// stream.
			byte[] fullPayload = await ReadChunkedPayloadAsync(stream, payload, cancellationToken).ConfigureAwait(false);
			return DeserializeEnvelope<TPayload>(fullPayload);
		}

		/// <summary>
		/// Takes the body of an already read first chunk frame and reads ChunkCount - 1 further
		/// frames from the stream.
		/// </summary>
		public static async Task<byte[]> ReadChunkedPayloadAsync(Stream stream, byte[] firstPayload, CancellationToken cancellationToken)
		{
			ChunkHeader header;
			if (!TryParseChunkHeader(firstPayload, out header))
			{
				throw new InvalidOperationException("Chunked payload header is invalid.");
			}

			// The buffer grows with the chunk data received, up to the first chunk's total length;
			// later chunks must repeat the same total length and chunk count.
			byte[] fullPayload = new byte[0];
			fullPayload = GrowChunkBuffer(fullPayload, firstPayload, header);
			CopyChunkToBuffer(firstPayload, header, fullPayload);

			// Counts frames rather than checking ChunkIndex, so reading stops after ChunkCount
			// frames whatever index values they carry.
			int chunksRead = 1;
			while (chunksRead < header.ChunkCount)
			{
				byte[] lengthBuffer = await ReadExactAsync(stream, 4, cancellationToken).ConfigureAwait(false);
				int chunkLength = BitConverter.ToInt32(lengthBuffer, 0);
				if (chunkLength < 0 || chunkLength > NamedPipeLimits.MaxPayloadBytes)
				{
					throw new InvalidOperationException("Named pipe chunk length is invalid.");
				}

				byte[] chunkPayload = await ReadExactAsync(stream, chunkLength, cancellationToken).ConfigureAwait(false);
				ChunkHeader chunkHeader;
				if (!TryParseChunkHeader(chunkPayload, out chunkHeader))
				{
					throw new InvalidOperationException("Named pipe chunk header is invalid.");
				}
				// Every chunk must repeat the first chunk's total length and count; a mismatch
				// aborts the whole message.
				if (chunkHeader.TotalLength != header.TotalLength || chunkHeader.ChunkCount != header.ChunkCount)
				{
					throw new InvalidOperationException("Named pipe chunk header does not match.");
				}

				fullPayload = GrowChunkBuffer(fullPayload, chunkPayload, chunkHeader);
				CopyChunkToBuffer(chunkPayload, chunkHeader, fullPayload);

				chunksRead++;
			}

			// Reached when all frames arrived but their data did not reach TotalLength, for
			// example when offsets overlapped.
			if (fullPayload.Length != header.TotalLength)
			{
				throw new InvalidOperationException("Named pipe chunked payload is incomplete.");
			}

			return fullPayload;
		}

		/// <summary>
		/// Returns a buffer large enough for this chunk's data at its offset. An offset past the
		/// current end is rejected, so chunks must arrive in order with no gaps. Data running past
		/// TotalLength is also rejected. Array.Resize keeps the bytes already copied.
		/// </summary>
		private static byte[] GrowChunkBuffer(byte[] buffer, byte[] payload, ChunkHeader header)
		{
			long required = (long)header.Offset + (payload.Length - ChunkHeaderSize);
			if (header.Offset > buffer.Length || required > header.TotalLength)
			{
				throw new InvalidOperationException("Named pipe chunk payload is out of bounds.");
			}

			if (required > buffer.Length)
			{
				Array.Resize(ref buffer, (int)required);
			}

			return buffer;
		}

		/// <summary>
		/// Writes the five fields in BitConverter's byte order at the same offsets
		/// TryParseChunkHeader reads them from.
		/// </summary>
		private static void WriteChunkHeader(byte[] buffer, int totalLength, int chunkIndex, int chunkCount, int offset)
		{
			Buffer.BlockCopy(BitConverter.GetBytes(ChunkMagic), 0, buffer, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(totalLength), 0, buffer, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(chunkIndex), 0, buffer, 8, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(chunkCount), 0, buffer, 12, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, buffer, 16, 4);
		}

		private static bool TryParseChunkHeader(byte[] buffer, out ChunkHeader header)
		{
			header = default(ChunkHeader);
			if (buffer == null || buffer.Length < ChunkHeaderSize)
			{
				return false;
			}

			int magic = BitConverter.ToInt32(buffer, 0);
			if (magic != ChunkMagic)
			{
				return false;
			}

			header = new ChunkHeader
			{
				TotalLength = BitConverter.ToInt32(buffer, 4),
				ChunkIndex = BitConverter.ToInt32(buffer, 8),
				ChunkCount = BitConverter.ToInt32(buffer, 12),
				Offset = BitConverter.ToInt32(buffer, 16)
			};

			// A negative field or a zero count makes the header invalid; beyond this sign check,
			// ChunkIndex is not used by the reader.
			if (header.TotalLength < 0 || header.ChunkIndex < 0 || header.ChunkCount <= 0 || header.Offset < 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies the chunk's data, skipping its header, to its offset in destination;
		/// GrowChunkBuffer must run first so destination is long enough.
		/// </summary>
		private static void CopyChunkToBuffer(byte[] payload, ChunkHeader header, byte[] destination)
		{
			int dataLength = payload.Length - ChunkHeaderSize;
			if (dataLength < 0 || header.Offset + dataLength > destination.Length)
			{
				throw new InvalidOperationException("Named pipe chunk payload is out of bounds.");
			}

			Buffer.BlockCopy(payload, ChunkHeaderSize, destination, header.Offset, dataLength);
		}

		/// <summary>
		/// Loops because one ReadAsync may return fewer bytes than asked. A read of zero means the
		/// other end closed mid-frame and raises EndOfStreamException. A length of 0 returns an
		/// empty array without reading.
		/// </summary>
		private static async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken cancellationToken)
		{
			byte[] buffer = new byte[length];
			int offset = 0;
			while (offset < length)
			{
				int read = await stream.ReadAsync(buffer, offset, length - offset, cancellationToken).ConfigureAwait(false);
				if (read == 0)
				{
					throw new EndOfStreamException("Named pipe stream closed while reading.");
				}

				offset += read;
			}

			return buffer;
		}
	}
}
