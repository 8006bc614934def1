using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace Galvaza.Shared.Email.OAuth;

/// <summary>
/// Obtains Gmail OAuth2 access tokens in two ways: interactively through the browser broker with a
/// file-backed token cache, or headlessly from an existing refresh token.
/// </summary>
public static class GoogleWorkspaceAuthenticator
{
    /// <summary>
    /// Standard Gmail OAuth2 scopes required for complete SMTP, POP3, and IMAP communication.
    /// </summary>
    public static readonly string[] FullMailScopes = new[]
    {
        "https://mail.google.com/"
    };

    /// <summary>
    /// Authenticates with Google Workspace / Gmail OAuth2 using mail scopes, triggering browser session, and returning the active access token.
    /// </summary>
    /// <param name="accountEmail">The email account.</param>
    /// <param name="secretsJsonOrFilePath">The Google JSON client ID content string or file path.</param>
    /// <param name="dataStoreFolderPath">Optional custom directory path to store OAuth2 refresh tokens.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>The active OAuth 2.0 access token.</returns>
    public static async Task<string> GetAccessTokenAsync(
        string accountEmail,
        string secretsJsonOrFilePath,
        string? dataStoreFolderPath = null,
        CancellationToken cancellationToken = default)
    {
        // The secrets are parsed before any folder is created, so a bad secrets argument fails
        // without touching disk.
        var clientSecrets = GoogleWorkspaceClientSecrets.Parse(secretsJsonOrFilePath);

        var googleSecrets = new ClientSecrets
        {
            ClientId = clientSecrets.ClientId,
            ClientSecret = clientSecrets.ClientSecret
        };

        // Store refresh token in application data folder so user does not login repeatedly
        if (dataStoreFolderPath is null)
        {
            dataStoreFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Galvaza",
                "GoogleWorkspaceTokens");
        }

        // fullPath: true makes FileDataStore use this path as given instead of placing it under
        // the application data folder. Creating the folder first ensures it exists when the store
        // is used.
        Directory.CreateDirectory(dataStoreFolderPath);

        // accountEmail is the key under which the token is cached, so each account keeps its own
        // entry. The browser opens only when that key has no usable stored token.
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            googleSecrets,
            FullMailScopes,
            accountEmail,
            cancellationToken,
            new FileDataStore(dataStoreFolderPath, fullPath: true));

        // Refresh token automatically if stale or expired
        if (credential.Token.IsStale)
        {
            await credential.RefreshTokenAsync(cancellationToken);
        }

        return credential.Token.AccessToken;
    }

    /// <summary>
    /// Clears the cached refresh token for the account and forces a fresh OAuth2 browser login session.
    /// </summary>
    public static async Task<string> ReauthenticateAsync(
        string accountEmail,
        string secretsJsonOrFilePath,
        string? dataStoreFolderPath = null,
        CancellationToken cancellationToken = default)
    {
        if (dataStoreFolderPath is null)
        {
            // This must stay the same as the default in GetAccessTokenAsync, or the clear would
            // empty a different folder than the one holding the cached token.
            dataStoreFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Galvaza",
                "GoogleWorkspaceTokens");
        }

        var dataStore = new FileDataStore(dataStoreFolderPath, fullPath: true);
        // ClearAsync empties the whole store folder, so every account cached there must log in
        // again, not only this one.
        await dataStore.ClearAsync();

        var clientSecrets = GoogleWorkspaceClientSecrets.Parse(secretsJsonOrFilePath);
        var googleSecrets = new ClientSecrets
        {
            ClientId = clientSecrets.ClientId,
            ClientSecret = clientSecrets.ClientSecret
        };

        // Re-authenticate via browser prompt
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            googleSecrets,
            FullMailScopes,
            accountEmail,
            cancellationToken,
            dataStore);

        return credential.Token.AccessToken;
    }

    /// <summary>
    /// Refreshes an expired Gmail OAuth2 access token using the refresh token, client ID, and client secret.
    /// This method is safe to call in headless background timer scenarios.
    /// </summary>
    public static async Task<string> RefreshAccessTokenAsync(
        string clientId,
        string clientSecret,
        string refreshToken,
        string tokenUri = "https://oauth2.googleapis.com/token",
        CancellationToken cancellationToken = default)
    {
        using var httpClient = new HttpClient();
        
        var parameters = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["refresh_token"] = refreshToken
        };

        var content = new FormUrlEncodedContent(parameters);
        var response = await httpClient.PostAsync(tokenUri, content, cancellationToken);
        // A non-2xx reply, such as one for a revoked refresh token, throws HttpRequestException
        // before the body is read.
        response.EnsureSuccessStatusCode();

        var jsonString = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(jsonString);
        if (document.RootElement.TryGetProperty("access_token", out var accessTokenElement))
        {
            // Only access_token is read from the reply. A JSON null value throws here, and a
            // missing property reaches the throw below.
            return accessTokenElement.GetString() ?? throw new InvalidOperationException("No access_token returned by Google token endpoint.");
        }

        throw new InvalidOperationException("Invalid token response from Google token endpoint.");
    }
}
