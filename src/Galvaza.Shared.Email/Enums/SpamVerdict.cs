namespace Galvaza.Shared.Email.Enums;

/// <summary>
/// Spam evaluation verdict.
/// </summary>
public enum SpamVerdict
{
    /// <summary>Verdict not determined.</summary>
    Unknown,
    /// <summary>Not spam.</summary>
    Pass,
    /// <summary>Suspicious content detected.</summary>
    Suspicious,
    /// <summary>Spam detected.</summary>
    Spam
}
