/*
 * Encrypts strings to Base64 ciphertext and back with Rijndael, and declares three marker
 * attributes. The public string overloads encode text as UTF-16 and derive a 32-byte key and then
 * a 16-byte IV from one PasswordDeriveBytes built from the fixed passphrase and salt. They pass
 * the bytes to the private byte-array overloads, which run them through a CryptoStream into
 * memory. Decryption only recovers the text because both sides derive key and IV from the same
 * inputs in the same order.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    public class Encryption
    {

        #region key stuff - obfuscation - do not change

        static string sCryptoPass = "<crypto-password-placeholder>";
        /// <summary>
        /// Closing the CryptoStream flushes the final padded block into the MemoryStream, so
        /// ToArray must come after Close or the last block would be missing.
        /// </summary>
        private static byte[] EncryptString(byte[] clearText, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(),
                                                CryptoStreamMode.Write);
            cs.Write(clearText, 0, clearText.Length);
            cs.Close();
            return ms.ToArray();
        }
        /// <summary>
        /// Closing the decrypting stream removes the padding. Ciphertext made with another key, or
        /// with a length that is not a whole number of blocks, makes Close throw a
        /// CryptographicException.
        /// </summary>
        private static byte[] DecryptString(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(),
                                            CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            cs.Close();
            return ms.ToArray();
        }


        public static string EncryptString(string clearText)
        {
            // A null input gives a null output, so unset values pass through unchanged.
            if (clearText == null) return null;

            string Password = sCryptoPass;

            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07,
            0x08, 0x09, 0x0a, 0x0b, 0x0c });
            // Each GetBytes call continues the derived byte stream. The key has to be taken before
            // the IV, exactly as DecryptString does, or the two sides get different values.
            return Convert.ToBase64String(EncryptString(clearBytes,
                pdb.GetBytes(32), pdb.GetBytes(16)));
        }
        public static string DecryptString(string cipherText)
        {
            if (cipherText == null) return null;

            string Password = sCryptoPass;

            // Text that is not valid Base64 throws a FormatException here.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
            0x09, 0x0a, 0x0b, 0x0c });
            byte[] clearBytes = DecryptString(cipherBytes,
                                 pdb.GetBytes(32), pdb.GetBytes(16));

            // Unicode matches the encoding EncryptString used, so the original characters come
            // back.
            return System.Text.Encoding.Unicode.GetString(clearBytes);
        }

        #endregion key stuff
    }
    [AttributeUsage(AttributeTargets.All)]
    public class CanBeNull : Attribute
    {
        public CanBeNull()
        { }
    }
    [AttributeUsage(AttributeTargets.All)]
    public class IgnoreChanges : Attribute
    {
        public IgnoreChanges()
        { }
    }
    [AttributeUsage(AttributeTargets.All)]
    public class RegKeyName : Attribute
    {
        public readonly string sName;
        public RegKeyName(string _sName)
        {
            sName = _sName;
        }
    }
}
