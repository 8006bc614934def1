/*
 * Reads mail from an IMAP server through MailKit, either as full parsed messages or as header-only
 * overviews, and also lists folder names. Each public method opens its own client, connects and
 * logs in through ConnectAndAuthenticateAsync, does its work and disconnects, so no connection is
 * shared between calls. Both read methods select UIDs with the query from BuildSearchQuery and cut
 * that list to MaxCount before fetching one UID at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Parsing;
using Galvaza.Shared.Email.Settings;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace Galvaza.Shared.Email.Receiving;

public sealed class EmailImapClient
{
    private readonly ImapServerSettings _settings;

    public EmailImapClient(ImapServerSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<IReadOnlyList<string>> GetFolderNamesAsync(CancellationToken cancellationToken = default)
    {
        using var client = new ImapClient();
        await ConnectAndAuthenticateAsync(client, cancellationToken);

        // Requires the server to report at least one personal namespace, and only the first one is
        // listed.
        var rootNamespace = client.PersonalNamespaces[0];
        // False lists every folder, not only subscribed ones, and StatusItems.None requests no
        // counts.
        var folders = await client.GetFoldersAsync(rootNamespace, StatusItems.None, false, cancellationToken);
        // Name is only the last path segment, so nested folders with the same leaf name give
        // duplicate entries.
        var names = folders.Select(f => f.Name).ToList();

        // The using declaration still disposes the client if an earlier step throws, but this
        // clean logout runs only on success.
        await client.DisconnectAsync(true, cancellationToken);
        return names;
    }

    public async Task<IReadOnlyList<EmailMessage>> ReceiveMessagesAsync(ReceiveOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new ReceiveOptions();

        using var client = new ImapClient();
        await ConnectAndAuthenticateAsync(client, cancellationToken);

        var folder = await client.GetFolderAsync(options.FolderName, cancellationToken);
        // Read-write access is needed for the Seen flags set below.
        await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);

        // Take keeps the first UIDs in the order the search returned them, and a MaxCount of zero
        // or less gives an empty list.
        var uids = (await folder.SearchAsync(BuildSearchQuery(options), cancellationToken))
            .Take(options.MaxCount)
            .ToList();

        var result = new List<EmailMessage>();

        foreach (var uid in uids)
        {
            var message = await folder.GetMessageAsync(uid, cancellationToken);
            var model = EmailMessage.FromMimeMessage(message);
            // The full message is still downloaded, and only the copy made by the with expression
            // loses its attachments.
            if (!options.IncludeAttachments) model = model with { Attachments = [] };
            result.Add(model);

            if (options.MarkAsRead)
            {
                // Each message is flagged right after its own fetch, so a failure midway leaves
                // earlier messages marked read and later ones untouched.
                await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, cancellationToken);
            }
        }

        await client.DisconnectAsync(true, cancellationToken);
        return result;
    }
    /// <summary>
    /// Receives header overviews directly from IMAP headers instead of downloading full messages.
    /// </summary>
    public async Task<IReadOnlyList<EmailHeaderOverview>> ReceiveHeaderOverviewsAsync(ReceiveOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new ReceiveOptions();
        using var client = new ImapClient();
        await ConnectAndAuthenticateAsync(client, cancellationToken);

        var folder = await client.GetFolderAsync(options.FolderName, cancellationToken);
        // Read-only is enough here because no flags are changed.
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);

        var uids = (await folder.SearchAsync(BuildSearchQuery(options), cancellationToken))
            .Take(options.MaxCount)
            .ToList();

        var result = new List<EmailHeaderOverview>();

        foreach (var uid in uids)
        {
            var mimeHeaders = await folder.GetHeadersAsync(uid, cancellationToken);
            var overview = EmailHeaderParser.ParseHeaders(mimeHeaders);
            result.Add(overview);
        }

        await client.DisconnectAsync(true, cancellationToken);
        return result;
    }

    private static SearchQuery BuildSearchQuery(ReceiveOptions options)
    {
        // Each enabled filter is ANDed onto All, so OnlyUnread with SearchQuery "invoice" gives
        // All AND NotSeen AND MessageContains("invoice"), and with no filters every message
        // matches.
        var query = SearchQuery.All;
        if (options.OnlyUnread)
        {
            query = query.And(SearchQuery.NotSeen);
        }
        if (options.FromDate.HasValue)
        {
            // Taking DateTime drops the offset of the stored value.
            query = query.And(SearchQuery.DeliveredAfter(options.FromDate.Value.DateTime));
        }
        if (!string.IsNullOrEmpty(options.SearchQuery))
        {
            query = query.And(SearchQuery.MessageContains(options.SearchQuery));
        }
        return query;
    }

    private async Task ConnectAndAuthenticateAsync(ImapClient client, CancellationToken cancellationToken)
    {
        // With UseSsl off, None is forced and the configured SocketOptions are ignored.
        if (_settings.UseSsl)
        {
            await client.ConnectAsync(_settings.Host, _settings.Port, _settings.SocketOptions, cancellationToken);
        }
        else
        {
            await client.ConnectAsync(_settings.Host, _settings.Port, SecureSocketOptions.None, cancellationToken);
        }

        // An access token wins over a password and is sent as OAuth2 for Account; whitespace
        // counts as absent, and with neither set no login is attempted.
        if (!string.IsNullOrWhiteSpace(_settings.AccessToken))
        {
            var oauth = new SaslMechanismOAuth2(_settings.Account, _settings.AccessToken);
            await client.AuthenticateAsync(oauth, cancellationToken);
        }
        else if (!string.IsNullOrWhiteSpace(_settings.Account) && !string.IsNullOrWhiteSpace(_settings.Password))
        {
            await client.AuthenticateAsync(_settings.Account, _settings.Password, cancellationToken);
        }
    }
}
