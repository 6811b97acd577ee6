/*
 * Renders messages into one HTML page and copies their files into a sibling folder. The
 * constructor creates the page and writes everything up to the opening body tag. Each Add appends
 * one message block, and Dispose writes the closing tags, so Dispose must run or the page is left
 * unterminated. For an HTML body, the inline parts are saved first and its cid: links are
 * rewritten to relative links into the folder. Attachments are saved next and listed below the
 * body with their sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Writes messages as one HTML page: headers, body, then links to the attachments, which
    /// are saved in the "&lt;page&gt;_files" folder beside the page, as are the body's inline
    /// parts, which its cid: links then lead to.
    /// </summary>
    internal sealed class HtmlExportWriter : ExportFileWriter
    {
        private readonly StreamWriter _writer;
        private readonly AttachmentFolder _attachments;
        /// <summary>
        /// Cleared by the first Add, so the rule is written only between messages and never before
        /// the first one.
        /// </summary>
        private bool _first = true;

        /// <param name="basePath">The page's path without ".html".</param>
        public HtmlExportWriter(string basePath)
        {
            _attachments = new AttachmentFolder(basePath + "_files");
            // UTF-8 without a byte order mark, matching the meta charset; an existing page is
            // overwritten.
            _writer = new StreamWriter(basePath + ".html", false, new UTF8Encoding(false));
            _writer.Write("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>"
                          + Encode(Path.GetFileName(basePath)) + "</title>\n</head>\n<body>\n");
        }

        public override void Add(byte[] raw, MimeMessage message)
        {
            if (!_first)
                _writer.Write("<hr>\n");
            _first = false;

            _writer.Write("<div class=\"message\">\n<table class=\"headers\">\n");
            WriteHeader("From", message.From.ToString());
            WriteHeader("To", message.To.ToString());
            WriteHeader("Cc", message.Cc.ToString());
            WriteHeader("Date", FormatDate(message));
            WriteHeader("Subject", message.Subject ?? string.Empty);
            _writer.Write("</table>\n<div class=\"body\">\n");

            var html = message.HtmlBody;
            if (html != null)
            {
                // Keyed by Content-Id, so a later part with the same id replaces the earlier link.
                // Every inline part is saved, even one the body never references.
                var inline = new Dictionary<string, string>();
                foreach (var part in InlineParts(message))
                    inline[part.ContentId] = Href(_attachments.Save(part).FileName);
                // The match ends at a quote, whitespace, '>' or ')', and is percent-decoded before
                // lookup, so "cid:a%40b" finds id "a@b". Unknown ids keep their original text.
                _writer.Write(Regex.Replace(html, @"cid:([^""'\s>)]+)", m =>
                    inline.TryGetValue(Uri.UnescapeDataString(m.Groups[1].Value), out var href) ? href : m.Value, RegexOptions.IgnoreCase));
            }
            else
                _writer.Write("<pre style=\"white-space: pre-wrap\">" + Encode(message.TextBody ?? string.Empty) + "</pre>");
            _writer.Write("\n</div>\n");

            bool any = false;
            foreach (var attachment in message.Attachments)
            {
                // The list opens on the first attachment only, so messages without attachments get
                // no empty list.
                if (!any)
                    _writer.Write("<div class=\"attachments\">\n<p>Attachments:</p>\n<ul>\n");
                any = true;
                var (fileName, size) = _attachments.Save(attachment);
                _writer.Write($"<li><a href=\"{Encode(Href(fileName))}\">{Encode(fileName)}</a> ({FormatSize(size)})</li>\n");
            }
            if (any)
                _writer.Write("</ul>\n</div>\n");
            _writer.Write("</div>\n");
        }

        public override void Dispose()
        {
            _writer.Write("</body>\n</html>\n");
            _writer.Dispose();
        }

        private void WriteHeader(string name, string value)
        {
            // Cc is dropped when empty; the other headers get a row even when blank.
            if (name != "Cc" || value.Length > 0)
                _writer.Write($"<tr><th align=\"left\">{name}:</th><td>{Encode(value)}</td></tr>\n");
        }

        /// <summary>
        /// Both parts are percent-escaped, so a name like "a b.pdf" becomes "a%20b.pdf" and stays
        /// one relative path.
        /// </summary>
        private string Href(string fileName) => Uri.EscapeDataString(_attachments.Name) + "/" + Uri.EscapeDataString(fileName);

        private static string Encode(string text) => WebUtility.HtmlEncode(text);
    }
}
