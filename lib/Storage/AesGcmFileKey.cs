using System;
using System.IO;
using System.Security.Cryptography;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// AES-256-GCM with a key kept in a file. GCM is used because it authenticates: data read
    /// with another key, or altered, fails instead of decrypting to wrong bytes.
    /// </summary>
    internal static class AesGcmFileKey
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        // One lock for every key file, so two services starting at once (parallel backups) do
        // not each make a key and leave files encrypted with the one that was overwritten.
        private static readonly object _keyLock = new object();

        /// <summary>The 256-bit key in the file, made (with its folder) when there is none.</summary>
        public static byte[] LoadOrCreateKey(string keyFilePath)
        {
            lock (_keyLock)
            {
                if (File.Exists(keyFilePath))
                {
                    var existing = File.ReadAllBytes(keyFilePath);
                    if (existing.Length != 32)
                        throw new CryptographicException($"The key file {keyFilePath} is not a 256-bit key.");
                    return existing;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(keyFilePath));
                var key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(keyFilePath, key);
                return key;
            }
        }

        /// <summary>Returns nonce, tag and ciphertext in one array.</summary>
        public static byte[] Encrypt(byte[] key, byte[] plain)
        {
            var output = new byte[NonceSize + TagSize + plain.Length];
            var nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(key, TagSize))
                aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
            return output;
        }

        /// <summary>Throws a CryptographicException for another key or altered data.</summary>
        public static byte[] Decrypt(byte[] key, byte[] sealedData)
        {
            if (sealedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The encrypted data is truncated.");

            var plain = new byte[sealedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(key, TagSize))
                aes.Decrypt(sealedData.AsSpan(0, NonceSize), sealedData.AsSpan(NonceSize + TagSize),
                    sealedData.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }
    }
}
