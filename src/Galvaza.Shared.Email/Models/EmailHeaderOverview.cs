using Galvaza.Shared.Email.Enums;
using System.Text;

namespace Galvaza.Shared.Email.Models;

/// <summary>
/// Represents the complete normalized overview of an SMTP email's metadata and headers.
/// Designed to store all RFC 5322, 2045-2049, 3280, 6854 headers in a strongly typed structure.
/// </summary>
public sealed record EmailHeaderOverview
{
    /// <summary>
    /// Email subject.
    /// </summary>
    public string Subject { get; init; } = string.Empty;

    /// <summary>
    /// Unique email message identifier (Message-ID).
    /// </summary>
    public string MessageId { get; init; } = string.Empty;

    /// <summary>
    /// Official date/time stamp of the email creation.
    /// </summary>
    public DateTimeOffset? Date { get; init; }

    /// <summary>
    /// Author of the email. There can be only one (and cannot be empty).
    /// </summary>
    public EmailAddressInfo From { get; init; } = new();

    /// <summary>
    /// The person who actually sent the email on behalf of the author.
    /// </summary>
    public EmailAddressInfo? Sender { get; init; }

    /// <summary>
    /// The address that bounces or undeliverable message notifications are sent to.
    /// </summary>
    public EmailAddressInfo? ReturnPath { get; init; }

    /// <summary>
    /// Primary recipients.
    /// </summary>
    public IReadOnlyList<EmailAddressInfo> To { get; init; } = [];

    /// <summary>
    /// Secondary/Carbon copy recipients.
    /// </summary>
    public IReadOnlyList<EmailAddressInfo> Cc { get; init; } = [];

    /// <summary>
    /// Hidden recipients.
    /// </summary>
    public IReadOnlyList<EmailAddressInfo> Bcc { get; init; } = [];

    /// <summary>
    /// Recipients to whom replies should be re-routed.
    /// </summary>
    public IReadOnlyList<EmailAddressInfo> ReplyTo { get; init; } = [];

    /// <summary>
    /// Message thread grouping replying parent email identifier.
    /// </summary>
    public string? InReplyTo { get; init; }

    /// <summary>
    /// Parent chain of referenced Message-Id thread strings.
    /// </summary>
    public IReadOnlyList<string> References { get; init; } = [];

    /// <summary>
    /// Normalized message priority/importance from Priority, Importance, and X-Priority headers.
    /// </summary>
    public EmailPriority Priority { get; init; }

    /// <summary>
    /// Client software agent info.
    /// </summary>
    public string? UserAgent { get; init; }

    /// <summary>
    /// Message mailer information.
    /// </summary>
    public string? XMailer { get; init; }

    /// <summary>
    /// Content MIME media type and boundary specification.
    /// </summary>
    public string? ContentType { get; init; }

    /// <summary>
    /// MIME protocol compliance version layout.
    /// </summary>
    public string? MimeVersion { get; init; }

    /// <summary>
    /// Ordered sequence of intermediate routing hops traveling from the author server to the recipient's inbox in chronological order.
    /// </summary>
    public IReadOnlyList<EmailHop> RoutingHops { get; init; } = [];

    /// <summary>
    /// Comma separated or single IP string representing the original submission point.
    /// </summary>
    public string? OriginatingIp { get; init; }

    /// <summary>
    /// Transit duration calculation between oldest and newest received timestamps.
    /// </summary>
    public TimeSpan? TotalTransitTime { get; init; }

    /// <summary>
    /// Structured authentication evaluation summary result containing DKIM, SPF, and DMARC state metrics.
    /// </summary>
    public EmailAuthenticationSummary Authentication { get; init; } = new();

    /// <summary>
    /// Computed Spam classification evaluation metrics.
    /// </summary>
    public EmailSpamSummary Spam { get; init; } = new();

    /// <summary>
    /// Dictionary containing all parsed email headers, keys maintaining case-insensitive lookup characteristics.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Converts the header overview into a clean, human readable text report.
    /// </summary>
    public string ToSummaryText()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine("                         EMAIL HEADER LOGICAL OVERVIEW                          ");
        sb.AppendLine("================================================================================");

        sb.AppendLine($"Subject      : {Subject}");
        sb.AppendLine($"Message-ID   : {MessageId}");
        // "zzz" prints the offset with sign, hours and minutes, so a two hour offset ends in
        // "+02:00". A missing Date prints "Unknown" rather than a blank.
        sb.AppendLine($"Date         : {(Date.HasValue ? Date.Value.ToString("yyyy-MM-dd HH:mm:ss zzz") : "Unknown")}");
        sb.AppendLine($"From         : {From}");
        // Sender and Return-Path lines are written only when present, so the line count varies
        // between messages.
        if (Sender != null) sb.AppendLine($"Sender       : {Sender}");
        if (ReturnPath != null) sb.AppendLine($"Return-Path  : {ReturnPath}");
        // To is always printed, even when the list is empty, leaving the value blank. Cc and
        // Reply-To lines appear only when they have entries.
        sb.AppendLine($"To           : {string.Join(", ", To.Select(t => t.ToString()))}");
        if (Cc.Count > 0) sb.AppendLine($"Cc           : {string.Join(", ", Cc.Select(c => c.ToString()))}");
        if (ReplyTo.Count > 0) sb.AppendLine($"Reply-To     : {string.Join(", ", ReplyTo.Select(r => r.ToString()))}");
        sb.AppendLine($"Priority     : {Priority}");
        // XMailer wins over UserAgent whenever it is non-null, so an empty XMailer also hides a
        // set UserAgent and the line is skipped.
        if (!string.IsNullOrEmpty(XMailer ?? UserAgent)) sb.AppendLine($"Client Mailer: {XMailer ?? UserAgent}");
        sb.AppendLine();

