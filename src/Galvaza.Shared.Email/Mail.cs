using System.Net.Mail;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.OAuth;
using Galvaza.Shared.Email.Sending;
using Galvaza.Shared.Email.Settings;

namespace Galvaza.Shared.Email;

/// <summary>
/// Static entry point whose settings are one process-wide value, so every caller sends through the
/// same SMTP server and account.
/// </summary>
public static class Mail
{
    /// <summary>
    ///     Send an email.
    /// </summary>
    /// <param name="from">From address.</param>
    /// <param name="to">To address.</param>
    /// <param name="subject">Subject.</param>
    /// <param name="body">Body (text).</param>
    /// <param name="attachments">Optional list of attachments.</param>
    public static void Send(MailAddress from, MailAddress to, string subject, string body, params Attachment[] attachments)
    {
        // Settings are read again on every call, so a new Settings value applies from the next
        // send. Settings must not be null here, or this call throws.
        var setting = Settings.ToSmtpServerSettings();
        
        // Attachments are passed through as given, and an empty params array means a message with
        // no attachments.
        EmailSender.Send(from, to, subject, body, setting, attachments);
    }

    /// <summary>
    ///     Sets the mail settings.
    /// </summary>
    public static MailSetting Settings { get; set; } = new();
    
    /// <summary>
    /// Until configured, every string here is empty and Port is 0, so the converted SMTP settings
    /// carry no usable host or port.
    /// </summary>
    public class MailSetting
    {
        /// <summary>
        ///     SMTP server hostname used for outgoing mail.
        /// </summary>
        public string Smtp { get; set; } = string.Empty;

        /// <summary>
        ///     TCP port used by the SMTP server (commonly 587 for STARTTLS or 465 for SSL).
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        ///     Whether to enable SSL/TLS when connecting to the SMTP server.
        /// </summary>
        public bool Ssl { get; set; }

        /// <summary>
        ///     Account name used to authenticate with the SMTP server (often the email address).
        /// </summary>
        public string Account { get; set; } = string.Empty;

        /// <summary>
        ///     Password used to authenticate with the SMTP server.
        /// </summary>
        public string Password { get; set; } = string.Empty;
        
        /// <summary>
        ///     Converts MailSetting to SmtpServerSettings.
        /// </summary>
        /// <returns>A new SmtpServerSettings instance populated from this MailSetting.</returns>
        public SmtpServerSettings ToSmtpServerSettings()
        {
            // Only host, port, SSL flag and password credentials are copied. SocketOptions and
            // AccessToken keep whatever SmtpServerSettings defaults to, so this path never
            // supplies an OAuth token.
            return new SmtpServerSettings
            {
                Host = Smtp,
                Port = Port,
                UseSsl = Ssl,
                Account = Account,
                Password = Password
            };
        }
    }
}
