using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Text;
using MimeKit.Utils;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// One output of an export: the engine makes one per message or one per folder, adds the
    /// messages in order and disposes it to finish the file.
    /// </summary>
    internal abstract class ExportFileWriter : IDisposable
    {
        // Elements that start a new line in the text made from an HTML body.
        private static readonly HashSet<HtmlTagId> BlockTags = new HashSet<HtmlTagId>
        {
            HtmlTagId.P, HtmlTagId.Div, HtmlTagId.TR, HtmlTagId.LI, HtmlTagId.Table, HtmlTagId.BlockQuote,
            HtmlTagId.Pre, HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6,
            HtmlTagId.UL, HtmlTagId.OL, HtmlTagId.HR
        };

        public abstract void Add(byte[] raw, MimeMessage message);

        public virtual void Dispose() { }

        protected static string FormatDate(MimeMessage message)
            => message.Date == DateTimeOffset.MinValue ? string.Empty : DateUtils.FormatDate(message.Date);

        /// <summary>The text body, or the HTML body as text when the message has only HTML.</summary>
        protected static string BodyAsText(MimeMessage message)
        {
            var text = message.TextBody;
            if (text != null)
                return text;
            var html = message.HtmlBody;
            return html == null ? string.Empty : HtmlToText(html);
        }

        /// <summary>
        /// The HTML's visible text: blanks collapsed as a browser does, line breaks at &lt;br&gt;
        /// and block elements, scripts and styles left out.
        /// </summary>
        private static string HtmlToText(string html)
        {
            var sb = new StringBuilder();
            int hidden = 0;
            using (var reader = new StringReader(html))
            {
                var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true };
                while (tokenizer.ReadNextToken(out var token))
                {
                    if (token is HtmlTagToken tag)
                    {
                        if (tag.Id == HtmlTagId.Script || tag.Id == HtmlTagId.Style || tag.Id == HtmlTagId.Head)
                            hidden = Math.Max(0, hidden + (tag.IsEndTag ? -1 : tag.IsEmptyElement ? 0 : 1));
                        else if (tag.Id == HtmlTagId.Br || (BlockTags.Contains(tag.Id) && sb.Length > 0 && sb[sb.Length - 1] != '\n'))
                            sb.Append('\n');
                    }
                    else if (token.Kind == HtmlTokenKind.Data && hidden == 0)
                    {
                        foreach (var c in ((HtmlDataToken)token).Data)
                        {
                            bool blank = char.IsWhiteSpace(c) && c != '\u00A0';
                            if (!blank)
                                sb.Append(c);
                            else if (sb.Length > 0 && sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '\n')
                                sb.Append(' ');
                        }
                    }
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The parts shown inside the HTML body, such as a logo, which its cid: links name by
        /// Content-Id; they are not among the message's attachments.
        /// </summary>
        protected static IEnumerable<MimeEntity> InlineParts(MimeMessage message)
            => message.BodyParts.Where(p => p.ContentId != null && !p.IsAttachment && !(p is TextPart));

        internal static string AttachmentName(MimeEntity attachment)
        {
            string name = null;
            if (attachment is MimePart part)
                name = part.FileName;
            else if (attachment is MessagePart messagePart)
                name = (messagePart.Message?.Subject ?? "message") + ".eml";
            return string.IsNullOrWhiteSpace(name) ? attachment.ContentType.Name ?? "attachment" : name;
        }

        internal static void WriteAttachment(MimeEntity attachment, Stream stream)
        {
            if (attachment is MimePart part)
                part.Content?.DecodeTo(stream);
            else if (attachment is MessagePart messagePart)
                messagePart.Message?.WriteTo(stream);
        }

        protected static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return bytes + " bytes";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / (1024.0 * 1024)).ToString("0.#") + " MB";
        }
    }

    /// <summary>
    /// The folder that HTML and PDF exports save attachments in, beside the file that lists
    /// them; created only once there is an attachment.
    /// </summary>
    internal sealed class AttachmentFolder
    {
        private readonly string _path;
        private readonly ExportNames _names = new ExportNames();

        public AttachmentFolder(string path)
        {
            _path = path;
        }

        public string Name => Path.GetFileName(_path);

        /// <summary>Saves the attachment and returns its file name in the folder and its size.</summary>
        public (string FileName, long Size) Save(MimeEntity attachment)
        {
            Directory.CreateDirectory(_path);
            var safe = ExportNames.SafeFileName(ExportFileWriter.AttachmentName(attachment), "attachment");
            var fileName = _names.Next(Path.GetFileNameWithoutExtension(safe), Path.GetExtension(safe));
            using (var stream = File.Create(Path.Combine(_path, fileName)))
            {
                ExportFileWriter.WriteAttachment(attachment, stream);
                return (fileName, stream.Length);
            }
        }
    }

    /// <summary>Hands out file names that are safe on any file system and unique in one directory.</summary>
    internal sealed class ExportNames
    {
        private const int MaxLength = 100;
        // Windows' set, whatever the platform, so an export can be copied to any machine.
        private static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray();

        private readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The name, or the name with " (2)", " (3)", … when it was handed out already.</summary>
        public string Next(string stem, string extension = "")
        {
            var name = stem + extension;
            for (int n = 2; !_used.Add(name); n++)
                name = $"{stem} ({n}){extension}";
            return name;
        }

        public static string SafeFileName(string name, string fallback)
        {
            var sb = new StringBuilder();
            foreach (var c in name ?? string.Empty)
            {
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                }
                else
                    sb.Append(Invalid.Contains(c) ? '_' : c);
            }
            var safe = sb.ToString();
            if (safe.Length > MaxLength)
                safe = safe.Substring(0, char.IsHighSurrogate(safe[MaxLength - 1]) ? MaxLength - 1 : MaxLength);
            // Windows drops trailing dots and spaces, which would merge distinct names.
            safe = safe.Trim().TrimEnd('.', ' ');
            return safe.Length == 0 || safe.All(c => c == '.') ? fallback : safe;
        }
    }
}
