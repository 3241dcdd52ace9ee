/*
 * Turns the connector's model settings into one resolved binding that says where AI runs, which
 * chat and embedding models to use, and whether local GGUF files still need fetching. Definitions
 * and the option and label tables describe the editor fields, and Resolve reads the same values
 * back at run time. Resolve normalizes the source string, reads the matching profile from
 * models.json in the models directory, and applies remote model-name overrides and the
 * private-profile switch. It then asks IsGgufPresent whether both local model files exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using MemoryVault.Core.Implementations;

namespace Dalsavik.Connectors.MemoryVault.Internal;

/// <summary>
/// Editor + runtime semantics for VaultModelConnector model binding.
/// Public fields are Dalsavik.Cloud deployment (/api/model/gguf),
/// remote Ollama URL, or search-only. Local is advanced for self-host precache.
/// </summary>
public static class ModelBindingSettings
{
    /// <summary>
    /// Stored values for the modelSource setting. NormalizeSource maps a wider set of spellings
    /// onto these constants.
    /// </summary>
    public const string SourceLocal = "local";
    /// <summary>Legacy alias for SourceLocal.</summary>
    public const string SourceDownload = "download";
    public const string SourceRemote = "remote";
    /// <summary>Dalsavik Cloud — download GGUFs from landing /api/model/gguf once per model.</summary>
    public const string SourceLanding = "landing";
    /// <summary>
    /// Values for the modelProfile setting. Resolve also matches these ids, case-insensitively,
    /// against the profiles object in models.json.
    /// </summary>
    public const string ProfileDefault = "default";
    public const string ProfileFast = "fast";
    public const string ProfilePrivate = "private";
    public const string ProfileSearchOnly = "searchOnly";

    /// <summary>
    /// Variable name placed in the remoteUrl placeholder, so the hint shown is {{$var.ollamaUrl}}.
    /// </summary>
    public const string OllamaUrlVariableName = "ollamaUrl";
    /// <summary>
    /// searchOnly appears here as a source value as well as a profile id, and Resolve treats either
    /// spelling as search-only.
    /// </summary>
    public static readonly string[] SourceOptions =
    [
        SourceLanding,
        SourceRemote,
        SourceLocal,
        ProfileSearchOnly
    ];
    /// <summary>
    /// Includes searchOnly, although the modelProfile select in Definitions offers only the first
    /// three entries.
    /// </summary>
    public static readonly string[] ProfileOptions =
    [
        ProfileDefault,
        ProfileFast,
        ProfilePrivate,
        ProfileSearchOnly
    ];

    /// <summary>
    /// Case-insensitive lookup, so a stored value such as "Remote" still finds its label. The
    /// legacy download alias shares the local label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SourceLabels =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            [SourceLanding] = "Dalsavik Cloud AI (recommended)",
            [SourceRemote] = "AI on this PC (Ollama)",
            [SourceLocal] = "Local model files (advanced)",
            [SourceDownload] = "Local model files (advanced)",
            [ProfileSearchOnly] = "Search only (no AI answers)"
        };

    public static readonly IReadOnlyDictionary<string, string> ProfileLabels =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            [ProfileDefault] = "Default",
            [ProfileFast] = "Fast",
            [ProfilePrivate] = "Private (prefer local)",
            [ProfileSearchOnly] = "Search only (no LLM)"
        };

    /// <summary>
    /// Three settings in the Model group. modelProfile is shown only when modelSource is local, and
    /// remoteUrl only when it is remote.
    /// </summary>
    public static SettingDefinition[] Definitions { get; } =
    [
        new()
        {
            Name = "modelSource",
            Label = "Where AI runs",
            Type = "select",
            Required = false,
            Group = GroupModel,
            DefaultValue = SourceLanding,
            HelpText = "Dalsavik Cloud AI — recommended: uses Dalsavik’s hosted models (no setup). "
                       + "AI on this PC — uses Ollama already installed on the machine that runs the "
                       + "workflow. Search only — store and search text without AI answers. Model names "
                       + "are fixed by the host; you do not choose chat/embedding ids here.",
            Options =
            [
                new() { Value = SourceLanding, Label = "Dalsavik Cloud AI (recommended)" },
                new() { Value = SourceRemote, Label = "AI on this PC (Ollama)" },
                new() { Value = SourceLocal, Label = "Local model files (advanced)" },
                new() { Value = ProfileSearchOnly, Label = "Search only (no AI answers)" }
            ]
        },
        new()
        {
            Name = "modelProfile",
            Label = "Speed / privacy",
            Type = "select",
            Required = false,
            Group = GroupModel,
            DefaultValue = ProfileDefault,
            HelpText = "Optional tuning. Leave Default unless you need faster or fully local models.",
            Options =
            [
                new() { Value = ProfileDefault, Label = "Default" },
                new() { Value = ProfileFast, Label = "Fast" },
                new() { Value = ProfilePrivate, Label = "Private (prefer local)" }
            ],
            VisibleWhen = new Dictionary<string, string> { ["modelSource"] = SourceLocal }
        },
        new()
        {
            Name = "remoteUrl",
            Label = "Custom AI URL (optional)",
            Type = "fieldPath",
            Required = false,
            Group = GroupModel,
            Placeholder = "{{$var." + OllamaUrlVariableName + "}}",
            HelpText = "Only if AI runs on another machine on your network. Leave empty for the "
                       + "default on this PC. Ignored for Dalsavik Cloud AI.",
            VisibleWhen = new Dictionary<string, string> { ["modelSource"] = SourceRemote }
        }
    ];

    /// <summary>
    /// Being const, this is inlined at compile time, so Definitions can use it even though it is
    /// declared later.
    /// </summary>
    public const string GroupModel = "Model";

    /// <summary>Resolved model binding after merging local profile + static setting.</summary>
    public sealed record Resolved(
        string Source,
        string Profile,
        string ChatModel,
        string EmbeddingModel,
        bool SearchOnly,
        bool PreferLocal,
        string? RemoteUrl,
        bool NeedsDownload);

    /// <summary>
    /// Order matters. Remote or landing model overrides are applied before the private-profile
    /// check. With source "ollama" and profile "private", the overrides are kept, source becomes
    /// local, remoteUrl is dropped, and needsDownload then checks those overridden names on disk.
    /// </summary>
    public static Resolved Resolve(
        string? modelSource,
        string? modelProfile,
        string? remoteUrl,
        string? remoteChatModel,
        string? remoteEmbeddingModel,
        string? modelsDirectory = null)
    {
        // The raw value is checked before normalizing because NormalizeSource folds "search" into
        // landing. Without this check the search-only intent would be lost.
        var rawSource = (modelSource ?? "").Trim();
        bool specialSearchOnly = rawSource.Equals(ProfileSearchOnly, System.StringComparison.OrdinalIgnoreCase)
            || rawSource.Equals("search", System.StringComparison.OrdinalIgnoreCase);
        var source = NormalizeSource(modelSource);
        // A blank profile becomes "default", which is then looked up in models.json like any other
        // id.
        var profileId = string.IsNullOrWhiteSpace(modelProfile)
            ? ProfileDefault
            : modelProfile.Trim();
        var dir = modelsDirectory ?? AiModelFactory.FindModelsDirectory();
        // If models.json has no entry for this profile, its top-level defaultChat and
        // defaultEmbedding are used instead, with both flags false.
        var local = ReadLocalProfile(dir, profileId);

        // Search-only can come from the source value, the profile's searchOnly flag in
        // models.json, or the profile id itself.
        bool searchOnly = specialSearchOnly
            || local.SearchOnly
            || profileId.Equals(ProfileSearchOnly, System.StringComparison.OrdinalIgnoreCase);
        bool preferLocal = local.PreferLocal
            || profileId.Equals(ProfilePrivate, System.StringComparison.OrdinalIgnoreCase);

        var chat = local.ChatModel;
        var embed = local.EmbeddingModel;
        // Non-blank override names replace the profile's models only for remote and landing
        // sources. Local keeps the models.json names.
        if (source == SourceRemote || source == SourceLanding)
        {
            if (!string.IsNullOrWhiteSpace(remoteChatModel))
                chat = remoteChatModel.Trim();
            if (!string.IsNullOrWhiteSpace(remoteEmbeddingModel))
                embed = remoteEmbeddingModel.Trim();
        }

        // Landing is not affected here. Only a remote source is switched to local files when the
        // profile prefers local.
        if (preferLocal && source == SourceRemote)
        {
            // Private profile wins: use local files instead of remote Ollama.
            source = SourceLocal;
            remoteUrl = null;
        }

        // True only for local, non-search-only bindings where either model's file cannot be found.
        // A null model name counts as missing, so a profile with no chat entry always reports a
        // needed download.
        bool needsDownload = source == SourceLocal
                            && !searchOnly
                            && (!IsGgufPresent(dir, chat) || !IsGgufPresent(dir, embed));

        // A blank remote URL is normalized to null, and a non-blank one is trimmed.
        return new Resolved(
            source,
            profileId,
            chat,
            embed,
            searchOnly,
            preferLocal,
            string.IsNullOrWhiteSpace(remoteUrl) ? null : remoteUrl.Trim(),
            needsDownload);
    }

    /// <summary>
    /// Null, blank and unknown values all fall back to SourceLanding, matching the editor default.
    /// "download" and "dalsavik" map to local, not to landing.
    /// </summary>
    private static string NormalizeSource(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return SourceLanding;
        // Matching runs on the trimmed, lower-cased value. Anything not listed falls through to
        // landing.
        return raw.Trim().ToLowerInvariant() switch
        {
            SourceDownload or "dalsavik" or "cdn" or SourceLocal or "gguf" or "disk" => SourceLocal,
            "cloud" or "proxy" or SourceLanding or "nodlyncloud" => SourceLanding,
            "search" or ProfileSearchOnly => SourceLanding,
            SourceRemote or "ollama" or "host" => SourceRemote,
            _ => SourceLanding
        };
    }

    /// <summary>
    /// Returns null names and false flags when models.json is absent or is not valid JSON.
    /// </summary>
    private static (string? ChatModel, string? EmbeddingModel, bool SearchOnly, bool PreferLocal)
        ReadLocalProfile(string modelsDirectory, string profileId)
    {
        try
        {
            var path = Path.Combine(modelsDirectory, "models.json");
            if (!File.Exists(path))
                return (null, null, false, false);

            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            // The profile key is looked up with exact case. A missing profiles object and an
            // unknown profile id both take the fallback below.
            if (!root.TryGetProperty("profiles", out var profiles)
                || profiles.ValueKind != JsonValueKind.Object
                || !profiles.TryGetProperty(profileId, out var profile))
            {
                return (
                    root.TryGetProperty("defaultChat", out var dc) ? dc.GetString() : null,
                    root.TryGetProperty("defaultEmbedding", out var de) ? de.GetString() : null,
                    false, false);
            }

            // The flags count only when the JSON value is literally true, so a string "true" or
            // the number 1 reads as false.
            return (
                profile.TryGetProperty("chat", out var c) ? c.GetString() : null,
                profile.TryGetProperty("embedding", out var e) ? e.GetString() : null,
                profile.TryGetProperty(ProfileSearchOnly, out var s) && s.ValueKind == JsonValueKind.True,
                profile.TryGetProperty("preferLocal", out var p) && p.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            return (null, null, false, false);
        }
    }

    /// <summary>
    /// A model is found either as &lt;id&gt;.gguf in the directory or through a models.json entry
    /// whose fileName exists there.
    /// </summary>
    internal static bool IsGgufPresent(string modelsDirectory, string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId) || !Directory.Exists(modelsDirectory))
            return false;
        // The direct file name wins without reading models.json at all.
        if (File.Exists(Path.Combine(modelsDirectory, modelId + ".gguf")))
            return true;
        try
        {
            var path = Path.Combine(modelsDirectory, "models.json");
            if (!File.Exists(path))
                return false;
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            if (!doc.RootElement.TryGetProperty("models", out var models)
                || models.ValueKind != JsonValueKind.Array)
                return false;
            foreach (var model in models.EnumerateArray())
            {
                // Ids match case-insensitively, and the first matching entry decides the result
                // even if later entries also match.
                if (model.TryGetProperty("id", out var id)
                    && string.Equals(id.GetString(), modelId, System.StringComparison.OrdinalIgnoreCase))
                {
                    var fileName = model.TryGetProperty("fileName", out var fn) ? fn.GetString() : null;
                    // A matching entry with no fileName counts as not present.
                    return !string.IsNullOrWhiteSpace(fileName)
                           && File.Exists(Path.Combine(modelsDirectory, fileName!));
                }
            }
        }
        catch (JsonException)
        {
            return false;
        }

        // Reached when no entry in the models array carries the requested id.
        return false;
    }
}
