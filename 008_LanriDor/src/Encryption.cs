using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace LanriDor
{
    /// <summary>
    /// Implements encryption for creating "timestamp-keys" for urls.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Both caches are keyed by password, and each cached transform is shared by every later
        /// call with that password. Encrypt and Decrypt therefore lock the cache for as long as
        /// they use a transform.
        /// </summary>
        private static Dictionary<string, ICryptoTransform> decryptorCache =
            new Dictionary<string, ICryptoTransform>();
        private static Dictionary<string, ICryptoTransform> encryptorCache =
            new Dictionary<string, ICryptoTransform>();

        private static DeriveBytes GetDeriveBytes(string password)
        {
            // The salt is fixed, so a given password always derives the same key and IV. A value
            // encrypted in one process run can then be decrypted in another.
            byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
            return new PasswordDeriveBytes(password, salt);
        }

        private static ICryptoTransform GetDecryptor(string password)
        {
            if (!decryptorCache.ContainsKey(password))
            {
                // Create a symmetric algorithm.
                Aes alg = Aes.Create();

                DeriveBytes pdb = GetDeriveBytes(password);
                // The key and then the IV are drawn in this order from one DeriveBytes.
                // GetEncryptor repeats the same order, so both sides get matching values.
                alg.Key = pdb.GetBytes(32);
                alg.IV = pdb.GetBytes(16);

                decryptorCache[password] = alg.CreateDecryptor();
            }

            return decryptorCache[password];
        }

        private static ICryptoTransform GetEncryptor(string password)
        {
            if (!encryptorCache.ContainsKey(password))
            {
                // Create a symmetric algorithm.
                Aes alg = Aes.Create();

                // Now set the key and the IV.
                DeriveBytes pdb = GetDeriveBytes(password);
                alg.Key = pdb.GetBytes(32);
                alg.IV = pdb.GetBytes(16);

                encryptorCache[password] = alg.CreateEncryptor();
            }

            return encryptorCache[password];
        }

        /// <summary>
        /// Builds the encrypted timestamp.
        /// </summary>
        /// <returns>Key consists of to elements: InvariantCulture timestamp and its encrypted version.</returns>
        public static Tuple<string, string> BuildEncryptedTimestamp()
        {
            //get timestamp with invariant culture
            string timestamp = DateTime.Now.ToString(CultureInfo.InvariantCulture);

            //encrypt the timestamp
            string encrypted_timestamp = HttpUtility.UrlEncode(Encryption.Encrypt(timestamp,
            "PASSWORD_PLACEHOLDER"));
            // Item1 is the URL-encoded plain timestamp and Item2 the URL-encoded Base64
            // ciphertext; ValidateTimestamp expects this pair.
            return new Tuple<string, string>(HttpUtility.UrlEncode(timestamp), encrypted_timestamp);
        }

        /// <summary>
        /// Validates the timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <returns>Is timestamp valid.</returns>
        public static bool ValidateTimestamp(Tuple<string, string> timestamp)
        {
            bool isValid;
            // Valid only when the plain text equals the decrypted text, both URL-decoded.
            // Malformed Base64 or bad padding makes Decrypt throw rather than return false.
            isValid = HttpUtility.UrlDecode(timestamp.Item1) ==
                             HttpUtility.UrlDecode(Encryption.Decrypt(timestamp.Item2, "PASSWORD_PLACEHOLDER"));

            return isValid;
        }

        /// <summary>
        /// Encrypt array with given password
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, string password)
        {
            MemoryStream ms = new MemoryStream();
            // Close flushes the final padded block into ms, so ToArray only sees the whole
            // ciphertext after the stream is closed.
            lock (encryptorCache)
            {
                CryptoStream cs = new CryptoStream(ms, GetEncryptor(password), CryptoStreamMode.Write);
                cs.Write(clearData, 0, clearData.Length);
                cs.Close();
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Encrypt string with given password and return in base64 format
        /// </summary>
        public static string Encrypt(string clearText, string password)
        {
            // The UTF-8 encoding here must match the GetString call in Decrypt.
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(clearText), password));
        }

        /// <summary>
        /// Decrypt array with given password
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData, string password)
        {
            MemoryStream ms = new MemoryStream();
            lock (decryptorCache)
            {
                CryptoStream cs = new CryptoStream(ms, GetDecryptor(password), CryptoStreamMode.Write);
                cs.Write(cipherData, 0, cipherData.Length);
                cs.Close();
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Decrypt string from base64 with given password
        /// </summary>
        public static string Decrypt(string cipherText, string password)
        {
            byte[] clearBytes = Decrypt(Convert.FromBase64String(cipherText), password);
            return Encoding.UTF8.GetString(clearBytes);
        }

        /// <summary>
        /// Scrambles the block's XML in place for the cache of an encrypted layer (see Unscramble).
        /// </summary>
        public static void Scramble(LanriDor.SFSDataAdapters.CacheData data)
        {
            // Unscramble is its own inverse (13 of 26 letters, 5 of 10 digits), so scrambling
            // reuses it.
            data.Xml = Unscramble(data.Xml);
        }

        /// <summary>
        /// Rotates letters by 13 and digits by 5, so scrambling twice gives the text back. Each
        /// character maps on its own and keeps its place, so the feature offsets of a block still
        /// hold and any run of features can be unscrambled; markup characters stay as they are.
        /// </summary>
        public static string Unscramble(string text)
        {
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Only ASCII letters and digits move. For example 'a' becomes 'n', 'z' becomes
                // 'm', and '7' becomes '2' because (7+5)%10 = 2.
                if (c >= 'a' && c <= 'z')
                    chars[i] = (char)('a' + (c - 'a' + 13) % 26);
                else if (c >= 'A' && c <= 'Z')
                    chars[i] = (char)('A' + (c - 'A' + 13) % 26);
                else if (c >= '0' && c <= '9')
                    chars[i] = (char)('0' + (c - '0' + 5) % 10);
            }
            return new string(chars);
        }
    }
}
