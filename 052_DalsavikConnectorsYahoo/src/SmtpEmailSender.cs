/*
 * Builds a MIME message from EmailSendOptions and sends it over one SMTP session per call.
 * TestAsync opens the same kind of session only to check that connecting and logging in succeed.
 * Both rely on ResolveSecureSocket to map the two boolean options to MailKit's socket mode.
 * Failures while parsing addresses, connecting, authenticating or sending surface as exceptions,
 * so SendAsync reports Success only after the send and the disconnect have completed.
 */
using System.Linq;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Dalsavik.Connectors.Yahoo;

public static class SmtpEmailSender
{
    public static async Task<EmailSendResult> SendAsync(
        SmtpConnectionOptions connection,
        EmailSendOptions options,
        CancellationToken cancellationToken)
    {
        // The message is built before connecting, so an unparseable address fails before any
        // network traffic.
        var message = BuildMessage(connection.Username, options);
        using var client = new SmtpClient();

        var secure = ResolveSecureSocket(connection);
        await client.ConnectAsync(connection.Host, connection.Port, secure, cancellationToken).ConfigureAwait(false);

        // Login is skipped when there is no username, for servers that accept mail without
        // authentication. TestAsync always authenticates.
        if (!string.IsNullOrWhiteSpace(connection.Username))
        {
            await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken)
                .ConfigureAwait(false);
        }

        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);

        return new EmailSendResult { Success = true, MessageId = message.MessageId };
    }

    public static async Task<bool> TestAsync(SmtpConnectionOptions connection, CancellationToken cancellationToken)
    {
        using var client = new SmtpClient();
        await client.ConnectAsync(connection.Host, connection.Port, ResolveSecureSocket(connection), cancellationToken)
            .ConfigureAwait(false);
        await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static MimeMessage BuildMessage(string defaultFrom, EmailSendOptions options)
    {
        // A blank From falls back to the connection username, which must then parse as a mailbox
        // address.
        var from = string.IsNullOrWhiteSpace(options.From) ? defaultFrom : options.From;
        var mime = new MimeMessage
        {
            Subject = options.Subject
        };
        mime.From.Add(MailboxAddress.Parse(from));
        mime.To.AddRange(ParseAddresses(options.To));

        if (!string.IsNullOrWhiteSpace(options.Cc))
        {
            mime.Cc.AddRange(ParseAddresses(options.Cc));
        }

        if (!string.IsNullOrWhiteSpace(options.Bcc))
        {
            mime.Bcc.AddRange(ParseAddresses(options.Bcc));
        }

        ApplyPriority(mime, options.Priority);

        var builder = new BodyBuilder();
        if (!string.IsNullOrWhiteSpace(options.BodyHtml))
        {
            builder.HtmlBody = options.BodyHtml;
        }

        if (!string.IsNullOrWhiteSpace(options.BodyText))
        {
            builder.TextBody = options.BodyText;
        }

        mime.Body = builder.ToMessageBody();
        return mime;
    }

    /// <summary>
    /// Sets both the Importance header and X-Priority: 1 for High, 5 for Low and 3 otherwise. Any
    /// other filter value therefore sends normal priority.
    /// </summary>
    private static void ApplyPriority(MimeMessage message, EmailPriorityFilter priority)
    {
        switch (priority)
        {
            case EmailPriorityFilter.High:
                message.Importance = MessageImportance.High;
                message.Headers.Add("X-Priority", "1");
                break;
            case EmailPriorityFilter.Low:
                message.Importance = MessageImportance.Low;
                message.Headers.Add("X-Priority", "5");
                break;
            default:
                message.Importance = MessageImportance.Normal;
                message.Headers.Add("X-Priority", "3");
                break;
        }
    }

    private static IEnumerable<MailboxAddress> ParseAddresses(string raw)
        => raw.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(MailboxAddress.Parse);

    /// <summary>
    /// UseSsl takes precedence over UseStartTls; with both false, the connection is unencrypted.
    /// </summary>
    private static SecureSocketOptions ResolveSecureSocket(SmtpConnectionOptions connection)
    {
        if (connection.UseSsl)
        {
            return SecureSocketOptions.SslOnConnect;
        }

        return connection.UseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
    }
}
