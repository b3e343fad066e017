using System;

namespace SyviRo.Utils
{
	/// <summary>
	/// Minimalistický čtečka konečného subsetu CBOR – jen to, co nutně potřebujeme
	/// pro WebAuthn a COSE klíče (ověření tvaru: 100 % kontrola typů a délek,
	/// žádný heap-allocated buffer bez omezení, fail-fast na cokoli neočekávaného).
	/// </summary>
	/// <remarks>
	/// Tohle je deterministicky omezená podmnožina RFC 8949 – první bajt každé
	/// hodnoty určuje majorType (3 bity) a additional info (5 bitů); hodnoty
	/// 0-23 se vejdou do 5 bitů, 24-27 mají následnou délku v 1/2/4/8 bajtech.
	/// Indefinite-length (additional 31) a reserved (28-30) se v COSE/WebAuthn
	/// klíčích a služebních datech nepotřebují – kdyby se vyskytly, je to vždy
	/// známka nekorektních dat, takže to jednoznačně odmítáme.
	/// </remarks>
	public sealed class TaltatiaCborReader
	{
		/// <summary>
		/// Nested arrays and maps deeper than this make SkipValue throw, so a crafted key cannot
		/// drive recursion until the stack overflows.
		/// </summary>
		private const int maxSkipDepth = 32;

		private readonly byte[] data;
		/// <summary>
		/// Every Read* call moves this past the whole item it returns; on a FormatException it may
		/// stay partway through the header, so the reader should not be reused.
		/// </summary>
		private int position;

		public TaltatiaCborReader( byte[] _data, int _offset = 0 )
		{
			data     = _data;
			position = _offset;
		}

		/// <summary>
		/// Aktuální pozice v bufferu (pro zjištění délky přeskočené hodnoty a
		/// zachycení surových bajtů klíče).
		/// </summary>
		public int Position
		{
			get { return position; }
		}

		/// <summary>
		/// Major type (0-7) další položky bez posunutí vnitřní pozice.
		/// </summary>
		public TaltatiaCborMajorType PeekMajorType()
		{
			checkAvailable( 1 );

			// The top three bits of the initial byte carry the major type; the position does not
			// move, so the caller can choose which Read* to call.
			return (TaltatiaCborMajorType) (data[position] >> 5);
		}

		public long ReadInteger()
		{
			TaltatiaCborMajorType majorType;
			long               value = readHeader( out majorType );

			if (majorType == TaltatiaCborMajorType.UnsignedInteger)
				return value;
			if (majorType == TaltatiaCborMajorType.NegativeInteger)
				return -1 - value; // CBOR ukládá záporné celé číslo jako -1 - hodnota
			throw new FormatException( "CBOR: očekáváno celé číslo, nalezen typ " + majorType );
		}

		public byte[] ReadByteString()
		{
			TaltatiaCborMajorType majorType;
			long               length = readHeader( out majorType );

			if (majorType != TaltatiaCborMajorType.ByteString)
				throw new FormatException( "CBOR: očekáván byte string, nalezen typ " + majorType );

			// The length is checked against the bytes left, so a declared length past the end of
			// the buffer throws before any allocation.
			int    checkedLength = toCheckedLength( length );
			byte[] result        = new byte[checkedLength];

			Array.Copy( data, position, result, 0, checkedLength );
			position += checkedLength;

			return result;
		}

		public string ReadTextString()
		{
			TaltatiaCborMajorType majorType;
			long               length = readHeader( out majorType );

			if (majorType != TaltatiaCborMajorType.TextString)
				throw new FormatException( "CBOR: očekáván text string, nalezen typ " + majorType );

			int    checkedLength = toCheckedLength( length );
			// Invalid UTF-8 sequences are decoded to replacement characters rather than rejected.
			string result        = System.Text.Encoding.UTF8.GetString( data, position, checkedLength );

			position += checkedLength;

			return result;
		}

		/// <summary>
		/// Vrátí počet prvků pole.
		/// </summary>
		public int ReadArrayHeader()
		{
			TaltatiaCborMajorType majorType;
			long               count = readHeader( out majorType );

			if (majorType != TaltatiaCborMajorType.Array)
				throw new FormatException( "CBOR: očekáváno pole, nalezen typ " + majorType );

			return toCheckedCount( count );
		}

		/// <summary>
		/// Vrátí počet párů mapy (COSE klíč, AttestationObject).
		/// </summary>
		public int ReadMapHeader()
		{
			TaltatiaCborMajorType majorType;
			long               count = readHeader( out majorType );

			if (majorType != TaltatiaCborMajorType.Map)
				throw new FormatException( "CBOR: očekávána mapa, nalezen typ " + majorType );

			return toCheckedCount( count );
		}

