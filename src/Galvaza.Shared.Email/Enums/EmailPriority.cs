namespace Galvaza.Shared.Email.Enums;

/// <summary>
/// Email message priority level.
/// </summary>
public enum EmailPriority
{
    /// <summary>Normal priority.</summary>
    Normal,
    /// <summary>Low priority.</summary>
    Low,
    /// <summary>High priority.</summary>
    High
}