        sb.AppendLine("--- SECURITY & AUTHENTICATION ---");
        sb.AppendLine($"DKIM Status  : {Authentication.DkimStatus}{(Authentication.DkimDomain != null ? $" (Domain: {Authentication.DkimDomain})" : "")}");
        sb.AppendLine($"SPF Status   : {Authentication.SpfStatus}{(Authentication.SpfIp != null ? $" (IP: {Authentication.SpfIp})" : "")}");
        sb.AppendLine($"DMARC Status : {Authentication.DmarcStatus}");
        // F1 keeps one decimal and uses the current culture, so 7.46 prints as "7.5" and some
        // cultures use a comma. The score part is dropped entirely when there is no score.
        sb.AppendLine($"Spam Verdict : {Spam.Verdict}{(Spam.Score.HasValue ? $" (Score: {Spam.Score.Value:F1})" : "")}");
        sb.AppendLine();

        sb.AppendLine("--- ROUTING & DELIVERY PATH ---");
        sb.AppendLine($"Originating IP    : {OriginatingIp ?? "Unknown"}");
        // Shown as whole seconds with one decimal, so 2 minutes 5 seconds prints "125.0 seconds".
        // The Markdown form uses the suffix "s" instead.
        sb.AppendLine($"Total Transit Time: {(TotalTransitTime.HasValue ? $"{TotalTransitTime.Value.TotalSeconds:F1} seconds" : "Unknown")}");
        sb.AppendLine($"Total Hops        : {RoutingHops.Count}");

        // Each hop goes on its own indented line in RoutingHops order. An empty list leaves only
        // the zero count.
        foreach (EmailHop hop in RoutingHops)
        {
            sb.AppendLine($"  {hop}");
        }
        sb.AppendLine("================================================================================");

        return sb.ToString();
    }

    /// <summary>
    /// Converts the header overview into beautifully formatted Markdown tables and structured lists.
    /// </summary>
    public string ToMarkdownOverview()
    {
        // Unlike the text report, this omits Sender, Return-Path and Reply-To, and adds the DMARC
        // policy. Bcc appears in neither report.
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("# Email Header Logical Overview");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        sb.AppendLine($"* **Subject:** {Subject}");
        sb.AppendLine($"* **From:** `{From}`");
        sb.AppendLine($"* **To:** `{string.Join(", ", To.Select(t => t.ToString()))}`");
        if (Cc.Count > 0) sb.AppendLine($"* **Cc:** `{string.Join(", ", Cc.Select(c => c.ToString()))}`");
        sb.AppendLine($"* **Date:** {(Date.HasValue ? Date.Value.ToString("yyyy-MM-dd HH:mm:ss zzz") : "Unknown")}");
        sb.AppendLine($"* **Message-ID:** `{MessageId}`");
        sb.AppendLine($"* **Priority:** {Priority}");
        // Same precedence as the text report: a non-null XMailer is shown under the User-Agent
        // label even when UserAgent is set.
        if (!string.IsNullOrEmpty(XMailer ?? UserAgent)) sb.AppendLine($"* **User-Agent:** `{XMailer ?? UserAgent}`");
        sb.AppendLine();

        sb.AppendLine("## Security & Authentication");
        sb.AppendLine("| Check | Status | Details |");
        sb.AppendLine("| ----- | ------ | ------- |");
        sb.AppendLine($"| **DKIM** | {Authentication.DkimStatus} | {Authentication.DkimDomain ?? "-"} |");
        sb.AppendLine($"| **SPF** | {Authentication.SpfStatus} | {Authentication.SpfIp ?? "-"} |");
        // The DMARC details column shows the policy, which the text report never prints.
        sb.AppendLine($"| **DMARC** | {Authentication.DmarcStatus} | {Authentication.DmarcPolicy ?? "-"} |");
        sb.AppendLine($"| **Spam** | {Spam.Verdict} | {(Spam.Score.HasValue ? $"Score: {Spam.Score.Value:F1}" : "-")} |");
        sb.AppendLine();

        sb.AppendLine("## Routing Path");
        sb.AppendLine($"* **Originating IP:** `{OriginatingIp ?? "Unknown"}`");
        sb.AppendLine($"* **Total Transit Time:** `{(TotalTransitTime.HasValue ? $"{TotalTransitTime.Value.TotalSeconds:F1}s" : "Unknown")}`");
        sb.AppendLine();
        sb.AppendLine("| Hop | From Host | By Host | Protocol | Source IP | Timestamp | Delay |");
        sb.AppendLine("| --- | --------- | ------- | -------- | --------- | --------- | ----- |");
        foreach (EmailHop hop in RoutingHops)
        {
            // Only time of day and offset are shown, so hops on different days can look out of
            // order. A two hour offset prints as "+02:00".
            string time = hop.Timestamp.HasValue ? hop.Timestamp.Value.ToString("HH:mm:ss zzz") : "-";
            string delay = hop.TransitDelay.HasValue ? $"{hop.TransitDelay.Value.TotalSeconds:F1}s" : "-";
            // HopIndex comes from the hop itself, not from the loop position, and rows follow
            // RoutingHops order.
            sb.AppendLine($"| {hop.HopIndex} | `{hop.FromHost}` | `{hop.ByHost}` | `{hop.Protocol}` | `{hop.SourceIp}` | {time} | {delay} |");
        }

        return sb.ToString();
    }
}
