using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Feeds PstWriter one mailbox folder, continuing in "name (2).pst", "name (3).pst", … when
    /// the next message would take the file past the split size.
    /// </summary>
    internal sealed class PstExportWriter : ExportFileWriter
    {
        private readonly string _basePath;
        private readonly bool _isOst;
        private readonly string _folderName;
        private readonly long _splitLimit;
        private PstWriter _writer;
        private PstFolder _folder;
        private int _messagesInFile;
        private int _part;

        /// <param name="splitLimit">The largest file size in bytes, or 0 for no splitting.</param>
        public PstExportWriter(string basePath, bool isOst, string folderName, long splitLimit)
        {
            _basePath = basePath;
            _isOst = isOst;
            _folderName = folderName;
            _splitLimit = splitLimit;
        }

        public override void Add(byte[] raw, MimeMessage message)
        {
            // A file always takes at least one message, so a message larger than the limit still
            // gets exported.
            if (_writer != null && _splitLimit > 0 && _messagesInFile > 0 && _writer.Length + raw.Length > _splitLimit)
            {
                _writer.Dispose();
                _writer = null;
            }
            if (_writer == null)
            {
                _part++;
                var path = _basePath + (_part > 1 ? $" ({_part})" : string.Empty) + (_isOst ? ".ost" : ".pst");
                _writer = new PstWriter(path, _isOst);
                _folder = _writer.AddFolder(_folderName);
                _messagesInFile = 0;
            }
            _writer.AddMessage(_folder, message);
            _messagesInFile++;
        }

        public override void Dispose() => _writer?.Dispose();
    }
}
