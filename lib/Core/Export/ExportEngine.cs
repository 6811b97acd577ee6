using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Storage;

namespace ImapBackupTool.Core.Export
{
    public class ExportOptions
    {
        public ExportLayoutMode LayoutMode { get; set; }
        public string AccountEmail { get; set; }
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();
        public List<string> SelectedFolderPaths { get; set; } = new List<string>();
    }

    public class ExportProgressInfo
    {
        public int PercentComplete { get; set; }
        public int FilesDone { get; set; }
        public int TotalFiles { get; set; }
        public string StatusMessage { get; set; }
    }

    public class ExportEngine
    {
        public ExportEngine(StorageService storage, DatabaseService db) => throw new NotImplementedException();
        public Task<Result> ExportAsync(string accountId, ExportFormat format, string destinationPath, ExportOptions options, IProgress<ExportProgressInfo> progress, CancellationToken token)
            => throw new NotImplementedException();
    }
}
