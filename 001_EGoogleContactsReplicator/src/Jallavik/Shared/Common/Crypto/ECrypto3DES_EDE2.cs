/*
 * Applies two-key triple DES to one 8-byte block at a time. m_des1 is keyed with the whole key
 * array and m_des2 with the bytes from index 8 on, in the opposite direction. A block is read
 * big-endian into two halves and runs through an initial permutation, then m_des1, m_des2 and
 * m_des1 again, then a final permutation. The result is written back big-endian, optionally XORed
 * with a second block. Callers set m_dir, call UncheckedSetKey, then call ProcessAndXorBlock once
 * per block.
 */
using System;

namespace Jallavik.Shared.Common.Crypto
{
    class ECrypto3DES_EDE2
    {
        /// <summary>
        /// Sets the direction for m_des1, and m_des2 takes the opposite one. It must be set before
        /// UncheckedSetKey, because changing it later does not rekey.
        /// </summary>
        public CipherDir m_dir = CipherDir.ENCRYPTION;

        private ECryptoDES m_des1 = new ECryptoDES();
        private ECryptoDES m_des2 = new ECryptoDES();

        /// <summary>
        /// Returns byte y of x, counting from the least significant byte: for 0x12345678, y=3 gives
        /// 0x12 and y=0 gives 0x78.
        /// </summary>
        byte CRYPTOPP_GET_BYTE_AS_BYTE(uint x, int y)
        {
            return ((byte)(x >> (8 * y)));
        }

        /// <summary>
        /// Keying the middle pass the other way makes encryption run encrypt-decrypt-encrypt, and
        /// decryption the reverse.
        /// </summary>
        private CipherDir ReverseCipherDir(CipherDir dir)
        {
            return (dir == CipherDir.ENCRYPTION) ? CipherDir.DECRYPTION : CipherDir.ENCRYPTION;
        }

        /// <summary>
        /// Big-endian: 0x12, 0x34, 0x56, 0x78 gives 0x12345678. The shifted parts do not overlap,
        /// so adding them equals a bitwise OR.
        /// </summary>
        private uint GetUint(byte by1, byte by2, byte by3, byte by4)
        {
            uint a = ((uint)by1 << 24);
            uint b = ((uint)by2 << 16);
            uint c = ((uint)by3 << 8);
            uint d = ((uint)by4);

            return a + b + c + d;
        }

