/*
 * Single DES key setup and rounds for a caller that does the initial and final permutations
 * itself. The static constructor merges each S-box with P into Spbox once per process. RawSetKey
 * must run before RawProcessBlock, filling k with two words per round, in reverse round order for
 * decryption. RawProcessBlock runs the 16 rounds on two 32-bit halves passed by reference and only
 * reads k and Spbox.
 */
using System;

namespace Jallavik.Shared.Common.Crypto
{
    /// <summary>
    /// Only decides whether RawSetKey reverses the round order of the subkeys; the rounds
    /// themselves run the same way in both directions.
    /// </summary>
    public enum CipherDir
    {
        ENCRYPTION,
        DECRYPTION
    }

    /// <summary>
    /// Single DES (FIPS 46-3) on blocks that are already in the rotated initial-permutation form
    /// that ECrypto3DES_EDE2's IPERM/FPERM produce: both halves rotated left by one bit.
    /// </summary>
    class ECryptoDES
    {
        /* permuted choice 1 (key) */
        private static readonly byte[] pc1 = {
            57, 49, 41, 33, 25, 17,  9,
             1, 58, 50, 42, 34, 26, 18,
            10,  2, 59, 51, 43, 35, 27,
            19, 11,  3, 60, 52, 44, 36,
            63, 55, 47, 39, 31, 23, 15,
             7, 62, 54, 46, 38, 30, 22,
            14,  6, 61, 53, 45, 37, 29,
            21, 13,  5, 28, 20, 12,  4
        };

        /* number of left rotations of pc1 before each round (running sum of the shift schedule) */
        private static readonly byte[] totrot = { 1, 2, 4, 6, 8, 10, 12, 14, 15, 17, 19, 21, 23, 25, 27, 28 };

        /* permuted choice 2 (key) */
        private static readonly byte[] pc2 = {
            14, 17, 11, 24,  1,  5,
             3, 28, 15,  6, 21, 10,
            23, 19, 12,  4, 26,  8,
            16,  7, 27, 20, 13,  2,
            41, 52, 31, 37, 47, 55,
            30, 40, 51, 45, 33, 48,
            44, 49, 39, 56, 34, 53,
            46, 42, 50, 36, 29, 32
        };

        /* permutation P of the f function */
        private static readonly byte[] perm = {
            16,  7, 20, 21, 29, 12, 28, 17,
             1, 15, 23, 26,  5, 18, 31, 10,
             2,  8, 24, 14, 32, 27,  3,  9,
            19, 13, 30,  6, 22, 11,  4, 25
        };

