using System;
using System.Security.Cryptography;
using System.Text;

namespace ValbeRia.IO
{
    /// <summary>
    /// One-way encoding of user passwords: the stored value is compared with Encrypt of the
    /// entered password, so the same password always gives the same text.
    /// </summary>
    public static class PasswordEncryption
    {
        public static string Encrypt(string password)
        {
            if (password == null)
            {
                return null;
            }
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }
    }
}
