using System;
using System.Security.Cryptography;
using System.Text;

namespace ValbeRia.IO
{
    /// <summary>
    /// Encrypts stored passwords (AES, key derived from a fixed phrase, random IV in front of the
    /// cipher text, Base64). Keeps them out of plain sight in settings; it is no protection against
    /// someone who has this code.
    /// </summary>
    public static class StaticEncryption
    {
        private static readonly byte[] _Key = SHA256.HashData(Encoding.UTF8.GetBytes("ValbeRia.IO.StaticEncryption"));

        public static string EncryptString(string text)
        {
            if (text == null)
            {
                return null;
            }
            using Aes aes = Aes.Create();
            aes.Key = _Key;
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            byte[] result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return Convert.ToBase64String(result);
        }

        public static string DecryptString(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
            {
                return encrypted;
            }
            byte[] data = Convert.FromBase64String(encrypted);
            using Aes aes = Aes.Create();
            aes.Key = _Key;
            byte[] iv = data[..16];
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), iv));
        }
    }
}
