using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Settings;

namespace Galvaza.Shared.Email.Receiving;

/// <summary>
/// Provides high level methods for receiving and parsing email messages from IMAP or POP3 accounts.
/// Returns the shared <see cref="EmailMessage"/> model.
/// </summary>
public static class EmailReceiver
{
    /// <summary>
    /// Asynchronously receives a list of email messages from either the IMAP or POP3 server,
    /// depending on the <b>options.Protocol</b> value, as the shared <see cref="EmailMessage"/> model.
    /// </summary>
    public static async Task<IReadOnlyList<EmailMessage>> ReceiveAsync(EmailServerSettings settings, ReceiveOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Null falls back to defaults. This same instance is then passed on to the protocol
        // client.
        options ??= new ReceiveOptions();
        // Any protocol value other than Imap is handled by POP3.
        if (options.Protocol == EmailReceiveProtocol.Imap)
        {
            // Only the per-protocol settings reach the client. The top-level Account and Password
            // of EmailServerSettings are not read on this path.
            var client = new EmailImapClient(settings.Imap);
            return await client.ReceiveMessagesAsync(options, cancellationToken);
        }
        else
        {
            // The POP3 path ignores FolderName, OnlyUnread, FromDate, SearchQuery and MarkAsRead.
            var client = new EmailPop3Client(settings.Pop3);
            return await client.ReceiveMessagesAsync(options, cancellationToken);
        }
    }

    /// <summary>
    /// Asynchronously receives lightweight header overviews (not full messages) and returns the shared model.
    /// </summary>
    public static async Task<IReadOnlyList<EmailHeaderOverview>> ReceiveHeaderOverviewsAsync(EmailServerSettings settings, ReceiveOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new ReceiveOptions();
        // This branches on the protocol the same way ReceiveAsync does, so the two stay aligned.
        if (options.Protocol == EmailReceiveProtocol.Imap)
        {
            var client = new EmailImapClient(settings.Imap);
            return await client.ReceiveHeaderOverviewsAsync(options, cancellationToken);
        }
        else
        {
            var client = new EmailPop3Client(settings.Pop3);
            return await client.ReceiveHeaderOverviewsAsync(options, cancellationToken);
        }
    }

    /// <summary>
    /// Synchronously receives a list of email messages from either the IMAP or POP3 server, depending on the
    /// <b>options.Protocol</b> value, as the <b>shared</b> message class.
    /// </summary>
    /// <param name="settings">The settings used to configure email-server connections</param>
    /// <param name="options">Additional options used to configure the message-retrieval (via IMAP or POP3)</param>
    /// <returns>List of parsed email messages</returns>
    public static IReadOnlyList<EmailMessage> Receive(EmailServerSettings settings, ReceiveOptions? options = null) =>
        ReceiveAsync(settings, options).GetAwaiter().GetResult();

    /// <summary>
    /// Synchronously receives header overviews from either IMAP or POP3.
    /// </summary>
    public static IReadOnlyList<EmailHeaderOverview> ReceiveHeaderOverviews(EmailServerSettings settings, ReceiveOptions? options = null) =>
        ReceiveHeaderOverviewsAsync(settings, options).GetAwaiter().GetResult();
}
