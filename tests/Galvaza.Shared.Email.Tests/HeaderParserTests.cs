/*
 * Checks EmailHeaderParser on raw header text. FullBlock holds folded Received, authentication,
 * spam, priority and address headers. The first tests read its overview field by field and then as
 * text and Markdown reports. Short blocks each pin one rule: hop order and delays, where the
 * originating IP comes from, priority words, authentication and spam statuses, unparsable
 * addresses and an empty block. FullBlock is also loaded into a MimeKit MimeMessage, and a
 * System.Net.Mail MailMessage is built by hand, to show that the ParseHeaderOverview extensions on
 * those types fill the same fields.
 */
using System.Net.Mail;
using System.Text;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Extensions;
using Galvaza.Shared.Email.Models;
using Galvaza.Shared.Email.Parsing;
using MimeKit;

namespace Galvaza.Shared.Email.Tests;

public class HeaderParserTests
{
    /// <summary>
    /// Received headers run newest first, so the lower one (sent from the laptop at 10:00:00) is
    /// the origin. The upper one, five seconds later, is the second hop. Lines that start with a
    /// tab are folded continuations of the header above them, and the final empty line ends the
    /// header block.
    /// </summary>
    private const string FullBlock = """
        Received: from mx.example.test (mx.example.test [198.51.100.7])
        	by inbound.example.test (Postfix) with ESMTPS id 4A1B2;
        	Thu, 10 Dec 2026 10:00:05 +0000 (UTC)
        Received: from laptop.example.org (laptop.example.org [203.0.113.4])
        	by mx.example.test (Postfix) with ESMTPSA id 9F8E7;
        	Thu, 10 Dec 2026 10:00:00 +0000 (UTC)
        Authentication-Results: inbound.example.test; dkim=pass header.i=@example.org;
        	spf=pass smtp.mailfrom=alice@example.org; dmarc=fail (p=REJECT sp=NONE dis=NONE) header.from=example.org
        DKIM-Signature: v=1; a=rsa-sha256; d=example.org; s=mail2026; h=from:to; bh=YWJj; b=ZGVm
        Received-SPF: pass (example.org: 203.0.113.4 is permitted) client-ip=203.0.113.4;
        X-Spam-Status: Yes, score=7.3 required=5.0 tests=BAYES_99,
        	HTML_MESSAGE autolearn=no
        From: Alice <alice@example.org>
        To: Bob <bob@example.test>, carol@example.test
        Cc: dave@example.test
        Subject: Quarterly report
        Message-ID: <q4@example.org>
        In-Reply-To: <q3@example.org>
        References: <q1@example.org> <q2@example.org>
        	<q3@example.org>
        X-Priority: 1 (Highest)
        X-Mailer: Galvaza Mail 1.0
        Date: Thu, 10 Dec 2026 09:59:58 +0000 (UTC)

        """;

