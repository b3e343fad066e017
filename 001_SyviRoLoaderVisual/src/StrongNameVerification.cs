using System;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;

namespace SyviRo.Loader.Visual
{
    /// <summary>
    /// Checks an assembly's strong name signature against the public key in its own metadata, as
    /// the .NET Framework did before loading a signed library: the image is hashed with the
    /// checksum and the certificate table entry zeroed and the signature blob left out, and the
    /// RSA signature over that hash must match. The runtime of .NET no longer does this itself.
    /// </summary>
    public static class StrongNameVerification
    {
        private const int PublicKeyBlobHeaderSize = 12;
        private const int CapiBlobHeaderSize = 8;
        private const int RsaPubKeyHeaderSize = 12;
        private const int RsaPublicKeyMagic = 0x31415352; // "RSA1"
        private const int CheckSumOffset = 64;
        private const int CertificateTableEntryIndex = 4;

        /// <summary>
        /// False for an image that is not signed, is delay signed, has been changed after signing,
        /// or carries only the ECMA placeholder key, whose real key is not in the metadata.
        /// </summary>
        public static bool Verify(string assemblyFilePathName)
        {
            byte[] image = File.ReadAllBytes(assemblyFilePathName);
            using (PEReader peReader = new PEReader(new MemoryStream(image)))
            {
                PEHeaders headers = peReader.PEHeaders;
                CorHeader corHeader = headers.CorHeader;
                if (corHeader == null || !peReader.HasMetadata || (corHeader.Flags & CorFlags.StrongNameSigned) == 0)
                {
                    return false;
                }

                DirectoryEntry signatureDirectory = corHeader.StrongNameSignatureDirectory;
                if (signatureDirectory.Size <= 0 || !headers.TryGetDirectoryOffset(signatureDirectory, out int signatureOffset))
                {
                    return false;
                }

                MetadataReader metadataReader = peReader.GetMetadataReader();
                byte[] publicKey = metadataReader.GetBlobBytes(metadataReader.GetAssemblyDefinition().PublicKey);
                if (!TryReadPublicKey(publicKey, out RSAParameters rsaParameters, out HashAlgorithmName hashAlgorithm))
                {
                    return false;
                }

                byte[] hash = ComputeImageHash(image, headers, signatureOffset, signatureDirectory.Size, hashAlgorithm);

                // The signature is stored little-endian, RSA works on big-endian numbers.
                byte[] signature = new byte[signatureDirectory.Size];
                Buffer.BlockCopy(image, signatureOffset, signature, 0, signature.Length);
                Array.Reverse(signature);

                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(rsaParameters);
                    return rsa.VerifyHash(hash, signature, hashAlgorithm, RSASignaturePadding.Pkcs1);
                }
            }
        }

        /// <summary>
        /// Headers up to the end of the section table, with the checksum and the certificate
        /// table entry zeroed, then the raw data of each section without the signature blob.
        /// </summary>
        private static byte[] ComputeImageHash(byte[] image, PEHeaders headers, int signatureOffset, int signatureSize, HashAlgorithmName hashAlgorithm)
        {
            int optionalHeaderOffset = headers.PEHeaderStartOffset;
            int dataDirectoriesOffset = optionalHeaderOffset + (headers.PEHeader.Magic == PEMagic.PE32Plus ? 112 : 96);
            int headersEnd = optionalHeaderOffset + headers.CoffHeader.SizeOfOptionalHeader + headers.SectionHeaders.Length * 40;

            byte[] headerBytes = new byte[headersEnd];
            Buffer.BlockCopy(image, 0, headerBytes, 0, headersEnd);
            Array.Clear(headerBytes, optionalHeaderOffset + CheckSumOffset, 4);
            Array.Clear(headerBytes, dataDirectoriesOffset + CertificateTableEntryIndex * 8, 8);

            using (IncrementalHash incrementalHash = IncrementalHash.CreateHash(hashAlgorithm))
            {
                incrementalHash.AppendData(headerBytes);
                foreach (SectionHeader section in headers.SectionHeaders)
                {
                    int start = section.PointerToRawData;
                    int end = Math.Min(start + section.SizeOfRawData, image.Length);
                    if (signatureOffset >= start && signatureOffset + signatureSize <= end)
                    {
                        incrementalHash.AppendData(image, start, signatureOffset - start);
                        incrementalHash.AppendData(image, signatureOffset + signatureSize, end - signatureOffset - signatureSize);
                    }
                    else if (end > start)
                    {
                        incrementalHash.AppendData(image, start, end - start);
                    }
                }

                return incrementalHash.GetHashAndReset();
            }
        }

        /// <summary>
        /// The metadata key is a 12-byte header (signature and hash algorithm ids, key length)
        /// followed by a CryptoAPI PUBLICKEYBLOB holding a little-endian modulus.
        /// </summary>
        private static bool TryReadPublicKey(byte[] publicKey, out RSAParameters rsaParameters, out HashAlgorithmName hashAlgorithm)
        {
            rsaParameters = default;
            hashAlgorithm = default;
            int keyStart = PublicKeyBlobHeaderSize + CapiBlobHeaderSize;
            if (publicKey == null || publicKey.Length < keyStart + RsaPubKeyHeaderSize)
            {
                return false;
            }

            switch (BitConverter.ToInt32(publicKey, 4))
            {
                case 0x8004: hashAlgorithm = HashAlgorithmName.SHA1; break;
                case 0x800c: hashAlgorithm = HashAlgorithmName.SHA256; break;
                case 0x800d: hashAlgorithm = HashAlgorithmName.SHA384; break;
                case 0x800e: hashAlgorithm = HashAlgorithmName.SHA512; break;
                default: return false;
            }

            if (BitConverter.ToInt32(publicKey, keyStart) != RsaPublicKeyMagic)
            {
                return false;
            }

            int modulusLength = BitConverter.ToInt32(publicKey, keyStart + 4) / 8;
            int modulusStart = keyStart + RsaPubKeyHeaderSize;
            if (modulusLength <= 0 || publicKey.Length < modulusStart + modulusLength)
            {
                return false;
            }

            byte[] exponent = BitConverter.GetBytes(BitConverter.ToUInt32(publicKey, keyStart + 8));
            Array.Reverse(exponent);
            int leadingZeros = 0;
            while (leadingZeros < exponent.Length - 1 && exponent[leadingZeros] == 0)
            {
                leadingZeros++;
            }

            byte[] modulus = new byte[modulusLength];
            Buffer.BlockCopy(publicKey, modulusStart, modulus, 0, modulusLength);
            Array.Reverse(modulus);

            rsaParameters = new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent.AsSpan(leadingZeros).ToArray()
            };
            return true;
        }
    }
}
