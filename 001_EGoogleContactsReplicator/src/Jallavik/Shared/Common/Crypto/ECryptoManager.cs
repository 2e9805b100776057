/*
 * EncryptString and DecryptString each build a fresh cipher through CreateCipher, so no state is
 * shared between calls. Both walk the data in 8-byte blocks and keep the previous cipher block in
 * chain. Encryption pads, chains and Base64-encodes; decryption undoes these steps in reverse and
 * strips the padding by its last byte.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jallavik.Shared.Common.Crypto
{
    /// <summary>
    /// Text encryption with two-key triple DES (ECrypto3DES_EDE2) in CBC mode with a zero IV and PKCS#7
    /// padding; the key is the MD5 hash of the pass phrase. The cipher text is '$' + Base64.
    /// </summary>
    internal static class ECryptoManager
    {
        private const int BLOCKSIZE = 8;

        private static ECrypto3DES_EDE2 CreateCipher(CipherDir dir, string passPhrase)
        {
            ECrypto3DES_EDE2 cipher = new ECrypto3DES_EDE2();
            cipher.m_dir = dir;
            using (MD5 md5 = MD5.Create())
                cipher.UncheckedSetKey(md5.ComputeHash(Encoding.UTF8.GetBytes(passPhrase)));
            return cipher;
        }

        /// <summary>'$' + Base64 of the cipher text, or null on failure.</summary>
        public static string EncryptString(string plainText, string passPhrase)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                // pad is always 1 to 8: 13 bytes get three bytes of 3, and 16 bytes get a whole
                // extra block of 8s, so the padding can always be read back.
                int pad = BLOCKSIZE - plain.Length % BLOCKSIZE;
                byte[] data = new byte[plain.Length + pad];
                Array.Copy(plain, data, plain.Length);
                for (int i = plain.Length; i < data.Length; i++)
                    data[i] = (byte)pad;

                ECrypto3DES_EDE2 cipher = CreateCipher(CipherDir.ENCRYPTION, passPhrase);
                byte[] chain = new byte[BLOCKSIZE];
                byte[] block = new byte[BLOCKSIZE];
                for (int off = 0; off < data.Length; off += BLOCKSIZE)
                {
                    for (int i = 0; i < BLOCKSIZE; i++)
                        block[i] = (byte)(data[off + i] ^ chain[i]);
                    // The cipher block lands in chain, which feeds the next block and is also
                    // copied back over data in place.
                    cipher.ProcessAndXorBlock(block, null, ref chain);
                    Array.Copy(chain, 0, data, off, BLOCKSIZE);
                }

                return "$" + Convert.ToBase64String(data);
            }
            catch (Exception)
            {
                // Any failure gives null, so callers must check for it.
                return null;
            }
        }

        /// <summary>Decrypts the text EncryptString gave ('$' included); throws on text it did not give.</summary>
        public static string DecryptString(string cipherText, string passPhrase)
        {
            // Substring(1) removes the '$' that EncryptString puts first; text that is not Base64
            // throws here.
            byte[] data = Convert.FromBase64String(cipherText.Substring(1));
            ECrypto3DES_EDE2 cipher = CreateCipher(CipherDir.DECRYPTION, passPhrase);
            byte[] chain = new byte[BLOCKSIZE];
            byte[] block = new byte[BLOCKSIZE];
            byte[] plain = new byte[data.Length];
            for (int off = 0; off < data.Length; off += BLOCKSIZE)
            {
                Array.Copy(data, off, block, 0, BLOCKSIZE);
                byte[] outBlock = new byte[BLOCKSIZE];
                cipher.ProcessAndXorBlock(block, chain, ref outBlock);
                Array.Copy(outBlock, 0, plain, off, BLOCKSIZE);
                // The chain must take the cipher block, not the decrypted one, so it is copied
                // only after the block has been processed.
                Array.Copy(block, chain, BLOCKSIZE);
            }

            // Only the last byte is read: a value outside 1 to 8 throws, otherwise that many bytes
            // are cut off before UTF-8 decoding.
            int pad = plain[plain.Length - 1];
            if (pad < 1 || pad > BLOCKSIZE)
                throw new CryptographicException("Invalid padding");
            return Encoding.UTF8.GetString(plain, 0, plain.Length - pad);
        }
    }
}
