/*
 * Checks the cryptographic helpers against fixed vectors and round trips: TOTP codes, WebAuthn
 * attestation and authenticator-data parsing with COSE key signature checks, origin rules, RSA
 * encryption with salts, digests, Base32 and the byte-to-text encodings. The WebAuthn tests build
 * their CBOR input by hand with two small encoders. They check the parsed fields and that a
 * signature from a fresh P-256 key verifies through the parsed key. The tests share no state.
 */
using System.Security.Cryptography;
using System.Text;
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class CryptoTests
{
    /// <summary>
    /// RFC 6238 appendix B, SHA-1 secret "12345678901234567890", 8 digits, 30 s steps.
    /// </summary>
    [Theory]
    [InlineData(59L, "94287082")]
    [InlineData(1111111109L, "07081804")]
    [InlineData(1234567890L, "89005924")]
    [InlineData(2000000000L, "69279037")]
    public void TotpHash_MatchesRfc6238Vectors(long unixTime, string expected)
    {
        byte[] key = Encoding.ASCII.GetBytes("12345678901234567890");
        // Dividing the Unix time by 30 gives the time-step counter, for example 59 gives step 1;
        // the last argument is the number of digits.
        Assert.Equal(expected, TotpHash.GetOTP(key, unixTime / 30, 8));
    }

    /// <summary>
    /// Encodes a CBOR byte string: lengths under 24 go into the head byte itself, lengths up to 255
    /// follow 0x58 in one byte, and longer ones follow 0x59 in two big-endian bytes.
    /// </summary>
    private static byte[] cborBytes(byte[] b)
    {
        var head = b.Length < 24 ? new[] { (byte)(0x40 + b.Length) } : b.Length < 256 ? new byte[] { 0x58, (byte)b.Length } : new byte[] { 0x59, (byte)(b.Length >> 8), (byte)b.Length };
        return head.Concat(b).ToArray();
    }

    /// <summary>
    /// Encodes a CBOR text string with its length inside the head byte, so it fits only ASCII text
    /// shorter than 24 characters, which covers every key used here.
    /// </summary>
    private static byte[] cborText(string s) => new[] { (byte)(0x60 + s.Length) }.Concat(Encoding.ASCII.GetBytes(s)).ToArray();

    [Fact]
    public void WebAuthn_RegistrationParsesAndKeyVerifiesSignature()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var p = ecdsa.ExportParameters(false);
        // COSE_Key {1: 2 (EC2), 3: -7 (ES256), -1: 1 (P-256), -2: x, -3: y}
        byte[] coseKey = new byte[] { 0xEF, 0x6C, 0x4E, 0x4A, 0x02, 0x25, 0x23, 0x6A }.Concat(cborBytes(p.Q.X)).Concat(new byte[] { 0x22 }).Concat(cborBytes(p.Q.Y)).ToArray();
        byte[] credentialId = { 1, 2, 3, 4 };
        byte[] rpIdHash = SHA256.HashData(Encoding.ASCII.GetBytes("example.com"));
        // Laid out in WebAuthn order: the 32-byte rp id hash, one flags byte, a four-byte
        // big-endian sign counter of 9, a 16-byte zero AAGUID, a two-byte credential id length of
        // 4, the credential id and the COSE key.
        byte[] authData = rpIdHash.Concat(new byte[] { 0x45, 0, 0, 0, 9 }).Concat(new byte[16]).Concat(new byte[] { 0, 4 }).Concat(credentialId).Concat(coseKey).ToArray();
        // A three-entry CBOR map holding fmt "none", an empty attStmt map, and authData as a byte
        // string.
        byte[] attestation = new byte[] { 0xA3 }.Concat(cborText("fmt")).Concat(cborText("none")).Concat(cborText("attStmt")).Concat(new byte[] { 0xA0 })
            .Concat(cborText("authData")).Concat(cborBytes(authData)).ToArray();

        var att = TaltatiaWebAuthnAttestation.Parse(attestation);

        Assert.Equal("none", att.Format);
        var ad = att.AuthenticatorData;
        Assert.True(ad.UserPresent && ad.UserVerified && ad.HasAttestedCredentialData);
        Assert.Equal(9u, ad.SignCount);
        Assert.Equal(credentialId, ad.CredentialId);
        // The parser hands back the key's CBOR unchanged, byte for byte.
        Assert.Equal(coseKey, ad.CredentialPublicKeyCbor);
        var key = TaltatiaCoseKey.Parse(ad.CredentialPublicKeyCbor);
        Assert.Equal(TaltatiaCoseKey.AlgorithmEs256, key.Algorithm);
        byte[] data = Encoding.ASCII.GetBytes("client data");
        // The signature is made in DER form; the second check shows that the same signature over
        // other data is rejected.
        byte[] signature = ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Assert.True(key.VerifySignature(data, signature));
        Assert.False(key.VerifySignature(Encoding.ASCII.GetBytes("other"), signature));
    }

    [Fact]
    public void WebAuthn_RejectsBrokenData()
    {
        // 36 bytes is one short of the 37 bytes taken by the rp id hash, the flags and the
        // counter.
        Assert.Throws<FormatException>(() => TaltatiaWebAuthnAuthenticatorData.Parse(new byte[36]));
        var attestedButShort = new byte[40];
        // Sets the flags byte, which follows the 32-byte hash, to claim attested credential data
        // that 40 bytes are too short to hold.
        attestedButShort[32] = 0x40;
        Assert.Throws<FormatException>(() => TaltatiaWebAuthnAuthenticatorData.Parse(attestedButShort));
        byte[] noAuthData = new byte[] { 0xA1 }.Concat(cborText("fmt")).Concat(cborText("none")).ToArray();
        // An attestation map without authData is rejected.
        Assert.Throws<FormatException>(() => TaltatiaWebAuthnAttestation.Parse(noAuthData));
        // A COSE key of a type that is not supported raises NotSupportedException rather than
        // FormatException.
        Assert.Throws<NotSupportedException>(() => TaltatiaCoseKey.Parse(new byte[] { 0xA1, 0x01, 0x05 }));
    }

    [Theory]
    [InlineData("https://login.example.com", "example.com", true)]
    [InlineData("https://evilexample.com", "example.com", false)]
    [InlineData("http://example.com", "example.com", false)]
    [InlineData("http://localhost:5000", "localhost", true)]
    public void WebAuthnOrigin_Rules(string origin, string rpId, bool allowed)
    {
        // The cases pin these rules: https on the rp id or on a subdomain of it passes, a host
        // that merely ends with the rp id text fails, and plain http fails except for localhost
        // with a port.
        Assert.Equal(allowed, TaltatiaWebAuthnOrigin.IsAllowedOrigin(origin, rpId));
    }

    [Fact]
    public void Rsa_EncryptsWithPublicKeyAndDecryptsWithPair()
    {
        string pair = TaltatiaEncryption.CreateKeyPair(2048, TaltatiaEncryption.BytesEncodingStyle.Hex);
        string pub = TaltatiaEncryption.GetPublicKey(pair, TaltatiaEncryption.BytesEncodingStyle.Default, TaltatiaEncryption.BytesEncodingStyle.Hex);
        // The public key is re-encoded as hex with the 0x prefix; the test pins only its leading
        // bytes.
        Assert.StartsWith("0x0602", pub);
        string cipher = TaltatiaEncryption.EncryptAsymmetric("heslo", pub, "salt1");
        Assert.Equal("heslo", TaltatiaEncryption.DecryptAsymmetric(cipher, pair, "salt1"));
        // Decrypting with a salt other than the one used to encrypt must fail with
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => TaltatiaEncryption.DecryptAsymmetric(cipher, pair, "salt2"));
        // OAEP SHA-256 round trip of non-ASCII text, encoded as UTF-16 before encryption and
        // carried as Base64.
        string oaep = TaltatiaEncryption.EncryptAsymmetric("žluť", pub, "s", TaltatiaEncryption.AsymmetricMethod.RSA2048_OAEP_SHA256, TaltatiaEncryption.BytesEncodingStyle.UTF16, TaltatiaEncryption.BytesEncodingStyle.Base64);
        Assert.Equal("žluť", TaltatiaEncryption.DecryptAsymmetric(oaep, pair, "s", TaltatiaEncryption.AsymmetricMethod.RSA2048_OAEP_SHA256, TaltatiaEncryption.BytesEncodingStyle.Base64, TaltatiaEncryption.BytesEncodingStyle.UTF16));
    }

    [Theory]
    [InlineData(TaltatiaEncryption.HashMethod.MD5, "900150983cd24fb0d6963f7d28e17f72")]
    [InlineData(TaltatiaEncryption.HashMethod.SHA1, "a9993e364706816aba3e25717850c26c9cd0d89d")]
    [InlineData(TaltatiaEncryption.HashMethod.CRC32, "352441c2")]
    public void GetHash_KnownDigests(TaltatiaEncryption.HashMethod method, string expected)
    {
        // Each digest comes back as lowercase hex without a prefix; CRC32 gives eight hex digits.
        Assert.Equal(expected, TaltatiaEncryption.GetHash("bc", "a", method));
    }

    [Fact]
    public void Base32_DecodesWhatItEncodes()
    {
        byte[] bytes = Encoding.ASCII.GetBytes("foob");
        // The RFC 4648 form leaves out the trailing padding, so four bytes encode to seven
        // characters.
        Assert.Equal("MZXW6YQ", bytes.BytesToBase32Rfc4648());
        Assert.Equal(bytes, "MZXW6YQ".Base32ToBytesRfc4648());
        // The other Base32 form is checked only for a round trip.
        Assert.Equal(bytes, bytes.BytesToBase32().Base32ToBytes());
    }

    [Theory]
    [InlineData(TaltatiaEncryption.BytesEncodingStyle.Hex, "0x00ff10")]
    [InlineData(TaltatiaEncryption.BytesEncodingStyle.HexNoPrefix, "00ff10")]
    [InlineData(TaltatiaEncryption.BytesEncodingStyle.Hexa_16bytes, "00FF10")]
    [InlineData(TaltatiaEncryption.BytesEncodingStyle.Base64, "AP8Q")]
    [InlineData(TaltatiaEncryption.BytesEncodingStyle.Base64_NoRightContentBits, "AP8Q")]
    public void BytesEncodingStyles_RoundTrip(TaltatiaEncryption.BytesEncodingStyle style, string text)
    {
        byte[] bytes = { 0, 255, 16 };
        // The bytes 0, 255, 16 become lowercase hex with 0x, bare lowercase hex, uppercase hex, or
        // four Base64 characters with no padding.
        Assert.Equal(text, TaltatiaEncryption.ProcessBytesToString(bytes, style));
        Assert.Equal(bytes, TaltatiaEncryption.ProcessStringToBytes(text, style));
        // Default decodes both the 0x-prefixed hex text and the Base64 text to the same bytes.
        Assert.Equal(bytes, TaltatiaEncryption.ProcessStringToBytes(text.StartsWith("0x") ? text : Convert.ToBase64String(bytes), TaltatiaEncryption.BytesEncodingStyle.Default));
    }
}
