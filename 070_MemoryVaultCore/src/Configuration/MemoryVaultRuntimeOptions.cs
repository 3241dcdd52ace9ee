/*
 * Resolves runtime settings for GPU, OCR, reply language, time zone, chunking, ingest limits and
 * vector indexing by layering several sources. Resolve first loads models.json from an optional
 * models directory as a baseline. For each setting it then takes the first usable value from an
 * environment variable, the matching value on a concrete MemoryVaultConfig, the file value, and a
 * built-in default, and it raises several integers to minimums. The resulting immutable instance
 * also derives a TimeZoneInfo and an effective GPU layer count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Configuration;

public sealed class MemoryVaultRuntimeOptions
{
    public string GpuBackend { get; init; } = "auto";
    /// <summary>
    /// This defaults to -1 here and in LoadModelsJson; EffectiveGpuLayers passes it through
    /// unchanged unless the backend is cpu.
    /// </summary>
    public int GpuLayerCount { get; init; } = -1;
    public string OcrLanguages { get; init; } = "auto";
    public string ReplyLanguage { get; init; } = "auto";
    public string? TimeZoneId { get; init; }
    public bool LazyChat { get; init; } = true;
    public bool SearchOnly { get; init; }
    /// <summary>
    /// ChunkChars, ChunkOverlap and PreviewChars have no environment override. Resolve raises
    /// ChunkChars to at least 400, so a file value of 200 becomes 400.
    /// </summary>
    public int ChunkChars { get; init; } = 1200;
    public int ChunkOverlap { get; init; } = 160;
    public int PreviewChars { get; init; } = 400;
    public int MaxPdfOcrPages { get; init; } = 40;
    public int MaxPdfOcrImagesPerPage { get; init; } = 3;
    public bool AllowChatDestructiveExecution { get; init; } = true;
    public IReadOnlyList<string> AllowedIngestRoots { get; init; } = Array.Empty<string>();
    public long MaxIngestFileBytes { get; init; } = 50 * 1024 * 1024;
    /// <summary>Optional data key (Base64) — or MEMORYVAULT_SENSITIVE_KEY.</summary>
    public string? SensitiveDataKeyBase64 { get; init; }
    /// <summary>
    /// Resolve raises this to at least 100, so MEMORYVAULT_VEC_THRESHOLD=20 resolves to 100.
    /// </summary>
    public int VectorIndexRecommendAboveItems { get; init; } = 5000;

    /// <summary>
    /// When modelsDirectory is null or blank, the file layer is a fresh default instance. Example:
    /// MEMORYVAULT_GPU_BACKEND is unset, config GpuBackend is null and the file says "cuda", so the
    /// result is "cuda".
    /// </summary>
    public static MemoryVaultRuntimeOptions Resolve(IMemoryVaultConfig config, string? modelsDirectory = null)
    {
        var file = string.IsNullOrWhiteSpace(modelsDirectory)
            ? new MemoryVaultRuntimeOptions()
            : LoadModelsJson(modelsDirectory);

        // If config is not a MemoryVaultConfig, cfg is null and every cfg?. lookup yields null, so
        // each setting falls from the environment straight to the file value.
        var cfg = config as MemoryVaultConfig;

        // Minimums are applied after precedence is resolved: overlap, preview, OCR pages and OCR
        // images are raised to 0, 80, 0 and 0. For example, MEMORYVAULT_MAX_PDF_OCR_PAGES=-5
        // resolves to 0.
        return new MemoryVaultRuntimeOptions
        {
            GpuBackend = First(
                Env("MEMORYVAULT_GPU_BACKEND"),
                cfg?.GpuBackend,
                file.GpuBackend,
                "auto"),
            GpuLayerCount = FirstInt(
                Env("MEMORYVAULT_GPU_LAYERS"),
                cfg?.GpuLayerCount,
                file.GpuLayerCount),
            OcrLanguages = First(
                Env("MEMORYVAULT_OCR_LANGS"),
                cfg?.OcrLanguages,
                file.OcrLanguages,
                "auto"),
            ReplyLanguage = First(
                Env("MEMORYVAULT_REPLY_LANG"),
                cfg?.ReplyLanguage,
                file.ReplyLanguage,
                "auto"),
            TimeZoneId = First(
                Env("MEMORYVAULT_TZ"),
                cfg?.TimeZoneId,
                file.TimeZoneId,
                null),
            LazyChat = FirstBool(
                Env("MEMORYVAULT_LAZY_CHAT"),
                cfg?.LazyChat,
                file.LazyChat,
                fallback: true),
            SearchOnly = FirstBool(
                Env("MEMORYVAULT_SEARCH_ONLY"),
                cfg?.SearchOnly,
                file.SearchOnly,
                fallback: false),
            ChunkChars = Math.Max(400, FirstInt(null, cfg?.ChunkChars, file.ChunkChars)),
            ChunkOverlap = Math.Max(0, FirstInt(null, cfg?.ChunkOverlap, file.ChunkOverlap)),
            PreviewChars = Math.Max(80, FirstInt(null, cfg?.PreviewChars, file.PreviewChars)),
            MaxPdfOcrPages = Math.Max(0, FirstInt(
                Env("MEMORYVAULT_MAX_PDF_OCR_PAGES"),
                cfg?.MaxPdfOcrPages,
                file.MaxPdfOcrPages)),
            MaxPdfOcrImagesPerPage = Math.Max(0, FirstInt(
                Env("MEMORYVAULT_MAX_PDF_OCR_IMAGES"),
                cfg?.MaxPdfOcrImagesPerPage,
                file.MaxPdfOcrImagesPerPage)),
            AllowChatDestructiveExecution = FirstBool(
                Env("MEMORYVAULT_CHAT_DESTRUCTIVE"),
                cfg?.AllowChatDestructiveExecution,
                file.AllowChatDestructiveExecution,
                fallback: true),
            AllowedIngestRoots = ParseRoots(
                Env("MEMORYVAULT_INGEST_ROOTS"),
                cfg?.AllowedIngestRoots,
                file.AllowedIngestRoots),
            MaxIngestFileBytes = FirstLong(
                Env("MEMORYVAULT_MAX_INGEST_BYTES"),
                cfg?.MaxIngestFileBytes,
                file.MaxIngestFileBytes),
            SensitiveDataKeyBase64 = First(
                Env("MEMORYVAULT_SENSITIVE_KEY"),
                cfg?.SensitiveDataKeyBase64,
                file.SensitiveDataKeyBase64,
                null),
            VectorIndexRecommendAboveItems = Math.Max(100, FirstInt(
                Env("MEMORYVAULT_VEC_THRESHOLD"),
                cfg?.VectorIndexRecommendAboveItems,
                file.VectorIndexRecommendAboveItems))
        };
    }

    /// <summary>
    /// Computed on every read. A null, blank or unknown TimeZoneId all give the local zone.
    /// </summary>
    public TimeZoneInfo TimeZone
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(TimeZoneId))
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
                }
                catch (TimeZoneNotFoundException)
                {
                    /* fall through */
                }
            }
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// The comparison ignores case, so "CPU" forces 0 layers; any other backend, including "auto",
    /// keeps GpuLayerCount.
    /// </summary>
    public int EffectiveGpuLayers =>
        GpuBackend.Equals("cpu", StringComparison.OrdinalIgnoreCase) ? 0 : GpuLayerCount;

    /// <summary>
    /// A missing models.json gives defaults. Any exception while opening or parsing the file also
    /// returns a fresh default instance, which discards every value in the file.
    /// </summary>
    private static MemoryVaultRuntimeOptions LoadModelsJson(string modelsDirectory)
    {
        try
        {
            var path = Path.Combine(modelsDirectory, "models.json");
            if (!File.Exists(path))
                return new MemoryVaultRuntimeOptions();

            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            // Absent properties take their defaults. lazyChat and allowChatDestructiveExecution
            // stay true unless the JSON value is literally false, while searchOnly is true only
            // for a literal true. A property of the wrong JSON type makes GetString or TryGetInt32
            // throw, and the catch then returns all defaults.
            return new MemoryVaultRuntimeOptions
            {
                GpuBackend = root.TryGetProperty("gpuBackend", out var gb) ? gb.GetString() ?? "auto" : "auto",
                GpuLayerCount = root.TryGetProperty("gpuLayerCount", out var gl) && gl.TryGetInt32(out var gli)
                    ? gli
                    : -1,
                OcrLanguages = root.TryGetProperty("ocrLanguages", out var ol) ? ol.GetString() ?? "auto" : "auto",
                ReplyLanguage = root.TryGetProperty("replyLanguage", out var rl) ? rl.GetString() ?? "auto" : "auto",
                TimeZoneId = root.TryGetProperty("timeZoneId", out var tz) ? tz.GetString() : null,
                LazyChat = !root.TryGetProperty("lazyChat", out var lc) || lc.ValueKind != JsonValueKind.False,
                SearchOnly = root.TryGetProperty("searchOnly", out var so) && so.ValueKind == JsonValueKind.True,
                ChunkChars = root.TryGetProperty("chunkChars", out var cc) && cc.TryGetInt32(out var ccv)
                    ? ccv : 1200,
                ChunkOverlap = root.TryGetProperty("chunkOverlap", out var co) && co.TryGetInt32(out var cov)
                    ? cov : 160,
                PreviewChars = root.TryGetProperty("previewChars", out var pc) && pc.TryGetInt32(out var pcv)
                    ? pcv : 400,
                MaxPdfOcrPages = root.TryGetProperty("maxPdfOcrPages", out var mop) && mop.TryGetInt32(out var mopv)
                    ? mopv : 40,
                MaxPdfOcrImagesPerPage = root.TryGetProperty("maxPdfOcrImagesPerPage", out var moi) && moi.TryGetInt32(out var moiv)
                    ? moiv : 3,
                AllowChatDestructiveExecution = !root.TryGetProperty("allowChatDestructiveExecution", out var ad)
                    || ad.ValueKind != JsonValueKind.False,
                AllowedIngestRoots = root.TryGetProperty("allowedIngestRoots", out var ir) && ir.ValueKind == JsonValueKind.Array
                    ? ir.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToArray()
                    : Array.Empty<string>(),
                MaxIngestFileBytes = root.TryGetProperty("maxIngestFileBytes", out var mi) && mi.TryGetInt64(out var miv)
                    ? miv : 50 * 1024 * 1024L,
                SensitiveDataKeyBase64 = root.TryGetProperty("sensitiveDataKeyBase64", out var sk) ? sk.GetString() : null,
                VectorIndexRecommendAboveItems = root.TryGetProperty("vectorIndexRecommendAboveItems", out var vi) && vi.TryGetInt32(out var viv)
                    ? viv : 5000
            };
        }
        catch
        {
            return new MemoryVaultRuntimeOptions();
        }
    }

    /// <summary>
    /// Unset or whitespace-only variables count as absent, and other values are trimmed, so "  cpu
    /// " becomes "cpu".
    /// </summary>
    private static string? Env(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>
    /// Returns the first non-blank value, or the last argument as-is when all are blank, which is
    /// why callers end with "auto" or null. Example: (null, "", "cuda", "auto") gives "cuda".
    /// </summary>
    private static string? First(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }
        return values[^1];
    }

    /// <summary>
    /// An environment string that does not parse as an int, such as "ten", is ignored, and config
    /// then the file decide.
    /// </summary>
    private static int FirstInt(string? env, int? config, int file) =>
        int.TryParse(env, out var e) ? e : config ?? file;

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any case; values such as "1" or "yes" fall
    /// through to config and then the file.
    /// </summary>
    private static bool FirstBool(string? env, bool? config, bool file, bool fallback) =>
        bool.TryParse(env, out var b) ? b : config ?? file;

    private static long FirstLong(string? env, long? config, long file) =>
        long.TryParse(env, out var e) ? e : config ?? file;

    /// <summary>
    /// The environment list splits on ';' or '|', trims each entry and drops empty ones, so "a;
    /// b||c" gives three roots. An empty config list counts as absent, and the file list is used
    /// instead.
    /// </summary>
    private static IReadOnlyList<string> ParseRoots(string? env, IReadOnlyList<string>? config, IReadOnlyList<string> file)
    {
        if (!string.IsNullOrWhiteSpace(env))
            return env.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (config is { Count: > 0 })
            return config;
        return file ?? Array.Empty<string>();
    }
}
