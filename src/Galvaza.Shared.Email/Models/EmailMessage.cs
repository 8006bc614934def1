/*
 * Converts between MimeKit's MimeMessage and an immutable record of subject, bodies, addresses,
 * attachments, priority and header data. ToMimeMessage builds a MimeMessage from the record's
 * fields, assembling the body through MimeKit's BodyBuilder. FromMimeMessage does the reverse: it
 * decodes attachment bytes, flattens address lists to mailboxes, and delegates header analysis to
 * EmailHeaderParser. Both directions map priority with matching tables, so Low, Normal and High
 * come back unchanged after a round trip. EmailSpamSummary is a separate record for spam filter
 * results.
 */
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Parsing;
using MimeKit;

namespace Galvaza.Shared.Email.Models;

/// <summary>
/// Represents a fully parsed Email message, decoupled from any GUI framework.
/// </summary>
public sealed record EmailMessage
{
    public string Subject { get; init; } = "";
    public string TextBody { get; init; } = "";
    public string HtmlBody { get; init; } = "";
    public EmailAddressInfo From { get; init; } = new();
    public IReadOnlyList<EmailAddressInfo> To { get; init; } = [];
    public IReadOnlyList<EmailAddressInfo> Cc { get; init; } = [];
    public IReadOnlyList<EmailAddressInfo> Bcc { get; init; } = [];
    public IReadOnlyList<EmailAddressInfo> ReplyTo { get; init; } = [];
    public string MessageId { get; init; } = "";
    public DateTimeOffset? Date { get; init; }
    public EmailPriority Priority { get; init; } = EmailPriority.Normal;
    public IReadOnlyList<EmailAttachmentInfo> Attachments { get; init; } = [];
    public EmailHeaderOverview HeaderOverview { get; init; } = new();

    public bool HasHtmlBody => !string.IsNullOrWhiteSpace(HtmlBody);
    public bool HasTextBody => !string.IsNullOrWhiteSpace(TextBody);
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>
    /// Converts this human-friendly EmailMessage into a raw MIME message, ideal for sending via MailKit.
    /// </summary>
    public MimeKit.MimeMessage ToMimeMessage()
    {
        MimeKit.MimeMessage mimeMessage = new();
        mimeMessage.Subject = Subject;

        // From is added only when its address has non-whitespace text. Every entry in To, Cc, Bcc
        // and ReplyTo is added without such a check.
        if (!string.IsNullOrWhiteSpace(From.Address))
        {
            mimeMessage.From.Add(From.ToMimeAddress());
        }

        foreach (EmailAddressInfo to in To)
        {
            mimeMessage.To.Add(to.ToMimeAddress());
        }

        foreach (EmailAddressInfo cc in Cc)
        {
            mimeMessage.Cc.Add(cc.ToMimeAddress());
        }

        foreach (EmailAddressInfo bcc in Bcc)
        {
            mimeMessage.Bcc.Add(bcc.ToMimeAddress());
        }

        foreach (EmailAddressInfo reply in ReplyTo)
        {
            mimeMessage.ReplyTo.Add(reply.ToMimeAddress());
        }

        // Each body is set only when it has non-whitespace content. MimeKit's BodyBuilder combines
        // text and HTML bodies as alternatives and wraps attachments around them in a mixed
        // multipart.
        BodyBuilder bodyBuilder = new();
        if (HasTextBody)
        {
            bodyBuilder.TextBody = TextBody;
        }

        if (HasHtmlBody)
        {
            bodyBuilder.HtmlBody = HtmlBody;
        }

        foreach (EmailAttachmentInfo attachment in Attachments)
        {
            // The stored content type string, such as "application/pdf", is parsed into a MimeKit
            // ContentType for the new part.
            bodyBuilder.Attachments.Add(attachment.FileName, attachment.ContentBytes, MimeKit.ContentType.Parse(attachment.ContentType));
        }

        mimeMessage.Body = bodyBuilder.ToMessageBody();

        // NonUrgent and Urgent correspond to Low and High. Every other value, including Normal,
        // becomes MessagePriority.Normal.
        mimeMessage.Priority = Priority switch
        {
            EmailPriority.Low => MessagePriority.NonUrgent,
            EmailPriority.High => MessagePriority.Urgent,
            _ => MessagePriority.Normal
        };

        return mimeMessage;
    }

