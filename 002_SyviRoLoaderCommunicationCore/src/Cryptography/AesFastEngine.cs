using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace SyviRo.Loader.CommunicationCore.Cryptography
{
    /// <summary>
    /// AES block engine (16 B blocks, ECB per block) used by the packet encryption; hands on to
    /// the BouncyCastle engine (AesUtilities picks the fastest one of the platform).
    /// </summary>
    public sealed class AesFastEngine
    {
        private readonly IBlockCipher engine = AesUtilities.CreateEngine();

        public void Init(bool forEncryption, ICipherParameters parameters) => engine.Init(forEncryption, parameters);

        public int ProcessBlock(byte[] input, int inOff, byte[] output, int outOff) => engine.ProcessBlock(input, inOff, output, outOff);
    }
}
