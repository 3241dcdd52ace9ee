using MailKit.Net.Imap;
using MailKit.Net.Pop3;

namespace Dalsavik.Connectors.Generic;

/// <summary>
/// Connects and authenticates to the read side (IMAP or POP3) and/or the SMTP side; a side whose
/// options are null is skipped. Errors are reported per side, not thrown.
/// </summary>
public static class EmailConnectionTester
{
    public static async Task<EmailConnectionTestResult> TestAsync(
        EmailInboundProtocol protocol,
        ImapConnectionOptions? imap,
        Pop3ConnectionOptions? pop3,
        SmtpConnectionOptions? smtp,
        CancellationToken cancellationToken)
    {
        bool readOk = false, smtpOk = false;
        string? readError = null, smtpError = null;
        var tested = protocol == EmailInboundProtocol.Pop3 ? pop3 is not null : imap is not null;

        if (tested)
        {
            try
            {
                if (protocol == EmailInboundProtocol.Pop3)
                {
                    using var client = new Pop3Client();
                    await client.ConnectAsync(pop3!.Host, pop3.Port, pop3.UseSsl, cancellationToken).ConfigureAwait(false);
                    await client.AuthenticateAsync(pop3.Username, pop3.Password, cancellationToken).ConfigureAwait(false);
                    await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    using var client = new ImapClient();
                    await client.ConnectAsync(imap!.Host, imap.Port, imap.UseSsl, cancellationToken).ConfigureAwait(false);
                    await client.AuthenticateAsync(imap.Username, imap.Password, cancellationToken).ConfigureAwait(false);
                    await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
                }
                readOk = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                readError = ex.Message;
            }
        }

        if (smtp is not null)
        {
            try
            {
                smtpOk = await SmtpEmailSender.TestAsync(smtp, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                smtpError = ex.Message;
            }
        }

        return new EmailConnectionTestResult
        {
            ReadOk = readOk,
            ReadProtocol = tested ? protocol.ToString() : string.Empty,
            ReadError = readError,
            SmtpOk = smtpOk,
            SmtpError = smtpError
        };
    }
}
