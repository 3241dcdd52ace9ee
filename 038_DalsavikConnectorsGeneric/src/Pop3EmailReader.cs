/*
 * Reads mail over POP3 with MailKit. It starts at the highest message number and works down,
 * downloading each message and filtering it locally by Since, priority and keywords until MaxCount
 * matches exist. POP3 gives no folders or flags here: IsRead is always false, Folder echoes
 * options.Folder, and UnreadOnly and MarkAsRead are never consulted.
 */
using MailKit;
using MailKit.Net.Pop3;
using MimeKit;

namespace Dalsavik.Connectors.Generic;

public static class Pop3EmailReader
{
    public static async Task<EmailReadResult> ReadAsync(
        Pop3ConnectionOptions connection,
        EmailReadOptions options,
        string provider,
        CancellationToken cancellationToken)
    {
        using var client = new Pop3Client();

        await client.ConnectAsync(connection.Host, connection.Port, connection.UseSsl, cancellationToken).ConfigureAwait(false);
        await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken).ConfigureAwait(false);

        var keywords = EmailKeywordFilter.ParseKeywords(options.KeywordFilter);
        var matched = new List<EmailMessageDto>();
        // POP3 numbers messages 1..Count (MailKit indexes them from 0), with higher numbers treated
        // here as newer.
        var count = client.Count;

        // Stops at message 1 or at MaxCount matches. An empty mailbox (count 0) or a MaxCount of 0
        // or less skips the loop entirely.
        for (var i = count; i >= 1 && matched.Count < options.MaxCount; i--)
        {
            var message = await client.GetMessageAsync(i - 1, cancellationToken).ConfigureAwait(false);

            // Since is compared with the message's Date header after the full download, unlike the
            // IMAP reader, which asks the server to filter by delivery date.
            if (options.Since is not null && message.Date < options.Since.Value)
                continue;

            var (priorityLabel, priorityRank) = EmailPriorityHelper.Resolve(message);
            if (!EmailPriorityHelper.MatchesFilter(options.Priority, priorityRank))
                continue;

            var (bodyText, bodyHtml) = EmailBodyExtractor.Extract(message);
            if (!EmailKeywordFilter.Matches(message.Subject, bodyText, keywords, options.MatchAllKeywords))
                continue;

            // Id is the 1-based message number i as text, for example "3" for the third message,
            // not a server UID.
            matched.Add(new EmailMessageDto
            {
                Id = i.ToString(),
                Subject = message.Subject ?? string.Empty,
                From = message.From?.ToString() ?? string.Empty,
                To = message.To?.ToString() ?? string.Empty,
                Date = message.Date,
                Priority = priorityLabel,
                PriorityRank = priorityRank,
                BodyText = bodyText,
                BodyHtml = bodyHtml,
                IsRead = false,
                Folder = options.Folder,
                Provider = provider
            });
        }

        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        return new EmailReadResult { Emails = matched, TotalMatched = matched.Count };
    }
}
