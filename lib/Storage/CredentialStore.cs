/*
 * Stores one encrypted password per account in a JSON dictionary whose keys are normalised account
 * ids and whose values are base64 text of AesGcmFileKey's nonce, tag and ciphertext. Every public
 * call takes the same lock, reads the whole file, and for changes rewrites it whole, so concurrent
 * callers never interleave a read with a write. The key comes from AesGcmFileKey.LoadOrCreateKey,
 * which creates it on first use, so the store file can be decrypted only with the key file written
 * beside it. Saving and loading report problems as Result values, while deleting and the presence
 * check let file errors escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using Newtonsoft.Json;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// Saved account passwords: one JSON file in the config folder whose values are encrypted
    /// with AES-GCM under a key file kept beside it. Portable, so it works the same on every
    /// system the library runs on.
    /// </summary>
    public static class CredentialStore
    {
        private const string StoreFileName = "credentials.json";
        private const string KeyFileName = "credentials.key";

        // Views save and load from background tasks; the file is read and rewritten whole.
        private static readonly object _lock = new object();

        // The paths are read on every call, so a moved config folder (tests) is followed.
        private static string StorePath => Path.Combine(AppSettings.ConfigFolder, StoreFileName);
        private static string KeyPath => Path.Combine(AppSettings.ConfigFolder, KeyFileName);

        public static Result SavePassword(string accountId, string password)
        {
            // Blank ids are refused before the files are touched, as in every public call here.
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("No account was given to save the password for.");

            try
            {
                lock (_lock)
                {
                    var entries = ReadEntries();
                    // A null password is saved as an empty string. Each call draws a fresh nonce,
                    // so saving the same password twice stores different text.
                    var sealedData = AesGcmFileKey.Encrypt(AesGcmFileKey.LoadOrCreateKey(KeyPath),
                        Encoding.UTF8.GetBytes(password ?? string.Empty));
                    // Assigning by the normalised key replaces any earlier password for the same
                    // account; " Work " and "work" share one entry.
                    entries[Normalize(accountId)] = Convert.ToBase64String(sealedData);
                    WriteEntries(entries);
                }
                return Result.Success();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Saving a password failed.", ex);
                // Any failure, from file access to encryption, is logged and becomes a failed
                // Result.
                return Result.Fail("The password could not be saved: " + ex.Message);
            }
        }

        public static Result<string> LoadPassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result<string>.Fail("No account was given to load the password for.");

            try
            {
                lock (_lock)
                {
                    // A missing entry is an ordinary failed Result, not an exception.
                    if (!ReadEntries().TryGetValue(Normalize(accountId), out var stored))
                        return Result<string>.Fail($"No password is saved for {accountId.Trim()}.");

                    // If the key file was deleted, LoadOrCreateKey makes a new key and decrypting
                    // the old value throws, which the catch turns into a failed Result; invalid
                    // base64 fails the same way.
                    var plain = AesGcmFileKey.Decrypt(AesGcmFileKey.LoadOrCreateKey(KeyPath),
                        Convert.FromBase64String(stored));
                    return Result<string>.Success(Encoding.UTF8.GetString(plain));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Loading a password failed.", ex);
                return Result<string>.Fail("The saved password could not be read: " + ex.Message);
            }
        }

        public static void DeletePassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return;

            lock (_lock)
            {
                var entries = ReadEntries();
                // The file is rewritten only when an entry was removed, and the key file is left
                // as it is. Nothing is caught here, so an unreadable store throws to the caller.
                if (entries.Remove(Normalize(accountId)))
                    WriteEntries(entries);
            }
        }

        public static bool HasPassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return false;

            // Checks only that an entry exists, without decrypting, so it stays true even when the
            // value can no longer be decrypted.
            lock (_lock)
                return ReadEntries().ContainsKey(Normalize(accountId));
        }

        // Callers pass the same account as typed, trimmed or lower-cased.
        private static string Normalize(string accountId) => accountId.Trim().ToLowerInvariant();

        private static Dictionary<string, string> ReadEntries()
        {
            // A missing file, or one holding JSON null, reads as an empty dictionary; malformed
            // JSON throws.
            if (!File.Exists(StorePath))
                return new Dictionary<string, string>();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath))
                ?? new Dictionary<string, string>();
        }

        private static void WriteEntries(Dictionary<string, string> entries)
        {
            // Created first since the first save may come before anything else exists in the
            // folder.
            Directory.CreateDirectory(AppSettings.ConfigFolder);
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
        }
    }
}
