/*
 * Sends and tests SMTP mail with MailKit. SendAsync builds the MimeMessage before connecting, then
 * connects with the socket mode chosen by ResolveSecureSocket, authenticates only when a username
 * is set, sends, and disconnects. TestAsync performs the same connect-and-authenticate handshake
 * without sending. Errors propagate as exceptions, so a returned result always reports success.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Dalsavik.Connectors.Generic;

public static class SmtpEmailSender
{
    public static async Task<EmailSendResult> SendAsync(
        SmtpConnectionOptions connection,
        EmailSendOptions options,
        CancellationToken cancellationToken)
    {
        // Building first means a malformed address throws from MailboxAddress.Parse before any
        // connection is opened.
        var message = BuildMessage(connection.Username, options);
        using var client = new SmtpClient();

        var secure = ResolveSecureSocket(connection);
        await client.ConnectAsync(connection.Host, connection.Port, secure, cancellationToken).ConfigureAwait(false);

        // A blank username skips authentication, so mail is sent through the server
        // unauthenticated.
        if (!string.IsNullOrWhiteSpace(connection.Username))
            await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken).ConfigureAwait(false);

        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);

        return new EmailSendResult { Success = true, MessageId = message.MessageId };
    }

    public static async Task<bool> TestAsync(
        SmtpConnectionOptions connection,
        CancellationToken cancellationToken)
    {
        using var client = new SmtpClient();

        await client.ConnectAsync(
            connection.Host,
            connection.Port,
            ResolveSecureSocket(connection),
            cancellationToken).ConfigureAwait(false);

        // Unlike SendAsync, this always authenticates, even with a blank username. True comes back
        // only if connect, authenticate and disconnect all succeed.
        await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken).ConfigureAwait(false);

        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static MimeMessage BuildMessage(string defaultFrom, EmailSendOptions options)
    {
        var message = new MimeMessage
        {
            Subject = options.Subject
        };

        // A blank From falls back to the connection username, which must then parse as a mailbox
        // address or Parse throws.
        var from = string.IsNullOrWhiteSpace(options.From) ? defaultFrom : options.From;
        message.From.Add(MailboxAddress.Parse(from));
        message.To.AddRange(ParseAddresses(options.To));

        if (!string.IsNullOrWhiteSpace(options.Cc))
            message.Cc.AddRange(ParseAddresses(options.Cc));

        if (!string.IsNullOrWhiteSpace(options.Bcc))
            message.Bcc.AddRange(ParseAddresses(options.Bcc));

        ApplyPriority(message, options.Priority);

        // With both bodies set, BodyBuilder produces a multipart/alternative body. With only one
        // set, it produces a single part.
        var builder = new BodyBuilder();
        if (!string.IsNullOrWhiteSpace(options.BodyHtml))
            builder.HtmlBody = options.BodyHtml;
        if (!string.IsNullOrWhiteSpace(options.BodyText))
            builder.TextBody = options.BodyText;

        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Maps the filter to both the Importance header and X-Priority: High gives 1, Low gives 5, and
    /// Any or Normal give 3.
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

    /// <summary>
    /// Splits on commas and semicolons, trimming entries and dropping empty ones, so "a, ;b" yields
    /// two entries. Parse runs lazily when AddRange enumerates the result.
    /// </summary>
    private static IEnumerable<MailboxAddress> ParseAddresses(string raw)
    {
        return raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(MailboxAddress.Parse);
    }

    /// <summary>
    /// UseSsl wins over UseStartTls. UseSsl false with UseStartTls true gives StartTls, and with
    /// both false the connection uses no TLS at all.
    /// </summary>
    private static SecureSocketOptions ResolveSecureSocket(SmtpConnectionOptions connection)
    {
        if (connection.UseSsl)
            return SecureSocketOptions.SslOnConnect;
        if (connection.UseStartTls)
            return SecureSocketOptions.StartTls;
        return SecureSocketOptions.None;
    }
}
