/*
 * Turns a text and a salt into a Base64 PBKDF2 hash using SHA-256 with 100,000 iterations; the
 * two-argument overload calls the three-argument one.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Catalog.Security
{
    internal class HashingService
    {
        private const int HASH_ITERATIONS = 100000;
        private const int HASH_BYTES_SIZE = 32;

        public static string Hash(string text, string salt)
        {
            return Hash(text, salt, SGHashingAlgorithm.PBKDF2);
        }

        public static string Hash(string text, string salt, SGHashingAlgorithm sgHashingAlgorithm)
        {
            // Both strings are encoded as UTF-16 before the key derivation runs.
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.Unicode.GetBytes(text), Encoding.Unicode.GetBytes(salt), HASH_ITERATIONS, HashAlgorithmName.SHA256))
            {
                // 32 bytes always encode to 44 Base64 characters.
                byte[] hash = pbkdf2.GetBytes(HASH_BYTES_SIZE);
                return Convert.ToBase64String(hash);
            }
        }
    }
}
