using System.IO;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>Writes the message exactly as the server sent it.</summary>
    internal sealed class EmlExportWriter : ExportFileWriter
    {
        private readonly string _path;

        public EmlExportWriter(string path)
        {
            _path = path;
        }

        public override void Add(byte[] raw, MimeMessage message) => File.WriteAllBytes(_path, raw);
    }
}
