/*
 * Tests the Google OAuth helpers without reaching Google. A token is stored in a FileDataStore
 * folder so that GetAccessTokenAsync and ForGoogleWorkspaceOAuthAsync can find it under the
 * account key. The refresh call is aimed at an HttpListener on loopback, which records the posted
 * form and answers with a chosen status and JSON body. Secrets are passed once as inline JSON and
 * once as a file path, so both branches of GoogleWorkspaceClientSecrets.Parse run.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.OAuth;
using Galvaza.Shared.Email.Settings;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace Galvaza.Shared.Email.Tests;

/// <summary>
/// Jobs 12 and 13. Google's sign-in and token endpoint are not reachable here: tokens come from a cached
/// FileDataStore entry or from a token endpoint on 127.0.0.1.
/// </summary>
public class GoogleWorkspaceTests
{
    /// <summary>
    /// The cached token is stored under this key, and the same value is passed to the authenticator
    /// as the account, so the lookup finds that token.
    /// </summary>
    private const string Account = "alice@example.test";
    /// <summary>
    /// Inline secrets of the "installed" kind. Parse reads this text as JSON because File.Exists is
    /// false for it.
    /// </summary>
    private const string Secrets = """{"installed":{"client_id":"id-1.apps.googleusercontent.com","client_secret":"secret-1","auth_uri":"https://accounts.google.com/o/oauth2/auth","token_uri":"https://oauth2.googleapis.com/token","redirect_uris":["http://localhost"]}}""";

    private static async Task<string> CachedTokenFolderAsync()
    {
        // Each call gets a new temporary folder, so no two tests share a cached token.
        string folder = Directory.CreateTempSubdirectory().FullName;
        // fullPath: true makes FileDataStore use the folder as given instead of placing it under
        // the user's application data folder. The token is issued now with an hour to live, so it
        // is still current when it is read back.
        await new FileDataStore(folder, fullPath: true).StoreAsync(Account,
            new TokenResponse { AccessToken = "cached-access-token", RefreshToken = "refresh-1", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow });
        return folder;
    }

    [Fact]
    public async Task CachedTokenIsReturnedWithSecretsAsJson()
    {
        Assert.Equal("cached-access-token", await GoogleWorkspaceAuthenticator.GetAccessTokenAsync(Account, Secrets, await CachedTokenFolderAsync()));
    }

    [Fact]
    public async Task OAuthSettingsCarryCachedTokenWithSecretsFile()
    {
        string secretsFile = Path.GetTempFileName();
        // Renaming the key to "web" covers the other client type. Writing the JSON to a file sends
        // Parse down its File.Exists branch.
        await File.WriteAllTextAsync(secretsFile, Secrets.Replace("installed", "web"));

        EmailServerSettings settings = await EmailServerSettings.ForGoogleWorkspaceOAuthAsync(Account, secretsFile, await CachedTokenFolderAsync());

        Assert.Equal(EmailProvider.GoogleWorkspace, settings.Provider);
        // Distinct gives a single value only if the top-level settings and the SMTP, IMAP and POP3
        // settings all carry the same cached token.
        Assert.Equal(["cached-access-token"], new[] { settings.AccessToken, settings.Smtp.AccessToken, settings.Imap.AccessToken, settings.Pop3.AccessToken }.Distinct());
    }

    private static async Task<(string Token, string Form)> RefreshAgainstAsync(HttpStatusCode status, string json)
    {
        // Port 0 lets the operating system pick a free port. The probe is stopped at once so that
        // HttpListener can bind the port read from LocalEndpoint.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        string uri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using HttpListener listener = new();
        listener.Prefixes.Add(uri);
        listener.Start();

        // The refresh is started before the listener is awaited. Awaiting it first would block on
        // a response that nothing is serving.
        Task<string> refresh = GoogleWorkspaceAuthenticator.RefreshAccessTokenAsync("id-1", "secret-1", "refresh-1", uri + "token");
        HttpListenerContext context = await listener.GetContextAsync();
        // The raw body is kept so the exact form-encoded fields and their order can be compared.
        string form = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = (int)status;
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
        // Closing the response ends the HTTP exchange, which lets the refresh task finish before
        // its result is awaited.
        context.Response.Close();
        return (await refresh, form);
    }

    [Fact]
    public async Task RefreshPostsTheFormAndReturnsTheNewToken()
    {
        (string token, string form) = await RefreshAgainstAsync(HttpStatusCode.OK, """{"access_token":"fresh-token","expires_in":3599}""");

        Assert.Equal("fresh-token", token);
        Assert.Equal("grant_type=refresh_token&client_id=id-1&client_secret=secret-1&refresh_token=refresh-1", form);
    }

    [Fact]
    public async Task RefreshFailsOnAnswerWithoutTokenOrErrorStatus()
    {
        // A 200 answer with no access_token gives InvalidOperationException, while a 400 status
        // gives HttpRequestException. The two failures are therefore told apart by exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RefreshAgainstAsync(HttpStatusCode.OK, """{"error":"invalid_grant"}"""));
        await Assert.ThrowsAsync<HttpRequestException>(() => RefreshAgainstAsync(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}"""));
    }

    [Fact]
    public void ProviderPresetsKeepTheirHosts()
    {
        EmailServerSettings workspace = EmailServerSettings.ForGoogleWorkspace(Account, "app-password");

        // Record equality compares every member. Equality after changing only Provider means that
        // the Workspace preset matches the Gmail preset in everything else.
        Assert.Equal(EmailServerSettings.ForGmail(Account, "app-password") with { Provider = EmailProvider.GoogleWorkspace }, workspace);
        Assert.Equal(("smtp.gmail.com", 587, "imap.gmail.com", 993, "pop.gmail.com", 995),
            (workspace.Smtp.Host, workspace.Smtp.Port, workspace.Imap.Host, workspace.Imap.Port, workspace.Pop3.Host, workspace.Pop3.Port));
    }
}
