/*
 * Runs the sending and receiving code against SMTP (2525), IMAP (1143) and POP3 (1110) servers on
 * loopback without SSL. Each test makes its own account name with a GUID, so tests never see each
 * other's mail. The FilledMailbox fixture is built once for the class and fills one shared account
 * with three messages before any test reads them. After sending, tests call WaitForAsync, which
 * polls the POP3 count because delivery takes a moment. Covered are the round trip of fields and
 * attachments, token and password logins, the static Mail helper, IMAP and POP3 receive options,
 * folders and header overviews.
 */
using System.Buffers.Text;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Extensions;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Receiving;
using Galvaza.Shared.Email.Sending;
using Galvaza.Shared.Email.Settings;
using MailKit;
using MailKit.Net.Imap;

namespace Galvaza.Shared.Email.Tests;

/// <summary>
/// Jobs 1 to 7 against the local Postfix and Dovecot that tests/mail-servers.sh starts.
/// </summary>
public class MailServerTests : IClassFixture<MailServerTests.FilledMailbox>
{
    /// <summary>
    /// Key for the HMAC signatures of test tokens. The token test depends on the SMTP server
    /// accepting tokens signed with it.
    /// </summary>
    private const string OAuthKey = "galvaza-test-oauth-key";
    private readonly FilledMailbox _mailbox;

    public MailServerTests(FilledMailbox mailbox) => _mailbox = mailbox;

    /// <summary>A mailbox of its own holding "first" (with an attachment), "second" and "third".</summary>
    public sealed class FilledMailbox : IAsyncLifetime
    {
        /// <summary>
        /// Settings are made once per fixture instance, so every test that uses _mailbox reads the
        /// same account.
        /// </summary>
        public EmailServerSettings Settings { get; } = Account("filled");

        public async Task InitializeAsync()
        {
            // One at a time, so that they are delivered in this order.
            await EmailSender.SendAsync(Message(Settings, "first").WithAttachment("data.bin", [1, 2, 3]).Build(), Settings);
            // Each wait targets the running total (1, then 2, then 3), so a message is only sent
            // once the one before it has arrived.
            await WaitForAsync(Settings, 1);
            await EmailSender.SendAsync(Message(Settings, "second").Build(), Settings);
            await WaitForAsync(Settings, 2);
            await EmailSender.SendAsync(Message(Settings, "third").Build(), Settings);
            await WaitForAsync(Settings, 3);
        }

        /// <summary>
        /// No cleanup is done, and the fixture's messages are left on the server.
        /// </summary>
        public Task DisposeAsync() => Task.CompletedTask;
    }

    private static EmailServerSettings Account(string name, string password = "secret", string? accessToken = null)
    {
        // A GUID in "N" format is 32 hex digits with no hyphens, which gives every call a fresh
        // mailbox name.
        string user = $"{name}-{Guid.NewGuid():N}@example.test";
        return new EmailServerSettings
        {
            Account = user,
            Password = password,
            Smtp = new SmtpServerSettings { Host = "127.0.0.1", Port = 2525, UseSsl = false, Account = user, Password = password, AccessToken = accessToken },
            Imap = new ImapServerSettings { Host = "127.0.0.1", Port = 1143, UseSsl = false, Account = user, Password = password },
            Pop3 = new Pop3ServerSettings { Host = "127.0.0.1", Port = 1110, UseSsl = false, Account = user, Password = password }
        };
    }

    /// <summary>
    /// The builder sends from the account, named "Sender", to itself, with body "Body of " plus the
    /// subject. Later tests compare and search for that text.
    /// </summary>
    private static EmailMessageBuilder Message(EmailServerSettings settings, string subject) =>
        new EmailMessageBuilder().From(settings.Account, "Sender").To(settings.Account).WithSubject(subject).WithTextBody($"Body of {subject}");

    private static async Task WaitForAsync(EmailServerSettings settings, int count)
    {
        // Up to 100 polls 100 ms apart, about ten seconds, with a new POP3 client each time. If
        // the count is never reached the loop simply ends, and the assertions after it fail
        // instead.
        for (int i = 0; i < 100 && await new EmailPop3Client(settings.Pop3).GetMessageCountAsync() < count; i++)
        {
            await Task.Delay(100);
        }
    }

