using System;
using System.IO;
using System.Text;
using ImapBackupTool.Core.Export;
using MimeKit;
using Xunit;

namespace ImapBackupTool.Tests
{
    public class PstScratchTests
    {
        [Fact]
        public void Scratch()
        {
            foreach (var ost in new[] { false, true })
            {
                using (var w = new PstWriter("/tmp/pstscratch/a" + (ost ? ".ost" : ".pst"), ost))
                {
                    var f1 = w.AddFolder("Inbox");
                    var f2 = w.AddFolder("Archive");
                    var b = new BodyBuilder { TextBody = "Please see the report." };
                    b.Attachments.Add("report.txt", Encoding.UTF8.GetBytes("quarterly numbers"));
                    w.AddMessage(f1, M("Report attached", b));
                    w.AddMessage(f1, M("Grüße aus Köln ✓", new BodyBuilder { HtmlBody = "<p>Hello <b>world</b></p>" }));
                    var big = new BodyBuilder { TextBody = new string('x', 20000) };
                    var data = new byte[100 * 1024];
                    new Random(1).NextBytes(data);
                    big.Attachments.Add("big.bin", data);
                    w.AddMessage(f2, M("Big one", big));
                    for (int i = 0; i < 300; i++)
                        w.AddMessage(f2, M("Many " + i, new BodyBuilder { TextBody = "n" + i }));
                }
            }
        }

        private static MimeMessage M(string subject, BodyBuilder body)
        {
            var m = new MimeMessage { Subject = subject, Date = new DateTimeOffset(2024, 3, 2, 10, 0, 0, TimeSpan.Zero), Body = body.ToMessageBody() };
            m.From.Add(new MailboxAddress("Alice", "alice@x.test"));
            m.To.Add(new MailboxAddress("Bob", "bob@x.test"));
            m.Cc.Add(new MailboxAddress("Carol", "carol@x.test"));
            return m;
        }
    }
}