        /// <summary>
        /// Writes the value big-endian and then XORs each byte with its mask byte: 0x12345678 with
        /// masks 0xFF, 0, 0, 0 gives 0xED, 0x34, 0x56, 0x78.
        /// </summary>
        private void PutUint(ref byte by0, ref byte by1, ref byte by2, ref byte by3, byte byxor0, byte byxor1, byte byxor2, byte byxor3, uint uivalue)
        {
            by0 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 3);
            by1 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 2);
            by2 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 1);
            by3 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 0);

            by0 = (byte)(by0 ^ byxor0);
            by1 = (byte)(by1 ^ byxor1);
            by2 = (byte)(by2 ^ byxor2);
            by3 = (byte)(by3 ^ byxor3);
        }

        private void PutUint(ref byte by0, ref byte by1, ref byte by2, ref byte by3, uint uivalue)
        {
            by0 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 3);
            by1 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 2);
            by2 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 1);
            by3 = CRYPTOPP_GET_BYTE_AS_BYTE(uivalue, 0);
        }

        /// <summary>
        /// Each step XORs the same masked difference into both halves, which swaps the masked bits
        /// between them without losing any. Five swaps with rotations in between rearrange the 64
        /// bits before the DES passes.
        /// </summary>
        private void IPERM(ref uint left, ref uint right)
        {
            right = ECryptoDES.rotlFixed(right, 4);
            uint work = (left ^ right) & 0xf0f0f0f0;
            left = left ^ work;
            right = ECryptoDES.rotrFixed(right ^ work, 20);
            work = (left ^ right) & 0xffff0000;
            left = left ^ work;
            right = ECryptoDES.rotrFixed(right ^ work, 18);
            work = (left ^ right) & 0x33333333;
            left = left ^ work;
            right = ECryptoDES.rotrFixed(right ^ work, 6);
            work = (left ^ right) & 0x00ff00ff;
            left = left ^ work;
            right = ECryptoDES.rotlFixed(right ^ work, 9);
            work = (left ^ right) & 0xaaaaaaaa;
            left = ECryptoDES.rotlFixed(left ^ work, 1);
            right = right ^ work;
        }

        /// <summary>
        /// Uses the same masks in the reverse order, with opposite rotations on the other half, to
        /// rearrange the bits after the three passes.
        /// </summary>
        private void FPERM(ref uint left, ref uint right)
        {
            right = ECryptoDES.rotrFixed(right, 1);
            uint work = (left ^ right) & 0xaaaaaaaa;
            right = right ^ work;
            left = ECryptoDES.rotrFixed(left ^ work, 9);
            work = (left ^ right) & 0x00ff00ff;
            right = right ^ work;
            left = ECryptoDES.rotlFixed(left ^ work, 6);
            work = (left ^ right) & 0x33333333;
            right = right ^ work;
            left = ECryptoDES.rotlFixed(left ^ work, 18);
            work = (left ^ right) & 0xffff0000;
            right = right ^ work;
            left = ECryptoDES.rotlFixed(left ^ work, 20);
            work = (left ^ right) & 0xf0f0f0f0;
            right = right ^ work;
            left = ECryptoDES.rotrFixed(left ^ work, 4);
        }

        /// <summary>
        /// The key length is not checked. A 16-byte key gives m_des2 bytes 8 to 15; a key shorter
        /// than 8 bytes makes the array size negative, and the allocation throws.
        /// </summary>
        public void UncheckedSetKey(Byte[] userKey)
        {
            m_des1.RawSetKey(m_dir, userKey);
            byte[] block2 = new byte[userKey.Length - 8];
            for (int i = 0; i < (userKey.Length - 8); i++)
            {
                block2[i] = userKey[i + 8];
            }
            m_des2.RawSetKey(ReverseCipherDir(m_dir), block2);

        }

        /// <summary>
        /// inBlock and an existing outBlock must each hold at least 8 bytes; outBlock is filled in
        /// place. xorBlock may be null or must hold 8 bytes.
        /// </summary>
        public void ProcessAndXorBlock(Byte[] inBlock, Byte[] xorBlock, ref byte[] outBlock)
        {
            uint left = GetUint(inBlock[0], inBlock[1], inBlock[2], inBlock[3]);
            uint right = GetUint(inBlock[4], inBlock[5], inBlock[6], inBlock[7]);

            IPERM(ref left, ref right);

            m_des1.RawProcessBlock(ref left, ref right);
            // The middle pass gets the halves in swapped order.
            m_des2.RawProcessBlock(ref right, ref left);
            m_des1.RawProcessBlock(ref left, ref right);

            FPERM(ref left, ref right);

            // With no XOR block, the plain result is written.
            if (xorBlock == null)
            {
                // Right is written before left, so the halves leave in swapped order.
                PutUint(ref outBlock[0], ref outBlock[1], ref outBlock[2], ref outBlock[3], right);
                PutUint(ref outBlock[4], ref outBlock[5], ref outBlock[6], ref outBlock[7], left);
                return;
            }


            PutUint(ref outBlock[0], ref outBlock[1], ref outBlock[2], ref outBlock[3], xorBlock[0], xorBlock[1], xorBlock[2], xorBlock[3], right);
            PutUint(ref outBlock[4], ref outBlock[5], ref outBlock[6], ref outBlock[7], xorBlock[4], xorBlock[5], xorBlock[6], xorBlock[7], left);
        }
    }
}
