/*
 * Builds IMAP, POP3 and SMTP connection options and outgoing-message options from merged settings.
 * Each value is looked up by a direction-specific key first, then a shared key, then a built-in
 * default. Host, username and password are required, as are "to" and "subject" for sends; each
 * throws InvalidOperationException when blank.
 */
using System;
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic;

public static class GenericEmailConnectionBuilder
{
    public static EmailInboundProtocol ParseInboundProtocol(Dictionary<string, object?> settings)
    {
        // readProtocol takes priority over protocol, and an unrecognised value falls back to Imap
        // rather than throwing.
        var raw = EmailExecutorHelpers.Get(settings, "readProtocol", EmailExecutorHelpers.Get(settings, "protocol", "Imap"));
        return Enum.TryParse<EmailInboundProtocol>(raw, ignoreCase: true, out var protocol)
            ? protocol
            : EmailInboundProtocol.Imap;
    }

    public static string ResolveReadHost(Dictionary<string, object?> settings)
        => FirstNonEmpty(settings, "readHost", "inboundHost", "host");

    public static string ResolveSmtpHost(Dictionary<string, object?> settings)
        => FirstNonEmpty(settings, "smtpHost", "outboundHost", "host");

    /// <summary>
    /// Settings are chained: readPort, then port, then 993; readUseSsl, then useSsl, then true. A
    /// non-numeric readPort falls through to port.
    /// </summary>
    public static ImapConnectionOptions BuildImap(Dictionary<string, object?> settings)
    {
        return new ImapConnectionOptions
        {
            Host = ResolveReadHost(settings),
            Port = EmailExecutorHelpers.GetInt(settings, "readPort",
                EmailExecutorHelpers.GetInt(settings, "port", 993)),
            Username = EmailExecutorHelpers.Require(settings, "username"),
            Password = EmailExecutorHelpers.Require(settings, "password"),
            UseSsl = EmailExecutorHelpers.GetBool(settings, "readUseSsl",
                EmailExecutorHelpers.GetBool(settings, "useSsl", true))
        };
    }

    /// <summary>
    /// Uses the same lookup chain as BuildImap, except the final port default is 995.
    /// </summary>
    public static Pop3ConnectionOptions BuildPop3(Dictionary<string, object?> settings)
    {
        return new Pop3ConnectionOptions
        {
            Host = ResolveReadHost(settings),
            Port = EmailExecutorHelpers.GetInt(settings, "readPort",
                EmailExecutorHelpers.GetInt(settings, "port", 995)),
            Username = EmailExecutorHelpers.Require(settings, "username"),
            Password = EmailExecutorHelpers.Require(settings, "password"),
            UseSsl = EmailExecutorHelpers.GetBool(settings, "readUseSsl",
                EmailExecutorHelpers.GetBool(settings, "useSsl", true))
        };
    }

    /// <summary>
    /// SMTP reads only smtp-prefixed keys for port and security flags, defaulting to port 587 with
    /// STARTTLS on and implicit SSL off.
    /// </summary>
    public static SmtpConnectionOptions BuildSmtp(Dictionary<string, object?> settings) => new()
    {
        Host = ResolveSmtpHost(settings),
        Port = EmailExecutorHelpers.GetInt(settings, "smtpPort", 587),
        Username = EmailExecutorHelpers.Require(settings, "username"),
        Password = EmailExecutorHelpers.Require(settings, "password"),
        UseSsl = EmailExecutorHelpers.GetBool(settings, "smtpUseSsl", false),
        UseStartTls = EmailExecutorHelpers.GetBool(settings, "smtpUseStartTls", true)
    };

    public static EmailSendOptions BuildSendOptions(Dictionary<string, object?> settings)
    {
        var priorityRaw = EmailExecutorHelpers.Get(settings, "priority", "Normal");
        Enum.TryParse<EmailPriorityFilter>(priorityRaw, ignoreCase: true, out var priority);
        // Any is replaced with Normal, so a send never carries Any as its priority.
        if (priority == EmailPriorityFilter.Any)
        {
            priority = EmailPriorityFilter.Normal;
        }

        return new EmailSendOptions
        {
            To = EmailExecutorHelpers.Require(settings, "to"),
            Cc = EmailExecutorHelpers.Get(settings, "cc"),
            Bcc = EmailExecutorHelpers.Get(settings, "bcc"),
            From = EmailExecutorHelpers.Get(settings, "from"),
            Subject = EmailExecutorHelpers.Require(settings, "subject"),
            BodyText = EmailExecutorHelpers.Get(settings, "bodyText"),
            BodyHtml = EmailExecutorHelpers.Get(settings, "bodyHtml"),
            Priority = priority
        };
    }

    /// <summary>
    /// Returns the first key, in the given order, whose value is not blank; for example, a blank
    /// readHost and a set inboundHost yield inboundHost. If every key is blank it throws a fixed
    /// message naming readHost/smtpHost.
    /// </summary>
    private static string FirstNonEmpty(Dictionary<string, object?> settings, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = EmailExecutorHelpers.Get(settings, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        throw new InvalidOperationException("readHost/smtpHost (or host) is required.");
    }
}
