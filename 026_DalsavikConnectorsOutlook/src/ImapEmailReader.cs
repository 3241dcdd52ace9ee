/*
 * Reads mail over IMAP with MailKit. It connects and authenticates, opens the requested folder (or
 * the inbox) for writing and searches for candidate UIDs. It then walks those UIDs newest first,
 * downloading each message and keeping it only if it passes the priority and keyword filters. Kept
 * messages become DTOs tagged with the caller's provider name and can be flagged as seen on the
 * server. The connection is closed explicitly on both the empty-search return and the normal
 * return, and the client is disposed on every exit.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace Dalsavik.Connectors.Outlook;

public static class ImapEmailReader
{
    public static async Task<EmailReadResult> ReadAsync(
        ImapConnectionOptions connection,
        EmailReadOptions options,
        string provider,
        CancellationToken cancellationToken)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(connection.Host, connection.Port, connection.UseSsl, cancellationToken).ConfigureAwait(false);
        await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken).ConfigureAwait(false);

        // If the named folder lookup returns null or finds no folder, the inbox is read instead.
        IMailFolder folder;
        try { folder = await client.GetFolderAsync(options.Folder, cancellationToken).ConfigureAwait(false) ?? client.Inbox; }
        catch (FolderNotFoundException) { folder = client.Inbox; }
        // Write access is needed because MarkAsRead adds the Seen flag to kept messages further
        // down.
        await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);

        var query = BuildSearchQuery(options);
        var uids = await folder.SearchAsync(query, cancellationToken).ConfigureAwait(false);
        if (uids.Count == 0)
        {
            await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            return new EmailReadResult();
        }

        var keywords = EmailKeywordFilter.ParseKeywords(options.KeywordFilter);
        var results = new List<EmailMessageDto>();

        // Descending UID order tries the highest UIDs first: with MaxCount 2 and matches 5, 9 and
        // 12, the loop tries 12 and then 9, and it stops before 5 if both pass the filters.
        foreach (var uid in uids.OrderByDescending(u => u.Id))
        {
            // The cap is checked before each download and counts only kept messages, so skipped
            // messages do not use it up; a MaxCount of zero or less returns nothing.
            if (results.Count >= options.MaxCount)
            {
                break;
            }

            var message = await folder.GetMessageAsync(uid, cancellationToken).ConfigureAwait(false);
            // Flags are fetched before the optional marking below, so IsRead reports the state as
            // it was before this run.
            var summary = (await folder.FetchAsync(new[] { uid }, MessageSummaryItems.Flags, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            var (priority, priorityRank) = EmailPriorityHelper.Resolve(message);
            if (!EmailPriorityHelper.MatchesFilter(options.Priority, priorityRank))
            {
                continue;
            }

            var (bodyText, bodyHtml) = EmailBodyExtractor.Extract(message);
            if (!EmailKeywordFilter.Matches(message.Subject, bodyText, keywords, options.MatchAllKeywords))
            {
                continue;
            }

            results.Add(new EmailMessageDto
            {
                Id = uid.ToString(),
                Subject = message.Subject ?? string.Empty,
                From = message.From?.ToString() ?? string.Empty,
                To = message.To?.ToString() ?? string.Empty,
                Date = message.Date,
                Priority = priority,
                PriorityRank = priorityRank,
                IsRead = summary?.Flags.HasValue == true && summary.Flags.Value.HasFlag(MessageFlags.Seen),
                Folder = folder.FullName,
                BodyText = bodyText,
                BodyHtml = bodyHtml,
                Provider = provider
            });

            if (options.MarkAsRead)
            {
                await folder.AddFlagsAsync(uid, MessageFlags.Seen, silent: true, cancellationToken).ConfigureAwait(false);
            }
        }

        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        // TotalMatched equals the number of kept messages, not the size of the search result.
        return new EmailReadResult { Emails = results, TotalMatched = results.Count };
    }

    private static MailKit.Search.SearchQuery BuildSearchQuery(EmailReadOptions options)
    {
        // Starts from All and narrows with AND; with neither option set, the search returns every
        // message in the folder.
        var query = MailKit.Search.SearchQuery.All;
        if (options.UnreadOnly)
        {
            query = query.And(MailKit.Search.SearchQuery.NotSeen);
        }

        if (options.Since.HasValue)
        {
            query = query.And(MailKit.Search.SearchQuery.DeliveredAfter(options.Since.Value.UtcDateTime));
        }

        return query;
    }
}
