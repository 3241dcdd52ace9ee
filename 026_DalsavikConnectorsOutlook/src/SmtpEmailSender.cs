/*
 * Sends and tests mail over SMTP with MailKit. SendAsync builds a MIME message from the send
 * options, then connects, optionally authenticates, sends and disconnects. TestAsync runs the same
 * connect and authenticate steps without sending. ResolveSecureSocket maps the two TLS flags to a
 * MailKit socket mode for both paths. Failures surface as exceptions rather than as a false
 * result.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;

namespace Dalsavik.Connectors.Outlook;

public static class SmtpEmailSender
{
    public static async Task<EmailSendResult> SendAsync(
        SmtpConnectionOptions connection,
        EmailSendOptions options,
        CancellationToken cancellationToken)
    {
        // The message is built before connecting, so an address that MailboxAddress.Parse rejects
        // throws before any network traffic.
        var message = BuildMessage(connection.Username, options);

        using var client = new SmtpClient();
        var secureSocketOptions = ResolveSecureSocket(connection);
        await client.ConnectAsync(connection.Host, connection.Port, secureSocketOptions, cancellationToken)
            .ConfigureAwait(false);

        // A blank username skips authentication, so unauthenticated relays can be used.
        if (!string.IsNullOrWhiteSpace(connection.Username))
            await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken)
                .ConfigureAwait(false);

        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);

        // Success is always true when this line is reached, because every failure before it
        // throws.
        return new EmailSendResult { Success = true, MessageId = message.MessageId };
    }

    public static async Task<bool> TestAsync(
        SmtpConnectionOptions connection,
        CancellationToken cancellationToken)
    {
        using var client = new SmtpClient();
        await client.ConnectAsync(connection.Host, connection.Port, ResolveSecureSocket(connection), cancellationToken)
            .ConfigureAwait(false);
        // Unlike SendAsync, the test always authenticates, even with a blank username.
        await client.AuthenticateAsync(connection.Username, connection.Password, cancellationToken)
            .ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static MimeMessage BuildMessage(string defaultFrom, EmailSendOptions options)
    {
        var message = new MimeMessage { Subject = options.Subject };

        // When the options give no sender, the SMTP login name is used as the From address.
        var fromAddr = string.IsNullOrWhiteSpace(options.From) ? defaultFrom : options.From;
        message.From.Add(MailboxAddress.Parse(fromAddr));
        // To is parsed without a blank check. An empty string yields no recipients.
        message.To.AddRange(ParseAddresses(options.To));

        if (!string.IsNullOrWhiteSpace(options.Cc))
            message.Cc.AddRange(ParseAddresses(options.Cc));

        if (!string.IsNullOrWhiteSpace(options.Bcc))
            message.Bcc.AddRange(ParseAddresses(options.Bcc));

        ApplyPriority(message, options.Priority);

        var bodyBuilder = new BodyBuilder();
        // When both bodies are set, BodyBuilder produces a multipart/alternative body that holds
        // the HTML and plain-text versions.
        if (!string.IsNullOrWhiteSpace(options.BodyHtml)) bodyBuilder.HtmlBody = options.BodyHtml;
        if (!string.IsNullOrWhiteSpace(options.BodyText)) bodyBuilder.TextBody = options.BodyText;
        message.Body = bodyBuilder.ToMessageBody();
        return message;
    }

    /// <summary>
    /// The Importance property and an X-Priority header are set together, so clients that read only
    /// one of them still see the level.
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
            // Any and Normal both land here, with Importance Normal and X-Priority "3".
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
    /// UseSsl takes precedence over UseStartTls. With the provider defaults (UseSsl false,
    /// UseStartTls true, port 587) this yields StartTls. With both flags false the connection is
    /// unencrypted.
    /// </summary>
    private static SecureSocketOptions ResolveSecureSocket(SmtpConnectionOptions connection)
    {
        if (connection.UseSsl)      return SecureSocketOptions.SslOnConnect;
        if (!connection.UseStartTls) return SecureSocketOptions.None;
        return SecureSocketOptions.StartTls;
    }
}