    [Fact]
    public void FullBlockBecomesOverview()
    {
        EmailHeaderOverview overview = FullBlock.ParseHeaderOverview();

        Assert.Equal(("Quarterly report", "<q4@example.org>"), (overview.Subject, overview.MessageId));
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 9, 59, 58, TimeSpan.Zero), overview.Date);
        Assert.Equal(new EmailAddressInfo("alice@example.org", "Alice"), overview.From);
        Assert.Equal(["Bob <bob@example.test>", "carol@example.test"], overview.To.Select(a => a.ToString()));
        Assert.Equal("dave@example.test", Assert.Single(overview.Cc).Address);
        Assert.Equal("<q3@example.org>", overview.InReplyTo);
        Assert.Equal(["<q1@example.org>", "<q2@example.org>", "<q3@example.org>"], overview.References);
        // "X-Priority: 1 (Highest)" becomes High, and X-Mailer is taken verbatim.
        Assert.Equal((EmailPriority.High, "Galvaza Mail 1.0"), (overview.Priority, overview.XMailer));
        // Hops are listed oldest first, the reverse of header order. The first hop has no earlier
        // hop, so its delay is null. The second gets 10:00:05 minus 10:00:00 = 5 s.
        Assert.Equal(["laptop.example.org", "mx.example.test"], overview.RoutingHops.Select(h => h.FromHost));
        Assert.Equal([null, TimeSpan.FromSeconds(5)], overview.RoutingHops.Select(h => h.TransitDelay));
        // With no X-Originating-IP header, the originating IP is the bracketed address of the
        // first hop. Total transit is 5 s, measured from the first hop to the last.
        Assert.Equal(("203.0.113.4", TimeSpan.FromSeconds(5)), (overview.OriginatingIp, overview.TotalTransitTime));
        EmailAuthenticationSummary auth = overview.Authentication;
        // The selector appears only in the s= tag of DKIM-Signature, so the selector is read from
        // that header.
        Assert.Equal((AuthenticationStatus.Pass, "example.org", "mail2026"), (auth.DkimStatus, auth.DkimDomain, auth.DkimSelector));
        // The SPF IP is the client-ip value of Received-SPF.
        Assert.Equal((AuthenticationStatus.Pass, "203.0.113.4"), (auth.SpfStatus, auth.SpfIp));
        // The policy is the p= value inside the parentheses, not the sp= or dis= values, which are
        // NONE.
        Assert.Equal((AuthenticationStatus.Fail, "REJECT"), (auth.DmarcStatus, auth.DmarcPolicy));
        // "Yes" with score 7.3 against required 5.0 gives Spam. The tests= list continues onto a
        // folded line, and the comma and the whitespace both separate its two rule names.
        Assert.Equal((SpamVerdict.Spam, 7.3, 5.0), (overview.Spam.Verdict, overview.Spam.Score, overview.Spam.RequiredScore));
        Assert.Equal(["BAYES_99", "HTML_MESSAGE"], overview.Spam.SpamRules);
    }

    [Fact]
    public void OverviewReportsAsTextAndMarkdown()
    {
        EmailHeaderOverview overview = EmailHeaderParser.Parse(FullBlock);
        string text = overview.ToSummaryText();
        string markdown = overview.ToMarkdownOverview();
        // The hop number counts from 1. The hosts are quoted, the IP is in parentheses, the
        // protocol follows "via", and the delay is shown in seconds with one decimal.
        const string hop = "Hop #2: From 'mx.example.test' (198.51.100.7) -> By 'inbound.example.test' via ESMTPS at 2026-12-10 10:00:05 +00:00 [Delay: 5.0s]";

        Assert.Equal(hop, overview.RoutingHops[1].ToString());
        // The summary text indents each hop line by two spaces.
        Assert.Contains($"  {hop}", text);
        // Labels are padded to one width so that the colons line up.
        Assert.Contains("From         : Alice <alice@example.org>", text);
        Assert.Contains("To           : Bob <bob@example.test>, carol@example.test", text);
        Assert.Contains("DKIM Status  : Pass (Domain: example.org)", text);
        Assert.Contains("Spam Verdict : Spam (Score: 7.3)", text);
        Assert.Contains("Total Transit Time: 5.0 seconds", text);
        Assert.Contains("* **From:** `Alice <alice@example.org>`", markdown);
        Assert.Contains("| **DMARC** | Fail | REJECT |", markdown);
        // A Markdown hop row shows only the time of day and the offset, and a hop without a delay
        // shows "-".
        Assert.Contains("| 1 | `laptop.example.org` | `mx.example.test` | `ESMTPSA` | `203.0.113.4` | 10:00:00 +00:00 | - |", markdown);
    }

    [Fact]
    public void HopsOutOfOrderGetNoDelayAndNoNegativeTransit()
    {
        // The second line is the older hop (a to b at 10:01), and the first line is the newer one
        // (b to c at 10:00). After reversal the later hop carries the earlier time. Its delay
        // becomes null rather than -60 s, and the total transit is held at zero.
        EmailHeaderOverview overview = EmailHeaderParser.Parse("Received: from b.test by c.test; Thu, 10 Dec 2026 10:00:00 +0000\nReceived: from a.test by b.test; Thu, 10 Dec 2026 10:01:00 +0000");

        Assert.Equal([null, null], overview.RoutingHops.Select(h => h.TransitDelay));
        Assert.Equal(TimeSpan.Zero, overview.TotalTransitTime);
        // A single hop spans no interval, so the total transit is null rather than zero.
        Assert.Null(EmailHeaderParser.Parse("Received: from a.test by b.test; Thu, 10 Dec 2026 10:01:00 +0000").TotalTransitTime);
    }

    [Fact]
    public void OriginatingIpHeaderWinsOverFirstHop()
    {
        // The X-Originating-IP header takes precedence over the first hop's address, and its
        // square brackets are removed.
        Assert.Equal("198.51.100.9", EmailHeaderParser.Parse("X-Originating-IP: [198.51.100.9]\nReceived: from a.test (a.test [203.0.113.4]) by b.test; Thu, 10 Dec 2026 10:00:00 +0000").OriginatingIp);
    }

    /// <summary>
    /// Numeric X-Priority values, Importance words and Priority words all map onto EmailPriority.
    /// "non-urgent" counts as Low.
    /// </summary>
    [Theory]
    [InlineData("X-Priority: 5 (Lowest)", EmailPriority.Low)]
    [InlineData("Importance: high", EmailPriority.High)]
    [InlineData("Priority: non-urgent", EmailPriority.Low)]
    [InlineData("X-Priority: 3 (Normal)", EmailPriority.Normal)]
    public void PriorityComesFromAnyPriorityHeader(string header, EmailPriority expected) =>
        Assert.Equal(expected, EmailHeaderParser.Parse(header).Priority);

    /// <summary>
    /// In each row, a status missing from the headers stays None. Row three shows that Received-SPF
    /// alone sets SPF. The last row shows that Received-SPF fills SPF when Authentication-Results
    /// carries only DKIM.
    /// </summary>
    [Theory]
    [InlineData("Authentication-Results: mx; spf=softfail smtp.mailfrom=a; dkim=neutral; dmarc=permerror", AuthenticationStatus.Neutral, AuthenticationStatus.SoftFail, AuthenticationStatus.PermError)]
    [InlineData("Authentication-Results: mx; dkim=temperror; spf=none; dmarc=none", AuthenticationStatus.TempError, AuthenticationStatus.None, AuthenticationStatus.None)]
    [InlineData("Received-SPF: fail (example.org: 203.0.113.4 is not permitted)", AuthenticationStatus.None, AuthenticationStatus.Fail, AuthenticationStatus.None)]
    [InlineData("Authentication-Results: mx.example.com; spf=pass smtp.mailfrom=a@example.org; dkim=none", AuthenticationStatus.None, AuthenticationStatus.Pass, AuthenticationStatus.None)]
    [InlineData("Authentication-Results: mx.example.com; dkim=pass header.d=example.org", AuthenticationStatus.Pass, AuthenticationStatus.None, AuthenticationStatus.None)]
    [InlineData("Authentication-Results: mx.example.com; dkim=fail header.d=example.org\nReceived-SPF: pass (example.org: 192.0.2.1 is permitted) client-ip=192.0.2.1;", AuthenticationStatus.Fail, AuthenticationStatus.Pass, AuthenticationStatus.None)]
    public void AuthenticationStatuses(string header, AuthenticationStatus dkim, AuthenticationStatus spf, AuthenticationStatus dmarc)
    {
        EmailAuthenticationSummary auth = EmailHeaderParser.Parse(header).Authentication;

        // DmarcPolicy stays null in every row because none of them has a p= value.
        Assert.Equal((dkim, spf, dmarc, null), (auth.DkimStatus, auth.SpfStatus, auth.DmarcStatus, auth.DmarcPolicy));
    }

    /// <summary>
    /// A bare X-Spam-Score is graded on its own: 2.9 is Pass, 4.0 is Suspicious and 5.5 is Spam.
    /// The Suspicious band therefore begins above 2.9 and the Spam band above 4.0.
    /// </summary>
    [Theory]
    [InlineData("X-Spam-Status: No, score=1.2 required=5.0 tests=none", SpamVerdict.Pass)]
    [InlineData("X-Spam-Flag: YES", SpamVerdict.Spam)]
    [InlineData("X-Spam-Flag: NO", SpamVerdict.Pass)]
    [InlineData("X-Spam-Score: 4.0", SpamVerdict.Suspicious)]
    [InlineData("X-Spam-Score: 5.5", SpamVerdict.Spam)]
    [InlineData("X-Spam-Score: 2.9", SpamVerdict.Pass)]
    public void SpamVerdicts(string header, SpamVerdict expected) =>
        Assert.Equal(expected, EmailHeaderParser.Parse(header).Spam.Verdict);

    [Fact]
    public void UnreadableAddressesFallBackToTheirText()
    {
        // The doubled @ and the truncated To entry fail MailboxAddress parsing and keep their
        // text, as EmailAddressInfo.Parse does. The To list is still split at the comma.
        EmailHeaderOverview overview = EmailHeaderParser.Parse("From: alice@@example.org\nTo: bob@example.test, carol@");

        Assert.Equal("alice@@example.org", overview.From.Address);
        Assert.Equal(["bob@example.test", "carol@"], overview.To.Select(a => a.Address));
    }

    [Fact]
    public void EmptyBlockGivesEmptyOverview()
    {
        // A whitespace-only block gives empty strings, no hops and an Unknown verdict instead of
        // throwing.
        EmailHeaderOverview overview = EmailHeaderParser.Parse(" ");

        Assert.Equal((string.Empty, string.Empty, 0, SpamVerdict.Unknown), (overview.Subject, overview.From.Address, overview.RoutingHops.Count, overview.Spam.Verdict));
    }

    [Fact]
    public void ParsesMimeMessageHeaders()
    {
        // Appending a body after the blank line turns FullBlock into a whole message that
        // MimeMessage.Load can read.
        MimeMessage message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(FullBlock + "Hello\n")));

        EmailHeaderOverview overview = message.ParseHeaderOverview();

        // Through MimeKit the Message-ID has no angle brackets, whereas the string parse above
        // keeps them.
        Assert.Equal(("Quarterly report", "q4@example.org", 2), (overview.Subject, overview.MessageId, overview.RoutingHops.Count));
    }

    [Fact]
    public void MailMessageFieldsReachTheOverview()
    {
        // Cc is added as a string with a display name, and X-Priority as a raw header holding just
        // "1".
        MailMessage message = new("alice@example.test", "bob@example.test", "Quarterly report", "body");
        message.CC.Add("Carol <carol@example.test>");
        message.Headers.Add("X-Priority", "1");

        EmailHeaderOverview overview = message.ParseHeaderOverview();

        Assert.Equal(("Quarterly report", "alice@example.test", EmailPriority.High), (overview.Subject, overview.From.Address, overview.Priority));
        Assert.Equal("bob@example.test", Assert.Single(overview.To).Address);
        // Carol's display name survives the conversion from MailAddress.
        Assert.Equal(new EmailAddressInfo("carol@example.test", "Carol"), Assert.Single(overview.Cc));
    }
}
