namespace Dalsavik.Core.Engine;

/// <summary>
/// Generic key/value store for Studio configuration. Used for the device health feature
/// flag and any future feature toggles. Implementations must be safe for concurrent
/// reads/writes from multiple threads.
/// </summary>
public interface IStudioSettingsStore
{
    /// <summary>Returns the value for <paramref name="key"/>, or <c>null</c> if not set.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct = default);

    /// <summary>Persists <paramref name="value"/> for <paramref name="key"/>.</summary>
    Task SetAsync(string key, string value, CancellationToken ct = default);

    /// <summary>Removes the row for <paramref name="key"/> if it exists; no-op otherwise.</summary>
    Task DeleteAsync(string key, CancellationToken ct = default);
}
