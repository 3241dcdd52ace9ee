/*
 * Speech-to-text contract, plus its result type and a do-nothing provider. IsAvailable lets a
 * caller tell whether transcription can run at all.
 */
namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Optional local speech-to-text. Wire e.g. <c>whisper.cpp</c> in the host for <c>voiceNote</c> items.
/// </summary>
public interface ISpeechToTextProvider
{
    bool IsAvailable { get; }
    Task<SpeechTranscription?> TranscribeAsync(Stream audio, string fileName, CancellationToken cancellationToken = default);
}

public sealed class SpeechTranscription
{
    public required string Text { get; init; }
    public string? Language { get; init; }
    public double? Confidence { get; init; }
}

public sealed class NullSpeechToTextProvider : ISpeechToTextProvider
{
    public static NullSpeechToTextProvider Instance { get; } = new();
    /// <summary>
    /// The shared Instance reports false here and answers every TranscribeAsync call with a
    /// completed null result, so a null transcription is a normal outcome.
    /// </summary>
    public bool IsAvailable => false;
    public Task<SpeechTranscription?> TranscribeAsync(Stream audio, string fileName, CancellationToken cancellationToken = default) =>
        Task.FromResult<SpeechTranscription?>(null);
}
