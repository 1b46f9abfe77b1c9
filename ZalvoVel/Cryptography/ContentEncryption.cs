using System.Security;

namespace ZalvoVel.Cryptography
{
    /// <summary>
    /// Opening of encrypted content embedded in the program's resources.
    /// </summary>
    public static class ContentEncryption
    {
        /// <summary>
        /// Deliberately no decoder: the only encrypted content the program opens this way are its
        /// hidden licence activators (emergency, palliative, ValdaZa modules). By the owner's rule
        /// those activations stay locked, so every call is refused with a SecurityException, the
        /// same error the callers expect for a wrong password.
        /// </summary>
        public static byte[] Decrypt(byte[] content, string password)
        {
            throw new SecurityException("Der Inhalt kann nicht entschlüsselt werden.");
        }
    }
}
