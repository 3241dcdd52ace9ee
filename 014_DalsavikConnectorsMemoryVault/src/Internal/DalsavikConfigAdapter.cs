/*
 * Presents host configuration as MemoryVault configuration. Storage and identity values come from
 * a configuration that the storage resolver builds once, on first access. The Ollama base URL,
 * embedding model and chat model are read from the host again on every access. They fall back to
 * the resolved values only when the host returns null.
 */
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;

namespace Dalsavik.Connectors.MemoryVault.Internal;

internal sealed class DalsavikConfigAdapter : IMemoryVaultConfig
{
    private readonly IDalsavikConfig _inner;
    private readonly System.Lazy<MemoryVaultConfig> _resolved;
    public DalsavikConfigAdapter(IDalsavikConfig inner)
    {
        _inner = inner;
        // The lazy result is reused for all later reads, so later host changes to storage keys are
        // not seen here.
        _resolved = new System.Lazy<MemoryVaultConfig>(() => MemoryVaultStorageResolver.Build(_inner));
    }

    public MemoryVaultStorageKind StorageKind => _resolved.Value.StorageKind;
    public string? MySqlConnectionString => _resolved.Value.MySqlConnectionString;
    public string DataDirectory => _resolved.Value.DataDirectory;
    public string DefaultUserId => _resolved.Value.DefaultUserId;
    public string DefaultWorkspaceId => _resolved.Value.DefaultWorkspaceId;
    public string? SqlitePath => _resolved.Value.SqlitePath;
    public string? FilesRoot => _resolved.Value.FilesRoot;
    /// <summary>
    /// An empty string from the host is kept as it is; only null falls through to the resolved
    /// value.
    /// </summary>
    public string OllamaBaseUrl => _inner.Get("MemoryVault:OllamaBaseUrl") ?? _resolved.Value.OllamaBaseUrl;
    public string EmbeddingModel => _inner.Get("MemoryVault:EmbeddingModel") ?? _resolved.Value.EmbeddingModel;
    public string ChatModel => _inner.Get("MemoryVault:ChatModel") ?? _resolved.Value.ChatModel;
}
