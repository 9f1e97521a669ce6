using System;
using System.Security.Cryptography;
using System.Text;

namespace LanriDor.Web.Internal.SGCloudProvider
{
    /// <summary>
    /// AES (CBC, PKCS7) of the cloud tokens: UTF-8 text in, Base64 text out. The key and IV are the
    /// server settings' CloudEncryptionKey and CloudEncryptionIV, in Base64.
    /// </summary>
    public static class AesCryptoServiceEncrypt
    {
        public static string EncryptString(string plainText, string key, string iv)
        {
            using Aes aes = Create(key);
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), Convert.FromBase64String(iv)));
        }

        public static string DecryptString(string cipherText, string key, string iv)
        {
            using Aes aes = Create(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), Convert.FromBase64String(iv)));
        }

        private static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String(key);
            return aes;
        }
    }
}
