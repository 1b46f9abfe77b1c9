using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoVel.Cryptography
{
    public enum HashType
    {
        MD5,
        Md5 = MD5,
        SHA1,
        SHA256,
        SHA512,
        /// <summary>PBKDF2 with HMAC-SHA1.</summary>
        Pbkdf2,
        /// <summary>PBKDF2 with HMAC-SHA512.</summary>
        Pbkdf2HmacSha2512
    }

    /// <summary>
    /// Hash values of texts (UTF-8) and bytes. Text results are lower-case hex.
    /// </summary>
    public static class Hashes
    {
        /// <summary>
        /// The hash of text as hex. For plain hash types, iterations &gt; 1 hashes the result again
        /// that many times in all; for PBKDF2 it is the iteration count (no separate salt: callers
        /// put theirs into the text).
        /// </summary>
        public static string Compute(string text, HashType type, int iterations = 1)
        {
            return System.Convert.ToHexStringLower(ComputeRaw(Encoding.UTF8.GetBytes(text ?? string.Empty), type, iterations));
        }

        public static byte[] ComputeRaw(byte[] data, HashType type, int iterations = 1)
        {
            switch (type)
            {
                case HashType.Pbkdf2:
                    return Rfc2898DeriveBytes.Pbkdf2(data, Array.Empty<byte>(), Math.Max(1, iterations), HashAlgorithmName.SHA1, 20);
                case HashType.Pbkdf2HmacSha2512:
                    return Rfc2898DeriveBytes.Pbkdf2(data, Array.Empty<byte>(), Math.Max(1, iterations), HashAlgorithmName.SHA512, 64);
            }
            byte[] hash = data;
            for (int i = 0; i < Math.Max(1, iterations); i++)
            {
                hash = HashOnce(hash, type);
            }
            return hash;
        }

        private static byte[] HashOnce(byte[] data, HashType type)
        {
            switch (type)
            {
                case HashType.MD5:
                    return MD5.HashData(data);
                case HashType.SHA1:
                    return SHA1.HashData(data);
                case HashType.SHA256:
                    return SHA256.HashData(data);
                default:
                    return SHA512.HashData(data);
            }
        }
    }
}
