/*
 * Connects to an IMAP server, opens one folder for read-write, searches it for candidate messages
 * and turns the newest ones that pass the priority and keyword filters into EmailMessageDto
 * records. ReadAsync owns one ImapClient for the whole call. BuildSearchQuery narrows the search
 * on the server, while the priority and keyword checks run locally after each message is
 * downloaded. Messages are visited from the highest UID down, so the MaxCount limit keeps the
 * newest matches.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search ;
using Dalsavik.Connectors.Yahoo;
using System.Linq;

namespace Dalsavik.Connectors.Yahoo;

public static class ImapEmailReader
{
    public static async Task<EmailReadResult> ReadAsync(
        ImapConnectionOptions connection,
        EmailReadOptions options,
        string provider,
        CancellationToken cancellationToken)
    {
        // The client is disposed when the method exits, including when an awaited call throws;
        // only the two normal returns disconnect explicitly first.
        using var client = new ImapClient();
        await client.ConnectAsync(connection.Host, connection.Port, connection.UseSsl, cancellationToken)
            .ConfigureAwait(false);
        await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken)
            .ConfigureAwait(false);

        // If no folder is named or the named folder is not found, the Inbox is used so the read still runs.
        IMailFolder folder = client.Inbox;
        if (!string.IsNullOrEmpty(options.Folder))
        {
            try
            {
                folder = await client.GetFolderAsync(options.Folder, cancellationToken).ConfigureAwait(false)
                         ?? client.Inbox;
            }
            catch (FolderNotFoundException)
            {
                folder = client.Inbox;
            }
        }
        // Read-write access is needed because MarkAsRead may add the Seen flag later in the loop.
        await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);

        var query = BuildSearchQuery(options);
        var uids = await folder.SearchAsync(query, cancellationToken).ConfigureAwait(false);
        // With no candidates, the method disconnects cleanly and returns a default result without
        // downloading anything.
        if (uids.Count == 0)
        {
            await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            return new EmailReadResult();
        }

        var keywords = EmailKeywordFilter.ParseKeywords(options.KeywordFilter);
        var emails = new List<EmailMessageDto>();

        // IMAP assigns increasing UIDs within a folder, so descending order visits newer messages
        // first.
        foreach (var uid in uids.OrderByDescending(u => u.Id))
        {
            // Only accepted messages count toward the limit, so skipped ones do not use it up. For
            // example, with MaxCount 5 and the three newest messages failing the filters, eight
            // messages are downloaded. With MaxCount 0 or less, nothing is downloaded.
            if (emails.Count >= options.MaxCount)
            {
                break;
            }

            var message = await folder.GetMessageAsync(uid, cancellationToken).ConfigureAwait(false);
            // Flags come from a separate fetch for each message and are read before any Seen flag
            // is added below.
            var flags = (await folder.FetchAsync(new List<UniqueId> { uid }, MessageSummaryItems.Flags, cancellationToken)
                    .ConfigureAwait(false))
                .FirstOrDefault();

            var (priority, priorityRank) = EmailPriorityHelper.Resolve(message);
            // The priority check runs before body extraction, so messages rejected by priority are
            // never parsed for text.
            if (!EmailPriorityHelper.MatchesFilter(options.Priority, priorityRank))
            {
                continue;
            }

            var (bodyText, bodyHtml) = EmailBodyExtractor.Extract(message);
            if (!EmailKeywordFilter.Matches(message.Subject, bodyText, keywords, options.MatchAllKeywords))
            {
                continue;
            }

            emails.Add(new EmailMessageDto
            {
                Id = uid.ToString(),
                Subject = message.Subject ?? string.Empty,
                From = message.From?.ToString() ?? string.Empty,
                To = message.To?.ToString() ?? string.Empty,
                Date = message.Date,
                Priority = priority,
                PriorityRank = priorityRank,
                BodyText = bodyText,
                BodyHtml = bodyHtml,
                IsRead = flags?.Flags?.HasFlag(MessageFlags.Seen) == true,
                Folder = folder.FullName,
                Provider = provider
            });

            if (options.MarkAsRead)
            {
                await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, cancellationToken).ConfigureAwait(false);
            }
        }

        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        // TotalMatched is the number of messages returned, capped by MaxCount, not the number of
        // search hits.
        return new EmailReadResult { Emails = emails, TotalMatched = emails.Count };
    }

    /// <summary>
    /// Starts from All and ANDs in each enabled condition; with neither option set, every message
    /// in the folder is a candidate.
    /// </summary>
    private static SearchQuery BuildSearchQuery(EmailReadOptions options)
    {
        var query = SearchQuery.All;
        if (options.UnreadOnly)
        {
            query = query.And(SearchQuery.NotSeen);
        }

        if (options.Since.HasValue)
        {
            query = query.And(SearchQuery.DeliveredAfter(options.Since.Value.UtcDateTime));
        }

        return query;
    }
}
