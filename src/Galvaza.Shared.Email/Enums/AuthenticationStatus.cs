namespace Galvaza.Shared.Email.Enums;

/// <summary>
/// Email authentication verification status.
/// </summary>
public enum AuthenticationStatus
{
    /// <summary>Not evaluated or unknown.</summary>
    None,
    /// <summary>Authentication passed.</summary>
    Pass,
    /// <summary>Authentication failed.</summary>
    Fail,
    /// <summary>Authentication soft-failed.</summary>
    SoftFail,
    /// <summary>Neutral or no opinion.</summary>
    Neutral,
    /// <summary>Temporary error occurred during evaluation.</summary>
    TempError,
    /// <summary>Permanent error occurred during evaluation.</summary>
    PermError,
}
