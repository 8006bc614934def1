/*
 * Turns email headers, taken from a MimeKit message or a raw header block, into one
 * EmailHeaderOverview. ParseHeaders folds the header list into a case-insensitive dictionary and
 * keeps the Received values in a separate ordered list. Helpers then read that dictionary for
 * addresses, threading, priority, authentication and spam, and read the list for routing hops.
 * Hops are put in chronological order, and their timestamps drive both the per-hop delays and the
 * total transit time. Every regex lookup goes through MatchPattern, which returns the first
 * capture group trimmed, or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Models;
using System.Text.RegularExpressions;

namespace Galvaza.Shared.Email.Parsing;

public static class EmailHeaderParser
{
    public static EmailHeaderOverview Parse(MimeMessage message)
    {
        // The message's own Subject, MessageId and Date go in as fallbacks, and ParseHeaders
        // checks those before the header dictionary, so MimeKit's parsed values win whenever they
        // are non-null.
        return ParseHeaders(message.Headers, message.Subject, message.MessageId, message.Date);
    }

    public static EmailHeaderOverview Parse(string rawHeaderBlock)
    {
        // Empty or whitespace input returns an overview with default property values and never
        // reaches MimeKit.
        if (string.IsNullOrWhiteSpace(rawHeaderBlock))
        {
            return new EmailHeaderOverview();
        }

        // HeaderList.Load reads from a stream, so the text is encoded as UTF-8 bytes first; no
        // fallbacks are passed, so subject, id and date come from the headers alone.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rawHeaderBlock));
        var headers = HeaderList.Load(stream);
        return ParseHeaders(headers);
    }

    public static EmailHeaderOverview ParseHeaders(HeaderList headers, string? fallbackSubject = null, string? fallbackMessageId = null, DateTimeOffset? fallbackDate = null)
    {
        // Case-insensitive keys let a header written as "message-id" be found by the lookups,
        // which use canonical names such as "Message-ID".
        var headerDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rawReceivedList = new List<string>();

        foreach (var header in headers)
        {
            // Received values are also kept in their own list so each hop stays separate; the
            // dictionary gets only their joined text.
            if (header.Field.Equals("Received", StringComparison.OrdinalIgnoreCase))
            {
                rawReceivedList.Add(header.Value);
            }
            
            // If the same field occurs multiple times, concatenate the values
            if (!headerDict.ContainsKey(header.Field))
            {
                headerDict[header.Field] = header.Value;
            }
            else
            {
                // Repeated fields are joined, so two To headers "a@x" and "b@y" become "a@x; b@y",
                // and regex lookups on a joined value find the first occurrence.
                headerDict[header.Field] += "; " + header.Value;
            }
        }

        // A non-null fallback argument beats the header value; subject and message id end as an
        // empty string, never null.
        var subject = fallbackSubject ?? GetHeaderValue(headerDict, "Subject") ?? string.Empty;
        var messageId = fallbackMessageId ?? GetHeaderValue(headerDict, "Message-ID") ?? string.Empty;

        // Date parsing
        var rawDateStr = GetHeaderValue(headerDict, "Date");
        // The Date header is parsed only when no fallback date was given, and an unparseable value
        // leaves date null.
        DateTimeOffset? date = fallbackDate;
        if (!date.HasValue && !string.IsNullOrWhiteSpace(rawDateStr))
        {
            if (MimeKit.Utils.DateUtils.TryParse(rawDateStr, out var parsedDate))
            {
                date = parsedDate;
            }
        }

        // Addresses
        var fromRaw = GetHeaderValue(headerDict, "From");
        // A missing From gives an empty EmailAddressInfo, while a missing Sender or Return-Path
        // stays null.
        var from = !string.IsNullOrWhiteSpace(fromRaw) ? EmailAddressInfo.Parse(fromRaw) : new EmailAddressInfo();

        var senderRaw = GetHeaderValue(headerDict, "Sender");
        var sender = !string.IsNullOrWhiteSpace(senderRaw) ? EmailAddressInfo.Parse(senderRaw) : null;

        var returnPathRaw = GetHeaderValue(headerDict, "Return-Path");
        var returnPath = !string.IsNullOrWhiteSpace(returnPathRaw) ? EmailAddressInfo.Parse(returnPathRaw) : null;

        var to = ParseAddressList(GetHeaderValue(headerDict, "To"));
        var cc = ParseAddressList(GetHeaderValue(headerDict, "Cc"));
        var bcc = ParseAddressList(GetHeaderValue(headerDict, "Bcc"));
        var replyTo = ParseAddressList(GetHeaderValue(headerDict, "Reply-To"));

        // Threading
        var inReplyTo = GetHeaderValue(headerDict, "In-Reply-To");
        var referencesRaw = GetHeaderValue(headerDict, "References");
        // Ids are split on spaces and tabs, so "<a@x> <b@y>" gives two entries; an absent header
        // gives an empty list.
        var references = !string.IsNullOrWhiteSpace(referencesRaw)
            ? referencesRaw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : new List<string>();

        // Priority & Clients
        var priority = ParsePriority(GetHeaderValue(headerDict, "X-Priority"), GetHeaderValue(headerDict, "Importance"), GetHeaderValue(headerDict, "Priority"));
        var userAgent = GetHeaderValue(headerDict, "User-Agent");
        var xMailer = GetHeaderValue(headerDict, "X-Mailer");
        var contentType = GetHeaderValue(headerDict, "Content-Type");
        var mimeVersion = GetHeaderValue(headerDict, "MIME-Version");

        // Transport Hops
        var routingHops = ParseRoutingHops(rawReceivedList);

        // IPs
        var originatingIp = GetHeaderValue(headerDict, "X-Originating-IP") ?? GetHeaderValue(headerDict, "X-Sender-IP");
        if (!string.IsNullOrWhiteSpace(originatingIp))
        {
            originatingIp = originatingIp.Trim('[', ']', ' ');
        }
        // Fallback to extracting source IP from first routing hop if no header
        if (string.IsNullOrWhiteSpace(originatingIp) && routingHops.Count > 0)
        {
            // With no IP header, this takes the earliest chronological hop that has a non-empty
            // SourceIp; the result stays null if no hop has one.
            originatingIp = routingHops.FirstOrDefault(h => !string.IsNullOrEmpty(h.SourceIp))?.SourceIp;
        }

        // Transit timing calculation
        TimeSpan? totalTransitTime = null;
        // Only the first and last hops are compared, so a missing timestamp on either one leaves
        // the transit time null even when middle hops have dates; a negative span from clock skew
        // is clamped to zero.
        if (routingHops.Count >= 2)
        {
            var firstHopTs = routingHops.First().Timestamp;
            var lastHopTs = routingHops.Last().Timestamp;
            if (firstHopTs.HasValue && lastHopTs.HasValue)
            {
                totalTransitTime = lastHopTs.Value - firstHopTs.Value;
                if (totalTransitTime.Value < TimeSpan.Zero)
                {
                    totalTransitTime = TimeSpan.Zero;
                }
            }
        }

        // Security evaluations
        var authentication = ParseAuthentication(headerDict);
        var spam = ParseSpam(headerDict);

        return new EmailHeaderOverview
        {
            Subject = subject,
            MessageId = messageId,
            Date = date,
            From = from,
            Sender = sender,
            ReturnPath = returnPath,
            To = to,
            Cc = cc,
            Bcc = bcc,
            ReplyTo = replyTo,
            InReplyTo = inReplyTo,
            References = references,
            Priority = priority,
            UserAgent = userAgent,
            XMailer = xMailer,
            ContentType = contentType,
            MimeVersion = mimeVersion,
            RoutingHops = routingHops,
            OriginatingIp = originatingIp,
            TotalTransitTime = totalTransitTime,
            Authentication = authentication,
            Spam = spam,
            Headers = headerDict
        };
    }

    private static string? GetHeaderValue(IReadOnlyDictionary<string, string> headers, string key)
    {
        // Returns null for an absent header, which lets callers chain fallbacks with ??.
        return headers.TryGetValue(key, out var v) ? v : null;
    }

    private static IReadOnlyList<EmailAddressInfo> ParseAddressList(string? rawList)
    {
        if (string.IsNullOrWhiteSpace(rawList))
        {
            return Array.Empty<EmailAddressInfo>();
        }

        // If MimeKit cannot parse the list, the catch splits the raw text at every comma and
        // parses each piece with EmailAddressInfo.Parse.
        try
        {
            var addressList = InternetAddressList.Parse(rawList);
            return addressList.Mailboxes
                .Select(m => new EmailAddressInfo(m.Address, m.Name))
                .ToList();
        }
        catch
        {
            var fallbackList = rawList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return fallbackList.Select(EmailAddressInfo.Parse).ToList();
        }
    }

    private static EmailPriority ParsePriority(string? xPriority, string? importance, string? priorityHeader)
    {
        // X-Priority is checked first, then Importance, then Priority, and the first header that
        // yields High or Low wins. For example, "1 (Highest)" gives High, while "3 (Normal)"
        // matches neither branch and falls through to Importance.
        if (!string.IsNullOrWhiteSpace(xPriority))
        {
            if (xPriority.StartsWith("1") || xPriority.StartsWith("2") || xPriority.Contains("high", StringComparison.OrdinalIgnoreCase))
            {
                return EmailPriority.High;
            }
            if (xPriority.StartsWith("4") || xPriority.StartsWith("5") || xPriority.Contains("low", StringComparison.OrdinalIgnoreCase))
            {
                return EmailPriority.Low;
            }
        }

        if (!string.IsNullOrWhiteSpace(importance))
        {
            if (importance.Equals("high", StringComparison.OrdinalIgnoreCase)) return EmailPriority.High;
            if (importance.Equals("low", StringComparison.OrdinalIgnoreCase)) return EmailPriority.Low;
        }

        if (!string.IsNullOrWhiteSpace(priorityHeader))
        {
            if (priorityHeader.Equals("urgent", StringComparison.OrdinalIgnoreCase) || priorityHeader.Equals("high", StringComparison.OrdinalIgnoreCase))
                return EmailPriority.High;
            if (priorityHeader.Equals("non-urgent", StringComparison.OrdinalIgnoreCase) || priorityHeader.Equals("low", StringComparison.OrdinalIgnoreCase))
                return EmailPriority.Low;
        }

        // Normal is returned when every header is absent or none of them names a high or low
        // value.
        return EmailPriority.Normal;
    }

    private static IReadOnlyList<EmailHop> ParseRoutingHops(List<string> rawReceivedList)
    {
        if (rawReceivedList.Count == 0)
        {
            return Array.Empty<EmailHop>();
        }

        // Received headers are prepended by relays, so the first header is the last relay hop, and the last Received header is the first origin hop.
        // We want to enumerate them in chronological order: index 0 = first hop.
        var chronological = rawReceivedList.AsEnumerable().Reverse().ToList();
        var items = new List<EmailHop>();
        DateTimeOffset? prevTime = null;

        for (int i = 0; i < chronological.Count; i++)
        {
            // From and by hosts stop at whitespace or parentheses and default to "Unknown"; a
            // "via" protocol is preferred over "with", with "SMTP" as the default; the bracketed
            // IPv4 form is tried before the hex-and-colon form.
            var raw = chronological[i];
            var from = MatchPattern(raw, @"from\s+([^\s\(\)]+)") ?? "Unknown";
            var by = MatchPattern(raw, @"by\s+([^\s\(\);]+)") ?? "Unknown";
            var protocol = MatchPattern(raw, @"via\s+([^\s;]+)") ?? MatchPattern(raw, @"with\s+([^\s;]+)") ?? "SMTP";
            
            // IP Extraction: look for patterns inside square brackets [ 203.0.113.4 ] or [ 2001:db8::1 ]
            var ip = MatchPattern(raw, @"\[(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})\]") 
                  ?? MatchPattern(raw, @"\[([a-fA-F0-9:]+)\]") 
                  ?? "";

            // Timestamp extraction: Received headers log date at the end after a semicolon ';'
            DateTimeOffset? timestamp = null;
            // The text after the last semicolon is parsed as the date; the length check makes sure
            // some text follows the semicolon.
            var lastSemicolon = raw.LastIndexOf(';');
            if (lastSemicolon >= 0 && lastSemicolon < raw.Length - 1)
            {
                var dateStr = raw.Substring(lastSemicolon + 1).Trim();
                if (MimeKit.Utils.DateUtils.TryParse(dateStr, out var parsedDate))
                {
                    timestamp = parsedDate;
                }
            }

            TimeSpan? delay = null;
            // The delay is measured from the most recent hop that had a timestamp. For example,
            // hop 1 at 10:00:00, hop 2 with no date and hop 3 at 10:00:05 give hop 3 a delay of 5
            // seconds, and a negative difference leaves the delay null.
            if (timestamp.HasValue && prevTime.HasValue)
            {
                var diff = timestamp.Value - prevTime.Value;
                if (diff >= TimeSpan.Zero)
                {
                    delay = diff;
                }
            }

            if (timestamp.HasValue)
            {
                prevTime = timestamp;
            }

            // HopIndex is one-based in chronological order, so the origin hop is 1.
            items.Add(new EmailHop
            {
                HopIndex = i + 1,
                FromHost = from,
                ByHost = by,
                Protocol = protocol,
                SourceIp = ip,
                Timestamp = timestamp,
                TransitDelay = delay,
                RawReceivedHeader = raw
            });
        }

        return items;
    }

    private static EmailAuthenticationSummary ParseAuthentication(IReadOnlyDictionary<string, string> headers)
    {
        // Authentication-Results is preferred over ARC-Authentication-Results; if the header
        // repeats, the joined text means the first dkim=, spf= or dmarc= entry decides.
        var authResults = GetHeaderValue(headers, "Authentication-Results") ?? GetHeaderValue(headers, "ARC-Authentication-Results");
        var receivedSpf = GetHeaderValue(headers, "Received-SPF");
        var dkimSig = GetHeaderValue(headers, "DKIM-Signature");

        var dkimStatus = ParseStatusInHeader(authResults, "dkim") ?? AuthenticationStatus.None;
        // Received-SPF rarely holds "pass=", so its status usually comes from the leading-keyword
        // fallback in ParseStatusInHeader; for example, "Pass (domain of ...)" gives Pass.
        var spfStatus = ParseStatusInHeader(authResults, "spf") ?? ParseStatusInHeader(receivedSpf, "pass") ?? AuthenticationStatus.None;
        var dmarcStatus = ParseStatusInHeader(authResults, "dmarc") ?? AuthenticationStatus.None;

        // The DKIM domain comes from the signature's d= tag, or otherwise from header.i=@ in the
        // authentication results.
        var dkimDomain = MatchPattern(dkimSig ?? "", @"d=([^\s;]+)") ?? MatchPattern(authResults ?? "", @"header\.i=@([^\s;]+)");
        var dkimSelector = MatchPattern(dkimSig ?? "", @"s=([^\s;]+)");
        var spfIp = MatchPattern(receivedSpf ?? "", @"client-ip=([^\s;]+)") ?? MatchPattern(authResults ?? "", @"designator=([^\s;]+)");
        // The policy is read from the comment that follows the dmarc result; for example,
        // "dmarc=pass (p=REJECT sp=REJECT)" gives "REJECT", because "sp=" has no word boundary
        // before its p.
        var dmarcPolicy = MatchPattern(authResults, @"dmarc\s*=\s*[a-zA-Z]+\s*\([^)]*\bp=([^\s;)]+)");

        return new EmailAuthenticationSummary
        {
            DkimStatus = dkimStatus,
            DkimDomain = dkimDomain,
            DkimSelector = dkimSelector,
            SpfStatus = spfStatus,
            SpfIp = spfIp,
            DmarcStatus = dmarcStatus,
            DmarcPolicy = dmarcPolicy,
            RawAuthenticationResults = authResults
        };
    }

    /// <summary>
    /// "prefix=word" is tried first, so "spf=softfail" gives SoftFail; next comes a result keyword
    /// at the very start of the value. A word outside the switch, such as "none", maps to None,
    /// while no match at all returns null so the caller's ?? chain moves on.
    /// </summary>
    private static AuthenticationStatus? ParseStatusInHeader(string? headerValue, string prefix)
    {
        if (string.IsNullOrWhiteSpace(headerValue)) return null;

        var match = Regex.Match(headerValue, prefix + @"\s*=\s*([a-zA-Z]+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            match = Regex.Match(headerValue, @"^\s*(pass|fail|softfail|neutral|none|temperror|permerror)\b", RegexOptions.IgnoreCase);
        }

        if (match.Success)
        {
            var val = match.Groups[1].Value.ToLowerInvariant();
            return val switch
            {
                "pass" => AuthenticationStatus.Pass,
                "fail" => AuthenticationStatus.Fail,
                "softfail" => AuthenticationStatus.SoftFail,
                "neutral" => AuthenticationStatus.Neutral,
                "temperror" => AuthenticationStatus.TempError,
                "permerror" => AuthenticationStatus.PermError,
                _ => AuthenticationStatus.None,
            };
        }
        return null;
    }

    private static EmailSpamSummary ParseSpam(IReadOnlyDictionary<string, string> headers)
    {
        var xSpamStatus = GetHeaderValue(headers, "X-Spam-Status");
        var xSpamScore = GetHeaderValue(headers, "X-Spam-Score");
        var xSpamFlag = GetHeaderValue(headers, "X-Spam-Flag");

        double? score = null;
        double? requiredScore = null;
        var verdict = SpamVerdict.Unknown;

        // X-Spam-Score is parsed with the invariant culture, so "." is always the decimal
        // separator; a score= inside X-Spam-Status later overrides it.
        if (!string.IsNullOrWhiteSpace(xSpamScore) && double.TryParse(xSpamScore, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedScore))
        {
            score = parsedScore;
        }

        if (!string.IsNullOrWhiteSpace(xSpamStatus))
        {
            // Only a leading Yes or No in the status header sets the verdict; anything else leaves
            // it Unknown for the fallbacks below.
            if (xSpamStatus.StartsWith("Yes", StringComparison.OrdinalIgnoreCase)) verdict = SpamVerdict.Spam;
            else if (xSpamStatus.StartsWith("No", StringComparison.OrdinalIgnoreCase)) verdict = SpamVerdict.Pass;

            var scoreMatch = Regex.Match(xSpamStatus, @"score=(-?\d+(\.\d+)?)", RegexOptions.IgnoreCase);
            if (scoreMatch.Success && double.TryParse(scoreMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedScoreInStatus))
            {
                score = parsedScoreInStatus;
            }

            // required= accepts only non-negative numbers, because its pattern has no minus sign,
            // unlike score=.
            var reqMatch = Regex.Match(xSpamStatus, @"required=(\d+(\.\d+)?)", RegexOptions.IgnoreCase);
            if (reqMatch.Success && double.TryParse(reqMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedReq))
            {
                requiredScore = parsedReq;
            }
        }

        // The tests list is split at commas, so "tests=BAYES_00, HTML_MESSAGE" gives two trimmed
        // rule names; without it the result is an empty array.
        var spamRules = MatchPattern(xSpamStatus, @"tests=((?:[\w-]+,\s*)*[\w-]+)")?.Split(',', StringSplitOptions.TrimEntries) ?? [];

        // X-Spam-Flag is consulted only when the status header gave no verdict, and any value
        // other than YES counts as Pass.
        if (verdict == SpamVerdict.Unknown && !string.IsNullOrWhiteSpace(xSpamFlag))
        {
            verdict = xSpamFlag.Equals("YES", StringComparison.OrdinalIgnoreCase) ? SpamVerdict.Spam : SpamVerdict.Pass;
        }

        if (score.HasValue && verdict == SpamVerdict.Unknown)
        {
            // Used only as a last resort: a score of 5.0 or more is Spam, 4.2 is Suspicious, and
            // 2.9 is Pass.
            verdict = score.Value >= 5.0 ? SpamVerdict.Spam : (score.Value >= 3.0 ? SpamVerdict.Suspicious : SpamVerdict.Pass);
        }

        return new EmailSpamSummary
        {
            Verdict = verdict,
            Score = score,
            RequiredScore = requiredScore,
            StatusHeader = xSpamStatus,
            SpamRules = spamRules
        };
    }

    /// <summary>
    /// Every pattern passed here needs a capture group, because group 1 is returned trimmed; null
    /// or whitespace text returns null without running the regex.
    /// </summary>
    private static string? MatchPattern(string? text, string pattern)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
