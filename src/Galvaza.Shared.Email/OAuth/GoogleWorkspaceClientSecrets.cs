using System.Text;
using Google.Apis.Auth.OAuth2;

namespace Galvaza.Shared.Email.OAuth;

/// <summary>
/// The client ID and client secret of a Google OAuth client ("installed" or "web"), read from a client_secrets.json.
/// </summary>
public sealed record GoogleWorkspaceClientSecrets
{
    public string ClientId { get; init; } = string.Empty;
    public string ClientSecret { get; init; } = string.Empty;

    /// <summary>
    /// Reads the client secrets from the contents of a client_secrets.json, or from the file at that path.
    /// </summary>
    public static GoogleWorkspaceClientSecrets Parse(string secretsJsonOrFilePath)
    {
        ClientSecrets secrets = File.Exists(secretsJsonOrFilePath)
            ? GoogleClientSecrets.FromFile(secretsJsonOrFilePath).Secrets
            : GoogleClientSecrets.FromStream(new MemoryStream(Encoding.UTF8.GetBytes(secretsJsonOrFilePath))).Secrets;

        return new GoogleWorkspaceClientSecrets { ClientId = secrets.ClientId, ClientSecret = secrets.ClientSecret };
    }
}
