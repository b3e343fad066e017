using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SyviRo.Utils
{
	/// <summary>
	/// Veřejný klíč z "credential public key" WebAuthn dat (COSE_Key, RFC 9052),
	/// podporuje EC2/P-256 s ES256 a RSA s RS256.
	/// </summary>
	/// <remarks>
	/// Klíč se zpracovává ručně: ECDsa se naimportuje z nezpracovaných souřadnic
	/// X a Y, RSA z modulu a exponentu.
	/// </remarks>
	public sealed class TaltatiaCoseKey
	{
		private const int coseKeyTypeEc2 = 2;
		private const int coseKeyTypeRsa = 3;

		public const int AlgorithmEs256 = -7;
		public const int AlgorithmRs256 = -257;

		private readonly int    algorithm;
		private readonly int    keyType;
		private readonly byte[] ecX;
		private readonly byte[] ecY;
		private readonly byte[] rsaModulus;
		private readonly byte[] rsaExponent;
		private readonly byte[] rawCbor;

		private TaltatiaCoseKey( int _keyType, int _algorithm, byte[] _ecX, byte[] _ecY,
			byte[] _rsaModulus, byte[] _rsaExponent, byte[] _rawCbor )
		{
			keyType       = _keyType;
			algorithm     = _algorithm;
			ecX           = _ecX;
			ecY           = _ecY;
			rsaModulus    = _rsaModulus;
			rsaExponent   = _rsaExponent;
			rawCbor       = _rawCbor;
		}

		/// <summary>
		/// Algoritmus (COSE, např. <see cref="AlgorithmRs256"/> nebo <see cref="AlgorithmEs256"/>).
		/// </summary>
		public int Algorithm
		{
			get { return algorithm; }
		}

		/// <summary>
		/// Celý surový COSE_Key.
		/// </summary>
		public byte[] RawCbor
		{
			get { return rawCbor; }
		}

		/// <summary>
		/// Parsuje COSE_Key přesně tak, jak ho authenticator uložil do attested
		/// credential data .
		/// </summary>
		public static TaltatiaCoseKey Parse( byte[] coseKeyCbor )
		{
			// The reader starts at 0, so the whole buffer is treated as the key; trailing bytes
			// after the map are not checked.
			var            reader   = new TaltatiaCborReader( coseKeyCbor, 0 );
			int            pairCount = reader.ReadMapHeader();
			var            entries   = new Dictionary<long, object>();

			for (int i = 0; i < pairCount; i++)
			{
				long               key    = reader.ReadInteger();
				TaltatiaCborMajorType next   = reader.PeekMajorType();

				if (next == TaltatiaCborMajorType.ByteString)
					entries[key] = reader.ReadByteString();
				else if (next == TaltatiaCborMajorType.UnsignedInteger ||
					next == TaltatiaCborMajorType.NegativeInteger)
					entries[key] = reader.ReadInteger();
				else
					reader.SkipValue();// Hodnoty jiných typů přeskočíme.
			}
			
			// A missing label, or one holding bytes, gives 0, which matches no supported key type
			// or algorithm, so Parse throws.
			int kty = getEntryInt( entries, 1 /* kty */ );
			int alg   = getEntryInt( entries, 3 /* alg */ );

			if (kty == coseKeyTypeEc2)
			{
				byte[] x   = getEntryBytes( entries, -2 /* x */ );
				byte[] y   = getEntryBytes( entries, -3 /* y */ );
				int    crv = getEntryInt( entries, -1 /* crv */ );
				
				// For EC2, label -1 is the curve and -2/-3 are X and Y; for RSA the same labels
				// mean modulus and exponent, which is why they are read inside each branch.
				if (!(alg == AlgorithmEs256 && crv == 1 /* P-256 */ && x != null) || y == null)
					throw new NotSupportedException( "COSE: podporována je jen křivka P-256 s ES256." );

				// The caller's array is kept as RawCbor without a copy, so later changes to it
				// show through.
				return new TaltatiaCoseKey( kty, alg, x, y, null, null, coseKeyCbor );
			}

			if (kty == coseKeyTypeRsa)
			{
				byte[] n = getEntryBytes( entries, -1 /* n */ );
				byte[] e   = getEntryBytes( entries, -2 /* e */ );

				if (!(alg == AlgorithmRs256 && n != null) || e == null)
					throw new NotSupportedException( "COSE: podporován je jen RS256." );

				return new TaltatiaCoseKey( kty, alg, null, null, n, e, coseKeyCbor );
			}

			throw new NotSupportedException( "COSE: nepodporovaný typ klíče kty=" + kty );
		}

		private static int getEntryInt( Dictionary<long, object> entries, long label )
		{
			object value;

			if (entries.TryGetValue( label, out value ) && value is long)
				return (int) (long) value;

			return 0;
		}

		private static byte[] getEntryBytes( Dictionary<long, object> entries, long label )
		{
			object value;

			if (entries.TryGetValue( label, out value ))
				return value as byte[];

			return null;
		}

		/// <summary>
		/// Ověří podpis nad <paramref name="data"/> – RS256 (PKCS#1, SHA-256)
		/// nebo ES256 (DER podpis převedený na r||s).
		/// </summary>
		public bool VerifySignature( byte[] data, byte[] signature )
		{
			if (keyType == coseKeyTypeEc2)
			{
				// ECDsa.Create with these parameters throws CryptographicException when X and Y
				// are not a point on P-256 or have the wrong length.
				using (var           ecdsa   = ECDsa.Create( new ECParameters()
					{
						Curve = ECCurve.NamedCurves.nistP256,
						Q     = new ECPoint() { X = ecX, Y = ecY }
					} ))
				{
					const int componentSize = 32; // P-256
					// WebAuthn ES256 signatures arrive in DER, while VerifyData here expects the
					// fixed IEEE P1363 form of 64 bytes.
					byte[]    rawSignature  = derToFixedSize( signature, componentSize );

					return ecdsa.VerifyData( data, rawSignature, HashAlgorithmName.SHA256 );
				}
			}

			// Every key that is not EC2 reaches this branch; Parse only builds EC2 or RSA keys.
			using (var          rsa         = RSA.Create())
			{
				rsa.ImportParameters( new RSAParameters { Modulus = rsaModulus, Exponent = rsaExponent } );

				return rsa.VerifyData( data, signature, HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1 );
			}
		}

		/// <summary>
		/// ECDSA DER podpis → raw r||s (každá složka zarovnaná zleva nulami na
		/// componentSize bajtů; ASN.1 INTEGER může mít navíc úvodní nulový bajt
		/// kvůli znaménku, ten se odstraní).
		/// </summary>
		private static byte[] derToFixedSize( byte[] der, int componentSize )
		{
			int cursor = 0;
			
			expectDerTag( der, ref cursor, 0x30 /* SEQUENCE */ );

			int sequenceLength = readDerLength( der, ref cursor );

			// The SEQUENCE must cover exactly the rest of the buffer, so trailing bytes after it
			// are rejected.
			if (sequenceLength != der.Length - cursor)
				throw new FormatException( "DER: neplatný podpis." );

			var parameters   = new byte[componentSize * 2];

			for (int i = 0; i < 2; i++)
			{
				expectDerTag( der, ref cursor, 0x02 /* INTEGER */ );

				int componentLength = readDerLength( der, ref cursor );

				// Allows 33 bytes, so a 32-byte value with its high bit set can carry the 0x00
				// sign byte.
				if (componentLength < 1 || componentLength > (componentSize + 1))
					throw new FormatException( "DER: neplatný podpis." );

				requireDerBounds( der, cursor, componentLength );

				// Přebytečné úvodní bajty (znaménko ASN.1 INTEGER) musí být 0x00.
				int leadingPad = componentLength > componentSize ? componentLength - componentSize : 0;

				for (int j = 0; j < leadingPad; j++)
				{
					if (der[cursor + j] != 0)
						throw new FormatException( "DER: neplatný podpis." );
				}

				int        actual     = componentLength - leadingPad;

				// Short components are right-aligned so the leading zeros stay in place: a 31-byte
				// s goes to offset 32 + 1 = 33.
				Array.Copy( der, cursor + leadingPad, parameters, i * componentSize + (componentSize - actual), actual );
				cursor += componentLength;
			}

			if (cursor != der.Length)
				throw new FormatException( "DER: neplatný podpis." );

			return parameters;
		}

		private static  void requireDerBounds( byte[] der, int position, int count )
		{
			if (position < 0 || count < 0 || position + count > der.Length)
				throw new FormatException( "DER: neplatný podpis." );
		}

		private static  byte readDerByte( byte[] der, ref int position )
		{
			requireDerBounds( der, position, 1 );

			byte value = der[position];

			position++;

			return value;
		}

		private static  void expectDerTag( byte[] der, ref int position, byte tag )
		{
			byte value = readDerByte( der, ref position );

			if (value != tag)
				throw new FormatException( "DER: neplatný podpis." );
		}
		
		private static int readDerLength( byte[] der, ref int position )
		{
			byte value = readDerByte( der, ref position );
			
			if ((value & 0x80) == 0)
				return value;

			int lengthOfLength = value & 0x7F;

			// Only the short form and one- or two-byte lengths are accepted, enough for any ES256
			// signature; a zero length-of-length is the indefinite form and is refused.
			if (lengthOfLength == 0 || lengthOfLength > 2)
				throw new FormatException( "DER: neplatný podpis." );

			int length = 0;

			for (int i = 0; i < lengthOfLength; i++)
				length = (length << 8) | readDerByte( der, ref position );

			return length;
		}
	}
}