    /// <summary>
    /// Parses a raw MimeKit MimeMessage into a clean, framework-agnostic domain record.
    /// </summary>
    public static EmailMessage FromMimeMessage(MimeKit.MimeMessage mimeMessage)
    {
        List<EmailAttachmentInfo> attachments = [];
        // Only MimePart entities are copied. Other attachment entities, such as an attached
        // message, are skipped.
        foreach (MimeEntity entity in mimeMessage.Attachments)
        {
            if (entity is MimePart part)
            {
                using MemoryStream ms = new();
                // DecodeTo removes the transfer encoding, such as base64, so ContentBytes holds
                // the raw file bytes. When Content is null the stream stays empty and the
                // attachment gets a zero-length array.
                part.Content?.DecodeTo(ms);
                // A part without a file name is stored as "attachment.bin". A part without a
                // content type is stored as "application/octet-stream".
                attachments.Add(new EmailAttachmentInfo
                {
                    FileName = part.FileName ?? "attachment.bin",
                    ContentType = part.ContentType?.MimeType ?? "application/octet-stream",
                    ContentBytes = ms.ToArray()
                });
            }
        }

        // Only the first mailbox of From is kept. An empty From list yields a default
        // EmailAddressInfo instead of null.
        EmailAddressInfo fromInfo = mimeMessage.From.Mailboxes.Select(m => new EmailAddressInfo(m.Address, m.Name)).FirstOrDefault()
                                    ?? new EmailAddressInfo();

        List<EmailAddressInfo> toList = [.. mimeMessage.To.Mailboxes.Select(m => new EmailAddressInfo(m.Address, m.Name))];
        List<EmailAddressInfo> ccList = [.. mimeMessage.Cc.Mailboxes.Select(m => new EmailAddressInfo(m.Address, m.Name))];
        List<EmailAddressInfo> bccList = [.. mimeMessage.Bcc.Mailboxes.Select(m => new EmailAddressInfo(m.Address, m.Name))];
        List<EmailAddressInfo> replyToList = [.. mimeMessage.ReplyTo.Mailboxes.Select(m => new EmailAddressInfo(m.Address, m.Name))];

        // The header overview is built from the whole MimeMessage, independently of the fields
        // copied below.
        EmailHeaderOverview headerOverview = EmailHeaderParser.Parse(mimeMessage);

        EmailPriority priority = mimeMessage.Priority switch
        {
            MessagePriority.NonUrgent => EmailPriority.Low,
            MessagePriority.Urgent => EmailPriority.High,
            _ => EmailPriority.Normal
        };

        // Null subject, bodies and message id are replaced with empty strings, so the record's
        // string properties stay non-null for the Has* checks.
        return new EmailMessage
        {
            Subject = mimeMessage.Subject ?? string.Empty,
            TextBody = mimeMessage.TextBody ?? string.Empty,
            HtmlBody = mimeMessage.HtmlBody ?? string.Empty,
            From = fromInfo,
            To = toList,
            Cc = ccList,
            Bcc = bccList,
            ReplyTo = replyToList,
            MessageId = mimeMessage.MessageId ?? string.Empty,
            Date = mimeMessage.Date,
            Priority = priority,
            Attachments = attachments,
            HeaderOverview = headerOverview
        };
    }
}

/// <summary>
/// Represents the extracted spam filter metadata and status of an Email message.
/// </summary>
public sealed record EmailSpamSummary
{
    /// <summary>
    /// Verdict defaults to Unknown. Score and RequiredScore stay null until a value is set.
    /// </summary>
    public SpamVerdict Verdict { get; init; } = SpamVerdict.Unknown;
    public double? Score { get; init; }
    public double? RequiredScore { get; init; }
    public string StatusHeader { get; init; } = string.Empty;
    public IReadOnlyList<string> SpamRules { get; init; } = [];
}
