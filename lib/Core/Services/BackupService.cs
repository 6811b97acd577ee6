using System;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Services
{
    public class BackupService
    {
        public Task<Result<BackupJob>> RunAsync(BackupOptions options, string password, IProgress<BackupProgressInfo> progress, CancellationToken token)
            => throw new NotImplementedException();
    }
}
