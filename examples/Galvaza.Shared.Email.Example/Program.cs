using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Receiving;
using Galvaza.Shared.Email.Sending;
using Galvaza.Shared.Email.Settings;

// Sends a message over SMTP, reads the inbox back over IMAP and prints each message's header overview.
// Arguments, all optional: host smtp-port imap-port account password (defaults: the servers of tests/mail-servers.sh).
string host = args.ElementAtOrDefault(0) ?? "127.0.0.1";
int smtpPort = int.Parse(args.ElementAtOrDefault(1) ?? "2525");
int imapPort = int.Parse(args.ElementAtOrDefault(2) ?? "1143");
string account = args.ElementAtOrDefault(3) ?? "example@example.test";
string password = args.ElementAtOrDefault(4) ?? "secret";

EmailServerSettings settings = new()
{
    Account = account,
    Password = password,
    Smtp = new SmtpServerSettings { Host = host, Port = smtpPort, UseSsl = false, Account = account, Password = password },
    Imap = new ImapServerSettings { Host = host, Port = imapPort, UseSsl = false, Account = account, Password = password }
};

EmailMessage message = new EmailMessageBuilder()
    .From(account, "Galvaza Example")
    .To(account)
    .WithSubject($"Hello at {DateTimeOffset.Now:HH:mm:ss}")
    .WithTextBody("Sent over SMTP, read back over IMAP.")
    .Build();
await EmailSender.SendAsync(message, settings);

// Delivery takes a moment: read the inbox until the message is there.
IReadOnlyList<EmailMessage> inbox = [];
for (int i = 0; i < 40 && !inbox.Any(m => m.Subject == message.Subject); i++)
{
    await Task.Delay(250);
    inbox = await EmailReceiver.ReceiveAsync(settings);
}

foreach (EmailMessage received in inbox)
{
    Console.WriteLine(received.Subject);
    Console.WriteLine(received.HeaderOverview.ToSummaryText());
}
