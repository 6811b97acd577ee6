using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.AdobeFontMetrics;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Operations.TextShowing;
using UglyToad.PdfPig.Writer;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Writes messages as a PDF in Helvetica, each starting on a new page: headers, body text
    /// wrapped to the page, then the attachments by name and size, which are saved in the
    /// "&lt;file&gt;_files" folder beside the PDF.
    /// </summary>
    internal sealed class PdfExportWriter : ExportFileWriter
    {
        private const double FontSize = 10;
        private const double LineHeight = 13;
        private const double Margin = 50;
        private static readonly AdobeFontMetrics Helvetica = Standard14.GetAdobeFontMetrics(Standard14Font.Helvetica);

        private readonly string _path;
        private readonly AttachmentFolder _attachments;
        private readonly PdfDocumentBuilder _builder = new PdfDocumentBuilder();
        private readonly PdfDocumentBuilder.AddedFont _font;
        private PdfPageBuilder _page;
        private double _y;

        /// <param name="basePath">The file's path without ".pdf".</param>
        public PdfExportWriter(string basePath)
        {
            _path = basePath + ".pdf";
            _attachments = new AttachmentFolder(basePath + "_files");
            _font = _builder.AddStandard14Font(Standard14Font.Helvetica);
        }

        public override void Add(byte[] raw, MimeMessage message)
        {
            NewPage();
            WriteText("From: " + message.From);
            WriteText("To: " + message.To);
            if (message.Cc.Count > 0)
                WriteText("Cc: " + message.Cc);
            WriteText("Date: " + FormatDate(message));
            WriteText("Subject: " + message.Subject);
            WriteText(string.Empty);
            WriteText(BodyAsText(message));

            bool any = false;
            foreach (var attachment in message.Attachments)
            {
                if (!any)
                {
                    WriteText(string.Empty);
                    WriteText("Attachments:");
                }
                any = true;
                var (fileName, size) = _attachments.Save(attachment);
                WriteText($"{fileName} ({FormatSize(size)})");
            }
        }

        public override void Dispose()
        {
            // A per-folder writer gets its first message right away, so there is always a page.
            if (_page != null)
            {
                // PdfPig writes the font first, in StandardEncoding, which has no accented letters;
                // EmitLine writes WinAnsiEncoding. The names are as long, so the file's offsets hold.
                var pdf = _builder.Build();
                "/WinAnsiEncoding "u8.CopyTo(pdf.AsSpan(pdf.AsSpan().IndexOf("/StandardEncoding"u8)));
                File.WriteAllBytes(_path, pdf);
            }
            _builder.Dispose();
        }

        private void NewPage()
        {
            _page = _builder.AddPage(PageSize.A4);
            _y = _page.PageSize.Height - Margin;
        }

        private void WriteText(string text)
        {
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var line in lines)
                WrapLine(Printable(line));
        }

        /// <summary>Breaks a line at spaces (inside a word only when it is wider than the page).</summary>
        private void WrapLine(string line)
        {
            double maxWidth = _page.PageSize.Width - 2 * Margin;
            int start = 0;
            do
            {
                double width = 0;
                int i = start, lastSpace = -1;
                while (i < line.Length)
                {
                    if (line[i] == ' ')
                        lastSpace = i;
                    width += Glyph(line[i]).Value.Width;
                    if (width > maxWidth)
                        break;
                    i++;
                }
                int end = i == line.Length ? i : lastSpace > start ? lastSpace : Math.Max(i, start + 1);
                EmitLine(line.Substring(start, end - start).TrimEnd());
                start = end < line.Length && line[end] == ' ' ? end + 1 : end;
            }
            while (start < line.Length);
        }

        private void EmitLine(string line)
        {
            if (_y < Margin)
                NewPage();
            if (line.Length > 0)
            {
                // AddText would write the line in StandardEncoding: an empty one sets the font and
                // position, and the line goes in before its end.
                var operations = _page.CurrentStream.Operations;
                _page.AddText(string.Empty, FontSize, new PdfPoint(Margin, _y), _font);
                operations.Insert(operations.Count - 1, new ShowText(line.Select(c => Glyph(c).Value.Code).ToArray()));
            }
            _y -= LineHeight;
        }

        /// <summary>
        /// The line with every character WinAnsiEncoding has no code for replaced by its
        /// unaccented letter or '?', and no-break spaces and soft hyphens as a reader sees them.
        /// </summary>
        private string Printable(string line)
        {
            var sb = new StringBuilder(line.Length);
            foreach (var c in line)
            {
                if (c == '\t')
                    sb.Append("    ");
                // A no-break space is drawn as a space; a soft hyphen only marks where a word may break.
                else if (c == '\u00A0')
                    sb.Append(' ');
                else if (char.IsLowSurrogate(c) || c == '\u00AD')
                    continue;
                // Nothing beyond the BMP, such as an emoji, is in the encoding.
                else if (char.IsHighSurrogate(c))
                    sb.Append('?');
                else if (Glyph(c) != null)
                    sb.Append(c);
                else
                {
                    var decomposed = c.ToString().Normalize(NormalizationForm.FormD)[0];
                    sb.Append(decomposed != c && Glyph(decomposed) != null ? decomposed : '?');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The character's code in WinAnsiEncoding and its advance width in Helvetica, or null
        /// when it has no code there.
        /// </summary>
        private static (byte Code, double Width)? Glyph(char c)
        {
            var name = GlyphList.AdobeGlyphList.UnicodeCodePointToName(c);
            return WinAnsiEncoding.Instance.NameToCodeMap.TryGetValue(name, out var code) && Helvetica.CharacterMetrics.TryGetValue(name, out var metric)
                ? ((byte)code, metric.Width.X * FontSize / 1000) : null;
        }
    }
}
