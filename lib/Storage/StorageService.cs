using System;
using System.Threading;
using System.Threading.Tasks;

namespace ImapBackupTool.Storage
{
    public class StorageService
    {
        public StorageService(string destinationPath, bool useCompression, bool useEncryption, string encryptionKeyStoragePath)
            => throw new NotImplementedException();
        public string GetEmailsRoot(string accountId) => throw new NotImplementedException();

        /// <summary>
        /// Stores the raw message as one file in the IMAP folder's subfolder under GetEmailsRoot
        /// (compressed and encrypted as configured) and returns the file's full path.
        /// </summary>
        internal Task<string> SaveMessageAsync(string accountId, string folder, string fileStem, byte[] rawMessage, CancellationToken token)
            => throw new NotImplementedException();

        /// <summary>Reads a stored file back to the raw message bytes.</summary>
        internal Task<byte[]> ReadMessageAsync(string filePath, CancellationToken token) => throw new NotImplementedException();
    }
}
