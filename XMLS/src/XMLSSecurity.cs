/*
 * Encrypts a string with DES into Base64 text and decrypts such text back, using the first eight
 * characters of a caller's key and an IV shared by both methods. Encryption UTF-8 encodes the
 * text, writes it through a CryptoStream into memory and Base64-encodes the bytes; decryption runs
 * those steps in reverse. Any failure returns null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace XMLS
{
    public class XMLSSecurity
    {
        /// <summary>
        /// Both methods read this one array, so changing it makes earlier ciphertext unreadable.
        /// </summary>
        private static Byte[] IV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public XMLSSecurity()
        { }

        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // Keys under eight characters make Substring throw, which returns null.
                Byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                Byte[] rgbIV = IV;
                Byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                System.IO.MemoryStream mStream = new System.IO.MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock writes the padded final block, without which output is cut
                // short.
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                // A key that gives no 8-byte DES key fails with null, never with the plain text.
                return null;
            }
        }

        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                Byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                Byte[] rgbIV = IV;
                // Invalid Base64 or a wrong key also ends in null.
                Byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                System.IO.MemoryStream mStream = new System.IO.MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                return null;
            }
        }
    }
}
