using System;
using System.Security.Cryptography;

namespace SyviRo.Loader.CommunicationCore.Cryptography
{
    /// <summary> Bytes handed to and returned by <see cref="Symmetric" />. </summary>
    public class Data
    {
        public byte[] Bytes { get; }

        public Data(byte[] bytes)
        {
            Bytes = bytes ?? [];
        }

        public string ToBase64() => Convert.ToBase64String(Bytes);
    }

    /// <summary>
    /// Symmetric encryption with a password: the key is the password cut or zero-padded to the
    /// provider's key size, CBC with PKCS7 padding, the IV all zero when the default IV is asked
    /// for, else the first key-size bytes of the password again.
    /// </summary>
    public class Symmetric
    {
        public enum Provider
        {
            DES,
        }

        private readonly Provider provider;
        private readonly bool useDefaultInitializationVector;

        public Symmetric(Provider provider, bool useDefaultInitializationVector)
        {
            this.provider = provider;
            this.useDefaultInitializationVector = useDefaultInitializationVector;
        }

        private SymmetricAlgorithm create(Data key)
        {
            SymmetricAlgorithm algorithm = provider switch
            {
                Provider.DES => DES.Create(),
                _ => throw new NotSupportedException(provider.ToString()),
            };
            var size = algorithm.KeySize / 8;
            var keyBytes = new byte[size];
            Buffer.BlockCopy(key.Bytes, 0, keyBytes, 0, Math.Min(size, key.Bytes.Length));
            algorithm.Key = keyBytes;
            algorithm.IV = useDefaultInitializationVector ? new byte[algorithm.BlockSize / 8] : keyBytes[..(algorithm.BlockSize / 8)];
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.PKCS7;
            return algorithm;
        }

        public Data Encrypt(Data plain, Data key)
        {
            using var algorithm = create(key);
            using var encryptor = algorithm.CreateEncryptor();
            return new Data(encryptor.TransformFinalBlock(plain.Bytes, 0, plain.Bytes.Length));
        }
    }
}
