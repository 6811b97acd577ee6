using System;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;

namespace ImapBackupTool.Core.Composition
{
    public static class BackupServiceFactory
    {
        public static BackupService Create(DatabaseService db, StorageService storage) => throw new NotImplementedException();
    }
}
