/*
 * Reads mail from an IMAP mailbox with MailKit. It connects and authenticates, opens the requested
 * folder or the inbox, and runs a server-side search built from UnreadOnly and Since. It then
 * walks the hits newest UID first, downloading each one and applying the priority and keyword
 * filters locally until MaxCount matches are collected. Each match becomes an EmailMessageDto, and
 * it is flagged Seen on the server when MarkAsRead is set.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace Dalsavik.Connectors.Generic;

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

        // Falls back to the inbox when the named folder lookup yields null or finds no folder.
        IMailFolder folder;
        try { folder = await client.GetFolderAsync(options.Folder, cancellationToken).ConfigureAwait(false) ?? client.Inbox; }
        catch (FolderNotFoundException) { folder = client.Inbox; }
        // Opened read-write so that AddFlagsAsync can set the Seen flag further down when
        // MarkAsRead is on.
        await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);

        var query = BuildSearchQuery(options);
        var uids = await folder.SearchAsync(query, cancellationToken).ConfigureAwait(false);
        // With no search hits the client still disconnects cleanly, and an empty default
        // EmailReadResult is returned.
        if (uids.Count == 0)
        {
            await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            return new EmailReadResult();
        }

        var keywords = EmailKeywordFilter.ParseKeywords(options.KeywordFilter);
        var matched = new List<EmailMessageDto>();

        // MaxCount caps matches, not downloads. With 100 hits of which only 3 pass the filters and
        // MaxCount 5, all 100 messages are fetched. A MaxCount of 0 or less breaks on the first
        // pass and returns nothing.
        foreach (var uid in uids.OrderByDescending(u => u.Id))
        {
            if (matched.Count >= options.MaxCount)
                break;

            var message = await folder.GetMessageAsync(uid, cancellationToken).ConfigureAwait(false);
            // Flags are fetched per UID in a separate round trip. IsRead therefore reflects the
            // state before any Seen flag is added below.
            var summary = (await folder.FetchAsync(new[] { uid }, MessageSummaryItems.Flags, cancellationToken).ConfigureAwait(false))
                .FirstOrDefault();
            var (priorityLabel, priorityRank) = EmailPriorityHelper.Resolve(message);
            if (!EmailPriorityHelper.MatchesFilter(options.Priority, priorityRank))
                continue;
            var (bodyText, bodyHtml) = EmailBodyExtractor.Extract(message);

            if (!EmailKeywordFilter.Matches(message.Subject, bodyText, keywords, options.MatchAllKeywords))
                continue;

            matched.Add(new EmailMessageDto
            {
                Id = uid.ToString(),
                Subject = message.Subject ?? string.Empty,
                From = message.From?.ToString() ?? string.Empty,
                To = message.To?.ToString() ?? string.Empty,
                Date = message.Date,
                Priority = priorityLabel,
                PriorityRank = priorityRank,
                BodyText = bodyText,
                BodyHtml = bodyHtml,
                IsRead = summary?.Flags?.HasFlag(MessageFlags.Seen) == true,
                Folder = folder.FullName,
                Provider = provider
            });

            // Only messages that passed every filter are marked. Skipped messages keep their read
            // state.
            if (options.MarkAsRead)
                await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, cancellationToken).ConfigureAwait(false);
        }

        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        // TotalMatched equals the number of returned emails, so it is capped by MaxCount rather
        // than counting every search hit.
        return new EmailReadResult { Emails = matched, TotalMatched = matched.Count };
    }

    /// <summary>
    /// Only UnreadOnly and Since go to the server as an AND of criteria starting from All.
    /// Priority, keywords and MaxCount are applied in ReadAsync after each download.
    /// </summary>
    private static SearchQuery BuildSearchQuery(EmailReadOptions options)
    {
        var query = SearchQuery.All;

        if (options.UnreadOnly)
            query = query.And(SearchQuery.NotSeen);

        if (options.Since.HasValue)
            query = query.And(SearchQuery.DeliveredAfter(options.Since.Value.UtcDateTime));

        return query;
    }
}
