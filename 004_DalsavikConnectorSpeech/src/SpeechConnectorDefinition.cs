/*
 * Declares the speech connector's catalogue entry: its identity, two capabilities ("transcribe"
 * and "synthesize"), the settings each one shows and the output fields each reports. Both
 * capabilities and the connector as a whole are marked as not usable in the cloud. The STT profile
 * and TTS preset dropdowns are filled from SpeechVoiceCatalog, so adding a preset there makes it
 * selectable here without touching this class.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Speech;

/// <summary>
/// Dalsavik Speech connector — offline STT (Whisper.net / MIT) and TTS (Piper / MIT).
/// On-premises only; no cloud transport required.
/// </summary>
public sealed class SpeechConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "speech";
    public override string DisplayName => "Speech (STT / TTS)";
    public override string Icon => "🎤";
    public override string Color => "#7C3AED";
    /// <summary>
    /// The folder named here is the same one SpeechPaths.DefaultModelsRoot builds:
    /// LocalApplicationData, then Dalsavik\speech\models.
    /// </summary>
    public override string Description =>
        "Offline speech-to-text (Whisper.net / MIT) and text-to-speech (Piper / MIT). " +
        "On-premises only — requires local model packs under %LocalAppData%\\Dalsavik\\speech\\models.";

    /// <summary>
    /// Matches CloudCompatible = false on both capabilities below, because both need local model
    /// files and, for TTS, a local Piper executable.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Gives one option per STT preset, in catalog order, with the preset Id as the stored value
    /// and DisplayName as the label.
    /// </summary>
    private static SettingOption[] SttProfileOptions() =>
        System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(
                SpeechVoiceCatalog.SttPresets,
                p => new SettingOption { Value = p.Id, Label = p.DisplayName }));

    private static List<SettingOption> TtsPresetOptions()
    {
        // The empty-string entry comes first and is the same value as the ttsPreset setting's
        // DefaultValue, so a new step starts on the "Auto" choice.
        var items = new List<SettingOption>
        {
            new() { Value = "", Label = "Auto (from gender + language)" },
        };

        // Catalog TTS presets follow the Auto entry in catalog order, each stored by its Id.
        items.AddRange(System.Linq.Enumerable.Select(
            SpeechVoiceCatalog.TtsPresets,
            p => new SettingOption { Value = p.Id, Label = p.DisplayName }));

        return items;
    }

    /// <summary>
    /// Expression-bodied, so every read of Capabilities builds a new list and calls both option
    /// builders again; nothing is cached between reads.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Transcribe only reads the audio file, so it is flagged side-effect free. Its
            // sttProfile default "whisper-tiny-en" is stored as a preset id. An id the catalog
            // doesn't know still works, because ResolveWhisperModelPath falls back to the first
            // STT preset.
            CapabilityId = "transcribe",
            DisplayName = "Speech to Text",
            Icon = "🎙",
            Color = "#7C3AED",
            Category = "integration",
            CapabilityType = CapabilityType.ToolCall,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Transcribes a local audio file (WAV) to text using offline Whisper models.",
            Settings =
            [
                new SettingDefinition
                {
                    // Only audioPath is Required. When modelsRoot is left empty, the placeholder
                    // shows the default folder that will be used.
                    Name = "audioPath",
                    Label = "Audio File Path",
                    Type = "text",
                    Required = true,
                    Placeholder = "C:/recordings/call.wav",
                },
                new SettingDefinition
                {
                    Name = "modelsRoot",
                    Label = "Models Root Folder",
                    Type = "text",
                    Placeholder = @"%LocalAppData%\Dalsavik\speech\models",
                },
                new SettingDefinition
                {
                    Name = "sttProfile",
                    Label = "STT Model Profile",
                    Type = "select",
                    DefaultValue = "whisper-tiny-en",
                    Options = SttProfileOptions().ToList(),
                },
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["text"] = "string — transcribed text",
                ["audioPath"] = "string — source audio path",
                ["sttProfile"] = "string — model profile used",
            },
        },
        new()
        {
            CapabilityId = "synthesize",
            DisplayName = "Text to Speech",
            Icon = "🔊",
            Color = "#7C3AED",
            Category = "integration",
            CapabilityType = CapabilityType.ToolCall,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = false,
            Description = "Synthesizes spoken audio from text using offline Piper/VITS voices (male or female).",
            Settings =
            [
                new SettingDefinition
                {
                    // Synthesize writes a WAV file, so IsSideEffectFree is false. Speed is
                    // declared as a number but its default is the string "1.0". A non-empty
                    // ttsPreset overrides the voice chosen from voiceGender and language. Empty
                    // piperPath and outputPath fall back to automatic values.
                    Name = "text",
                    Label = "Text to Speak",
                    Type = "textarea",
                    Required = true,
                    Placeholder = "Hello from Dalsavik",
                },
                new SettingDefinition
                {
                    Name = "voiceGender",
                    Label = "Voice Gender",
                    Type = "select",
                    DefaultValue = "female",
                    Options =
                    [
                        new SettingOption { Value = "female", Label = "Female" },
                        new SettingOption { Value = "male", Label = "Male" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "language",
                    Label = "Voice Language",
                    Type = "select",
                    DefaultValue = "en-US",
                    Options =
                    [
                        new SettingOption { Value = "en-US", Label = "English (US)" },
                        new SettingOption { Value = "en-GB", Label = "English (UK)" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "ttsPreset",
                    Label = "Voice Preset (override)",
                    Type = "select",
                    DefaultValue = "",
                    Options = TtsPresetOptions(),
                },
                new SettingDefinition
                {
                    Name = "speed",
                    Label = "Speech Speed",
                    Type = "number",
                    DefaultValue = "1.0",
                },
                new SettingDefinition
                {
                    Name = "piperPath",
                    Label = "Piper Executable Path",
                    Type = "text",
                    Placeholder = "Optional — piper.exe or leave empty for PATH",
                },
                new SettingDefinition
                {
                    Name = "outputPath",
                    Label = "Output WAV Path",
                    Type = "text",
                    Placeholder = "C:/temp/announcement.wav (auto if empty)",
                },
                new SettingDefinition
                {
                    Name = "modelsRoot",
                    Label = "Models Root Folder",
                    Type = "text",
                    Placeholder = @"%LocalAppData%\Dalsavik\speech\models",
                },
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["outputPath"] = "string — generated WAV file path",
                ["text"] = "string — spoken text",
                ["voiceGender"] = "string — male or female",
                ["ttsPreset"] = "string — voice preset id",
                ["sampleRate"] = "number — audio sample rate",
                ["durationSec"] = "number — approximate duration",
            },
        },
    ];
}
