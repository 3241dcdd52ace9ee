/*
 * Builds a catalog of local model descriptors from a models folder and hands out one IAiModel
 * instance per id. Folder discovery in FindModelsDirectory feeds LoadFromDirectory, which reads
 * models.json when present and otherwise derives entries from *.gguf file names. The resulting
 * list and the default chat and embedding ids are fixed at construction. Create resolves an id
 * against that list and caches the built model, so repeated CreateChat or CreateEmbedding calls
 * return the same instance. Shared keeps one factory per process, while CreateFromDirectory builds
 * a separate factory with its own cache on every call.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Builds <see cref="IAiModel"/> instances from the on-disk catalog (<c>models.json</c> + any
/// <c>*.gguf</c> next to the assemblies) and vends them by stable id. Instances are cached so
/// the same model file is loaded into memory only once.
/// </summary>
public sealed class AiModelFactory : IAiModelFactory
{
    /// <summary>
    /// Set by the first Shared call and guarded by SharedGate, so concurrent first calls build only
    /// one factory.
    /// </summary>
    private static AiModelFactory? _shared;
    private static readonly object SharedGate = new();

    private readonly IMemoryVaultLogger _logger;
    /// <summary>
    /// Keys are case-insensitive, like the catalog lookup in Create, so "Llama3.2" and "llama3.2"
    /// resolve to one cached instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAiModel> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _catalogPath;
    private readonly string _modelsDirectory;
    private readonly string _defaultChat;
    private readonly string _defaultEmbedding;
    private readonly IReadOnlyList<AiModelDescriptor> _catalog;
    /// <summary>
    /// Copied onto every descriptor at load time, so catalog entries cannot set their own value.
    /// </summary>
    private readonly int _gpuLayerCount;

    private AiModelFactory(
        IMemoryVaultLogger logger,
        string modelsDirectory,
        string catalogPath,
        string defaultChat,
        string defaultEmbedding,
        IReadOnlyList<AiModelDescriptor> catalog,
        int gpuLayerCount)
    {
        _logger = logger;
        _modelsDirectory = modelsDirectory;
        _catalogPath = catalogPath;
        _defaultChat = defaultChat;
        _defaultEmbedding = defaultEmbedding;
        _catalog = catalog;
        _gpuLayerCount = gpuLayerCount;
    }

    /// <summary>
    /// Process-wide default factory (shared so the embedding model is loaded once and reused by the
    /// retriever as its embedder). Lazily discovers the models folder on first use.
    /// </summary>
    public static AiModelFactory Shared(
        IMemoryVaultLogger logger,
        string? preferredChat = null,
        string? preferredEmbedding = null,
        int gpuLayerCount = 0)
    {
        // Only the first call's arguments take effect; later calls return the existing factory and
        // ignore their logger, preferred ids and GPU layer count.
        lock (SharedGate)
        {
            _shared ??= Load(logger, preferredChat, preferredEmbedding, gpuLayerCount);
            return _shared;
        }
    }

    /// <summary>
    /// Catalog entries are returned as read, without checking that their files exist.
    /// </summary>
    public IReadOnlyList<AiModelDescriptor> List() => _catalog;

    public IAiModel Create(string modelId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        // The static lambda gets this as state instead of capturing it. If the id is unknown or
        // the kind is unsupported, the exception leaves GetOrAdd and nothing is cached, so a later
        // call tries again.
        return _cache.GetOrAdd(modelId, static (id, self) =>
        {
            var descriptor = self._catalog.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Unknown model '{id}'. Known: {string.Join(", ", self._catalog.Select(m => m.Id))}");
            self._logger.Info($"Creating AI model '{descriptor.Id}' kind={descriptor.Kind} from {descriptor.FullPath} ({descriptor.Role}).");
            return self.CreateImplementation(descriptor);
        }, this);
    }

    public IAiModel CreateChat() => Create(_defaultChat);

    public IAiModel CreateEmbedding() => Create(_defaultEmbedding);

    private IAiModel CreateImplementation(AiModelDescriptor descriptor)
    {
        // A blank kind means gguf, and matching uses the lowercased value, so "GGUF" and "Llama"
        // both select GgufAiModel.
        var kind = string.IsNullOrWhiteSpace(descriptor.Kind) ? "gguf" : descriptor.Kind;
        return kind.ToLowerInvariant() switch
        {
            "gguf" or "llama" => new GgufAiModel(descriptor, _logger),
            _ => throw new NotSupportedException($"Unknown model kind '{descriptor.Kind}'. Implement IAiModel and register it in AiModelFactory."),
        };
    }

    /// <summary>
    /// Creates a factory scanning the given directory for <c>*.gguf</c> files and <c>models.json</c>.
    /// </summary>
    public static AiModelFactory CreateFromDirectory(
        IMemoryVaultLogger logger,
        string modelsDirectory,
        string? preferredChat = null,
        string? preferredEmbedding = null,
        int gpuLayerCount = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsDirectory);
        // Creating the folder first means a new, empty folder loads as an empty catalog instead of
        // failing.
        if (!Directory.Exists(modelsDirectory))
        {
            Directory.CreateDirectory(modelsDirectory);
        }

        return LoadFromDirectory(logger, modelsDirectory, preferredChat, preferredEmbedding, gpuLayerCount);
    }

    // ---- discovery ----

    private static AiModelFactory Load(
        IMemoryVaultLogger logger,
        string? preferredChat,
        string? preferredEmbedding,
        int gpuLayerCount)
    {
        var modelsDir = FindModelsDirectory();
        return LoadFromDirectory(logger, modelsDir, preferredChat, preferredEmbedding, gpuLayerCount);
    }

    private static AiModelFactory LoadFromDirectory(
        IMemoryVaultLogger logger,
        string modelsDir,
        string? preferredChat,
        string? preferredEmbedding,
        int gpuLayerCount)
    {
        var catalogPath = Path.Combine(modelsDir, "models.json");
        var defaultChat = preferredChat ?? "llama3.2";
        var defaultEmbedding = preferredEmbedding ?? "nomic-embed-text";

        var descriptors = new List<AiModelDescriptor>();

        if (File.Exists(catalogPath))
        {
            using var stream = File.OpenRead(catalogPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            // The caller's id wins, then the file's value, then the built-in id. For example, with
            // preferredChat null and "defaultChat": "qwen" the result is "qwen"; with
            // preferredChat "phi" it is "phi"; an empty string in the file keeps the value already
            // set.
            if (root.TryGetProperty("defaultChat", out var dc)) defaultChat = dc.GetString() is { Length: > 0 } s ? preferredChat ?? s : defaultChat;
            if (root.TryGetProperty("defaultEmbedding", out var de)) defaultEmbedding = de.GetString() is { Length: > 0 } s ? preferredEmbedding ?? s : defaultEmbedding;

            if (root.TryGetProperty("models", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // Entries of other catalogs sharing the folder may lack these keys. Entries with
                    // a missing or blank id or file name, or a missing or unknown role, are skipped
                    // silently.
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    var fileName = item.TryGetProperty("fileName", out var fileEl) ? fileEl.GetString() : null;
                    var roleText = item.TryGetProperty("role", out var roleEl) ? roleEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(fileName) || !Enum.TryParse<AiModelRole>(roleText, ignoreCase: true, out var role))
                    {
                        continue;
                    }

                    // FullPath joins the folder and the listed file name. DisplayName falls back
                    // to the id, and Kind falls back to gguf, when absent or null.
                    descriptors.Add(new AiModelDescriptor
                    {
                        Id = id!,
                        FileName = fileName!,
                        Role = role,
                        DisplayName = item.TryGetProperty("displayName", out var dn) ? dn.GetString() ?? id! : id!,
                        FullPath = Path.Combine(modelsDir, fileName!),
                        Kind = item.TryGetProperty("kind", out var k) ? k.GetString() ?? "gguf" : "gguf",
                        GpuLayerCount = gpuLayerCount,
                    });
                }
            }
        }

        // Fallback: when the catalog lists no models, use any GGUF file found on disk.
        if (descriptors.Count == 0)
        {
            // Reached when models.json is missing, has no models array, or every entry was
            // skipped. The existence check matters on the Shared path, where FindModelsDirectory
            // can return a folder that does not exist.
            foreach (var file in Directory.Exists(modelsDir) ? Directory.GetFiles(modelsDir, "*.gguf") : [])
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Role comes from the file name: "nomic-embed-text.gguf" becomes id
                // "nomic-embed-text" with the Embedding role, and any name without "embed" becomes
                // Chat.
                var role = name.Contains("embed", StringComparison.OrdinalIgnoreCase) ? AiModelRole.Embedding : AiModelRole.Chat;
                descriptors.Add(new AiModelDescriptor
                {
                    Id = name,
                    FileName = Path.GetFileName(file),
                    Role = role,
                    DisplayName = name,
                    FullPath = file,
                    Kind = "gguf",
                    GpuLayerCount = gpuLayerCount
                });
            }
        }

        logger.Info($"AI model catalog: {descriptors.Count} model(s) in {modelsDir} (chat={defaultChat}, embed={defaultEmbedding}, gpuLayers={gpuLayerCount}).");
        return new AiModelFactory(logger, modelsDir, catalogPath, defaultChat, defaultEmbedding, descriptors, gpuLayerCount);
    }

    /// <summary>
    /// Returns the first candidate that exists and holds at least one .gguf file, so a folder with
    /// only models.json does not qualify. With no match it returns the models folder beside the
    /// assembly, which may not exist.
    /// </summary>
    public static string FindModelsDirectory()
    {
        foreach (var candidate in EnumerateModelDirectoryCandidates())
        {
            if (IsUsableModelsDirectory(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(Path.GetDirectoryName(typeof(AiModelFactory).Assembly.Location) ?? AppContext.BaseDirectory, "models");
    }

    private static IEnumerable<string> EnumerateModelDirectoryCandidates()
    {
        // When the MEMORYVAULT_MODELS environment variable is set, it is tried before any folder
        // derived from the application location.
        var env = Environment.GetEnvironmentVariable("MEMORYVAULT_MODELS");
        if (!string.IsNullOrWhiteSpace(env))
        {
            yield return env;
        }

        var assemblyDir = Path.GetDirectoryName(typeof(AiModelFactory).Assembly.Location);
        if (!string.IsNullOrWhiteSpace(assemblyDir))
        {
            yield return Path.Combine(assemblyDir, "models");
        }

        yield return Path.Combine(AppContext.BaseDirectory, "models");

        // Walks from the assembly folder, or the base directory when that is unavailable, up to
        // the root, checking MemoryVault.Dalsavik/models and then models at each level. The first
        // level repeats the assembly-folder candidate above.
        var walk = new DirectoryInfo(assemblyDir ?? AppContext.BaseDirectory);
        while (walk is not null)
        {
            yield return Path.Combine(walk.FullName, "MemoryVault.Dalsavik", "models");
            yield return Path.Combine(walk.FullName, "models");
            walk = walk.Parent;
        }
    }

    private static bool IsUsableModelsDirectory(string directory)
        => Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.gguf").Any();
}
