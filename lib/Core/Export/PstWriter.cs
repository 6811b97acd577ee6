/*
 * Turns MimeKit messages into PST nodes and writes the message store around them. AddFolder only
 * records a folder and its NID. AddMessage builds the message's property context, recipient table,
 * attachment nodes and attachment table at once, hands the node to the file under the folder's NID
 * and keeps the contents-table cells in the folder. Dispose then writes the store, name map,
 * templates and every folder with its three tables, sets the next free index for each NID type and
 * finishes the file. NIDs come from four counters, each shifted left 5 bits with the NID type in
 * the low bits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Writes a Unicode PST (or OST) file from [MS-PST]: the exported mailbox folders become
    /// folders under the top of the personal folders.
    /// </summary>
    /// <remarks>
    /// Messages go to the file as they are added (only their contents-table rows stay in memory);
    /// the folders, the mandatory nodes of the messaging layer ([MS-PST] 2.7) and the NDB
    /// structures are written when the writer is disposed.
    /// </remarks>
    internal sealed class PstWriter : IDisposable
    {
        /// <summary>
        /// Fixed NIDs of the root and the four folders that WriteStore creates; user folder NIDs
        /// are numbered after NidDeleted.
        /// </summary>
        private const uint NidRoot = 0x122, NidIpm = 0x8022, NidSearchRoot = 0x8042, NidSpam = 0x8062, NidDeleted = 0x8082;
        private const uint TagDisplayName = 0x3001001F, TagContentCount = 0x36020003, TagUnreadCount = 0x36030003;
        private const uint TagSubfolders = 0x360A000B, TagContainerClass = 0x3613001F;

        /// <summary>
        /// TableContext adds the row ID and row version columns to each of these column sets.
        /// </summary>
        private static readonly uint[] HierarchyColumns =
        {
            0x0E300003, 0x0E330014, 0x0E340102, 0x0E380003, TagDisplayName, TagContentCount, TagUnreadCount,
            TagSubfolders, TagContainerClass, 0x66350003, 0x66360003,
        };

        private static readonly uint[] ContentsColumns =
        {
            0x00170003, 0x001A001F, 0x00360003, 0x0037001F, 0x00390040, 0x0042001F, 0x0057000B, 0x0058000B,
            0x0070001F, 0x00710102, 0x0E03001F, 0x0E04001F, 0x0E060040, 0x0E070003, 0x0E080003, 0x0E170003,
            0x0E300003, 0x0E330014, 0x0E340102, 0x0E380003, 0x0E3C0102, 0x0E3D0102, 0x10970003, 0x30080040,
            0x65C60003,
        };

        private static readonly uint[] AssociatedColumns = { 0x001A001F, 0x0E070003, 0x0E170003, TagDisplayName };

        private static readonly uint[] RecipientColumns =
        {
            0x0C150003, 0x0E0F000B, 0x0FF90102, 0x0FFE0003, 0x0FFF0102, TagDisplayName, 0x3002001F, 0x3003001F,
            0x300B0102, 0x39000003, 0x39FF001F, 0x3A40000B, 0x39FE001F,
        };

        private static readonly uint[] AttachmentColumns = { 0x0E200003, 0x3704001F, 0x37050003, 0x370B0003, 0x3707001F };

        private readonly PstFile _file;
        private readonly bool _isOst;
        private readonly string _storeName;
        /// <summary>
        /// Random 16-byte store key, used as a store property and inside every entry ID.
        /// </summary>
        private readonly byte[] _storeUid = Guid.NewGuid().ToByteArray();
        private readonly List<PstFolder> _folders = new List<PstFolder>();
        /// <summary>
        /// Last index used for folders; it starts at NidDeleted's index 0x404, so the first user
        /// folder is (0x405 &lt;&lt; 5) | 2 = 0x80A2.
        /// </summary>
        private uint _lastFolder = NidDeleted >> 5;
        /// <summary>
        /// The first message NID is (0x10001 &lt;&lt; 5) | 4 = 0x200024.
        /// </summary>
        private uint _lastMessage = 0x10000;
        /// <summary>
        /// The first attachment NID is 0x8025.
        /// </summary>
        private uint _lastAttachment = 0x400;
        /// <summary>
        /// The first LTP subnode NID is 0x803F.
        /// </summary>
        private uint _lastLtp = 0x400;
        /// <summary>
        /// Counted only for the Length estimate.
        /// </summary>
        private int _messages;
        private bool _finished;

        /// <summary>Creates the file; the message store and its mandatory folders follow on Dispose.</summary>
        public PstWriter(string path, bool isOst)
        {
            _file = new PstFile(path);
            _isOst = isOst;
            // The store's display name is the file name without its extension.
            _storeName = Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>Adds a folder under the top of the personal folders and returns its handle.</summary>
        public PstFolder AddFolder(string displayName)
        {
            // Only recorded here; its property context and tables are written in WriteStore, so it
            // can take messages until Dispose.
            var folder = new PstFolder { Name = displayName, Nid = (++_lastFolder << 5) | 2 };
            _folders.Add(folder);
            return folder;
        }

        /// <summary>Adds the message, with its recipients, bodies and attachments, to the folder.</summary>
        public void AddMessage(PstFolder folder, MimeMessage message)
        {
            var node = new PstNode { Nid = (++_lastMessage << 5) | 4 };
            var from = message.From.Mailboxes.FirstOrDefault();
            // Sender falls back to the first From mailbox; both may be null.
            var sender = message.Sender ?? from;
            var recipients = new List<(uint, List<PstProp>)>();
            // Display names per recipient type, later joined with "; " into the message's summary
            // strings.
            var names = new Dictionary<int, List<string>> { [1] = new List<string>(), [2] = new List<string>(), [3] = new List<string>() };
            // The type is 1 for To, 2 for Cc and 3 for Bcc; row IDs run 0, 1, 2 and so on across
            // all three lists.
            foreach (var (list, type) in new[] { (message.To, 1), (message.Cc, 2), (message.Bcc, 3) })
            {
                foreach (var box in list.Mailboxes)
                {
                    // An empty name falls back to the address.
                    string name = string.IsNullOrEmpty(box.Name) ? box.Address : box.Name;
                    names[type].Add(name);
                    recipients.Add(((uint)recipients.Count, new List<PstProp>
                    {
                        PstProp.Int(0x0C150003, type), PstProp.Text(TagDisplayName, name), PstProp.Text(0x3002001F, "SMTP"),
                        PstProp.Text(0x3003001F, box.Address), PstProp.Text(0x39FE001F, box.Address),
                        PstProp.Text(0x39FF001F, name), PstProp.Int(0x0FFE0003, 6), PstProp.Int(0x39000003, 0),
                    }));
                }
            }
            // Always written, even when empty, under the same NID 0x692 that WriteStore gives the
            // recipient template table.
            var recipientTable = new PstNode { Nid = 0x692 };
            PstHeap.TableContext(recipientTable, RecipientColumns, recipients, NextLtp);
            node.Subnodes.Add(recipientTable);

            long size = 0;
            var attachments = new List<(uint, List<PstProp>)>();
            foreach (var (name, mimeType, contentId, data) in Attachments(message))
            {
                // Each attachment is its own subnode with a property context; large data goes into
                // a subnode of that attachment node.
                var attachment = new PstNode { Nid = (++_lastAttachment << 5) | 5 };
                var props = new List<PstProp>
                {
                    PstProp.Int(0x37050003, 1), PstProp.Text(0x3704001F, name), PstProp.Text(0x3707001F, name),
                    PstProp.Text(TagDisplayName, name), new PstProp(0x37010102, data), PstProp.Int(0x0E200003, data.Length),
                    PstProp.Text(0x370E001F, mimeType), PstProp.Int(0x370B0003, -1),
                };
                if (!string.IsNullOrEmpty(contentId))
                    props.Add(PstProp.Text(0x3712001F, contentId));
                PstHeap.PropertyContext(attachment, props, NextLtp);
                node.Subnodes.Add(attachment);
                // The table row is keyed by the attachment's NID and keeps only the properties
                // whose tags are attachment columns.
                attachments.Add((attachment.Nid, props.Where(p => AttachmentColumns.Contains(p.Tag)).ToList()));
                size += data.Length;
            }
            if (attachments.Count > 0)
            {
                var attachmentTable = new PstNode { Nid = 0x671 };
                PstHeap.TableContext(attachmentTable, AttachmentColumns, attachments, NextLtp);
                node.Subnodes.Add(attachmentTable);
            }

            // The cells the folder's contents table shows come first; the rest only live on the message.
            var cells = new List<PstProp>
            {
                PstProp.Text(0x001A001F, "IPM.Note"), PstProp.Text(0x0037001F, message.Subject ?? ""),
                PstProp.Text(0x0070001F, message.Subject ?? ""), PstProp.Int(0x00170003, (int)message.Importance),
                PstProp.Int(0x00360003, 0), PstProp.Int(0x0E070003, 0x1 | (attachments.Count > 0 ? 0x10 : 0)),
                PstProp.Text(0x0E04001F, string.Join("; ", names[1])), PstProp.Text(0x0E03001F, string.Join("; ", names[2])),
            };
            // The author name falls back to the address. Time cells are added only for years after
            // 1601, because ToFileTimeUtc cannot represent earlier ones.
            if (from != null)
                cells.Add(PstProp.Text(0x0042001F, string.IsNullOrEmpty(from.Name) ? from.Address : from.Name));
            if (message.Date.Year > 1601)
            {
                var date = message.Date.UtcDateTime;
                cells.AddRange(new[] { PstProp.Time(0x00390040, date), PstProp.Time(0x0E060040, date), PstProp.Time(0x30080040, date) });
            }
            // The Bcc names and the properties below stay off the contents table.
            var rest = new List<PstProp> { PstProp.Text(0x0E02001F, string.Join("; ", names[3])), PstProp.Int(0x3FDE0003, 65001) };
            if (from != null)
                rest.AddRange(new[] { PstProp.Text(0x0065001F, from.Address), PstProp.Text(0x0064001F, "SMTP"), PstProp.Text(0x5D02001F, from.Address) });
            if (sender != null)
            {
                rest.AddRange(new[]
                {
                    PstProp.Text(0x0C1A001F, string.IsNullOrEmpty(sender.Name) ? sender.Address : sender.Name),
                    PstProp.Text(0x0C1F001F, sender.Address), PstProp.Text(0x0C1E001F, "SMTP"), PstProp.Text(0x5D01001F, sender.Address),
                });
            }
            if (message.Date.Year > 1601)
                rest.Add(PstProp.Time(0x30070040, message.Date.UtcDateTime));
            if (!string.IsNullOrEmpty(message.MessageId))
                rest.Add(PstProp.Text(0x1035001F, "<" + message.MessageId + ">"));
            if (message.TextBody != null)
                rest.Add(PstProp.Text(0x1000001F, message.TextBody));
            if (message.HtmlBody != null)
                rest.Add(new PstProp(0x10130102, Encoding.UTF8.GetBytes(message.HtmlBody)));
            // Attachment bytes plus each property value's length; the size cell added next is not
            // counted, and it is capped at int.MaxValue.
            size += cells.Concat(rest).Sum(p => (long)p.Value.Length);
            cells.Add(PstProp.Int(0x0E080003, (int)Math.Min(size, int.MaxValue)));

            // The same cells list becomes the folder's contents row, so only those properties stay
            // in memory after the message is written.
            PstHeap.PropertyContext(node, cells.Concat(rest), NextLtp);
            // The node is written now under the folder's NID, though the folder node itself is
            // written only on Dispose.
            _file.AddNode(node, folder.Nid);
            folder.Rows.Add((node.Nid, cells));
            _messages++;
        }

        /// <summary>The size the file would have if it were finished now, for splitting.</summary>
        public long Length => _file.Position + _file.BlockCount * 40L + _messages * 600L + (_folders.Count + 5) * 8192L + 254 * 1024;

        /// <summary>Finishes the file: trees, maps and header.</summary>
        public void Dispose()
        {
            // The flag is set before writing, so a second Dispose does nothing, even after a
            // failure; the file is closed either way.
            if (_finished)
                return;
            _finished = true;
            try
            {
                WriteStore();
                // Next free index per NID type, indexed by the type bits and 0x400 by default.
                // Types 2 and 0x0D to 0x0F share the folder counter because WriteFolder builds
                // table NIDs from the folder's index.
                var rgnid = Enumerable.Repeat(0x400u, 32).ToArray();
                rgnid[3] = 0x4000;
                rgnid[8] = 0x8000;
                rgnid[2] = rgnid[0x0D] = rgnid[0x0E] = rgnid[0x0F] = _lastFolder + 1;
                rgnid[4] = _lastMessage + 1;
                rgnid[5] = _lastAttachment + 1;
                rgnid[0x1F] = _lastLtp + 1;
                _file.Finish(_isOst, rgnid);
            }
            finally
            {
                _file.Dispose();
            }
        }

        /// <summary>
        /// Type bits 0x1F keep these NIDs apart from HIDs, whose low 5 bits are zero.
        /// </summary>
        private uint NextLtp() => (++_lastLtp << 5) | 0x1F;

        /// <summary>The message store, the named property map, the folders of a minimum PST and the
        /// templates, queues and lists the spec makes mandatory.</summary>
        private void WriteStore()
        {
            // The three entry IDs point at the top, Deleted Items and search root folders.
            var store = new PstNode { Nid = 0x21 };
            PstHeap.PropertyContext(store, new[]
            {
                new PstProp(0x0FF90102, _storeUid), PstProp.Text(TagDisplayName, _storeName),
                new PstProp(0x35E00102, EntryId(NidIpm)), new PstProp(0x35E30102, EntryId(NidDeleted)),
                new PstProp(0x35E70102, EntryId(NidSearchRoot)), PstProp.Int(0x35DF0003, 0x89),
            }, NextLtp);
            _file.AddNode(store, 0);

            // Named property map node with three empty binary values.
            var names = new PstNode { Nid = 0x61 };
            PstHeap.PropertyContext(names, new[]
            {
                PstProp.Int(0x00010003, 251), new PstProp(0x00020102, new byte[0]),
                new PstProp(0x00030102, new byte[0]), new PstProp(0x00040102, new byte[0]),
            }, NextLtp);
            _file.AddNode(names, 0);

            // Empty property contexts under these three NIDs.
            foreach (uint nid in new uint[] { 0xA1, 0xC1, 0x2A1 })
            {
                var template = new PstNode { Nid = nid };
                PstHeap.PropertyContext(template, new PstProp[0], NextLtp);
                _file.AddNode(template, 0);
            }
            foreach (uint nid in new uint[] { 0x1E1, 0x201, 0x241, 0x261, 0x281, 0x2E1, 0x301, 0x321 })
                _file.AddNode(new PstNode { Nid = nid }, 0); // empty queues and lists
            // Empty template tables, one for each column set.
            foreach (var (nid, columns) in new[]
            {
                (0x60Du, HierarchyColumns), (0x60Eu, ContentsColumns), (0x60Fu, AssociatedColumns),
                (0x610u, ContentsColumns), (0x671u, AttachmentColumns), (0x692u, RecipientColumns),
            })
                AddTable(nid, columns, new List<(uint, List<PstProp>)>());

            var none = new List<PstFolder>();
            var deleted = new PstFolder { Name = "Deleted Items", Nid = NidDeleted };
            var top = new PstFolder { Name = "Top of Personal Folders", Nid = NidIpm };
            var search = new PstFolder { Name = "Search Root", Nid = NidSearchRoot };
            var spam = new PstFolder { Name = "SPAM Search Folder 2", Nid = NidSpam };
            // The root is its own parent and has an empty name; its children are the top, search
            // and spam folders.
            WriteFolder(new PstFolder { Name = "", Nid = NidRoot }, NidRoot, null, new List<PstFolder> { top, search, spam });
            // The top folder holds Deleted Items and every user folder, in AddFolder order.
            WriteFolder(top, NidRoot, null, new[] { deleted }.Concat(_folders).ToList());
            WriteFolder(search, NidRoot, null, none);
            WriteFolder(spam, NidRoot, null, none);
            WriteFolder(deleted, NidIpm, null, none);
            // User folders get the IPF.Note class and have NidIpm as their parent.
            foreach (var folder in _folders)
                WriteFolder(folder, NidIpm, "IPF.Note", none);
        }

        /// <summary>A folder is a property context and three tables sharing its NID index: the
        /// hierarchy of its subfolders, its contents and its (empty) associated contents.</summary>
        private void WriteFolder(PstFolder folder, uint parent, string containerClass, List<PstFolder> children)
        {
            var node = new PstNode { Nid = folder.Nid };
            // The subfolder flag is set only when children are given.
            PstHeap.PropertyContext(node, FolderProps(folder, children.Count > 0, containerClass), NextLtp);
            _file.AddNode(node, parent);
            // Table NIDs reuse the folder's index with types 0x0D, 0x0E and 0x0F: for NidIpm
            // 0x8022 they are 0x802D, 0x802E and 0x802F.
            uint index = folder.Nid & ~0x1Fu;
            // Only child NIDs above NidDeleted, which are the user folders, get the IPF.Note
            // class.
            var rows = children.Select(c => (c.Nid, FolderProps(c, false, c.Nid > NidDeleted ? "IPF.Note" : null))).ToList();
            AddTable(index | 0x0D, HierarchyColumns, rows);
            // Contents rows are the cells kept by AddMessage; the fixed folders have none.
            AddTable(index | 0x0E, ContentsColumns, folder.Rows);
            AddTable(index | 0x0F, AssociatedColumns, new List<(uint, List<PstProp>)>());
        }

        private static List<PstProp> FolderProps(PstFolder folder, bool hasSubfolders, string containerClass)
        {
            // The content count is the number of messages added, and the unread count is always 0.
            var props = new List<PstProp>
            {
                PstProp.Text(TagDisplayName, folder.Name), PstProp.Int(TagContentCount, folder.Rows.Count),
                PstProp.Int(TagUnreadCount, 0), PstProp.Bool(TagSubfolders, hasSubfolders),
            };
            if (containerClass != null)
                props.Add(PstProp.Text(TagContainerClass, containerClass));
            return props;
        }

        private void AddTable(uint nid, uint[] columns, List<(uint, List<PstProp>)> rows)
        {
            var node = new PstNode { Nid = nid };
            PstHeap.TableContext(node, columns, rows, NextLtp);
            // Tables are added with parent 0.
            _file.AddNode(node, 0);
        }

        /// <summary>An entry ID of this store: 4 flag bytes, the store's record key, the NID.</summary>
        private byte[] EntryId(uint nid)
        {
            // Bytes 0 to 3 stay zero, 4 to 19 hold the store key and 20 to 23 the NID.
            var id = new byte[24];
            _storeUid.CopyTo(id, 4);
            PstFile.Put32(id, 20, nid);
            return id;
        }

        /// <summary>Every part but the text and HTML bodies, inline images included so that the
        /// HTML's cid: links resolve.</summary>
        private static List<(string Name, string MimeType, string ContentId, byte[] Data)> Attachments(MimeMessage message)
        {
            var list = new List<(string, string, string, byte[])>();
            foreach (var entity in message.BodyParts)
            {
                // Plain or HTML text parts not marked as attachments are the bodies and are
                // skipped; text parts marked as attachments are kept.
                if (entity is TextPart text && !entity.IsAttachment && (text.IsPlain || text.IsHtml))
                    continue;
                // The name comes from Content-Disposition, then Content-Type; without one,
                // embedded messages use the subject plus .eml, and other parts "attachment" with
                // their 1-based position.
                string name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
                using (var data = new MemoryStream())
                {
                    if (entity is MessagePart embedded)
                    {
                        // An embedded message is serialized whole.
                        embedded.Message.WriteTo(data);
                        name = name ?? (embedded.Message.Subject ?? "message") + ".eml";
                    }
                    else if (entity is MimePart part && part.Content != null)
                        part.Content.DecodeTo(data);
                    list.Add((name ?? "attachment" + (list.Count + 1), entity.ContentType.MimeType, entity.ContentId, data.ToArray()));
                }
            }
            return list;
        }
    }

    /// <summary>A folder under the top of the personal folders, with the contents-table rows of its messages.</summary>
    internal sealed class PstFolder
    {
        internal string Name;
        internal uint Nid;
        /// <summary>
        /// Each row is a message NID with its contents-table cells, in the order the messages were
        /// added.
        /// </summary>
        internal readonly List<(uint, List<PstProp>)> Rows = new List<(uint, List<PstProp>)>();
    }
}
