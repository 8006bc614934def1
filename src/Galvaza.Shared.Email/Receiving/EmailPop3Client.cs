/*
 * Reads mail from a POP3 server through MailKit, as full parsed messages, as header-only overviews
 * or as a plain message count. Each public method opens its own client, connects and logs in
 * through ConnectAndAuthenticateAsync and disconnects at the end. POP3 offers no folders, search
 * or flags, so messages are taken purely by index from the start of the mailbox.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Parsing;
    using Galvaza.Shared.Email.Settings;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace Galvaza.Shared.Email.Receiving;

public sealed class EmailPop3Client
{
    private readonly Pop3ServerSettings _settings;

    public EmailPop3Client(Pop3ServerSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<int> GetMessageCountAsync(CancellationToken cancellationToken = default)
    {
        using var client = new Pop3Client();
        await ConnectAndAuthenticateAsync(client, cancellationToken);

        // Count is the number of messages the server reports once the session is logged in.
        var count = client.Count;

        await client.DisconnectAsync(true, cancellationToken);
        return count;
    }

    public async Task<IReadOnlyList<EmailMessage>> ReceiveMessagesAsync(ReceiveOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new ReceiveOptions();

        using var client = new Pop3Client();
        await ConnectAndAuthenticateAsync(client, cancellationToken);

        var messageCount = client.Count;
        // With MaxCount 50 and 12 messages on the server, indexes 0 to 11 are fetched; a MaxCount
        // of zero or less fetches nothing.
        var countToFetch = Math.Min(options.MaxCount, messageCount);

        var result = new List<EmailMessage>();

        for (var i = 0; i < countToFetch; i++)
        {
            // FolderName, OnlyUnread, FromDate, SearchQuery and MarkAsRead are never read in this
            // class, so they have no effect over POP3.
            var message = await client.GetMessageAsync(i, cancellationToken);
            var model = EmailMessage.FromMimeMessage(message);
            if (!options.IncludeAttachments) model = model with { Attachments = [] };
            result.Add(model);
        }

        await client.DisconnectAsync(true, cancellationToken);
        return result;
    }

    /// <summary>
    /// Receives header overviews directly from POP3 headers instead of downloading full messages.
    /// </summary>
    public async Task<IReadOnlyList<EmailHeaderOverview>> ReceiveHeaderOverviewsAsync(ReceiveOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new ReceiveOptions();

        using var client = new Pop3Client();
        await ConnectAndAuthenticateAsync(client, cancellationToken);

        var messageCount = client.Count;
        var countToFetch = Math.Min(options.MaxCount, messageCount);

        var result = new List<EmailHeaderOverview>();

        for (var i = 0; i < countToFetch; i++)
        {
            // Only the header block is downloaded for each index, not the body.
            var mimeHeaders = await client.GetMessageHeadersAsync(i, cancellationToken);
            var overview = EmailHeaderParser.ParseHeaders(mimeHeaders);
            result.Add(overview);
        }

        await client.DisconnectAsync(true, cancellationToken);
        return result;
    }

    private async Task ConnectAndAuthenticateAsync(Pop3Client client, CancellationToken cancellationToken)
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

        // An access token wins over a password; whitespace counts as absent, and with neither set
        // no login is attempted.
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
