using Galvaza.Shared.Email.Enums;

namespace Galvaza.Shared.Email.Models;

/// <summary>
/// Represents the DKIM, SPF and DMARC evaluation results of an Email message.
/// </summary>
public sealed record EmailAuthenticationSummary
{
    public AuthenticationStatus DkimStatus { get; init; }
    public string? DkimDomain { get; init; }
    public string? DkimSelector { get; init; }
    public AuthenticationStatus SpfStatus { get; init; }
    public string? SpfIp { get; init; }
    public AuthenticationStatus DmarcStatus { get; init; }
    public string? DmarcPolicy { get; init; }
    public string? RawAuthenticationResults { get; init; }
}
