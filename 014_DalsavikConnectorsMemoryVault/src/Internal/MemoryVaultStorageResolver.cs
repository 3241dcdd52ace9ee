/*
 * Builds a MemoryVaultConfig from Dalsavik configuration keys, choosing MySQL or SQLite storage
 * from the MemoryVault:Provider value. Build settles the storage kind, data directory and
 * connection string, then passes them to BuildCommon, which fills every other setting from its own
 * key or a fixed default. Each chosen directory is passed through EnsureWritableDirectory before
 * use.
 */
using MemoryVault.Core.Configuration;

namespace Dalsavik.Connectors.MemoryVault.Internal;

internal static class MemoryVaultStorageResolver
{
    public static MemoryVaultConfig Build(IDalsavikConfig config)
    {
        var provider = (config.Get("MemoryVault:Provider") ?? "sqlite").Trim();
        // The provider is trimmed and compared case-insensitively; any value other than "mysql",
        // including a missing key, falls through to the SQLite branch.
        if (provider.Equals("mysql", StringComparison.OrdinalIgnoreCase))
        {
            // The ?? chain only skips null keys, so a present but empty
            // MemoryVault:ConnectionString is taken as-is and then fails the whitespace check
            // below rather than falling back to the later keys.
            var connection = config.Get("MemoryVault:ConnectionString")
                ?? config.Get("ConnectionStrings:DefaultConnection")
                ?? config.Get("ConnectionStrings:MemoryVault");
            if (string.IsNullOrWhiteSpace(connection))
            {
                throw new InvalidOperationException(
                    "Memory Vault MySQL provider requires MemoryVault:ConnectionString or ConnectionStrings:DefaultConnection.");
            }

            // The MySQL branch still needs a local directory for file data; without
            // MemoryVault:DataDirectory it defaults to a folder under the user's
            // LocalApplicationData.
            var binaryDir = config.Get("MemoryVault:DataDirectory")
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dalsavik",
                    "memoryvault-cloud-files");
            return BuildCommon(config, MemoryVaultStorageKind.MySql, EnsureWritableDirectory(binaryDir), connection.Trim());
        }

        var sqliteDir = config.Get("MemoryVault:DataDirectory")
            ?? Dalsavik.Core.MemoryVault.MemoryVaultDataPaths.ResolveFromEnvironmentOrDefault();
        return BuildCommon(config, MemoryVaultStorageKind.Sqlite, EnsureWritableDirectory(sqliteDir), null);
    }

    /// <summary>
    /// Parsing in the initializer is lenient: a missing or non-numeric GpuLayerCount becomes -1;
    /// LazyChat is true unless its text parses as false, so "yes" gives true; SearchOnly is true
    /// only when its text parses as true.
    /// </summary>
    private static MemoryVaultConfig BuildCommon(
        IDalsavikConfig config,
        MemoryVaultStorageKind kind,
        string dataDirectory,
        string? mySqlConnectionString) =>
        new()
        {
            StorageKind = kind,
            MySqlConnectionString = mySqlConnectionString,
            DataDirectory = dataDirectory,
            DefaultUserId = config.Get("MemoryVault:DefaultUserId") ?? "default-user",
            DefaultWorkspaceId = config.Get("MemoryVault:DefaultWorkspaceId") ?? "default-workspace",
            OllamaBaseUrl = config.Get("MemoryVault:OllamaBaseUrl") ?? "http://127.0.0.1:11434",
            EmbeddingModel = config.Get("MemoryVault:EmbeddingModel") ?? "nomic-embed-text",
            ChatModel = config.Get("MemoryVault:ChatModel") ?? "llama3.2",
            GpuBackend = config.Get("MemoryVault:GpuBackend") ?? "auto",
            GpuLayerCount = int.TryParse(config.Get("MemoryVault:GpuLayerCount"), out var layers) ? layers : -1,
            OcrLanguages = config.Get("MemoryVault:OcrLanguages") ?? "eng",
            TimeZoneId = config.Get("MemoryVault:TimeZoneId"),
            LazyChat = !bool.TryParse(config.Get("MemoryVault:LazyChat"), out var lazy) || lazy,
            SearchOnly = bool.TryParse(config.Get("MemoryVault:SearchOnly"), out var search) && search
        };

    /// <summary>
    /// Any exception from directory creation is swallowed and the path is returned unchanged, so
    /// the result may name a directory that does not exist.
    /// </summary>
    private static string EnsureWritableDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch
        {
        }

        return path;
    }
}
