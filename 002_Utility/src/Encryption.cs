/*
 * Encrypts a string to bytes and back with DES, using a fixed key and IV taken as the ASCII bytes
 * of two static strings, so Decrypt reverses what Encrypt produced.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Utility
{
    public class Encryption
    {
        private static DESCryptoServiceProvider des = new DESCryptoServiceProvider();
        private static string strKey = "KEY_HERE";
        private static string strIV = "IV__HERE";

        public static byte[] Encrypt(string text)
        {
            if (String.IsNullOrEmpty(text)) return null;

            ICryptoTransform encrypto = des.CreateEncryptor(ASCIIEncoding.ASCII.GetBytes(strKey), ASCIIEncoding.ASCII.GetBytes(strIV));
            
            // ASCII encoding replaces any non-ASCII character with '?', so such characters do not
            // come back from Decrypt.
            Byte[] EncryptArray = ASCIIEncoding.ASCII.GetBytes(text);
            return encrypto.TransformFinalBlock(EncryptArray, 0, EncryptArray.Length);
        }

        public static string Decrypt(byte[] input)
        {
            // Null input gives null, mirroring Encrypt, which returns null for null or empty text.
            if (input == null) return null;

            ICryptoTransform decrypto = des.CreateDecryptor(ASCIIEncoding.ASCII.GetBytes(strKey), ASCIIEncoding.ASCII.GetBytes(strIV));
            Byte[] DecryptArray = decrypto.TransformFinalBlock(input, 0, input.Length);
            return ASCIIEncoding.ASCII.GetString(DecryptArray);
        }

    }
}
