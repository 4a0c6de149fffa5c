/*
 * Turns a text record into Base64 DES ciphertext and back, using an 8-byte key derived from a
 * string and a fixed 8-byte IV; Auth uses it for its .lic files.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace MelviRix.SerialNo
{
    internal class DESEncrypt
    {
        private static string keyVecStr = "KEY_VECTOR_IV";

        public static string Encrypt(string plainText, string encryptKey)
        {
            byte[] keyVector = GetKeyVector();
            byte[] rawText = Encoding.UTF8.GetBytes(plainText);
            // DES needs an 8-byte key. The string is left-padded with '0' to 8 characters and cut
            // to 8, so abc becomes 00000abc and abcdefghij becomes abcdefgh.
            byte[] key = Encoding.UTF8.GetBytes(encryptKey.PadLeft(8, '0').Substring(0, 8));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                DESCryptoServiceProvider provider = new DESCryptoServiceProvider();

                CryptoStream cryptoStream = new CryptoStream(memoryStream, provider.CreateEncryptor(key, keyVector), CryptoStreamMode.Write);
                cryptoStream.Write(rawText, 0, rawText.Length);
                // FlushFinalBlock writes the padded last block; reading memoryStream before it
                // would lose the tail.
                cryptoStream.FlushFinalBlock();


                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string encryptKey)
        {
            try
            {
                byte[] keyVector = GetKeyVector();
                byte[] encryptedData = Convert.FromBase64String(cipherText);
                byte[] key = Encoding.UTF8.GetBytes(encryptKey.PadLeft(8, '0').Substring(0, 8));

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    DESCryptoServiceProvider provider = new DESCryptoServiceProvider();

                    CryptoStream cryptoStream = new CryptoStream(memoryStream, provider.CreateDecryptor(key, keyVector), CryptoStreamMode.Write);
                    cryptoStream.Write(encryptedData, 0, encryptedData.Length);
                    cryptoStream.FlushFinalBlock();

                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
            catch (Exception)
            {                
                // Any failure, such as bad Base64 or a wrong key, gives an empty string instead of
                // an exception.
                return String.Empty;
            }
        }

        private static byte[] GetKeyVector()
        {
            byte[] keyVector = new byte[8];
            // Uses the first 8 UTF-8 bytes of keyVecStr as the IV; Array.Copy throws if it encodes
            // to fewer.
            Array.Copy(Encoding.UTF8.GetBytes(keyVecStr), keyVector, keyVector.Length);
            return keyVector;
        }
    }
}
