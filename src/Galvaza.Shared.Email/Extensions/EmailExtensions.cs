using System.Net.Mail;
using System.Text;
using System.Xml.Linq;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Parsing;
using Galvaza.Shared.Email.Settings;

namespace Galvaza.Shared.Email.Extensions;

/// <summary>
/// Extension methods for email operations and conversions.
/// </summary>
public static class EmailExtensions
{
    // XDocument extensions

    /// <summary>
    /// Converts an XDocument to an Attachment.
    /// </summary>
    /// <param name="xml">The XML document.</param>
    /// <param name="filename">The attachment filename.</param>
    /// <returns>An Attachment object.</returns>
    public static Attachment ToAttachment(
        this XDocument xml,
        string filename)
    {
        // XDocument.ToString() writes no XML declaration, and the bytes are UTF-8. The attachment
        // keeps the stream open, so disposing the attachment or its message is what releases it.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml.ToString()));
        var attachment = new Attachment(stream, new System.Net.Mime.ContentType("application/xml"));
        
        // The suffix check ignores case. "order" becomes "order.xml", and "Order.XML" stays as it
        // is. ToEmailAttachment uses the same rule, so keep the two in step.
        var nameWithExt = filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) 
            ? filename 
            : $"{filename}.xml";
        attachment.Name = nameWithExt;

        return attachment;
    }

    /// <summary>
    /// Converts an XDocument to an EmailAttachmentInfo.
    /// </summary>
    /// <param name="xml">The XML document.</param>
    /// <param name="filename">The attachment filename.</param>
    /// <returns>An EmailAttachmentInfo object.</returns>
    public static EmailAttachmentInfo ToEmailAttachment(
        this XDocument xml,
        string filename)
    {
        // This is the same naming rule as ToAttachment, so a document gets the same file name
        // whichever path sends it.
        var nameWithExt = filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            ? filename
            : $"{filename}.xml";

        // The content is the UTF-8 bytes of ToString(), the same bytes ToAttachment streams.
        return new EmailAttachmentInfo
        {
            FileName = nameWithExt,
            ContentType = "application/xml",
            ContentBytes = Encoding.UTF8.GetBytes(xml.ToString())
        };
    }

    // String extensions

    /// <summary>
    /// Converts a string email address to a MailAddress.
    /// </summary>
    /// <param name="email">The email address string.</param>
    /// <returns>A MailAddress object.</returns>
    public static MailAddress ToMailAddress(this string email)
    {
        // The MailAddress constructor throws on null, empty or malformed input. Use
        // ToEmailAddressInfo when a bad address should not stop the caller.
        return new MailAddress(email);
    }

    /// <summary>
    /// Converts a string email address to an EmailAddressInfo.
    /// </summary>
    /// <param name="email">The email address string.</param>
    /// <returns>An EmailAddressInfo object.</returns>
    public static EmailAddressInfo ToEmailAddressInfo(this string email)
    {
        return EmailAddressInfo.Parse(email);
    }

    /// <summary>
    /// Parses email header information from a raw email string.
    /// </summary>
    /// <param name="email">The raw email string.</param>
    /// <returns>An EmailHeaderOverview object.</returns>
    public static EmailHeaderOverview ParseHeaderOverview(this string email)
    {
        return EmailHeaderParser.Parse(email);
    }

    // EmailMessage extensions

    /// <summary>
    /// Sends an email message using the specified settings.
    /// </summary>
    /// <param name="message">The email message to send.</param>
    /// <param name="settings">The email server settings.</param>
    /// <returns>The original email message.</returns>
    public static EmailMessage Send(this EmailMessage message, EmailServerSettings settings)
    {
        // This returns the same instance, so a send can sit inside a call chain.
        Sending.EmailSender.Send(message, settings);
        return message;
    }

    /// <summary>
    /// Sends an email message asynchronously using the specified settings.
    /// </summary>
    /// <param name="message">The email message to send.</param>
    /// <param name="settings">The email server settings.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task containing the original email message.</returns>
    public static async Task<EmailMessage> SendAsync(this EmailMessage message, EmailServerSettings settings, CancellationToken cancellationToken = default)
    {
        // The message is returned only after the send completes, and a cancelled token surfaces as
        // an exception from the await.
        await Sending.EmailSender.SendAsync(message, settings, cancellationToken);
        return message;
    }

    /// <summary>
    /// Converts a MimeKit MimeMessage to an EmailMessage.
    /// </summary>
    /// <param name="mimeMessage">The MimeKit message.</param>
    /// <returns>An EmailMessage object.</returns>
    public static EmailMessage ToEmailMessage(this MimeKit.MimeMessage mimeMessage)
    {
        return EmailMessage.FromMimeMessage(mimeMessage);
    }

    /// <summary>
    /// Parses email header information from a MimeKit MimeMessage.
    /// </summary>
    /// <param name="mimeMessage">The MimeKit message.</param>
    /// <returns>An EmailHeaderOverview object.</returns>
    public static EmailHeaderOverview ParseHeaderOverview(this MimeKit.MimeMessage mimeMessage)
    {
        return EmailHeaderParser.Parse(mimeMessage);
    }

    /// <summary>
    /// Parses email header information from a System.Net.Mail.MailMessage by converting it to raw format.
    /// </summary>
    /// <param name="mailMessage">The MailMessage.</param>
    /// <returns>An EmailHeaderOverview object.</returns>
    public static EmailHeaderOverview ParseHeaderOverview(this MailMessage mailMessage)
    {
        // From, To, Cc and Subject come from the MailMessage properties. The loop below adds
        // whatever is in Headers, such as an X-Priority a caller added. Bcc is never written.
        var rawHeaders = new StringBuilder();
        if (mailMessage.From != null) rawHeaders.AppendLine($"From: {mailMessage.From}");
        // A recipient collection prints as a comma-separated list, which the parser splits again.
        if (mailMessage.To.Count > 0) rawHeaders.AppendLine($"To: {mailMessage.To}");
        if (mailMessage.CC.Count > 0) rawHeaders.AppendLine($"Cc: {mailMessage.CC}");
        if (!string.IsNullOrEmpty(mailMessage.Subject)) rawHeaders.AppendLine($"Subject: {mailMessage.Subject}");
        foreach (string key in mailMessage.Headers)
        {
            var value = mailMessage.Headers[key];
            // Keys or values that are empty are dropped, so the parser never sees a bare "Key:"
            // line.
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
            {
                rawHeaders.AppendLine($"{key}: {value}");
            }
        }
        
        // AppendLine uses Environment.NewLine, so the block's line endings depend on the platform.
        return EmailHeaderParser.Parse(rawHeaders.ToString());
    }
}
