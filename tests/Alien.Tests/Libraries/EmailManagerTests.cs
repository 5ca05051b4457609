using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using Obnovel.Libraries.Utility.Business;
using Xunit;

namespace Alien.Tests.Libraries
{
    /// <summary>
    /// EmailManager sends to the SMTP port its host names (25, or 587 in EWS mode), so netDumbster
    /// listens there on loopback.
    /// </summary>
    public class EmailManagerTests : IDisposable
    {
        private readonly SimpleSmtpServer m_smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(25).Build();
        private readonly string m_dir = Directory.CreateTempSubdirectory("mail").FullName;

        public void Dispose() { m_smtp.Dispose(); Directory.Delete(m_dir, true); }

        private EmailComposerConfiguration Config(string mode = "REMOTE")
        {
            string Icon(string name) { string p = Path.Combine(m_dir, name); File.WriteAllBytes(p, Encoding.ASCII.GetBytes(name)); return p; }
            return new EmailComposerConfiguration
            {
                SmtpServer = "127.0.0.1", EmailMode = mode, SmtpServerUser = "user", SmtpServerPwd = "pwd",
                ObnovelIconFilePath = Icon("o.jpg"), FacebookIconFilePath = Icon("f.jpg"), InstagramIconFilePath = Icon("i.jpg"),
                LinkedInIconFilePath = Icon("l.jpg"), YoutubeIconFilePath = Icon("y.jpg"),
            };
        }

        private MimeMessage Received(out SmtpMessage raw)
        {
            raw = Assert.Single(m_smtp.ReceivedEmail);
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(raw.Data)));
        }

        [Fact]
        public void SendsMessageWithSignatureIconsCopiesAndAttachments()
        {
            var chart = new LinkedResource(new MemoryStream(new byte[] { 1, 2, 3 }), "image/png") { ContentId = "chart" };
            string reportPath = Path.Combine(m_dir, "report.txt");
            File.WriteAllText(reportPath, "report body");
            var report = new Attachment(reportPath);

            new EmailManager().SendEmail("shop@example.com", "Shop", new[] { "a@example.com", "b@example.com" }, "Your report",
                "cc@example.com", "bcc@example.com", "plain text", "<p>Hello</p>", "FOOTER TEXT", Config(),
                new[] { chart }, new[] { report });
            // The attached file and the icons are let go once the message is sent.
            foreach (string sent in new[] { reportPath, Path.Combine(m_dir, "o.jpg") })
                new FileStream(sent, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            MimeMessage mail = Received(out SmtpMessage raw);
            Assert.Equal("Your report", mail.Subject);
            Assert.Equal("\"Shop\" <shop@example.com>", mail.From.ToString());
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("cc@example.com", mail.Cc.Mailboxes.Single().Address);
            Assert.Empty(mail.Bcc);
            Assert.Equal("bcc@example.com", Assert.Single(raw.BccAddresses).Address);

            var html = mail.BodyParts.OfType<TextPart>().Single(p => p.IsHtml).Text;
            Assert.Contains("<p>Hello</p>", html);
            Assert.Contains("FOOTER TEXT", html);
            Assert.Contains("src=\"cid:instangram-icon.jpg@obnovel\"", html);
            var related = mail.BodyParts.OfType<MimePart>().Where(p => p.ContentId != null).ToDictionary(p => p.ContentId);
            Assert.Equal(new[] { "chart", "facebook-icon.jpg@obnovel", "instangram-icon.jpg@obnovel", "linkedin-icon.jpg@obnovel", "obnovel-icon.jpg@obnovel", "youtube-icon.jpg@obnovel" },
                related.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("image/jpeg", related["youtube-icon.jpg@obnovel"].ContentType.MimeType);

            var attached = Assert.Single(mail.Attachments.OfType<MimePart>());
            Assert.Equal("report.txt", attached.FileName);
            using var content = new MemoryStream();
            attached.Content.DecodeTo(content);
            Assert.Equal("report body", Encoding.UTF8.GetString(content.ToArray()));
        }

        [Fact]
        public void WithoutSignatureOrValidCopiesOnlyTheTextGoesOut()
        {
            new EmailManager().SendEmail("shop@example.com", null, new[] { "a@example.com" }, "Plain", "nobody", null,
                "plain text", "<p>Hi</p>", "FOOTER TEXT", new EmailComposerConfiguration { SmtpServer = "127.0.0.1" }, null, null, false);

            MimeMessage mail = Received(out SmtpMessage raw);
            Assert.Equal("Obnovel Data Bank", mail.From.Mailboxes.Single().Name);
            Assert.Empty(mail.Cc);
            Assert.Equal(new[] { "a@example.com" }, raw.ToAddresses.Select(a => a.Address));
            var html = mail.BodyParts.OfType<TextPart>().Single(p => p.IsHtml).Text;
            Assert.Contains("<p>Hi</p>", html);
            Assert.DoesNotContain("FOOTER TEXT", html);
            Assert.DoesNotContain(mail.BodyParts, p => p.ContentId != null);
        }

        [Fact]
        public void EwsModeInsistsOnASecureConnectionOnPort587()
        {
            using var plainServer = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(587).Build();
            var error = Assert.Throws<SmtpException>(() => new EmailManager().SendEmail("shop@example.com", "Shop", new[] { "a@example.com" },
                "S", null, null, "p", "<p/>", "f", Config("EWS"), null, null));
            Assert.Contains("secure", error.Message);
            Assert.Equal(0, plainServer.ReceivedEmailCount);
        }

        [Fact]
        public void AddressValidityFollowsMailAddressParsing()
        {
            var manager = new EmailManager();
            Assert.True(manager.IsEmailAddressValid("user@example.com"));
            Assert.False(manager.IsEmailAddressValid(null));
            Assert.False(manager.IsEmailAddressValid(""));
            Assert.False(manager.IsEmailAddressValid("no address here"));
            Assert.Throws<FormatException>(() => new EmailManager().SendEmail("shop@example.com", "Shop", new[] { "not an address" },
                "S", null, null, "p", "<p/>", "f", new EmailComposerConfiguration { SmtpServer = "127.0.0.1" }, null, null, false));
        }
    }
}
