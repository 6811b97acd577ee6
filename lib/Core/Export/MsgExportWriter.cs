/*
 * Builds an Outlook message from a parsed MIME message with MsgKit and saves it to the path given
 * at construction. The MIME headers, both bodies, the attachments and the inline parts are all
 * copied into it.
 */
using System.IO;
using System.Linq;
using MimeKit;
using MsgKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>Writes one message as an Outlook .msg file.</summary>
    internal sealed class MsgExportWriter : ExportFileWriter
    {
        private readonly string _path;

        public MsgExportWriter(string path)
        {
            _path = path;
        }

        public override void Add(byte[] raw, MimeMessage message)
        {
            var from = message.From.Mailboxes.FirstOrDefault();
            // The Sender header, or else the first From mailbox, becomes the sender, and From is
            // the represented address. A missing mailbox becomes empty strings.
            var sender = message.Sender ?? from;
            using (var email = new Email(
                       new Sender(sender?.Address ?? string.Empty, sender?.Name ?? string.Empty),
                       new Representing(from?.Address ?? string.Empty, from?.Name ?? string.Empty),
                       message.Subject ?? string.Empty))
            {
                foreach (var to in message.To.Mailboxes)
                    email.Recipients.AddTo(to.Address, to.Name ?? string.Empty);
                foreach (var cc in message.Cc.Mailboxes)
                    email.Recipients.AddCc(cc.Address, cc.Name ?? string.Empty);
                // SentOn stays unset when Date is DateTimeOffset.MinValue.
                if (message.Date != System.DateTimeOffset.MinValue)
                    email.SentOn = message.Date.UtcDateTime;
                email.BodyText = BodyAsText(message);
                email.BodyHtml = message.HtmlBody;

                // MsgKit refuses two attachments of the same name. The inline parts keep their
                // Content-Id, which the HTML body's cid: links name.
                var names = new ExportNames();
                // Parts without attachment disposition are passed as inline.
                foreach (var attachment in message.Attachments.Concat(InlineParts(message)))
                {
                    var name = AttachmentName(attachment);
                    var content = new MemoryStream();
                    WriteAttachment(attachment, content);
                    // Rewound so MsgKit reads the copied content from its start rather than from
                    // the end.
                    content.Position = 0;
                    email.Attachments.Add(content, names.Next(Path.GetFileNameWithoutExtension(name), Path.GetExtension(name)),
                        -1, !attachment.IsAttachment, attachment.ContentId);
                }
                email.Save(_path);
            }
        }
    }
}
