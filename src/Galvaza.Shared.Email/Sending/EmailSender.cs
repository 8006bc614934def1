/*
 * Sends mail over SMTP with MailKit. The EmailMessage overloads convert to a MimeMessage and pass
 * only the Smtp part of the settings to the MimeMessage overload, which connects, logs in, sends
 * and disconnects on a fresh client. The System.Net.Mail overload builds an EmailMessage first and
 * then takes the same path.
 */
using System.Threading;
using System.Threading.Tasks;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Settings;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Galvaza.Shared.Email.Sending;

/// <summary>
/// Provides static methods for sending email messages.
/// </summary>
public static class EmailSender
{
    /// <summary>
    /// Blocks the calling thread until sending ends; GetResult rethrows the original exception
    /// rather than an AggregateException.
    /// </summary>
    public static void Send(EmailMessage message, EmailServerSettings settings) =>
        SendAsync(message, settings).GetAwaiter().GetResult();

    public static async Task SendAsync(EmailMessage message, EmailServerSettings settings, CancellationToken cancellationToken = default)
    {
        MimeMessage mimeMessage = message.ToMimeMessage();

        // Only settings.Smtp is read, so the Imap and Pop3 parts may be left unset.
        await SendAsync(mimeMessage, settings.Smtp, cancellationToken);
    }
    public static async Task SendAsync(MimeMessage mimeMessage, SmtpServerSettings smtpSettings, CancellationToken cancellationToken = default)
    {
        using var client = new SmtpClient();

        // With UseSsl off, None is forced and the configured SocketOptions are ignored.
        if(smtpSettings.UseSsl)
            await client.ConnectAsync(smtpSettings.Host, smtpSettings.Port, smtpSettings.SocketOptions, cancellationToken);
        else
            await client.ConnectAsync(smtpSettings.Host, smtpSettings.Port, SecureSocketOptions.None, cancellationToken);

        // An access token wins over a password; whitespace counts as absent, and with neither set
        // the message is sent without logging in.
        if (!string.IsNullOrWhiteSpace(smtpSettings.AccessToken))
        {
            var oauth = new SaslMechanismOAuth2(smtpSettings.Account, smtpSettings.AccessToken);
            await client.AuthenticateAsync(oauth, cancellationToken);
        }
        else if (!string.IsNullOrWhiteSpace(smtpSettings.Account) && !string.IsNullOrWhiteSpace(smtpSettings.Password))
            await client.AuthenticateAsync(smtpSettings.Account, smtpSettings.Password, cancellationToken);

        await client.SendAsync(mimeMessage, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Compatibility overload for System.Net.Mail types. Builds an <see cref="EmailMessage"/> internally and sends via SMTP settings.
    /// </summary>
    public static void Send(System.Net.Mail.MailAddress from,
                            System.Net.Mail.MailAddress to,
                            string subject,
                            string body,
                            SmtpServerSettings settings,
                            params System.Net.Mail.Attachment[] attachments)
    {
        var builder = new EmailMessageBuilder()
            .From(from.Address, from.DisplayName)
            .To(to.Address, to.DisplayName)
            .WithSubject(subject)
            .WithTextBody(body);

        if (attachments != null)
        {
            foreach (var att in attachments)
            {
                using var ms = new System.IO.MemoryStream();
                // Copying starts at the stream's current position, and the bytes are taken out
                // with ToArray before the MemoryStream is disposed at the end of each pass.
                att.ContentStream.CopyTo(ms);
                // Missing names and content types fall back to "attachment.bin" and
                // application/octet-stream.
                builder.WithAttachment(att.Name ?? "attachment.bin", ms.ToArray(), att.ContentType?.MediaType ?? "application/octet-stream");
            }
        }

        var message = builder.Build();

        // Wrap the SMTP settings in EmailServerSettings to use the Send(EmailMessage, EmailServerSettings) API.
        var serverSettings = new EmailServerSettings
        {
            Smtp = settings
        };

        // Runs synchronously, blocking until the SMTP exchange finishes.
        Send(message, serverSettings);
    }
}
