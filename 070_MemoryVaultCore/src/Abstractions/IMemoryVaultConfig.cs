using MemoryVault.Core.Configuration;

namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Single configuration surface for the whole app.
/// </summary>
public interface IMemoryVaultConfig
{
    /// <summary>
    /// Selects which store is used: SQLite, or MySQL with MySqlConnectionString.
    /// </summary>
    MemoryVaultStorageKind StorageKind { get; }

    /// <summary>Used when <see cref="StorageKind"/> is MySql (process-level; not per user).</summary>
    string? MySqlConnectionString { get; }

    /// <summary>Root folder for SQLite + files (e.g. <c>./MemoryVaultData</c>).</summary>
    string DataDirectory { get; }

    /// <summary>
    /// Used when a caller gives no user id.
    /// </summary>
    string DefaultUserId { get; }

    string DefaultWorkspaceId { get; }

    /// <summary>Full path to the app database file inside <see cref="DataDirectory"/>.</summary>
    string SqlitePath { get; }

    /// <summary>Root folder for stored attachments (e.g. <c>DataDirectory/files</c>).</summary>
    string FilesRoot { get; }

    /// <summary>
    /// The model names and this URL have defaults in MemoryVaultDefaults.
    /// </summary>
    string OllamaBaseUrl { get; }

    string EmbeddingModel { get; }

    string ChatModel { get; }
}
