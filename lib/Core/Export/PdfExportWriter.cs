using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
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

        private readonly string _path;
        private readonly AttachmentFolder _attachments;
        private readonly PdfDocumentBuilder _builder = new PdfDocumentBuilder();
        private readonly PdfDocumentBuilder.AddedFont _font;
        // Advance widths by character; null for a character the standard font has no glyph for.
        private readonly Dictionary<char, double?> _widths = new Dictionary<char, double?>();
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
                File.WriteAllBytes(_path, _builder.Build());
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
                    width += Width(line[i]).Value;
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
                _page.AddText(line, FontSize, new PdfPoint(Margin, _y), _font);
            _y -= LineHeight;
        }

        /// <summary>
        /// The line with every character the font cannot draw replaced by its unaccented letter
        /// or '?': PdfPig refuses the whole line otherwise.
        /// </summary>
        private string Printable(string line)
        {
            var sb = new StringBuilder(line.Length);
            foreach (var c in line)
            {
                if (c == '\t')
                    sb.Append("    ");
                else if (char.IsLowSurrogate(c))
                    continue;
                else if (Width(c) != null)
                    sb.Append(c);
                else
                {
                    var decomposed = c.ToString().Normalize(NormalizationForm.FormD)[0];
                    sb.Append(decomposed != c && Width(decomposed) != null ? decomposed : '?');
                }
            }
            return sb.ToString();
        }

        private double? Width(char c)
        {
            if (_widths.TryGetValue(c, out var width))
                return width;
            try
            {
                var letters = _page.MeasureText(c.ToString(), FontSize, new PdfPoint(0, 0), _font);
                width = letters.Count == 1 ? letters[0].EndBaseLine.X - letters[0].StartBaseLine.X : (double?)null;
            }
            catch (InvalidOperationException)
            {
                width = null;
            }
            _widths[c] = width;
            return width;
        }
    }
}
