using System;
using System.Security.Cryptography;
using System.Text;

namespace MercatorCryptorEngine
{
    /// <summary>
    /// Triple DES (ECB, PKCS7 padding) keyed by SecurityKey: its 24 UTF-8 bytes as they are, or their
    /// MD5 hash when useHashing is set. Cipher text travels as base64.
    /// </summary>
    public static class CryptorEngine
    {
        public static string SecurityKey = "";

        public static string Encrypt(string text, bool useHashing)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (ICryptoTransform transform = CreateCipher(useHashing).CreateEncryptor())
            {
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Throws when the text is not base64 or the key does not fit it.
        /// </summary>
        public static string Decrypt(string text, bool useHashing)
        {
            byte[] data = Convert.FromBase64String(text);
            using (ICryptoTransform transform = CreateCipher(useHashing).CreateDecryptor())
            {
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        static TripleDES CreateCipher(bool useHashing)
        {
            byte[] key = Encoding.UTF8.GetBytes(SecurityKey);
            if (useHashing)
            {
                using (MD5 md5 = MD5.Create())
                {
                    key = md5.ComputeHash(key);
                }
            }
            TripleDES cipher = TripleDES.Create();
            cipher.Key = key;
            cipher.Mode = CipherMode.ECB;
            cipher.Padding = PaddingMode.PKCS7;
            return cipher;
        }
    }
}
