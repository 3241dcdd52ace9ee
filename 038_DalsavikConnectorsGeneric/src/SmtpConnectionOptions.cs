namespace Dalsavik.Connectors.Generic;

/// <summary>SMTP outbound server settings.</summary>
public sealed record SmtpConnectionOptions
{
    public required string Host { get; init; }

    /// <summary>
    /// 587 is the SMTP submission port, which pairs with the STARTTLS default rather than with
    /// implicit SSL.
    /// </summary>
    public int Port { get; init; } = 587;

    public required string Username { get; init; }

    public required string Password { get; init; }

    /// <summary>
    /// Off by default, so a connection upgrades via STARTTLS instead of starting encrypted.
    /// </summary>
    public bool UseSsl { get; init; }

    /// <summary>Use STARTTLS after connecting (SMTP submission).</summary>
    public bool UseStartTls { get; init; } = true;
}
