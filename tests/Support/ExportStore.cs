using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Storage;
using MimeKit;

namespace ImapBackupTool.Tests.Support
{
    /// <summary>
    /// Downloaded messages as a backup leaves them (files through StorageService, rows in the
    /// database's index), for the export tests.
    /// </summary>
    internal sealed class ExportStore
    {
        public const string AccountId = "acc-1";
        public const string Account = "bob@x.test";

        public readonly string Destination = TestEnvironment.NewTempFolder();
        public readonly DatabaseService Db = new DatabaseService(Path.Combine(TestEnvironment.NewTempFolder(), "index.db"));
        public readonly StorageService Storage;
        /// <summary>The raw bytes of every message stored under this store's destination.</summary>
        public readonly List<byte[]> Raw = new List<byte[]>();
        private int _uid;

        public ExportStore(bool compressAndEncrypt = false)
        {
            Storage = new StorageService(Destination, compressAndEncrypt, compressAndEncrypt, TestEnvironment.NewTempFolder());
        }

        public static MimeMessage Message(string subject, DateTime date, BodyBuilder body)
        {
            var message = new MimeMessage { Subject = subject, Date = new DateTimeOffset(date, TimeSpan.Zero), Body = body.ToMessageBody() };
            message.From.Add(new MailboxAddress("Alice", "alice@x.test"));
            message.To.Add(new MailboxAddress("Bob", Account));
            return message;
        }

        /// <summary>
        /// Stores and indexes the message under the next UID; another StorageService stands for a
        /// download to another destination, which shares the index.
        /// </summary>
        public async Task AddAsync(string folder, MimeMessage message, StorageService storage = null)
        {
            storage ??= Storage;
            var stream = new MemoryStream();
            message.WriteTo(stream);
            var raw = stream.ToArray();
            if (storage == Storage)
                Raw.Add(raw);
            var uid = ++_uid;
            var path = await storage.SaveMessageAsync(AccountId, folder, uid.ToString(), raw, CancellationToken.None);
            await Db.SaveStoredMessageAsync(new StoredMessage
            {
                AccountId = AccountId, Folder = folder, UidValidity = 1, Uid = uid, FilePath = path,
                Size = raw.Length, Date = message.Date.UtcDateTime
            });
        }
    }
}