        /* S-boxes S1..S8, each 4 rows of 16 */
        private static readonly byte[,] sbox = {
            { 14,  4, 13,  1,  2, 15, 11,  8,  3, 10,  6, 12,  5,  9,  0,  7,
               0, 15,  7,  4, 14,  2, 13,  1, 10,  6, 12, 11,  9,  5,  3,  8,
               4,  1, 14,  8, 13,  6,  2, 11, 15, 12,  9,  7,  3, 10,  5,  0,
              15, 12,  8,  2,  4,  9,  1,  7,  5, 11,  3, 14, 10,  0,  6, 13 },
            { 15,  1,  8, 14,  6, 11,  3,  4,  9,  7,  2, 13, 12,  0,  5, 10,
               3, 13,  4,  7, 15,  2,  8, 14, 12,  0,  1, 10,  6,  9, 11,  5,
               0, 14,  7, 11, 10,  4, 13,  1,  5,  8, 12,  6,  9,  3,  2, 15,
              13,  8, 10,  1,  3, 15,  4,  2, 11,  6,  7, 12,  0,  5, 14,  9 },
            { 10,  0,  9, 14,  6,  3, 15,  5,  1, 13, 12,  7, 11,  4,  2,  8,
              13,  7,  0,  9,  3,  4,  6, 10,  2,  8,  5, 14, 12, 11, 15,  1,
              13,  6,  4,  9,  8, 15,  3,  0, 11,  1,  2, 12,  5, 10, 14,  7,
               1, 10, 13,  0,  6,  9,  8,  7,  4, 15, 14,  3, 11,  5,  2, 12 },
            {  7, 13, 14,  3,  0,  6,  9, 10,  1,  2,  8,  5, 11, 12,  4, 15,
              13,  8, 11,  5,  6, 15,  0,  3,  4,  7,  2, 12,  1, 10, 14,  9,
              10,  6,  9,  0, 12, 11,  7, 13, 15,  1,  3, 14,  5,  2,  8,  4,
               3, 15,  0,  6, 10,  1, 13,  8,  9,  4,  5, 11, 12,  7,  2, 14 },
            {  2, 12,  4,  1,  7, 10, 11,  6,  8,  5,  3, 15, 13,  0, 14,  9,
              14, 11,  2, 12,  4,  7, 13,  1,  5,  0, 15, 10,  3,  9,  8,  6,
               4,  2,  1, 11, 10, 13,  7,  8, 15,  9, 12,  5,  6,  3,  0, 14,
              11,  8, 12,  7,  1, 14,  2, 13,  6, 15,  0,  9, 10,  4,  5,  3 },
            { 12,  1, 10, 15,  9,  2,  6,  8,  0, 13,  3,  4, 14,  7,  5, 11,
              10, 15,  4,  2,  7, 12,  9,  5,  6,  1, 13, 14,  0, 11,  3,  8,
               9, 14, 15,  5,  2,  8, 12,  3,  7,  0,  4, 10,  1, 13, 11,  6,
               4,  3,  2, 12,  9,  5, 15, 10, 11, 14,  1,  7,  6,  0,  8, 13 },
            {  4, 11,  2, 14, 15,  0,  8, 13,  3, 12,  9,  7,  5, 10,  6,  1,
              13,  0, 11,  7,  4,  9,  1, 10, 14,  3,  5, 12,  2, 15,  8,  6,
               1,  4, 11, 13, 12,  3,  7, 14, 10, 15,  6,  8,  0,  5,  9,  2,
               6, 11, 13,  8,  1,  4, 10,  7,  9,  5,  0, 15, 14,  2,  3, 12 },
            { 13,  2,  8,  4,  6, 15, 11,  1, 10,  9,  3, 14,  5,  0, 12,  7,
               1, 15, 13,  8, 10,  3,  7,  4, 12,  5,  6, 11,  0, 14,  9,  2,
               7, 11,  4,  1,  9, 12, 14,  2,  0,  6, 10, 13, 15,  3,  5,  8,
               2,  1, 14,  7,  4, 10,  8, 13, 15, 12,  9,  0,  3,  5,  6, 11 }
        };

        /* bit 0 is left-most in byte */
        private static readonly int[] bytebit = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };

        /* combined S and P boxes: Spbox[s][six input bits] = P(S(s)) in the rotated form */
        private static readonly uint[,] Spbox = new uint[8, 64];

        /// <summary>
        /// Subkeys of the 16 rounds, two words per round; each byte holds one six-bit S-box chunk
        /// in its low bits.
        /// </summary>
        private uint[] k = new uint[32];

        static ECryptoDES()
        {
            for (int s = 0; s < 8; s++)
            {
                for (int j = 0; j < 64; j++)
                {
                    // row from the outer two input bits, column from the inner four
                    int row = ((j >> 4) & 2) | (j & 1);
                    // Example: j = 0x21 gives row ((0x21 >> 4) & 2) | 1 = 3 and column (0x21 >> 1)
                    // & 0x0f = 0.
                    int col = (j >> 1) & 0x0f;
                    // Puts the four output bits of box s at its own nibble: box 0 in the top
                    // nibble, box 7 in the lowest.
                    uint sout = (uint)sbox[s, row * 16 + col] << (28 - 4 * s);

                    uint p = 0;
                    for (int i = 0; i < 32; i++)
                    {
                        // perm is 1-based and counts from the most significant bit, so output bit
                        // i takes input bit perm[i] - 1.
                        if ((sout & (0x80000000u >> (perm[i] - 1))) != 0)
                            p |= 0x80000000u >> i;
                    }
                    // Rotated left by one to match the rotated halves that the rounds work on.
                    Spbox[s, j] = rotlFixed(p, 1);
                }
            }
        }

        public static uint rotlFixed(uint x, int y)
        {
            // C# masks shift counts to five bits, so y = 0 returns x unchanged instead of clearing
            // bits; callers here use 1 and 4.
            return (x << y) | (x >> (32 - y));
        }

        public static uint rotrFixed(uint x, int y)
        {
            return (x >> y) | (x << (32 - y));
        }

