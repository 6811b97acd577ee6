using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// Keeps each downloaded message as one file under the destination, so backup can resume
    /// and the export can convert them later.
    /// </summary>
    public class StorageService
    {
        /// <summary>
        /// The folder under the destination that holds the downloaded messages. The export writes
        /// destination/&lt;account email&gt;/, so the downloads live apart from that.
        /// </summary>
        private const string EmailsFolderName = ".emails";
        private const string KeyFileName = "storage.key";

        // The characters Windows forbids in names; replaced on every system so a backup folder
        // copied between systems keeps its names.
        private static readonly char[] _unsafeChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

        private readonly string _destinationPath;
        private readonly bool _useCompression;
        private readonly bool _useEncryption;
        private readonly string _keyFilePath;
        private byte[] _key;

        public StorageService(string destinationPath, bool useCompression, bool useEncryption, string encryptionKeyStoragePath)
        {
            _destinationPath = destinationPath;
            _useCompression = useCompression;
            _useEncryption = useEncryption;
            var keyFolder = string.IsNullOrWhiteSpace(encryptionKeyStoragePath)
                ? AppSettings.DefaultEncryptionKeyStoragePath
                : encryptionKeyStoragePath;
            _keyFilePath = Path.Combine(keyFolder, KeyFileName);
        }

        public string GetEmailsRoot(string accountId)
            => Path.Combine(_destinationPath, EmailsFolderName, SafeName(accountId));

        /// <summary>
        /// Whether an index row's file is one of this destination's downloads and still there, as
        /// backup and export both ask. Paths compare case-blind, as Windows paths do, so a
        /// destination typed in other letter case is the same one to both.
        /// </summary>
        internal bool HoldsFile(string accountId, string filePath)
        {
            var root = Path.GetFullPath(GetEmailsRoot(accountId)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return !string.IsNullOrEmpty(filePath)
                   && Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase)
                   && File.Exists(filePath);
        }

        /// <summary>
        /// Stores the raw message as one file in the IMAP folder's subfolder under GetEmailsRoot
        /// (compressed and encrypted as configured) and returns the file's full path.
        /// </summary>
        internal async Task<string> SaveMessageAsync(string accountId, string folder, string fileStem, byte[] rawMessage, CancellationToken token)
        {
            // Each level of the folder path becomes a subfolder, so "A/B" and "A_B" stay apart.
            var folderPath = Path.Combine((folder ?? string.Empty).Split('/').Select(SafeName).ToArray());
            var directory = Path.Combine(GetEmailsRoot(accountId), folderPath);
            Directory.CreateDirectory(directory);

            var data = rawMessage;
            var name = SafeName(fileStem) + ".eml";
            if (_useCompression)
            {
                data = Gzip(data);
                name += ".gz";
            }
            if (_useEncryption)
            {
                data = AesGcmFileKey.Encrypt(GetKey(), data);
                name += ".enc";
            }

            // Written under a name that does not match "*.eml*" and then renamed, so a stopped
            // backup never leaves a half-written message for the export to find.
            var path = Path.Combine(directory, name);
            var partialPath = Path.Combine(directory, SafeName(fileStem) + ".partial");
            await File.WriteAllBytesAsync(partialPath, data, token).ConfigureAwait(false);
            File.Move(partialPath, path, true);
            return path;
        }

        /// <summary>Reads a stored file back to the raw message bytes.</summary>
        internal async Task<byte[]> ReadMessageAsync(string filePath, CancellationToken token)
        {
            var data = await File.ReadAllBytesAsync(filePath, token).ConfigureAwait(false);
            var name = filePath;
            // The extensions, not the current settings, tell how the file was written: the user
            // may have changed the settings since.
            if (name.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
            {
                data = AesGcmFileKey.Decrypt(GetKey(), data);
                name = name.Substring(0, name.Length - 4);
            }
            if (name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                data = Gunzip(data);
            return data;
        }

        private byte[] GetKey() => _key ??= AesGcmFileKey.LoadOrCreateKey(_keyFilePath);

        /// <summary>
        /// A single file or folder name for the text. When characters had to be replaced, a short
        /// hash of the original is added, so two names that differ only there stay apart.
        /// </summary>
        private static string SafeName(string text)
        {
            text ??= string.Empty;
            var safe = new string(text.Select(c => Array.IndexOf(_unsafeChars, c) >= 0 || char.IsControl(c) ? '_' : c).ToArray())
                .TrimEnd('.', ' ');
            if (safe == text && safe.Length > 0)
                return safe;

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return (safe.Length == 0 ? "_" : safe) + "~" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
        }

        private static byte[] Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                    gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        private static byte[] Gunzip(byte[] data)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
