namespace Galvaza.Shared.Email.Models;

/// <summary>
/// Represents a file attached to an Email message.
/// </summary>
public sealed record EmailAttachmentInfo
{
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = "application/octet-stream";
    public byte[] ContentBytes { get; init; } = [];
}
