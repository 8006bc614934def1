using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.OAuth;

namespace Galvaza.Shared.Email.Settings;

/// <summary>
/// Holds settings for a specific email provider including SMTP/IMAP/POP3
/// </summary>
public sealed record EmailServerSettings
{
    /// <summary>
    /// Instances built without a factory get the enum's zero value here.
    /// </summary>
    public EmailProvider Provider { get; init; }
    /// <summary>
    /// Account is stored both here and in each protocol's settings, and the factories fill all
    /// four. A `with` copy that changes only this property leaves Smtp, Imap and Pop3 on the old
    /// account.
    /// </summary>
    public string Account { get; init; } = string.Empty;
    /// <summary>
    /// The OAuth factories leave this empty and fill AccessToken instead.
    /// </summary>
    public string Password { get; init; } = string.Empty; // Use app password for Gmail
    /// <summary>
    ///     OAuth 2.0 access token for Google Workspace (Gmail) authentication.
    ///     When set, the email connection uses XOAUTH2 instead of password authentication.
    /// </summary>
    public string AccessToken { get; init; } = string.Empty;

    /// <summary>
    /// A record `with` copy is memberwise, so the copy and the original share these nested settings
    /// objects rather than getting fresh ones.
    /// </summary>
    public SmtpServerSettings Smtp { get; init; } = new();
    /// <summary>
    /// The factories replace this default with fully populated IMAP settings.
    /// </summary>
    public ImapServerSettings Imap { get; init; } = new();
    /// <summary>
    /// The factories replace this default with fully populated POP3 settings.
    /// </summary>
    public Pop3ServerSettings Pop3 { get; init; } = new();

    /// <summary>
    /// Creates Gmail (consumer) settings using an App Password.
    /// </summary>
    public static EmailServerSettings ForGmail(string account, string passwordOrAppPassword) => new()
    {
        Provider = EmailProvider.Gmail,
        Account = account,
        Password = passwordOrAppPassword,
        Smtp = new SmtpServerSettings
        {
            Host = "smtp.gmail.com",
            Port = 587,
            UseSsl = true,
            SocketOptions = MailKit.Security.SecureSocketOptions.StartTls,
            Account = account,
            Password = passwordOrAppPassword
        },
        Imap = new ImapServerSettings
        {
            Host = "imap.gmail.com",
            Port = 993,
            UseSsl = true,
            SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
            Account = account,
            Password = passwordOrAppPassword
        },
        Pop3 = new Pop3ServerSettings
        {
            Host = "pop.gmail.com",
            Port = 995,
            UseSsl = true,
            SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
            Account = account,
            Password = passwordOrAppPassword
        }
    };

    /// <summary>
    /// Creates Google Workspace settings using password or app password.
    /// </summary>
    public static EmailServerSettings ForGoogleWorkspace(string account, string passwordOrAppPassword) => ForGmail(account, passwordOrAppPassword) with { Provider = EmailProvider.GoogleWorkspace };

    /// <summary>
    /// Creates Google Workspace settings using OAuth 2.0 access token (XOAUTH2).
    /// Use this for enterprise environments where password authentication is disabled.
    /// </summary>
    public static EmailServerSettings ForGoogleWorkspaceOAuth(string account, string accessToken) => new()
    {
        Provider = EmailProvider.GoogleWorkspace,
        Account = account,
        AccessToken = accessToken,
        Smtp = new SmtpServerSettings
        {
            Host = "smtp.gmail.com",
            Port = 587,
            UseSsl = true,
            SocketOptions = MailKit.Security.SecureSocketOptions.StartTls,
            Account = account,
            AccessToken = accessToken
        },
        Imap = new ImapServerSettings
        {
            Host = "imap.gmail.com",
            Port = 993,
            UseSsl = true,
            SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
            Account = account,
            AccessToken = accessToken
        },
        Pop3 = new Pop3ServerSettings
        {
            Host = "pop.gmail.com",
            Port = 995,
            UseSsl = true,
            SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
            Account = account,
            AccessToken = accessToken
        }
    };

    /// <summary>
    /// Creates Google Workspace settings via OAuth 2.0, using a client_secrets.json file
    /// (from an installed/desktop OAuth client, downloaded from Google Cloud Console).
    /// </summary>
    /// <param name="account">The Workspace mailbox (full email address) being accessed.</param>
    /// <param name="secretsJsonOrFilePath">Either the contents of a client_secrets.json, or a path to one.</param>
    /// <param name="tokenStorePath">Optional token cache folder.</param>
    /// <param name="cancellationToken">Cancellation token for the token refresh/network call.</param>
    public static async Task<EmailServerSettings> ForGoogleWorkspaceOAuthAsync(
        string account,
        string secretsJsonOrFilePath,
        string? tokenStorePath = null,
        CancellationToken cancellationToken = default)
    {
        // The token is fetched once and stored as a plain string. The settings built from it never
        // refresh it, so this method must be called again to get a fresh access token.
        var accessToken = await GoogleWorkspaceAuthenticator.GetAccessTokenAsync(
            account,
            secretsJsonOrFilePath,
            tokenStorePath,
            cancellationToken);
        // Password stays empty on every level, and only AccessToken carries the credential.
        return ForGoogleWorkspaceOAuth(account, accessToken);
    }

    /// <summary>
    /// Creates Ziggo settings. Typical mail hosts for Ziggo: smtp.ziggo.nl (587/STARTTLS),
    /// imap.ziggo.nl (993/SSL), pop.ziggo.nl (995/SSL).
    /// </summary>
    public static EmailServerSettings ForZiggo(string account, string password) =>
        new()
        {
            Provider = EmailProvider.Ziggo,
            Account = account,
            Password = password,
            Smtp = new SmtpServerSettings
            {
                Host = "smtp.ziggo.nl",
                Port = 587,
                UseSsl = true,
                SocketOptions = MailKit.Security.SecureSocketOptions.StartTls,
                Account = account,
                Password = password
            },
            Imap = new ImapServerSettings
            {
                Host = "imap.ziggo.nl",
                Port = 993,
                UseSsl = true,
                SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
                Account = account,
                Password = password
            },
            Pop3 = new Pop3ServerSettings
            {
                Host = "pop.ziggo.nl",
                Port = 995,
                UseSsl = true,
                SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
                Account = account,
                Password = password
            }
        };

    /// <summary>
    /// Creates Outlook/Office 365 settings (consumer and work/school use the same endpoints).
    /// </summary>
    public static EmailServerSettings ForOutlook(string account, string password) =>
        new()
        {
            Provider = EmailProvider.Outlook, 
            Account = account, 
            Password = password, 
            Smtp = new SmtpServerSettings
            {
                Host = "smtp.office365.com", 
                Port = 587, 
                UseSsl = true, 
                SocketOptions = MailKit.Security.SecureSocketOptions.StartTls,
                Account = account,
                Password = password
            },
            Imap = new ImapServerSettings
            {
                Host = "outlook.office365.com", 
                Port = 993, 
                UseSsl = true, 
                SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
                Account = account,
                Password = password
            },
            Pop3 = new Pop3ServerSettings
            {
                Host = "outlook.office365.com", 
                Port = 995, 
                UseSsl = true, 
                SocketOptions = MailKit.Security.SecureSocketOptions.SslOnConnect,
                Account = account,
                Password = password
            }
        };
}
