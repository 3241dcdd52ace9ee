/*
 * Factory methods return preset IMAP and SMTP connection options for four hosted mail services,
 * and a helper picks the password from a settings dictionary. Every IMAP preset uses port 993 with
 * UseSsl true. Every SMTP preset uses port 587 with UseSsl false and UseStartTls true.
 */
namespace Dalsavik.Connectors.Generic;

/// <summary>Pré-configurações IMAP/SMTP para provedores populares (App Password recomendado).</summary>
public static class ProviderMailDefaults
{
    /// <summary>
    /// ImapEmailReader passes UseSsl straight to MailKit's ConnectAsync, where true means TLS is
    /// negotiated immediately on connect, matching port 993.
    /// </summary>
    public static ImapConnectionOptions GmailImap(string username, string password) => new()
    {
        Host = "imap.gmail.com",
        Port = 993,
        Username = username,
        Password = password,
        UseSsl = true
    };

    /// <summary>
    /// UseSsl must stay false here. SmtpEmailSender.ResolveSecureSocket checks UseSsl before
    /// UseStartTls, so setting it true would attempt SslOnConnect on port 587 instead of STARTTLS.
    /// </summary>
    public static SmtpConnectionOptions GmailSmtp(string username, string password) => new()
    {
        Host = "smtp.gmail.com",
        Port = 587,
        Username = username,
        Password = password,
        UseSsl = false,
        UseStartTls = true
    };

    public static ImapConnectionOptions YahooImap(string username, string password) => new()
    {
        Host = "imap.mail.yahoo.com",
        Port = 993,
        Username = username,
        Password = password,
        UseSsl = true
    };

    public static SmtpConnectionOptions YahooSmtp(string username, string password) => new()
    {
        Host = "smtp.mail.yahoo.com",
        Port = 587,
        Username = username,
        Password = password,
        UseSsl = false,
        UseStartTls = true
    };

    public static ImapConnectionOptions OutlookImap(string username, string password) => new()
    {
        Host = "outlook.office365.com",
        Port = 993,
        Username = username,
        Password = password,
        UseSsl = true
    };

    public static SmtpConnectionOptions OutlookSmtp(string username, string password) => new()
    {
        Host = "smtp.office365.com",
        Port = 587,
        Username = username,
        Password = password,
        UseSsl = false,
        UseStartTls = true
    };

    public static ImapConnectionOptions ICloudImap(string username, string password) => new()
    {
        Host = "imap.mail.me.com",
        Port = 993,
        Username = username,
        Password = password,
        UseSsl = true
    };

    public static SmtpConnectionOptions ICloudSmtp(string username, string password) => new()
    {
        Host = "smtp.mail.me.com",
        Port = 587,
        Username = username,
        Password = password,
        UseSsl = false,
        UseStartTls = true
    };

    /// <summary>
    /// The "password" lookup, with an empty-string default, serves as the default for the
    /// "appPassword" lookup. An app password therefore takes precedence whenever Get finds one.
    /// </summary>
    public static string ResolvePassword(Dictionary<string, object?> settings)
        => EmailExecutorHelpers.Get(settings, "appPassword", EmailExecutorHelpers.Get(settings, "password", ""));
}
