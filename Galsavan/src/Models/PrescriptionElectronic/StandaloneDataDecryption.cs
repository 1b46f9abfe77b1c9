using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galsavan.Models.PrescriptionElectronic
{
    /// <summary>
    /// Reads an e-prescription data file: three Base64 lines, the AES key encrypted with the
    /// certificate's RSA key (OAEP SHA-256), the IV, and the AES-CBC encrypted UTF-8 JSON.
    /// </summary>
    public static class StandaloneDataDecryption
    {
        public static string Decrypt(AsymmetricAlgorithm? privateKey, string fileFullName)
        {
            if (privateKey is not RSA rsa)
                throw new CryptographicException("Kein RSA-Schlüssel für die Entschlüsselung vorhanden.");

            var lines = File.ReadAllLines(fileFullName);
            if (lines.Length < 3)
                throw new InvalidDataException("Die E-Rezept-Datei hat kein gültiges Format.");

            using var aes = Aes.Create();
            aes.Key = rsa.Decrypt(Convert.FromBase64String(lines[0].Trim()), RSAEncryptionPadding.OaepSHA256);
            aes.IV = Convert.FromBase64String(lines[1].Trim());
            var data = aes.DecryptCbc(Convert.FromBase64String(lines[2].Trim()), aes.IV);
            return Encoding.UTF8.GetString(data);
        }
    }
}
