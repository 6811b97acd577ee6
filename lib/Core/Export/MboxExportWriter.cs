using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Writes messages as mboxrd: each behind a "From " line, lines of the message that start
    /// with (quoted) "From " quoted once more, LF line ends as Unix mail readers expect.
    /// </summary>
    internal sealed class MboxExportWriter : ExportFileWriter
    {
        private static readonly byte[] FromPrefix = Encoding.ASCII.GetBytes("From ");

        private readonly FileStream _stream;

        public MboxExportWriter(string path)
        {
            _stream = File.Create(path);
        }

        public override void Add(byte[] raw, MimeMessage message)
        {
            var separator = "From " + EnvelopeSender(message) + " " + AscTime(message) + "\n";
            var bytes = Encoding.ASCII.GetBytes(separator);
            _stream.Write(bytes, 0, bytes.Length);

            int pos = 0;
            while (pos < raw.Length)
            {
                int newline = Array.IndexOf(raw, (byte)'\n', pos);
                int end = newline < 0 ? raw.Length : newline;
                int length = end - pos;
                if (length > 0 && raw[end - 1] == '\r')
                    length--;
                if (IsFromLine(raw, pos, length))
                    _stream.WriteByte((byte)'>');
                _stream.Write(raw, pos, length);
                _stream.WriteByte((byte)'\n');
                pos = end + 1;
            }
            // The blank line that ends a message in mbox.
            _stream.WriteByte((byte)'\n');
        }

        public override void Dispose() => _stream.Dispose();

        private static bool IsFromLine(byte[] raw, int start, int length)
        {
            int i = start;
            while (i < start + length && raw[i] == '>')
                i++;
            if (start + length - i < FromPrefix.Length)
                return false;
            for (int k = 0; k < FromPrefix.Length; k++)
                if (raw[i + k] != FromPrefix[k])
                    return false;
            return true;
        }

        private static string EnvelopeSender(MimeMessage message)
        {
            var address = (message.Sender ?? message.From.Mailboxes.FirstOrDefault())?.Address;
            // The separator's fields are split on spaces, so an address with blanks or non-ASCII
            // characters would corrupt it.
            return string.IsNullOrEmpty(address) || address.Any(c => c <= ' ' || c > '~') ? "MAILER-DAEMON" : address;
        }

        private static string AscTime(MimeMessage message)
        {
            var date = message.Date == DateTimeOffset.MinValue ? DateTime.UtcNow : message.Date.UtcDateTime;
            var c = CultureInfo.InvariantCulture;
            return date.ToString("ddd MMM ", c) + date.Day.ToString(c).PadLeft(2) + date.ToString(" HH:mm:ss yyyy", c);
        }
    }
}
