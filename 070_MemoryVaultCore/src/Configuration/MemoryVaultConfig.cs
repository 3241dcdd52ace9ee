/*
 * Holds the vault's settings as init-only properties with defaults, so a config object is fixed
 * once it is built. SqlitePath and FilesRoot are computed from DataDirectory on every read, so
 * overriding DataDirectory moves both the database file and the files folder. The other defaults
 * cover storage, model endpoint and names, chunk sizes, OCR limits and ingest limits.
 */
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Configuration;

public sealed class MemoryVaultConfig : IMemoryVaultConfig
{
    /// <summary>
    /// Defaults to a fixed subfolder of the current user's local application data folder.
    /// </summary>
    public string DataDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalsavik",
        "memoryvault");

    public MemoryVaultStorageKind StorageKind { get; init; }

    public string? MySqlConnectionString { get; init; }

    public string SqlitePath => Path.Combine(DataDirectory, "memoryvault.db");

    public string FilesRoot => Path.Combine(DataDirectory, "files");

    public string DefaultUserId { get; init; } = "default-user";

    public string DefaultWorkspaceId { get; init; } = "default-workspace";

    public string OllamaBaseUrl { get; init; } = "http://127.0.0.1:11434";

    public string EmbeddingModel { get; init; } = "nomic-embed-text";

    public string ChatModel { get; init; } = "llama3.2";

    public string GpuBackend { get; init; } = "auto";

    public int GpuLayerCount { get; init; } = -1;

    public string OcrLanguages { get; init; } = "auto";

    public string ReplyLanguage { get; init; } = "auto";

    public bool LazyChat { get; init; } = true;

    public string? TimeZoneId { get; init; }

    public int ChunkChars { get; init; } = 1200;

    public int ChunkOverlap { get; init; } = 160;

    public int PreviewChars { get; init; } = 400;

    public int MaxPdfOcrPages { get; init; } = 40;

    /// <summary>Embedded images OCR’d per PDF page (charts / photos inside reports).</summary>
    public int MaxPdfOcrImagesPerPage { get; init; } = 3;

    public IReadOnlyList<string> AllowedIngestRoots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Equals 50 × 1024 × 1024 bytes, which is 50 MiB.
    /// </summary>
    public long MaxIngestFileBytes { get; init; } = 52_428_800;

    public int VectorIndexRecommendAboveItems { get; init; } = 5000;

    public bool SearchOnly { get; init; }

    public bool AllowChatDestructiveExecution { get; init; }

    public string? SensitiveDataKeyBase64 { get; init; }
}
