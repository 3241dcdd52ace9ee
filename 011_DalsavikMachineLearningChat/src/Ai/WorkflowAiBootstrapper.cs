/*
 * Makes sure a local GGUF chat model exists. EnsureDefaultModelAsync reloads the language model
 * and stops there if a model is already available. Otherwise it looks up the configured model id
 * in a JSON catalog, downloads the file into the models directory, writes models.json and reloads
 * again. A single-slot semaphore lets one bootstrap run at a time, and a concurrent caller gets a
 * failure result instead of waiting. Catalog errors fall back to a pinned default URL, and any
 * other failure is logged and returned as an unsuccessful result rather than thrown.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalsavik.MachineLearning.Chat.Ai;

/// <summary>
/// Ensures a default GGUF is present for Studio Workflow AI (downloads on first use).
/// </summary>
public sealed class WorkflowAiBootstrapper
{
    /// <summary>
    /// Shared by the catalog lookup and the model download; the long timeout leaves room for
    /// multi-gigabyte files.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(45)
    };

    public const string DefaultGgufDownloadUrl =
        "https://huggingface.co/bartowski/Llama-3.2-3B-Instruct-GGUF/resolve/main/Llama-3.2-3B-Instruct-Q4_K_M.gguf";

    private readonly IStudioLanguageModel _languageModel;
    private readonly WorkflowAiOptions _options;
    private readonly ILogger<WorkflowAiBootstrapper> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkflowAiBootstrapper(
        IStudioLanguageModel languageModel,
        IOptions<WorkflowAiOptions> options,
        ILogger<WorkflowAiBootstrapper> logger)
    {
        _languageModel = languageModel;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<WorkflowAiBootstrapResult> EnsureDefaultModelAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
            return new WorkflowAiBootstrapResult { Success = false, Error = "Workflow AI is disabled.", Status = _languageModel.GetStatus() };

        if (!_options.AllowBootstrapDownload)
            return new WorkflowAiBootstrapResult { Success = false, Error = "Bootstrap download is disabled (WorkflowAi:AllowBootstrapDownload=false).", Status = _languageModel.GetStatus() };

        // A zero timeout makes the wait return at once, so a second caller is rejected instead of
        // queuing behind a long download.
        var gotLock = await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false);
        if (!gotLock)
        {
            return new WorkflowAiBootstrapResult
            {
                Success = false,
                Error = "A model download is already in progress.",
                Status = _languageModel.GetStatus()
            };
        }

        // The try starts only after the lock is taken, so the finally releases a semaphore that
        // this call owns.
        try
        {
            // Reloading first lets a model already on disk be picked up, and then no download
            // happens.
            _languageModel.Reload();
            if (_languageModel.IsAvailable)
            {
                var already = _languageModel.GetStatus();
                return new WorkflowAiBootstrapResult
                {
                    Success = true,
                    AlreadyPresent = true,
                    ModelId = already.ModelId,
                    Status = already
                };
            }

            var dir = ResolveModelsDirectory();
            Directory.CreateDirectory(dir);

            // A blank DefaultChatModel falls back to llama3.2, and the id also names the fallback
            // file, for example llama3.2.gguf.
            var modelId = string.IsNullOrWhiteSpace(_options.DefaultChatModel) ? "llama3.2" : _options.DefaultChatModel.Trim();
            var catalogUrl = ResolveCatalogUrl(dir);

            // Catalog problems are not fatal: on any exception the entry stays null and the pinned
            // default URL is used below.
            CatalogEntry? entry = null;
            try
            {
                entry = await FindCatalogEntryAsync(catalogUrl, modelId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Workflow AI catalog unavailable ({Url}) — using Hugging Face.", catalogUrl);
            }

            var downloadUrl = entry?.DownloadUrl;
            var fileName = !string.IsNullOrWhiteSpace(entry?.FileName) ? entry!.FileName! : $"{modelId}.gguf";
            var sha256 = entry?.Sha256;

            // A missing URL, or one on the placeholder catalog host, is replaced by the pinned
            // GGUF. The catalog's file name and hash are dropped with it so they are not applied
            // to a different file.
            if (string.IsNullOrWhiteSpace(downloadUrl) ||
                downloadUrl.Contains("dalsavik.example/models/", StringComparison.OrdinalIgnoreCase))
            {
                // CDN blob often missing (404) or catalog is a local stub — use pinned public GGUF.
                downloadUrl = DefaultGgufDownloadUrl;
                fileName = $"{modelId}.gguf";
                sha256 = null;
                _logger.LogInformation("Studio Workflow AI bootstrap using Hugging Face GGUF (CDN unavailable or stub).");
            }

            // The resolved file must sit directly in the models directory. A name such as
            // ../x.gguf or sub/x.gguf resolves elsewhere and is rejected, and the outer catch
            // turns the exception into a failed result.
            var destPath = Path.GetFullPath(Path.Combine(dir, fileName));
            if (!string.Equals(Path.GetDirectoryName(destPath), Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)), StringComparison.Ordinal))
                throw new InvalidOperationException($"Invalid model file name '{fileName}'.");

            // A file under 1024 bytes counts as incomplete and is downloaded again; a larger
            // existing file is reused without hashing.
            if (!File.Exists(destPath) || new FileInfo(destPath).Length < 1024)
            {
                _logger.LogInformation("Downloading Studio Workflow AI model {ModelId} → {Path}", modelId, destPath);
                await DownloadAsync(downloadUrl!, destPath, sha256, cancellationToken).ConfigureAwait(false);
            }

            // Written before the second Reload, whose status then decides the result.
            WriteOrUpdateModelsJson(dir, modelId, fileName, catalogUrl);
            _languageModel.Reload();

            var status = _languageModel.GetStatus();
            // A finished download does not guarantee a loadable model; the status message, if
            // there is one, is returned as the error.
            if (!status.Available)
            {
                return new WorkflowAiBootstrapResult
                {
                    Success = false,
                    ModelId = modelId,
                    FileName = fileName,
                    Error = status.Message ?? "Download finished but model still unavailable.",
                    Status = status
                };
            }

            return new WorkflowAiBootstrapResult
            {
                Success = true,
                ModelId = modelId,
                FileName = fileName,
                Status = status
            };
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, a SHA mismatch or an invalid file name, ends up
            // here and yields Success=false with the exception message.
            _logger.LogWarning(ex, "Studio Workflow AI bootstrap failed.");
            return new WorkflowAiBootstrapResult
            {
                Success = false,
                Error = ex.Message,
                Status = _languageModel.GetStatus()
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    private string ResolveModelsDirectory()
    {
        // When the concrete model type is in use, its own path resolution wins. The options value
        // and the default folder under the app base directory apply only otherwise.
        if (_languageModel is StudioLanguageModel sl)
            return sl.ResolveModelsDirectoryPublic();

        if (!string.IsNullOrWhiteSpace(_options.ModelsDirectory))
            return Path.GetFullPath(_options.ModelsDirectory);
        var baseDir = Path.Combine(AppContext.BaseDirectory, "models", "workflow-ai");
        return Path.GetFullPath(baseDir);
    }

    private string ResolveCatalogUrl(string modelsDirectory)
    {
        if (_languageModel is StudioLanguageModel sl)
            return sl.ResolveCatalogUrlPublic();

        if (!string.IsNullOrWhiteSpace(_options.CatalogUrl))
            return _options.CatalogUrl.Trim();

        return "https://www.dalsavik.example/models/v1/index.json";
    }

    private sealed record CatalogEntry(
        string Id,
        string? FileName,
        string? DownloadUrl,
        string? Sha256);

    /// <summary>
    /// Expects a root object with a models array and returns the first item whose id matches
    /// modelId, ignoring case. Returns null when there is no such array or no match, and missing
    /// optional properties become null.
    /// </summary>
    private static async Task<CatalogEntry?> FindCatalogEntryAsync(string catalogUrl, string modelId, CancellationToken cancellationToken)
    {
        await using var stream = await Http.GetStreamAsync(new Uri(catalogUrl), cancellationToken).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!doc.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var item in models.EnumerateArray())
        {
            var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            if (!string.Equals(id, modelId, StringComparison.OrdinalIgnoreCase))
                continue;

            return new CatalogEntry(
                id!,
                item.TryGetProperty("fileName", out var fn) ? fn.GetString() : null,
                item.TryGetProperty("downloadUrl", out var du) ? du.GetString() : null,
                item.TryGetProperty("sha256", out var sha) ? sha.GetString() : null);
        }

        return null;
    }

    private static async Task DownloadAsync(
        string downloadUrl,
        string destPath,
        string? expectedSha256,
        CancellationToken cancellationToken)
    {
        // The download goes to a .partial file and replaces destPath only once it is complete and,
        // where possible, verified, so an interrupted transfer leaves no truncated model under the
        // real name.
        var tmp = destPath + ".partial";
        try
        {
            await using (var remote = await Http.GetStreamAsync(new Uri(downloadUrl), cancellationToken).ConfigureAwait(false))
            await using (var local = File.Create(tmp))
            {
                await remote.CopyToAsync(local, cancellationToken).ConfigureAwait(false);
            }

            // The hash is checked only when it is non-blank, does not contain REPLACE and is at
            // least 32 characters; otherwise the file is accepted unchecked. Convert.ToHexString
            // yields uppercase, hence the case-insensitive compare.
            if (!string.IsNullOrWhiteSpace(expectedSha256) &&
                !expectedSha256.Contains("REPLACE", StringComparison.OrdinalIgnoreCase) &&
                expectedSha256.Length >= 32)
            {
                await using var fs = File.OpenRead(tmp);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, cancellationToken).ConfigureAwait(false));
                if (!hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"SHA256 mismatch for {Path.GetFileName(destPath)}.");
            }

            // An existing file, such as an undersized leftover, is deleted first because File.Move
            // without overwrite fails when the target exists.
            if (File.Exists(destPath))
                File.Delete(destPath);
            File.Move(tmp, destPath);
        }
        finally
        {
            // Runs on every exit. After a successful move the temp file is gone, so this only
            // removes what a failed or cancelled download left behind, ignoring delete errors.
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch { /* ignore */ }
            }
        }
    }

    private static void WriteOrUpdateModelsJson(string modelsDirectory, string modelId, string fileName, string catalogUrl)
    {
        // Replaces the whole file with one entry for modelId, so models listed there before are
        // not kept; type, description and format are fixed values.
        var path = Path.Combine(modelsDirectory, "models.json");
        var json = JsonSerializer.Serialize(new
        {
            defaultChatModel = modelId,
            catalogUrl,
            models = new[]
            {
                new
                {
                    id = modelId,
                    fileName,
                    type = "Chat",
                    description = "Llama 3.2 Instruct (Q4)",
                    format = "gguf"
                }
            }
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }
}