        /* Set key (initialize key schedule array) from the first 8 bytes of key */
        public void RawSetKey(CipherDir dir, Byte[] key)
        {
            byte[] pc1m = new byte[56];     /* place to modify pc1 into */
            byte[] pcr = new byte[56];      /* place to rotate pc1 into */
            byte[] ks = new byte[8];
            int i, j, l, m;

            for (j = 0; j < 56; j++)
            {
                /* convert pc1 to bits of key */
                l = pc1[j] - 1;
                // The bit is byte l >> 3, bit l & 7 counted from the top; pc1[0] = 57 gives l =
                // 56, the top bit of key[7]. pc1 never names a multiple of 8, so the lowest bit of
                // each byte is skipped, and only key[0..7] are read.
                m = l & 07;
                pc1m[j] = (byte)((key[l >> 3] & bytebit[m]) != 0 ? 1 : 0);
            }

            for (i = 0; i < 16; i++)
            {
                /* key chunk for each iteration */
                Array.Clear(ks, 0, ks.Length);
                /* rotate left and right halves independently */
                for (j = 0; j < 56; j++)
                {
                    l = j + totrot[i];
                    // Each 28-bit half wraps on itself: in round 0 (totrot 1) position 27 takes
                    // bit 28, which wraps to 0, and position 55 takes bit 56, which wraps to 28.
                    pcr[j] = pc1m[l < (j < 28 ? 28 : 56) ? l : l - 28];
                }
                /* select bits individually, six to a byte */
                for (j = 0; j < 48; j++)
                {
                    // pc2 picks 48 of the 56 rotated bits; bit j goes into byte j / 6, and
                    // bytebit[j % 6] >> 2 runs from 0x20 down to 0x01, so each byte gets one
                    // six-bit chunk.
                    if (pcr[pc2[j] - 1] != 0)
                        ks[j / 6] |= (byte)(bytebit[j % 6] >> 2);
                }
                /* odd/even interleaved form for the two lookups of each round */
                k[2 * i] = ((uint)ks[0] << 24) | ((uint)ks[2] << 16) | ((uint)ks[4] << 8) | ks[6];
                k[2 * i + 1] = ((uint)ks[1] << 24) | ((uint)ks[3] << 16) | ((uint)ks[5] << 8) | ks[7];
            }

            if (dir == CipherDir.DECRYPTION)
            {
                /* reverse key schedule order */
                for (i = 0; i < 16; i += 2)
                {
                    // Swaps the word pair of round i/2 with that of round 15 - i/2, e.g. k[0],k[1]
                    // with k[30],k[31]; stopping at i = 14 reverses all 16 rounds exactly once.
                    uint t = k[i]; k[i] = k[30 - i]; k[30 - i] = t;
                    t = k[i + 1]; k[i + 1] = k[31 - i]; k[31 - i] = t;
                }
            }
        }

        /* the 16 rounds; the halves come back unswapped */
        public void RawProcessBlock(ref uint l_, ref uint r_)
        {
            uint l = l_, r = r_;

            // Each pass runs two rounds, first updating l from r and then r from the new l, so the
            // halves never have to be swapped.
            for (int i = 0; i < 8; i++)
            {
                // rotrFixed(r, 4) lines up the inputs of the even boxes with the low six bits of
                // each byte, and r itself does so for the odd boxes below; these overlapping
                // six-bit windows take the place of the expansion E.
                uint work = rotrFixed(r, 4) ^ k[4 * i + 0];
                l ^= Spbox[6, work & 0x3f] ^ Spbox[4, (work >> 8) & 0x3f] ^ Spbox[2, (work >> 16) & 0x3f] ^ Spbox[0, (work >> 24) & 0x3f];
                work = r ^ k[4 * i + 1];
                l ^= Spbox[7, work & 0x3f] ^ Spbox[5, (work >> 8) & 0x3f] ^ Spbox[3, (work >> 16) & 0x3f] ^ Spbox[1, (work >> 24) & 0x3f];

                // The second round of the pair uses subkey words 4i+2 and 4i+3, which belong to
                // round 2i+1.
                work = rotrFixed(l, 4) ^ k[4 * i + 2];
                r ^= Spbox[6, work & 0x3f] ^ Spbox[4, (work >> 8) & 0x3f] ^ Spbox[2, (work >> 16) & 0x3f] ^ Spbox[0, (work >> 24) & 0x3f];
                work = l ^ k[4 * i + 3];
                r ^= Spbox[7, work & 0x3f] ^ Spbox[5, (work >> 8) & 0x3f] ^ Spbox[3, (work >> 16) & 0x3f] ^ Spbox[1, (work >> 24) & 0x3f];
            }

            l_ = l;
            r_ = r;
        }
    }
}
