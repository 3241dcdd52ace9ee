/*
 * Gives the default local folder for speech models and turns an optional configured root into the
 * one that is used.
 */
using System;
using System.IO;

namespace Dalsavik.Connector.Speech;

/// <summary>Default local model layout for offline STT/TTS.</summary>
public static class SpeechPaths
{
    /// <summary>
    /// Falls back to the application's base directory when LocalApplicationData resolves to an
    /// empty string.
    /// </summary>
    public static string DefaultModelsRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                is { Length: > 0 } local
                ? local
                : AppContext.BaseDirectory,
            "Dalsavik",
            "speech",
            "models");

    /// <summary>
    /// A null or whitespace-only setting gives the default root; otherwise the trimmed value is
    /// used.
    /// </summary>
    public static string ResolveModelsRoot(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();
        return DefaultModelsRoot;
    }

    public static string ResolveModelFolder(string modelsRoot, string folderName) =>
        Path.Combine(modelsRoot, folderName);
}
