namespace Galvaza.Shared.Email.Enums;

/// <summary>
/// Email service provider types.
/// </summary>
public enum EmailProvider
{
    /// <summary>Custom or unidentified provider.</summary>
    Custom,
    /// <summary>Gmail personal accounts.</summary>
    Gmail,
    /// <summary>Google Workspace accounts.</summary>
    GoogleWorkspace,
    /// <summary>Ziggo email service.</summary>
    Ziggo,
    /// <summary>Microsoft Outlook.</summary>
    Outlook
}
