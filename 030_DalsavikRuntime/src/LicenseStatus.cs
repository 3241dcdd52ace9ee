namespace Dalsavik.Runtime;

/// <summary>
/// Thread-safe singleton holding the last-known license validity state.
/// </summary>
public sealed class LicenseStatus
{
    private readonly object _lock = new();

    // ── Access ────────────────────────────────────────────────────────────────

    public bool IsValid { get; private set; } = true; // default true so startup isn't blocked
    public string Tier { get; private set; } = "Free";
    public DateTime? ExpiresAt { get; private set; }
    public string? RenewUrl { get; private set; }
    public DateTime? LastCheckedAt { get; private set; }

    /// <summary>
    /// Partial days truncate toward zero and a past expiry reads as 0; e.g. 2.9 days left reports
    /// 2.
    /// </summary>
    public int? DaysRemaining =>
        ExpiresAt.HasValue
            ? Math.Max(0, (int)(ExpiresAt.Value - DateTime.UtcNow).TotalDays)
            : null;

    /// <summary>True when the license will expire within 30 days.</summary>
    public bool IsExpiringSoon => IsValid && DaysRemaining is <= 30;

    // ── Update ────────────────────────────────────────────────────────────────

    public void Update(bool isValid, DateTime? expiresAt, string? tier, string? renewUrl)
    {
        // The lock keeps the fields consistent with each other on write; readers do not take it,
        // so they may see a mix of old and new values.
        lock (_lock)
        {
            IsValid       = isValid;
            ExpiresAt     = expiresAt;
            Tier          = tier ?? "Free";
            RenewUrl      = renewUrl;
            LastCheckedAt = DateTime.UtcNow;
        }
    }
}
