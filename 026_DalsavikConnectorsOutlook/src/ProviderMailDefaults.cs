namespace Dalsavik.Connectors.Outlook;

/// <summary>
/// Helpers for Gmail / Yahoo / iCloud / Microsoft 365 — same generic IMAP/SMTP implementation;
/// the only thing that differs is the server address and port.
/// Call these to pre-fill host/port when building a provider-specific node or device.
/// </summary>
public static class ProviderMailDefaults
{
    /// <summary>
    /// Port 993 uses SSL from the first byte, so UseSsl is true and StartTLS is not set.
    /// </summary>
    public static ImapConnectionOptions GmailImap(string username, string password) => new()
    {
        Host = "imap.gmail.com", Port = 993, Username = username, Password = password, UseSsl = true
    };

    /// <summary>
    /// Port 587 connects in plain text and upgrades with STARTTLS, so UseSsl stays false; if it
    /// were true, SslOnConnect would take precedence and the handshake on this port would fail.
    /// </summary>
    public static SmtpConnectionOptions GmailSmtp(string username, string password) => new()
    {
        Host = "smtp.gmail.com", Port = 587, Username = username, Password = password, UseSsl = false, UseStartTls = true
    };

    public static ImapConnectionOptions YahooImap(string username, string password) => new()
    {
        Host = "imap.mail.yahoo.com", Port = 993, Username = username, Password = password, UseSsl = true
    };

    public static SmtpConnectionOptions YahooSmtp(string username, string password) => new()
    {
        Host = "smtp.mail.yahoo.com", Port = 587, Username = username, Password = password, UseSsl = false, UseStartTls = true
    };

    /// <summary>Microsoft 365 / hosted Exchange.</summary>
    public static ImapConnectionOptions OutlookImap(string username, string password) => new()
    {
        Host = "outlook.office365.com", Port = 993, Username = username, Password = password, UseSsl = true
    };

    /// <summary>
    /// The SMTP path of the Outlook send step uses this preset, passing the mailbox user as both
    /// the login name and the default sender.
    /// </summary>
    public static SmtpConnectionOptions OutlookSmtp(string username, string password) => new()
    {
        Host = "smtp.office365.com", Port = 587, Username = username, Password = password, UseSsl = false, UseStartTls = true
    };

    public static ImapConnectionOptions ICloudImap(string username, string password) => new()
    {
        Host = "imap.mail.me.com", Port = 993, Username = username, Password = password, UseSsl = true
    };

    public static SmtpConnectionOptions ICloudSmtp(string username, string password) => new()
    {
        Host = "smtp.mail.me.com", Port = 587, Username = username, Password = password, UseSsl = false, UseStartTls = true
    };

    /// <summary>
    /// Resolves the effective password, preferring an explicit app-password setting.
    /// </summary>
    public static string ResolvePassword(Dictionary<string, object?> settings)
        => EmailExecutorHelpers.Get(settings, "appPassword",
           EmailExecutorHelpers.Get(settings, "password", ""));
}
