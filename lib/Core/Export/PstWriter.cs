using System;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Writes a Unicode PST (or OST) file from [MS-PST]: the exported mailbox folders become
    /// folders under the top of the personal folders.
    /// </summary>
    internal sealed class PstWriter : IDisposable
    {
        /// <summary>Creates the file with the message store and its mandatory folders.</summary>
        public PstWriter(string path, bool isOst) => throw new NotImplementedException();

        /// <summary>Adds a folder under the top of the personal folders and returns its handle.</summary>
        public PstFolder AddFolder(string displayName) => throw new NotImplementedException();

        /// <summary>Adds the message, with its recipients, bodies and attachments, to the folder.</summary>
        public void AddMessage(PstFolder folder, MimeMessage message) => throw new NotImplementedException();

        /// <summary>The size the file would have if it were finished now, for splitting.</summary>
        public long Length => throw new NotImplementedException();

        /// <summary>Finishes the file: trees, maps and header.</summary>
        public void Dispose() => throw new NotImplementedException();
    }

    internal sealed class PstFolder
    {
    }
}