		/// <summary>
		/// Přeskočí právě jednu celou CBOR položku (celou mapu / pole) bez parsování
		/// obsahu – využíváme to pro neznámé klíče a k určení délky COSE klíče.
		/// </summary>
		public void SkipValue()
		{
			skipValue( 0 );
		}

		private void skipValue( int depth )
		{
			// Depth counts nesting levels, so up to 33 levels (depth 0 to 32) are accepted.
			if (depth > maxSkipDepth)
				throw new FormatException( "CBOR: příliš hluboké vnoření." );

			TaltatiaCborMajorType majorType = PeekMajorType();

			switch (majorType)
			{
			case TaltatiaCborMajorType.UnsignedInteger:
			case TaltatiaCborMajorType.NegativeInteger:
				ReadInteger();
				break;
			case TaltatiaCborMajorType.ByteString:
				ReadByteString();
				break;
			case TaltatiaCborMajorType.TextString:
				ReadTextString();
				break;
			case TaltatiaCborMajorType.Array:
			{
				int length = ReadArrayHeader();

				for (int i = 0; i < length; i++)
					skipValue( depth + 1 );
				break;
			}
			case TaltatiaCborMajorType.Map:
			{
				int pairCount = ReadMapHeader();

				// A map of n pairs holds 2n items, keys and values skipped alike.
				for (int i = 0; i < pairCount * 2; i++)
					skipValue( depth + 1 );// klíč i hodnota
				break;
			}
			default:
				// Simple values, floats and tags (major types 6 and 7) are not handled, so a COSE
				// key holding true, false or null cannot be skipped.
				throw new FormatException( "CBOR: nepodporovaný typ " + majorType + " pro přeskočení." );
			}
		}

		private long readHeader( out TaltatiaCborMajorType majorType )
		{
			checkAvailable( 1 );

			byte inputByte = data[position];

			// The position moves past the initial byte before the argument bytes are checked; on a
			// short buffer the exception leaves it there.
			position++;

			majorType = (TaltatiaCborMajorType) (inputByte >> 5);

			int additional = inputByte & 0x1F; // doplňkové bity (RFC 8949 7.1)

			if (additional < 24)
				return additional; // hodnota se vejde do 5 bitů

			int extraLength;

			switch (additional)
			{
			case 24:// následuje 1bajtové číslo
				extraLength = 1;
				break;
			case 25: // následuje 2 bajty (big-endian)
				extraLength = 2;
				break;
			case 26: // následuje 4 bajty (big-endian)
				extraLength = 4;
				break;
			case 27:// následuje 8 bajtů (big-endian)
				extraLength = 8;
				break;
			default:
				// 28-30 reserved, 31 (0xff) indefinite-length – nepodporovat,
				// mohou pocházet jak z rozbitých klíčů, tak z útoč. vstupu.
				throw new FormatException( "CBOR: indefinite-length nebo rezervovaná hodnota (additional=" + additional + ") není podporována." );
			}

			// The argument bytes must be present before they are read; without this a truncated
			// header would index past the end of the array.
			checkAvailable( extraLength );

			long value = 0;

			for (int i = 0; i < extraLength; i++)
				value = (value << 8) | data[position + i];

			// Only an 8-byte argument can set the sign bit of a long; shorter ones always stay
			// positive.
			if (value < 0) // 8bajtová hodnota s nejvyšším bitem přeteče do záporu
				throw new FormatException( "CBOR: hodnota přesahuje rozsah podporovaného celého čísla." );

			position += extraLength;

			return value;
		}

		private void checkAvailable( int count )
		{
			if (position + count > data.Length)
				throw new FormatException( "CBOR: neočekávaný konec dat." );
		}

		private int toCheckedLength( long length )
		{
			if (length < 0 || length > data.Length - position)
				throw new FormatException( "CBOR: neplatná délka položky." );

			return (int) length;
		}

		private int toCheckedCount( long count )
		{
			// Každá položka zabírá aspoň 1 bajt, proto počet od 24 výš nesmí přesáhnout
			// zbývající data – volající by jinak mohl předem alokovat obrovskou kolekci.
			if (count < 0)
				throw new FormatException( "CBOR: neplatný počet položek." );
			// Counts under 24 pass without checking, so a small count near the end of the data
			// still fails later at the first missing item, not here.
			if (count >= 24 && count > data.Length - position)
				throw new FormatException( "CBOR: neplatný počet položek." );

			// The cast is safe: a value below 24 fits in an int, and anything larger is bounded by
			// data.Length.
			return (int) count;
		}
	}
}
