using System;
using System.Numerics;
using System.Security.Cryptography;

namespace SyviRo.Loader.CommunicationCore.Cryptography.RSAx
{
    /// <summary>
    /// RSA key parameters as big integers. Public keys carry N and E; private keys also D and the
    /// CRT values.
    /// </summary>
    public class RSAxParameters
    {
        public BigInteger N { get; }
        public BigInteger E { get; }
        public BigInteger D { get; }
        public BigInteger P { get; }
        public BigInteger Q { get; }
        public BigInteger DP { get; }
        public BigInteger DQ { get; }
        public BigInteger InverseQ { get; }
        public int KeySize { get; }
        public bool HasPrivateInfo { get; }

        /// <summary> Public key from the peer (little-endian System.Numerics values). </summary>
        public RSAxParameters(BigInteger modulus, BigInteger exponent, int keySize)
        {
            N = modulus;
            E = exponent;
            KeySize = keySize;
        }

        /// <summary> Public key from big-endian two's complement bytes. </summary>
        public RSAxParameters(byte[] modulus, byte[] exponent, int keySize)
            : this(fromBigEndian(modulus), fromBigEndian(exponent), keySize)
        {
        }

        /// <summary> Private key with CRT values from big-endian two's complement bytes. </summary>
        public RSAxParameters(byte[] modulus, byte[] exponent, byte[] d, byte[] p, byte[] q, byte[] dp, byte[] dq, byte[] inverseQ, int keySize)
            : this(modulus, exponent, keySize)
        {
            D = fromBigEndian(d);
            P = fromBigEndian(p);
            Q = fromBigEndian(q);
            DP = fromBigEndian(dp);
            DQ = fromBigEndian(dq);
            InverseQ = fromBigEndian(inverseQ);
            HasPrivateInfo = true;
        }

        private static BigInteger fromBigEndian(byte[] bytes) => new BigInteger(bytes, isUnsigned: false, isBigEndian: true);

        internal static byte[] ToUnsignedBigEndian(BigInteger value, int length)
        {
            var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
            if (raw.Length == length) return raw;
            var r = new byte[length];
            if (raw.Length > length)
                Buffer.BlockCopy(raw, raw.Length - length, r, 0, length);
            else
                Buffer.BlockCopy(raw, 0, r, length - raw.Length, raw.Length);
            return r;
        }

        internal RSAParameters ToRSAParameters()
        {
            var modLen = (int)((N.GetBitLength() + 7) / 8);
            var half = (modLen + 1) / 2;
            var r = new RSAParameters
            {
                Modulus = ToUnsignedBigEndian(N, modLen),
                Exponent = E.ToByteArray(isUnsigned: true, isBigEndian: true),
            };
            if (HasPrivateInfo)
            {
                r.D = ToUnsignedBigEndian(D, modLen);
                r.P = ToUnsignedBigEndian(P, half);
                r.Q = ToUnsignedBigEndian(Q, half);
                r.DP = ToUnsignedBigEndian(DP, half);
                r.DQ = ToUnsignedBigEndian(DQ, half);
                r.InverseQ = ToUnsignedBigEndian(InverseQ, half);
            }
            return r;
        }
    }

    /// <summary>
    /// RSA encryption with the key of <see cref="RSAxParameters" /> (OAEP SHA-1 or PKCS#1 v1.5
    /// padding); the arithmetic is handed on to the platform RSA.
    /// </summary>
    public class RSAx : IDisposable
    {
        private readonly RSAxParameters parameters;
        private readonly RSA rsa;

        public bool UseCRTForPublicDecryption { get; set; }

        public RSAx(RSAxParameters parameters)
        {
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            rsa = RSA.Create();
            rsa.ImportParameters(parameters.ToRSAParameters());
        }

        public byte[] Encrypt(byte[] message, bool oaep)
        {
            return rsa.Encrypt(message, oaep ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1);
        }

        public byte[] Decrypt(byte[] message, bool oaep)
        {
            if (!parameters.HasPrivateInfo)
                throw new CryptographicException("RSAx Decrypt - private key is missing");
            return rsa.Decrypt(message, oaep ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1);
        }

        public void Dispose() => rsa.Dispose();

        public override string ToString()
        {
            return $"RSAx KeySize={parameters.KeySize} Private={parameters.HasPrivateInfo} N={parameters.N} E={parameters.E}";
        }
    }
}
