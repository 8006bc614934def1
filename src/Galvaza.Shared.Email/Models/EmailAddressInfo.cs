using MimeKit;

namespace Galvaza.Shared.Email.Models;

/// <summary>
/// Represents a single email address with an optional display name.
/// </summary>
public sealed record EmailAddressInfo
{
    public EmailAddressInfo()
    {
    }

    public EmailAddressInfo(string address, string? displayName = null)
    {
        Address = address;
        DisplayName = displayName;
    }

    public string Address { get; init; } = string.Empty;
    public string? DisplayName { get; init; }

    /// <summary>
    /// Converts this address into a MimeKit mailbox address.
    /// </summary>
    public MailboxAddress ToMimeAddress() => new(DisplayName, Address);

    /// <summary>
    /// Parses raw header text such as <c>Alice &lt;alice@example.test&gt;</c>; text that is no valid mailbox is kept as the address.
    /// </summary>
    public static EmailAddressInfo Parse(string text) =>
        MailboxAddress.TryParse(text, out MailboxAddress? mailbox)
            ? new EmailAddressInfo(mailbox.Address, mailbox.Name)
            : new EmailAddressInfo(text.Trim());

    public override string ToString() => string.IsNullOrWhiteSpace(DisplayName) ? Address : $"{DisplayName} <{Address}>";
}
