using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;

namespace ImapBackupTool.Core.Composition
{
    public static class BackupServiceFactory
    {
        /// <summary>A backup service that stores through these two; the caller owns and disposes them.</summary>
        public static BackupService Create(DatabaseService db, StorageService storage) => new BackupService(db, storage);
    }
}
