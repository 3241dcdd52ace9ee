/*
 * Resolves which chat and embedding model ids a profile needs, looks each one up in a model
 * catalog, and fetches any file that is not yet in the models directory. EnsureProfileModelsAsync
 * drives the flow: it resolves the profile, calls LoadCatalogAsync (local index.json first, then
 * the URL from ReadCatalogUrl), and calls DownloadOneAsync for each absent id. DownloadOneAsync
 * streams into a ".partial" file, checks it with ComputeSha256HexAsync when the entry gives a
 * hash, and then moves it onto the final name. Catalog and model requests share one static
 * HttpClient. A failure while downloading one model is returned as a DownloadResult error rather
 * than thrown.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalsavik.Connectors.MemoryVault.Internal
{
    /// <summary>
    /// Downloads the model files a profile needs from the model catalog (local <c>index.json</c> or <c>catalogUrl</c>),
    /// verifying SHA-256, so configured chat/embedding ids resolve without manual copy.
    /// </summary>
    public static class ModelCatalogDownloader
    {
        /// <summary>
        /// One client is reused by every catalog and model request, and its long timeout leaves
        /// room for large model files.
        /// </summary>
        static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        /// <summary>
        /// Holds one item of the catalog's "models" array. EnsureProfileModelsAsync checks
        /// DownloadUrl for null or blank before using it.
        /// </summary>
        public sealed record CatalogEntry(
            string Id,
            string FileName,
            string DownloadUrl,
            string? Sha256,
            long? SizeBytes,
            string? Role);

        /// <summary>
        /// Each list holds model ids. Skipped also carries ids that are still missing at the end,
        /// or the single marker "searchOnly" for search-only profiles. NeedsDownload is true
        /// whenever a required file is still absent or the catalog could not be loaded.
        /// </summary>
        public sealed record DownloadResult(
            IReadOnlyList<string> Downloaded,
            IReadOnlyList<string> AlreadyPresent,
            IReadOnlyList<string> Skipped,
            string? Error,
            bool NeedsDownload);

        /// <summary>
        /// Ensures models required by the profile exist in <paramref name="modelsDirectory"/>.
        /// For search-only profiles, always returns NeedsDownload = false.
        /// </summary>
        public static async Task<DownloadResult> EnsureProfileModelsAsync(
            string modelProfile,
            string? modelsDirectory = null,
            IProgress<(string Id, long Bytes, long? TotalBytes)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            string dir = modelsDirectory ?? global::MemoryVault.Core.Implementations.AiModelFactory.FindModelsDirectory();
            Directory.CreateDirectory(dir);
            // A blank or null profile name falls back to "default", and surrounding whitespace is
            // trimmed.
            string profile = string.IsNullOrWhiteSpace(modelProfile) ? "default" : modelProfile.Trim();
            ModelBindingSettings.Resolved prof = ModelBindingSettings.Resolve("download", profile, null, null, null, dir);
            if (prof.SearchOnly)
            {
                return new DownloadResult(Array.Empty<string>(), Array.Empty<string>(), new[] { "searchOnly" }, null, NeedsDownload: false);
            }

            List<string> needed = new();
            if (!string.IsNullOrWhiteSpace(prof.ChatModel)) needed.Add(prof.ChatModel);
            // The embedding id is added only when it differs from the chat id, ignoring case. For
            // example, chat "Mini" and embedding "mini" give one needed entry, so a shared model
            // is fetched once.
            if (!string.IsNullOrWhiteSpace(prof.EmbeddingModel) && !needed.Contains(prof.EmbeddingModel, StringComparer.OrdinalIgnoreCase))
                needed.Add(prof.EmbeddingModel);
            if (needed.Count == 0)
            {
                return new DownloadResult(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                    "No chat/embedding model ids in profile.", NeedsDownload: false);
            }

            IReadOnlyList<CatalogEntry> catalog = await LoadCatalogAsync(dir, cancellationToken).ConfigureAwait(false);
            // Without a catalog, every needed id is reported as skipped, even one that is already
            // on disk, because presence has not been checked yet.
            if (catalog.Count == 0)
            {
                return new DownloadResult(Array.Empty<string>(), Array.Empty<string>(), needed,
                    "Model catalog empty or unreachable (index.json / catalogUrl).", NeedsDownload: true);
            }

            List<string> downloaded = new();
            List<string> present = new();
            List<string> skipped = new();

            foreach (string id in needed)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A file that is already present is never downloaded again or checked against its
                // hash.
                if (ModelBindingSettings.IsGgufPresent(dir, id))
                {
                    present.Add(id);
                    continue;
                }
                CatalogEntry? entry = catalog.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
                if (entry is null || string.IsNullOrWhiteSpace(entry.DownloadUrl))
                {
                    skipped.Add(id);
                    continue;
                }
                // The first failed download ends the loop, so later ids are not attempted. The
                // lists as filled so far are returned together with the error.
                try
                {
                    await DownloadOneAsync(dir, entry, progress, cancellationToken).ConfigureAwait(false);
                    downloaded.Add(id);
                }
                catch (Exception ex)
                {
                    return new DownloadResult(downloaded, present, skipped, "Failed downloading " + id + ": " + ex.Message, NeedsDownload: true);
                }
            }

            // Presence is checked on disk again rather than taken from the downloaded list, so an
            // id counts as done only if IsGgufPresent now finds it.
            List<string> missing = needed.Where(id => !ModelBindingSettings.IsGgufPresent(dir, id)).ToList();
            return new DownloadResult(downloaded, present,
                skipped.Concat(missing.Except(skipped, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                missing.Count > 0 ? "Still missing: " + string.Join(", ", missing) : null,
                NeedsDownload: missing.Count > 0);
        }

        public static async Task<IReadOnlyList<CatalogEntry>> LoadCatalogAsync(string modelsDirectory, CancellationToken cancellationToken = default)
        {
            string localIndex = Path.Combine(modelsDirectory, "index.json");
            string catalogUrl = ReadCatalogUrl(modelsDirectory);

            // The local index is used only when it parses into at least one entry. Malformed JSON
            // or an empty models array falls through to the remote catalog.
            if (File.Exists(localIndex))
            {
                try
                {
                    await using FileStream fs = File.OpenRead(localIndex);
                    List<CatalogEntry> parsed = ParseCatalog(fs);
                    if (parsed.Count > 0)
                        return parsed;
                }
                catch (JsonException) { }
            }

            // The URL can be blank when models.json sets catalogUrl to an empty string, and then
            // no request is made.
            if (string.IsNullOrWhiteSpace(catalogUrl))
                return Array.Empty<CatalogEntry>();

            // Network errors and client timeouts give an empty catalog. Cancellation requested by
            // the caller still propagates, because the filter lets only other cancellations
            // through.
            try
            {
                await using Stream stream = await Http.GetStreamAsync(new Uri(catalogUrl), cancellationToken).ConfigureAwait(false);
                List<CatalogEntry> parsed = ParseCatalog(stream);
                if (parsed.Count > 0)
                    return parsed;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }

            return Array.Empty<CatalogEntry>();
        }

        /// <summary>
        /// Falls back to the built-in catalog URL when models.json is absent, has no catalogUrl,
        /// has a null value, or is not valid JSON.
        /// </summary>
        static string ReadCatalogUrl(string modelsDirectory)
        {
            string settings = Path.Combine(modelsDirectory, "models.json");
            if (!File.Exists(settings))
                return "https://www.dalsavik.com/models/v1/index.json";
            try
            {
                using FileStream fs = File.OpenRead(settings);
                using JsonDocument doc = JsonDocument.Parse(fs);
                if (doc.RootElement.TryGetProperty("catalogUrl", out JsonElement u))
                    return u.GetString() ?? "https://www.dalsavik.com/models/v1/index.json";
            }
            catch (JsonException) { }
            return "https://www.dalsavik.com/models/v1/index.json";
        }

        static List<CatalogEntry> ParseCatalog(Stream stream)
        {
            using JsonDocument doc = JsonDocument.Parse(stream);
            JsonElement root = doc.RootElement;
            // When there is no "models" property or it is not an array, the result is an empty
            // list, which callers treat as no catalog.
            if (!root.TryGetProperty("models", out JsonElement models) || models.ValueKind != JsonValueKind.Array)
                return new List<CatalogEntry>();

            List<CatalogEntry> result = new();
            foreach (JsonElement m in models.EnumerateArray())
            {
                string id = m.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() ?? "" : "";
                // Entries with a missing, null or blank id are dropped.
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                // A missing or null fileName defaults to the id plus ".gguf". For example, id
                // "mini" gives "mini.gguf".
                string file = m.TryGetProperty("fileName", out JsonElement fn) ? fn.GetString() ?? id + ".gguf" : id + ".gguf";
                string? url = m.TryGetProperty("downloadUrl", out JsonElement du) ? du.GetString() : null;
                string? sha = m.TryGetProperty("sha256", out JsonElement sh) ? sh.GetString() : null;
                // sizeBytes is kept only when it reads as a whole number that fits in a long.
                long? size = m.TryGetProperty("sizeBytes", out JsonElement sz) && sz.TryGetInt64(out long sb) ? sb : null;
                string? role = m.TryGetProperty("role", out JsonElement rl) ? rl.GetString() : null;
                result.Add(new CatalogEntry(id, file, url!, sha, size, role));
            }
            return result;
        }

        static async Task DownloadOneAsync(
            string modelsDirectory,
            CatalogEntry entry,
            IProgress<(string Id, long Bytes, long? TotalBytes)>? progress,
            CancellationToken cancellationToken)
        {
            // Both paths are made absolute so that ".." segments in FileName are resolved before
            // the check. For example, "../x.gguf" resolves next to the directory and is rejected.
            string baseDir = Path.GetFullPath(modelsDirectory);
            string target = Path.GetFullPath(Path.Combine(baseDir, entry.FileName));
            if (!IsInsideDirectory(baseDir, target))
                throw new InvalidOperationException($"File name for {entry.Id} resolves outside the models directory.");
            // Writing under a temporary name keeps the final file name from appearing until the
            // body has been fully received and verified.
            string temp = target + ".partial";

            // Reading only the headers first lets the body be streamed to disk in chunks instead
            // of being held in memory.
            using (HttpResponseMessage response = await Http.GetAsync(
                new Uri(entry.DownloadUrl),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                // The total prefers the Content-Length header, falls back to the catalog size, and
                // may be null. Progress reports the bytes received so far after each chunk.
                long? total = response.Content.Headers.ContentLength ?? entry.SizeBytes;
                await using Stream remote = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using (FileStream local = new(temp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    byte[] buffer = new byte[128 * 1024];
                    long received = 0;
                    int read;
                    while ((read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        received += read;
                        progress?.Report((entry.Id, received, total));
                    }
                }
            }

            // Verification runs only when a hash is given that does not begin with "REPLACE_".
            // Otherwise the file is moved into place without a hash check.
            if (!string.IsNullOrWhiteSpace(entry.Sha256) && !entry.Sha256.StartsWith("REPLACE_", StringComparison.OrdinalIgnoreCase))
            {
                string actual = await ComputeSha256HexAsync(temp, cancellationToken).ConfigureAwait(false);
                // The comparison ignores case and surrounding whitespace in the expected value. On
                // a mismatch the temporary file is deleted before throwing, so the target name is
                // left untouched.
                if (!actual.Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    throw new InvalidOperationException($"SHA-256 mismatch for {entry.Id}: expected {entry.Sha256}, got {actual}.");
                }
            }

            // The old target is deleted first because File.Move with two arguments throws when the
            // destination exists.
            if (File.Exists(target))
                File.Delete(target);
            File.Move(temp, target);
        }

        /// <summary>
        /// Returns true only for a path strictly below baseDir. The directory itself ("."), any
        /// path climbing above it, and a rooted result (such as a path on another drive) are
        /// rejected. For example, with base C:\m, C:\m\a.gguf gives "a.gguf" and passes, while
        /// D:\a.gguf stays rooted and fails.
        /// </summary>
        static bool IsInsideDirectory(string baseDir, string fullPath)
        {
            string relative = Path.GetRelativePath(baseDir, fullPath);
            return relative != "."
                && relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
                && !Path.IsPathRooted(relative);
        }

        static async Task<string> ComputeSha256HexAsync(string path, CancellationToken cancellationToken)
        {
            await using FileStream stream = File.OpenRead(path);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // Produces 64 lowercase hex characters, matching the case-insensitive comparison in
            // DownloadOneAsync.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