    private static string Jwt(string user)
    {
        // Base64Url writes no padding, which is the form JWT segments use.
        string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
        // The doubled braces are literal braces in the interpolated string. sub and email both
        // hold the user, and exp is one hour ahead in Unix seconds.
        string unsigned = Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." +
                          Part($"{{\"sub\":\"{user}\",\"email\":\"{user}\",\"exp\":{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}");
        // The signature is HMAC-SHA256 over "header.payload" with OAuthKey, matching the HS256
        // named in the header.
        return unsigned + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(OAuthKey), Encoding.UTF8.GetBytes(unsigned)));
    }

    [Fact]
    public async Task SentMessageArrivesWithEverythingItHad()
    {
        EmailServerSettings settings = Account("send");
        // The u8 literal gives UTF-8 bytes, and the content type is set explicitly so that it can
        // be checked on arrival.
        await EmailSender.SendAsync(Message(settings, "Quarterly report").WithAttachment("report.csv", "a,b"u8.ToArray(), "text/csv").Build(), settings);
        await WaitForAsync(settings, 1);

        EmailMessage received = Assert.Single(EmailReceiver.Receive(settings));
        // TrimEnd absorbs any trailing line break the body picks up in transit.
        Assert.Equal(("Quarterly report", "Body of Quarterly report"), (received.Subject, received.TextBody.TrimEnd()));
        Assert.Equal(new EmailAddressInfo(settings.Account, "Sender"), received.From);
        Assert.Equal(settings.Account, Assert.Single(received.To).Address);
        EmailAttachmentInfo attachment = Assert.Single(received.Attachments);
        Assert.Equal(("report.csv", "text/csv", "a,b"), (attachment.FileName, attachment.ContentType, Encoding.UTF8.GetString(attachment.ContentBytes)));
    }

    [Fact]
    public async Task SendsWithAnAccessTokenAndRefusesAWrongPassword()
    {
        // With an empty password, only the token set on Smtp can authenticate the send.
        EmailServerSettings settings = Account("oauth", password: "");
        settings = settings with { Smtp = settings.Smtp with { AccessToken = Jwt(settings.Account) } };
        await Message(settings, "By token").Build().SendAsync(settings);

        // IMAP and POP3 still log in by password, so the reader copy restores the one the other
        // accounts use.
        EmailServerSettings reader = settings with { Imap = settings.Imap with { Password = "secret" }, Pop3 = settings.Pop3 with { Password = "secret" } };
        await WaitForAsync(reader, 1);
        Assert.Equal("By token", Assert.Single(EmailReceiver.Receive(reader)).Subject);

        EmailServerSettings wrong = Account("wrong", password: "not-the-password");
        // A wrong password is refused at SMTP login with MailKit's AuthenticationException.
        await Assert.ThrowsAsync<MailKit.Security.AuthenticationException>(() => EmailSender.SendAsync(Message(wrong, "Never").Build(), wrong));
    }

    [Fact]
    public async Task MailSendsSystemNetMailTypesWithAttachment()
    {
        EmailServerSettings settings = Account("quick");
        // Mail.Settings is static, so this assignment holds for every later use of Mail in the
        // process.
        Mail.Settings = new Mail.MailSetting { Smtp = "127.0.0.1", Port = 2525, Ssl = false, Account = settings.Account, Password = "secret" };
        XDocument xml = new(new XElement("order", 7));

        // Given "order", ToAttachment names the file order.xml, as asserted below.
        Mail.Send(new MailAddress(settings.Account), new MailAddress(settings.Account), "Order", "See order", xml.ToAttachment("order"));
        await WaitForAsync(settings, 1);

        EmailMessage received = Assert.Single(EmailReceiver.Receive(settings));
        Assert.Equal("Order", received.Subject);
        EmailAttachmentInfo attachment = Assert.Single(received.Attachments);
        // After UTF-8 decoding, the content must match XDocument.ToString() exactly.
        Assert.Equal(("order.xml", xml.ToString()), (attachment.FileName, Encoding.UTF8.GetString(attachment.ContentBytes)));
    }

    [Fact]
    public void ImapHonoursMaxCountDateSearchAndAttachmentOptions()
    {
        EmailServerSettings settings = _mailbox.Settings;

        // MaxCount 2 returns the two oldest messages in delivery order.
        Assert.Equal(["first", "second"], EmailReceiver.Receive(settings, new ReceiveOptions { MaxCount = 2 }).Select(m => m.Subject));
        Assert.Equal(3, EmailReceiver.Receive(settings, new ReceiveOptions { FromDate = DateTimeOffset.Now.AddDays(-1) }).Count);
        // A FromDate one day back includes all three messages, and one two days ahead excludes all
        // of them.
        Assert.Empty(EmailReceiver.Receive(settings, new ReceiveOptions { FromDate = DateTimeOffset.Now.AddDays(2) }));
        // SearchQuery matches body text, and only the second message's body contains that phrase.
        Assert.Equal("second", Assert.Single(EmailReceiver.Receive(settings, new ReceiveOptions { SearchQuery = "Body of second" })).Subject);
        // Index 0 is "first", the only message sent with an attachment.
        Assert.Single(EmailReceiver.Receive(settings)[0].Attachments);
        Assert.All(EmailReceiver.Receive(settings, new ReceiveOptions { IncludeAttachments = false }), m => Assert.Empty(m.Attachments));
    }

    [Fact]
    public async Task ImapOnlyUnreadWithMarkAsReadReadsEachMessageOnce()
    {
        EmailServerSettings settings = Account("unread");
        await EmailSender.SendAsync(Message(settings, "once").Build(), settings);
        await WaitForAsync(settings, 1);
        // The first read returns the message and flags it as read, and the second finds nothing
        // unread. A plain read still returns it because it stays in the folder.
        ReceiveOptions unread = new() { OnlyUnread = true, MarkAsRead = true };

        Assert.Equal("once", Assert.Single(await EmailReceiver.ReceiveAsync(settings, unread)).Subject);
        Assert.Empty(await EmailReceiver.ReceiveAsync(settings, unread));
        Assert.Single(await EmailReceiver.ReceiveAsync(settings));
    }

    [Fact]
    public async Task ImapListsFoldersAndReadsTheNamedOne()
    {
        EmailServerSettings settings = Account("folders");
        // The folder is created and filled with MailKit directly, so EmailImapClient is tested
        // only on listing and reading. Passing true makes the new folder able to hold messages.
        // Appending skips SMTP, so INBOX stays empty and no wait is needed.
        using (ImapClient client = new())
        {
            await client.ConnectAsync("127.0.0.1", 1143, MailKit.Security.SecureSocketOptions.None);
            await client.AuthenticateAsync(settings.Account, "secret");
            IMailFolder archive = (await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync("Archive", true))!;
            await archive.AppendAsync(Message(settings, "archived").Build().ToMimeMessage());
        }

        IReadOnlyList<string> folders = await new EmailImapClient(settings.Imap).GetFolderNamesAsync();
        Assert.Contains("INBOX", folders);
        Assert.Contains("Archive", folders);
        Assert.Equal("archived", Assert.Single(EmailReceiver.Receive(settings, new ReceiveOptions { FolderName = "Archive" })).Subject);
        Assert.Empty(EmailReceiver.Receive(settings));
    }

    [Fact]
    public async Task Pop3CountsAndReceivesMessages()
    {
        EmailServerSettings settings = _mailbox.Settings;
        ReceiveOptions pop3 = new() { Protocol = EmailReceiveProtocol.Pop3 };

        // POP3 has no folders, so the count is the three messages of the fixture.
        Assert.Equal(3, await new EmailPop3Client(settings.Pop3).GetMessageCountAsync());
        Assert.Equal(["first", "second", "third"], EmailReceiver.Receive(settings, pop3).Select(m => m.Subject));
        // The record with-expression reuses the POP3 options and changes only MaxCount.
        Assert.Equal(2, (await new EmailPop3Client(settings.Pop3).ReceiveMessagesAsync(pop3 with { MaxCount = 2 })).Count);
        Assert.Single(EmailReceiver.Receive(settings, pop3)[0].Attachments);
        Assert.Empty(EmailReceiver.Receive(settings, pop3 with { IncludeAttachments = false })[0].Attachments);
    }

    [Theory]
    [InlineData(EmailReceiveProtocol.Imap)]
    [InlineData(EmailReceiveProtocol.Pop3)]
    public void ReceivesHeaderOverviews(EmailReceiveProtocol protocol)
    {
        // Every fixture message went through SMTP, so each carries Received headers and yields at
        // least one routing hop.
        IReadOnlyList<EmailHeaderOverview> overviews = EmailReceiver.ReceiveHeaderOverviews(_mailbox.Settings, new ReceiveOptions { Protocol = protocol });

        Assert.Equal(["first", "second", "third"], overviews.Select(o => o.Subject));
        Assert.All(overviews, o => Assert.NotEmpty(o.RoutingHops));
        Assert.Equal(_mailbox.Settings.Account, overviews[0].From.Address);
        // The FromDate filter is checked only for IMAP, and this test makes no claim about POP3
        // and dates.
        if (protocol == EmailReceiveProtocol.Imap)
            Assert.Empty(EmailReceiver.ReceiveHeaderOverviews(_mailbox.Settings, new ReceiveOptions { Protocol = protocol, FromDate = DateTimeOffset.Now.AddDays(7) }));
    }
}
