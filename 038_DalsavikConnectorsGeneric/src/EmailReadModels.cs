namespace Dalsavik.Connectors.Generic;

/// <summary>IMAP inbound server settings (993 is implicit TLS).</summary>
public sealed record ImapConnectionOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 993;
    public required string Username { get; init; }
    public required string Password { get; init; }
    public bool UseSsl { get; init; } = true;
}

/// <summary>POP3 inbound server settings (995 is implicit TLS).</summary>
public sealed record Pop3ConnectionOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 995;
    public required string Username { get; init; }
    public required string Password { get; init; }
    public bool UseSsl { get; init; } = true;
}

/// <summary>What to read from a mailbox and how to filter it.</summary>
public sealed record EmailReadOptions
{
    public string Folder { get; init; } = "INBOX";
    public string? KeywordFilter { get; init; }
    public bool MatchAllKeywords { get; init; }
    public EmailPriorityFilter Priority { get; init; } = EmailPriorityFilter.Any;
    public int MaxCount { get; init; } = 10;
    public bool UnreadOnly { get; init; }
    public bool MarkAsRead { get; init; }
    public DateTimeOffset? Since { get; init; }
}

/// <summary>Messages that passed every filter.</summary>
public sealed record EmailReadResult
{
    public IReadOnlyList<EmailMessageDto> Emails { get; init; } = [];
    public int TotalMatched { get; init; }
}

/// <summary>One read message, the same shape for IMAP, POP3 and Graph.</summary>
public sealed record EmailMessageDto
{
    public string Id { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public DateTimeOffset Date { get; init; }
    public string Priority { get; init; } = "Normal";
    public int PriorityRank { get; init; } = 2;
    public string BodyText { get; init; } = string.Empty;
    public string BodyHtml { get; init; } = string.Empty;
    public bool IsRead { get; init; }
    public string Folder { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
}
