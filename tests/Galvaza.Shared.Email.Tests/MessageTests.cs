/*
 * Checks message building and conversion without a server. A builder message goes into a MimeKit
 * MimeMessage and back, and every field must survive: addresses, both bodies, priority and an XML
 * attachment. Other tests cover the Low and Normal priority mapping, the two XML-to-attachment
 * helpers, and the string-to-address helpers with their different handling of invalid text.
 */
using System.Xml.Linq;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Extensions;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Sending;

namespace Galvaza.Shared.Email.Tests;

public class MessageTests
{
    /// <summary>
    /// Shared by several tests and never modified, so its ToString() is a stable expected value.
    /// </summary>
    private static readonly XDocument Report = new(new XElement("report", new XElement("total", 42)));

    [Fact]
    public void BuiltMessageKeepsEverythingThroughMime()
    {
        EmailMessage message = new EmailMessageBuilder()
            .From("alice@example.test", "Alice")
            .To("bob@example.test", "Bob").To("carol@example.test")
            .Cc("dave@example.test").Bcc("erin@example.test").ReplyTo("replies@example.test")
            .WithSubject("Quarterly report").WithTextBody("See attached.").WithHtmlBody("<p>See attached.</p>")
            .WithPriority(EmailPriority.High)
            .WithXmlAttachment(Report, "report")
            .Build();

        // The round trip goes EmailMessage to MimeMessage to EmailMessage, so each field is
        // checked in both directions at once.
        EmailMessage back = message.ToMimeMessage().ToEmailMessage();

        Assert.Equal(new EmailAddressInfo("alice@example.test", "Alice"), back.From);
        // Recipient order and the first recipient's display name are both kept.
        Assert.Equal(new EmailAddressInfo("bob@example.test", "Bob"), back.To[0]);
        Assert.Equal(["bob@example.test", "carol@example.test"], back.To.Select(a => a.Address));
        Assert.Equal("dave@example.test", Assert.Single(back.Cc).Address);
        Assert.Equal("erin@example.test", Assert.Single(back.Bcc).Address);
        Assert.Equal("replies@example.test", Assert.Single(back.ReplyTo).Address);
        Assert.Equal(("Quarterly report", "See attached.", "<p>See attached.</p>"), (back.Subject, back.TextBody.TrimEnd(), back.HtmlBody.TrimEnd()));
        Assert.Equal(EmailPriority.High, back.Priority);
        EmailAttachmentInfo attachment = Assert.Single(back.Attachments);
        // The name "report" gains the .xml extension, and the type is application/xml.
        Assert.Equal(("report.xml", "application/xml"), (attachment.FileName, attachment.ContentType));
        Assert.Equal(Report.ToString(), System.Text.Encoding.UTF8.GetString(attachment.ContentBytes));
        Assert.Equal("Quarterly report", back.HeaderOverview.Subject);
    }

    /// <summary>
    /// High is covered in the round-trip test, and these rows cover the other two values.
    /// </summary>
    [Theory]
    [InlineData(EmailPriority.Low)]
    [InlineData(EmailPriority.Normal)]
    public void PriorityMapsBothWays(EmailPriority priority)
    {
        EmailMessage message = new EmailMessageBuilder().From("alice@example.test").WithPriority(priority).Build();

        Assert.Equal(priority, message.ToMimeMessage().ToEmailMessage().Priority);
    }

    [Fact]
    public void XmlBecomesAttachments()
    {
        // ToAttachment is given a name that already ends in .xml, and ToEmailAttachment a bare
        // name. Both must end up as report.xml.
        System.Net.Mail.Attachment attachment = Report.ToAttachment("report.xml");
        EmailAttachmentInfo info = Report.ToEmailAttachment("report");

        Assert.Equal(("report.xml", "application/xml"), (attachment.Name, attachment.ContentType.MediaType));
        Assert.Equal(Report.ToString(), new StreamReader(attachment.ContentStream).ReadToEnd());
        Assert.Equal(("report.xml", "application/xml"), (info.FileName, info.ContentType));
        Assert.Equal(Report.ToString(), System.Text.Encoding.UTF8.GetString(info.ContentBytes));
    }

    [Fact]
    public void StringsBecomeAddresses()
    {
        // The quotes are removed because MailAddress.ToString puts the display name in double
        // quotes.
        Assert.Equal("Alice <alice@example.test>", "Alice <alice@example.test>".ToMailAddress().ToString().Replace("\"", ""));
        // ToMailAddress throws FormatException on invalid text, whereas EmailAddressInfo.Parse
        // below keeps such text as the address.
        Assert.Throws<FormatException>(() => "not an address".ToMailAddress());

        EmailAddressInfo alice = "Alice <alice@example.test>".ToEmailAddressInfo();
        Assert.Equal(new EmailAddressInfo("alice@example.test", "Alice"), alice);
        Assert.Equal("Alice <alice@example.test>", alice.ToString());
        Assert.Equal("bob@example.test", EmailAddressInfo.Parse("bob@example.test").ToString());
        Assert.Equal("not an address", EmailAddressInfo.Parse("not an address").Address);
    }
}
