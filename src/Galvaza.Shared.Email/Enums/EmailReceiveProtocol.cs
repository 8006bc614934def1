namespace Galvaza.Shared.Email.Enums;

/// <summary>
/// Email receive protocol.
/// </summary>
public enum EmailReceiveProtocol
{
    /// <summary>IMAP protocol.</summary>
    Imap,
    /// <summary>POP3 protocol.</summary>
    Pop3
}
