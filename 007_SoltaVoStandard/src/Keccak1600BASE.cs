/*
 * Fixes the parameters of the SHA-3 and SHAKE family on top of Keccak1600: each class only
 * forwards three constructor arguments, the fixed-length SHA3 variants hard-coding their digest
 * size and the SHAKE variants taking it from the caller.
 */
namespace SoltaVo.Standard
{
    /// <summary>
    /// SHA3_512
    /// </summary>
    public class SHA3_512 : Keccak1600
    {
        /// <summary>
        /// The first argument is twice the digest size, 1024 for 512, which is the capacity rule of
        /// FIPS 202 and the same rule the 224, 256 and 384 variants follow.
        /// </summary>
        public SHA3_512()
            : base(1024, 2, 512)
        { }
    }

    /// <summary>
    /// SHA3_224
    /// </summary>
    public class SHA3_224 : Keccak1600
    {
        public SHA3_224()
            : base(448, 2, 224)
        { }
    }

    /// <summary>
    /// SHA3_256
    /// </summary>
    public class SHA3_256 : Keccak1600
    {
        public SHA3_256()
            : base(512, 2, 256)
        { }
    }

    /// <summary>
    /// SHA3_384
    /// </summary>
    public class SHA3_384 : Keccak1600
    {
        public SHA3_384()
            : base(768, 2, 384)
        { }
    }

    /// <summary>
    /// SHAKE128
    /// </summary>
    public class SHAKE128 : Keccak1600
    {
        public SHAKE128(int DigestSize)
            : base(256, 0x0F, DigestSize)
        { }
    }

    /// <summary>
    /// SHAKE256
    /// </summary>
    public class SHAKE256 : Keccak1600
    {
        public SHAKE256(int DigestSize)
            : base(512, 0x0F, DigestSize)
        { }
    }

    /// <summary>
    /// RawSHAKE128
    /// </summary>
    public class RawSHAKE128 : Keccak1600
    {
        /// <summary>
        /// Differs from SHAKE128 only in passing 0x03 instead of 0x0F as the second argument.
        /// </summary>
        public RawSHAKE128(int DigestSize)
            : base(256, 0x03, DigestSize)
        { }
    }

    /// <summary>
    /// RawSHAKE256
    /// </summary>
    public class RawSHAKE256 : Keccak1600
    {
        public RawSHAKE256(int DigestSize)
            : base(512, 0x03, DigestSize)
        { }
    }
}
