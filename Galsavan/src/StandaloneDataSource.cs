/*
 * Creates a machine-wide identifier once and returns the same one on later calls. On first call a
 * new GUID is signed with HMAC-SHA256 and written AES-encrypted under the shared application data
 * folder. Later calls decrypt that file, check the signature and return the stored GUID. Both keys
 * live in their own files, protected with DPAPI at machine scope. Keys must be loaded before the
 * ID file is read or written.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalvoVel;


public static class StandaloneDataSource
{
    public static string Password => "<password>";
}


public static class SecureHardwareIdManager
{
    /// <summary>
    /// Resolves to CommonApplicationData\GALRAVIO\&lt;product name&gt;, which is one location for
    /// all users of the machine.
    /// </summary>
    private static readonly string BasePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "GALRAVIO", Galsavan.App.ProductName);
    private static readonly string AesKeyFile = Path.Combine(BasePath, "secret.key");
    private static readonly string HmacKeyFile = Path.Combine(BasePath, "secret.hmac");
    private static readonly string HardwareIdFile = Path.Combine(BasePath, "hardware.id");

    public static string GetOrCreateHardwareId()
    {
        // The key files are written into this folder, so it must exist first; the call does
        // nothing if it already exists.
        Directory.CreateDirectory(BasePath);

        // Both branches need the keys. If a key file is missing while hardware.id remains, a new
        // key is generated and the old file can no longer be read or verified.
        byte[] aesKey = LoadOrCreateAesKey();
        byte[] hmacKey = LoadOrCreateHmacKey();

        if (File.Exists(HardwareIdFile))
        {
            var content = DecryptHardwareIdFile(aesKey, out var _);
            var lines = content.Split('\n');

            // The decrypted text has the form "ID=<guid>\nSIGNATURE=<base64>". The first line
            // holds the ID and the second the signature, each with its prefix removed.
            string id = lines[0].Trim().Replace("ID=", "");
            string signature = lines[1].Trim().Replace("SIGNATURE=", "");

            // A mismatch means the ID text or the HMAC key changed since the file was written.
            if (!VerifySignature(id, signature, hmacKey))
                throw new Exception("Ungültige Signatur in hardware.id");

            return id; // Rückgabe der GUID
        }
        else
        {
            string newId = Guid.NewGuid().ToString();
            string signature = Sign(newId, hmacKey);
            EncryptHardwareIdFile($"ID={newId}\nSIGNATURE={signature}", aesKey);

            return newId; // Rückgabe der neuen GUID
        }
    }

    private static byte[] LoadOrCreateAesKey()
    {
        if (File.Exists(AesKeyFile))
        {
            // Unprotecting with LocalMachine scope fails with a CryptographicException when the
            // file comes from another machine.
            return ProtectedData.Unprotect(File.ReadAllBytes(AesKeyFile), null, DataProtectionScope.LocalMachine);
        }
        else
        {
            using (var aes = Aes.Create())
            {
                // The size is set before GenerateKey so the key is 256 bits, or 32 bytes.
                aes.KeySize = 256;
                aes.GenerateKey();
                var encryptedKey = ProtectedData.Protect(aes.Key, null, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(AesKeyFile, encryptedKey);
                return aes.Key;
            }
        }
    }

    private static byte[] LoadOrCreateHmacKey()
    {
        if (File.Exists(HmacKeyFile))
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(HmacKeyFile), null, DataProtectionScope.LocalMachine);
        }
        else
        {
            byte[] rawKey = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(rawKey);
            }
            var encryptedKey = ProtectedData.Protect(rawKey, null, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(HmacKeyFile, encryptedKey);
            return rawKey;
        }
    }

    private static string Sign(string id, byte[] hmacKey)
    {
        using (var hmac = new HMACSHA256(hmacKey))
        {
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(id));
            // SHA-256 yields 32 bytes, which Base64 turns into 44 characters ending in one '='.
            return Convert.ToBase64String(hash);
        }
    }

    private static bool VerifySignature(string id, string signature, byte[] hmacKey)
    {
        var expectedSignature = Sign(id, hmacKey);
        return signature == expectedSignature;
    }

    /// <summary>
    /// The file holds a 16-byte IV followed by the ciphertext. Aes defaults to CBC with PKCS7
    /// padding, and each write gets a fresh IV.
    /// </summary>
    private static void EncryptHardwareIdFile(string content, byte[] key)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            aes.GenerateIV();

            byte[] iv = aes.IV;

            using (FileStream fs = new FileStream(HardwareIdFile, FileMode.Create))
            {
                fs.Write(iv, 0, iv.Length);
                using (var encryptor = aes.CreateEncryptor())
                using (var cryptoStream = new CryptoStream(fs, encryptor, CryptoStreamMode.Write))
                using (var writer = new StreamWriter(cryptoStream))
                {
                    // Disposing the writer flushes the CryptoStream, which writes the final padded
                    // block; the text is written as UTF-8.
                    writer.Write(content);
                }
            }
        }
    }

    private static string DecryptHardwareIdFile(byte[] key, out byte[] iv)
    {
        using (FileStream fs = new FileStream(HardwareIdFile, FileMode.Open))
        {
            // Reads back the 16-byte IV that EncryptHardwareIdFile placed at the start of the
            // file.
            iv = new byte[16];
            fs.Read(iv, 0, iv.Length);

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                using (var cryptoStream = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(cryptoStream))
                {
                    // With a wrong key, the padding check usually fails here with a
                    // CryptographicException.
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
