using System;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.IMAP
{
    public class ImapMergeService
    {
        public Task<ImapMergeResult> MergeAsync(ImapMergeOptions options, IProgress<ImapMergeProgress> progress, CancellationToken token)
            => throw new NotImplementedException();
    }
}
