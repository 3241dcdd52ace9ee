/*
 * Two workflow step executors for a "speech" connector: one turns an audio file into text, the
 * other turns text into a wav file, and both hand the engine work to an injected SpeechEngineHost.
 * Each executor reads node settings first and falls back to fields of the step's resolved input.
 * It validates what it has, then returns a placeholder result in Simulate mode before the host is
 * touched. The static catalog maps preset ids, or language and gender pairs, to fixed model
 * descriptors that the executors pass to the host. Missing inputs fail without throwing, and
 * exceptions from the host become user-facing step failures that carry the exception.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Speech;

public sealed class SpeechTranscribeExecutor : CapabilityExecutor
{
    private readonly SpeechEngineHost _host;

    public SpeechTranscribeExecutor(SpeechEngineHost host)
    {
        _host = host;
    }

    public override string ConnectorId => "speech";
    public override string CapabilityId => "transcribe";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        Logger.LogDebug("[speech.transcribe] Entry — node='{NodeId}'", node.NodeId);

        var settings = node.Settings;
        var input = ResolveInput(node, ctx);

        var audioPath = settings.GetValueOrDefault("audioPath")?.ToString();
        // A non-blank audioPath setting wins, and the input is searched only when the setting is
        // empty. Several common field names are tried so that upstream steps with different output
        // shapes can feed this one.
        if (string.IsNullOrWhiteSpace(audioPath) && input is not null)
        {
            audioPath = SpeechShared.ExtractStringField(Logger, input, "audioPath", "path", "file", "wavPath");
        }

        if (string.IsNullOrWhiteSpace(audioPath))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Audio file path is required.");
        }

        // The existence check comes before the Simulate branch, so a simulated run still needs a
        // real file at the given path.
        if (!File.Exists(audioPath))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Audio file not found: {audioPath}");
        }

        var modelsRoot = SpeechPaths.ResolveModelsRoot(settings.GetValueOrDefault("modelsRoot")?.ToString());
        var sttProfile = settings.GetValueOrDefault("sttProfile")?.ToString() ?? "whisper-tiny-en";
        // Profile ids match case-insensitively, and an unknown id falls back to the first preset.
        // For example, "whisper-large" finds nothing and resolves to whisper-tiny-en.
        var preset = SpeechVoiceCatalog.FindStt(sttProfile) ?? SpeechVoiceCatalog.SttPresets[0];

        // Simulate mode returns empty text and never resolves or loads a model, so a missing model
        // file goes unnoticed here.
        if (ctx.ExecutionMode == ExecutionMode.Simulate)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    text = string.Empty,
                    audioPath,
                    profile = preset.Id,
                    simulated = true
                });
        }

        try
        {
            var modelPath = _host.ResolveWhisperModelPath(modelsRoot, preset.Id);
            // The preset's Language is handed to the host as is, so the multilingual preset passes
            // "auto" rather than a language code.
            var text = await _host.TranscribeAsync(audioPath, modelPath, preset.Language, ct);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    text,
                    audioPath,
                    profile = preset.Id
                });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[speech.transcribe] Failed for '{Path}'", audioPath);
            return FailUser(node, "Unable to transcribe audio. Check the audio file path and speech settings.", ex);
        }
    }
}

public sealed class SpeechSynthesizeExecutor : CapabilityExecutor
{
    private readonly SpeechEngineHost _host;

    public SpeechSynthesizeExecutor(SpeechEngineHost host)
    {
        _host = host;
    }

    public override string ConnectorId => "speech";
    public override string CapabilityId => "synthesize";

    /// <summary>
    /// The method is not async. Synthesis runs synchronously on the calling thread, and the outcome
    /// is wrapped with Task.FromResult.
    /// </summary>
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        Logger.LogDebug("[speech.synthesize] Entry — node='{NodeId}'", node.NodeId);

        var settings = node.Settings;
        var input = ResolveInput(node, ctx);

        var text = settings.GetValueOrDefault("text")?.ToString();
        if (string.IsNullOrWhiteSpace(text) && input is not null)
        {
            text = SpeechShared.ExtractText(Logger, input);
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Text to speak is required."));
        }

        var gender = settings.GetValueOrDefault("voiceGender")?.ToString() ?? "female";
        var language = settings.GetValueOrDefault("language")?.ToString() ?? "en-US";
        var ttsPreset = settings.GetValueOrDefault("ttsPreset")?.ToString();
        var modelsRoot = SpeechPaths.ResolveModelsRoot(settings.GetValueOrDefault("modelsRoot")?.ToString());
        var piperPath = settings.GetValueOrDefault("piperPath")?.ToString();
        // Speed is parsed with the invariant culture. "1.5" gives 1.5, while "1,5", an empty value
        // or a missing value gives the default 1.0.
        var speed = float.TryParse(
            settings.GetValueOrDefault("speed")?.ToString(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedSpeed) ? parsedSpeed : 1.0f;

        var resolvedPreset = SpeechVoiceCatalog.ResolveTts(language, gender, ttsPreset);
        if (resolvedPreset is null)
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "No TTS voice preset matched."));
        }

        var outputPath = settings.GetValueOrDefault("outputPath")?.ToString();
        // When no outputPath is set, a unique file name is built under the temp folder. The
        // directory is created here, before the Simulate check, so simulated runs create it too.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "Dalsavik", "speech");
            Directory.CreateDirectory(tempDir);
            outputPath = Path.Combine(tempDir, $"tts-{Guid.NewGuid():N}.wav");
        }

        if (ctx.ExecutionMode == ExecutionMode.Simulate)
        {
            // The sample rate is the fixed 22050 in both the simulated and real results; it is not
            // read from the chosen voice.
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    audioPath = outputPath,
                    text,
                    voice = gender,
                    preset = resolvedPreset.Id,
                    sampleRate = 22050,
                    didError = 0,
                    simulated = true
                }));
        }

        try
        {
            // The optional piperPath setting is passed through together with the models root and
            // the resolved preset.
            var piper = _host.ResolvePiperPaths(modelsRoot, resolvedPreset, piperPath);
            _host.SynthesizeWithPiper(piper, text, outputPath, speed);

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    audioPath = outputPath,
                    text,
                    voice = gender,
                    preset = resolvedPreset.Id,
                    sampleRate = 22050,
                    didError = 0
                }));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[speech.synthesize] Failed");
            return Task.FromResult(FailUser(node,
                "Unable to synthesize speech. Check text input and voice settings.",
                ex));
        }
    }
}

/// <summary>
/// Fixed tables of speech-to-text and text-to-speech presets, with lookups used by the executors.
/// </summary>
public static class SpeechVoiceCatalog
{
    public sealed record SttPreset(
        string Id,
        string ModelFileName,
        string DisplayName,
        string Language);

    public sealed record TtsPreset(
        string Id,
        string FolderName,
        string DisplayName,
        string Language,
        string Gender);

    public static readonly IReadOnlyList<SttPreset> SttPresets =
    [
        new("whisper-tiny-en", "ggml-tiny.en.bin", "Whisper Tiny (English)", "en"),
        new("whisper-base-en", "ggml-base.en.bin", "Whisper Base (English)", "en"),
        new("whisper-tiny", "ggml-tiny.bin", "Whisper Tiny (Multilingual)", "auto")
    ];

    public static readonly IReadOnlyList<TtsPreset> TtsPresets =
    [
        new("en-us-female", "vits-piper-en_US-amy-low", "English US — Amy (female)", "en-US", "female"),
        new("en-us-male", "vits-piper-en_US-ryan-low", "English US — Ryan (male)", "en-US", "male"),
        new("en-gb-male", "vits-piper-en_GB-alan-low", "English GB — Alan (male)", "en-GB", "male"),
        new("en-gb-female", "vits-piper-en_GB-jenny_dioco-medium", "English GB — Jenny (female)", "en-GB", "female")
    ];

    /// <summary>
    /// Ids are compared case-insensitively, and the result is null when nothing matches.
    /// </summary>
    public static SttPreset? FindStt(string id) =>
        SttPresets.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public static TtsPreset? FindTts(string id) =>
        TtsPresets.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolution order: a known explicit preset id, then an exact language and gender match, then
    /// any preset of that gender when the language starts with "en", then the first preset. For
    /// example, language "en-AU" with gender "male" has no exact match and gets en-us-male, the
    /// first male entry. Language "de-DE" with gender "male" ends at en-us-female.
    /// </summary>
    public static TtsPreset? ResolveTts(string language, string gender, string? explicitPresetId)
    {
        if (!string.IsNullOrWhiteSpace(explicitPresetId))
        {
            // An explicit id that names no preset is ignored without an error, and matching
            // continues by language and gender.
            var explicit_ = FindTts(explicitPresetId);
            if (explicit_ is not null)
            {
                return explicit_;
            }
        }

        // Nulls get the same defaults the executor uses. Trimming lets " en-GB " match, and all
        // comparisons below ignore case.
        var lang = (language ?? "en-US").Trim();
        var g = (gender ?? "female").Trim().ToLowerInvariant();

        return TtsPresets.FirstOrDefault(p =>
                   p.Language.Equals(lang, StringComparison.OrdinalIgnoreCase) &&
                   p.Gender.Equals(g, StringComparison.OrdinalIgnoreCase))
               ?? TtsPresets.FirstOrDefault(p =>
                   p.Gender.Equals(g, StringComparison.OrdinalIgnoreCase) &&
                   lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
               ?? TtsPresets[0];
    }
}
