using System;

namespace SyviRo.Utils
{
	/// <summary>
	/// Rozbalení CBOR AttestationObject – klíč 'fmt' (řetězec 'none',
	/// 'android-safetynet' ....) a surová authenticator data .
	/// </summary>
	public sealed class TaltatiaWebAuthnAttestation
	{
		public string                     Format            { get; private set; }
		public TaltatiaWebAuthnAuthenticatorData AuthenticatorData { get; private set; }

		private TaltatiaWebAuthnAttestation()
		{}

		/// <summary>
		/// Parsuj AttestationObject (CBOR mapa s keys 'fmt', 'attStmt', 'authData')
		/// tolerantně k neznámým klíčům (jen si je přeskočíme).
		/// </summary>
		/// <remarks>attStmt se zde záměrně nečte ani neověřuje.</remarks>
		public static TaltatiaWebAuthnAttestation Parse( byte[] attestationObjectCbor )
		{
			var reader  = new TaltatiaCborReader( attestationObjectCbor, 0 );
			int pairCount = reader.ReadMapHeader();
			var result    = new TaltatiaWebAuthnAttestation();
			byte[] authData = null;

			for (int i = 0; i < pairCount; i++)
			{
				// Every map key must be a text string; an integer key throws instead of being
				// skipped.
				string key = reader.ReadTextString();

				if (key.EqualsOrdinal( "fmt" ))
					result.Format = reader.ReadTextString();
				else if (key.EqualsOrdinal( "authData" ))
					authData = reader.ReadByteString();
				else
					reader.SkipValue();
			}

			// A missing fmt leaves Format null; only authData is required.
			if (authData == null)
				throw new FormatException( "AttestationObject: chybí authData." );

			result.AuthenticatorData = TaltatiaWebAuthnAuthenticatorData.Parse( authData );

			return result;
		}
	}

	/// <summary>
	/// Surová authenticator data .
	/// </summary>
	/// <remarks>
	/// Pevná struktura (W3C WebAuthn §6.1): 32B rpIdHash + 1B flags +
	/// 4B signCount + (když flag AttestedCredentialData — u registrace ano)
	/// 16B AAGUID + 2B délka + N credential ID + COSE klíč.
	/// </remarks>
	public sealed class TaltatiaWebAuthnAuthenticatorData
	{
		private const byte flagUserPresent             = 0x01;
		private const byte flagUserVerified            = 0x04;
		private const byte flagBackupEligible          = 0x08;
		private const byte flagBackupState             = 0x10;
		private const byte flagAttestedCredentialData  = 0x40;

		public byte[] RpIdHash            { get; private set; }
		public bool   UserPresent         { get; private set; }
		public bool   UserVerified        { get; private set; }
		public bool   BackupEligible      { get; private set; }
		public bool   BackupState         { get; private set; }
		public uint   SignCount           { get; private set; }
		public bool   HasAttestedCredentialData { get; private set; }
		public byte[] Aaguid              { get; private set; }
		public byte[] CredentialId        { get; private set; }
		public byte[] CredentialPublicKeyCbor { get; private set; }
		public byte[] RawData             { get; private set; }

		private TaltatiaWebAuthnAuthenticatorData()
		{}

		/// <summary>
		/// Parsuje surová authenticator data ; sémantická validace
		/// (shoda RP ID, UP flag) je odpovědnost volajícího.
		/// </summary>
		public static TaltatiaWebAuthnAuthenticatorData Parse( byte[] authData )
		{
			// 37 = 32-byte rpIdHash + 1 flags byte + 4-byte big-endian signCount.
			if (authData == null || authData.Length < 37 /* 32 + flags + counter */ )
				throw new FormatException( "AuthenticatorData: minimální délka je 37 bajtů." );

			var result = new TaltatiaWebAuthnAuthenticatorData();

			// The caller's array is kept without a copy; the other byte properties are copies.
			result.RawData = authData;
			result.RpIdHash = new byte[32];
			Array.Copy( authData, 0, result.RpIdHash, 0, 32 );

			byte flags = authData[32];

			result.UserPresent     = (flags & flagUserPresent) != 0;
			result.UserVerified    = (flags & flagUserVerified) != 0;
			result.BackupEligible  = (flags & flagBackupEligible) != 0;
			result.BackupState     = (flags & flagBackupState) != 0;
			result.HasAttestedCredentialData = (flags & flagAttestedCredentialData) != 0;

			result.SignCount = ((uint) authData[33] << 24) | ((uint) authData[34] << 16) |
				((uint) authData[35] << 8) | authData[36];

			if (result.HasAttestedCredentialData)
			{
				// AAGUID (16) + délka credential ID (2).
				if (authData.Length < 37 + 16 + 2)
					throw new FormatException( "AuthenticatorData: chybí attested credential data." );

				result.Aaguid = new byte[16];

				Array.Copy( authData, 37, result.Aaguid, 0, 16 );

				// The credential ID length is a 16-bit big-endian value at offset 53, so the most
				// is 65535.
				int credentialIdLength = (authData[53] << 8) | authData[54];

				if (authData.Length < 37 + 16 + 2 + credentialIdLength)
					throw new FormatException( "AuthenticatorData: neúplné credential ID." );

				result.CredentialId = new byte[credentialIdLength];

				Array.Copy( authData, 37 + 16 + 2, result.CredentialId, 0, credentialIdLength );

				// Zbytek za credential ID tvoří COSE klíč , jeho délku neznáme předem –
				// zjistíme ji přeskočením jedné CBOR hodnoty.

				int coseKeyStart = 37 + 16 + 2 + credentialIdLength;

				var coseReader = new TaltatiaCborReader( authData, coseKeyStart );

				// Skipping one CBOR item finds where the COSE key ends; any extension data after
				// it is left out of CredentialPublicKeyCbor.
				coseReader.SkipValue();

				int coseKeyLength = coseReader.Position - coseKeyStart;

				result.CredentialPublicKeyCbor = new byte[coseKeyLength];

				Array.Copy( authData, coseKeyStart, result.CredentialPublicKeyCbor, 0, coseKeyLength );
			}

			return result;
		}
	}

	/// <summary>
	/// Kontrola browser origin pro WebAuthn registraci/přihlášení: host musí být
	/// RP ID nebo jeho subdoména; povoleno je HTTPS, HTTP jen pro `localhost`
	/// nebo loopback adresu.
	/// </summary>
	public static class TaltatiaWebAuthnOrigin
	{
		public static bool IsAllowedOrigin( string origin, string rpId )
		{
			if (string.IsNullOrEmpty( origin ))
				return false;

			Uri uri;

			if (!Uri.TryCreate( origin, UriKind.Absolute, out uri ))
				return false;

			string host = uri.Host;

			// Matching on "." + rpId prevents a host such as evilexample.com from matching rpId
			// example.com.
			bool hostMatches = host.EqualsIgnoreCase( rpId ) ||
				host.EndsWithOrdinalIgnoreCase( "." + rpId );

			if (!hostMatches)
				return false;

			if (uri.Scheme.EqualsIgnoreCase( "https" ))
				return true;

			if (uri.Scheme.EqualsIgnoreCase( "http" ))
			{
				if (host.EqualsIgnoreCase( "localhost" ))
					return true;

				System.Net.IPAddress address;

				if (System.Net.IPAddress.TryParse( host, out address ) && System.Net.IPAddress.IsLoopback( address ))
					return true;
			}

			return false;
		}
	}
}
