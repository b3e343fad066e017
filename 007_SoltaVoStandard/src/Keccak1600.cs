using System;

namespace SoltaVo.Standard
{
    /// <summary>
    /// Keccak-f[1600] sponge (FIPS 202) under SHA3_*, SHAKE* and RawSHAKE*
    /// </summary>
    public abstract class Keccak1600
    {
        private static readonly ulong[] RoundConstants =
        {
            0x0000000000000001UL, 0x0000000000008082UL, 0x800000000000808AUL, 0x8000000080008000UL,
            0x000000000000808BUL, 0x0000000080000001UL, 0x8000000080008081UL, 0x8000000000008009UL,
            0x000000000000008AUL, 0x0000000000000088UL, 0x0000000080008009UL, 0x000000008000000AUL,
            0x000000008000808BUL, 0x800000000000008BUL, 0x8000000000008089UL, 0x8000000000008003UL,
            0x8000000000008002UL, 0x8000000000000080UL, 0x000000000000800AUL, 0x800000008000000AUL,
            0x8000000080008081UL, 0x8000000000008080UL, 0x0000000080000001UL, 0x8000000080008008UL
        };

        private static readonly int[] RotationOffsets =
        {
            0, 1, 62, 28, 27,
            36, 44, 6, 55, 20,
            3, 10, 43, 25, 39,
            41, 45, 15, 21, 8,
            18, 2, 61, 56, 14
        };

        private readonly int rateBytes;
        private readonly byte delimitedSuffix;
        private readonly int digestSize;

        /// <param name="capacity">capacity in bits</param>
        /// <param name="domainBits">domain separation bits, first bit lowest (SHA3 = 2 for "01", SHAKE = 0x0F, RawSHAKE = 0x03)</param>
        /// <param name="digestSize">output length in bits (a multiple of 8)</param>
        protected Keccak1600(int capacity, int domainBits, int digestSize)
        {
            // The rate is the part of the 1600-bit state not reserved for capacity. For example,
            // capacity 512 gives (1600 - 512) / 8 = 136 bytes.
            rateBytes = (1600 - capacity) / 8;
            this.digestSize = digestSize;

            // the first bit of the pad10*1 rule follows the domain bits
            int bitCount = 0;
            // bitCount ends just above the highest set domain bit, which is where the first
            // padding bit goes.
            while ((domainBits >> bitCount) != 0)
                bitCount++;
            // Examples: 2 gives bitCount 2 and suffix 0x06; 0x0F gives 0x1F; 0x03 gives 0x07.
            delimitedSuffix = (byte)(domainBits | (1 << bitCount));
        }

        /// <summary>
        /// Hash of the input, DigestSize bits long
        /// </summary>
        public byte[] ComputeVariable(byte[] input)
        {
            // The state is local to each call, so one instance can hash several inputs at the same
            // time.
            ulong[] state = new ulong[25];
            int offset = 0;

            // absorb the full blocks
            while (input.Length - offset >= rateBytes)
            {
                XorBlock(state, input, offset, rateBytes);
                KeccakF(state);
                offset += rateBytes;
            }

            // last block with padding
            byte[] last = new byte[rateBytes];
            int rest = input.Length - offset;
            Buffer.BlockCopy(input, offset, last, 0, rest);
            // The domain bits and the first padding bit go in the first byte after the message.
            last[rest] ^= delimitedSuffix;
            // XOR is used, not assignment, because when rest == rateBytes - 1 both padding marks
            // fall in the same byte (0x06 ^ 0x80 = 0x86).
            last[rateBytes - 1] ^= 0x80;
            XorBlock(state, last, 0, rateBytes);
            KeccakF(state);

            // squeeze
            byte[] output = new byte[digestSize / 8];
            int written = 0;
            while (true)
            {
                // Each permutation yields at most rateBytes of output. The permutation runs only
                // between output blocks, never after the last one.
                int count = Math.Min(rateBytes, output.Length - written);
                for (int i = 0; i < count; i++)
                    output[written + i] = (byte)(state[i / 8] >> (8 * (i % 8)));
                written += count;
                if (written == output.Length)
                    break;
                KeccakF(state);
            }

            return output;
        }

        private static void XorBlock(ulong[] state, byte[] data, int offset, int length)
        {
            for (int i = 0; i < length; i++)
                state[i / 8] ^= (ulong)data[offset + i] << (8 * (i % 8));
        }

        private static ulong Rol(ulong value, int shift)
        {
            return shift == 0 ? value : (value << shift) | (value >> (64 - shift));
        }

        private static void KeccakF(ulong[] a)
        {
            ulong[] c = new ulong[5];
            ulong[] b = new ulong[25];

            // Each of the 24 rounds uses its own round constant, so the round count and the table
            // length must agree.
            for (int round = 0; round < 24; round++)
            {
                // theta
                for (int x = 0; x < 5; x++)
                    c[x] = a[x] ^ a[x + 5] ^ a[x + 10] ^ a[x + 15] ^ a[x + 20];
                for (int x = 0; x < 5; x++)
                {
                    // (x + 4) % 5 is x - 1 modulo 5 without a negative index.
                    ulong d = c[(x + 4) % 5] ^ Rol(c[(x + 1) % 5], 1);
                    for (int y = 0; y < 25; y += 5)
                        a[y + x] ^= d;
                }

                // rho and pi
                for (int x = 0; x < 5; x++)
                    for (int y = 0; y < 5; y++)
                        b[y + 5 * ((2 * x + 3 * y) % 5)] = Rol(a[x + 5 * y], RotationOffsets[x + 5 * y]);

                // chi
                for (int y = 0; y < 25; y += 5)
                    for (int x = 0; x < 5; x++)
                        a[y + x] = b[y + x] ^ (~b[y + (x + 1) % 5] & b[y + (x + 2) % 5]);

                // iota
                a[0] ^= RoundConstants[round];
            }
        }
    }
}
