/*
 * Runs offline speech work: transcription happens in-process through a cached Whisper.net factory,
 * and synthesis runs Piper as a child process. Callers first resolve file locations with
 * ResolveWhisperModelPath or ResolvePiperPaths, then pass the results to TranscribeAsync or
 * SynthesizeWithPiper. The factory and the path it was loaded from are state shared across calls.
 * A semaphore serialises every transcription on one host instance, and a lock guards swapping the
 * model. Each Piper call is synchronous and independent: it starts its own process, feeds it the
 * text on stdin and allows two minutes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Whisper.net;

namespace Dalsavik.Connector.Speech;

/// <summary>
/// Hosts offline STT/TTS engines per connector process (Whisper.net + Piper sidecars).
/// </summary>
public sealed class SpeechEngineHost
{
    private readonly ILogger<SpeechEngineHost> _log;
    /// <summary>
    /// Null until the first transcription. After that it is replaced only when a different model
    /// path is requested.
    /// </summary>
    private WhisperFactory? _whisperFactory;
    /// <summary>
    /// The path the current factory came from, compared case-insensitively in EnsureWhisperModel.
    /// </summary>
    private string? _loadedWhisperModel;
    /// <summary>
    /// Makes the check-and-swap of _whisperFactory and _loadedWhisperModel atomic.
    /// </summary>
    private readonly object _whisperLock = new();
    /// <summary>
    /// Initial and maximum count are both 1, so at most one TranscribeAsync holds the factory.
    /// Other callers queue in WaitAsync, and cancelling ct ends their wait with an exception.
    /// </summary>
    private readonly SemaphoreSlim _whisperUse = new(1, 1);

    public SpeechEngineHost(ILogger<SpeechEngineHost> log)
    {
        _log = log;
    }

    public async Task<string> TranscribeAsync(string audioPath, string modelPath, string? language, CancellationToken ct)
    {
        _log.LogDebug("[speech] TranscribeAsync — audio='{AudioPath}' model='{ModelPath}' language={Language}",
            audioPath, modelPath, language);

        // The whole use of the shared factory holds _whisperUse, so a call with another model path
        // cannot dispose it while this one still builds or runs its processor.
        await _whisperUse.WaitAsync(ct);
        try
        {
            // Any exception from here on, including a missing model or audio file, still reaches
            // the finally and releases the semaphore.
            EnsureWhisperModel(modelPath);

            await using var fileStream = File.OpenRead(audioPath);
            var sb = new StringBuilder();

            var builder = _whisperFactory!.CreateBuilder();
            // "auto" in any letter case leaves the builder's language unset; any other value is
            // passed on as given.
            if (!string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase))
            {
                builder.WithLanguage(language!);
            }

            using var processor = builder.Build();

            await foreach (var segment in processor.ProcessAsync(fileStream, ct))
            {
                // Whitespace-only segments are dropped and the rest are trimmed and joined with
                // one space. For example, segments " Hello", "  ", "world. " become "Hello world.
                // " before the final Trim.
                if (!string.IsNullOrWhiteSpace(segment.Text))
                    sb.Append(segment.Text.Trim()).Append(' ');
            }

            // Removes the trailing separator; if there were no usable segments the result is an
            // empty string.
            var result = sb.ToString().Trim();
            _log.LogDebug("[speech] TranscribeAsync completed — {CharCount} characters.", result.Length);
            return result;
        }
        finally
        {
            _whisperUse.Release();
        }
    }

    public string ResolveWhisperModelPath(string modelsRoot, string profileId)
    {
        // When FindStt finds no match for the profile id, the first catalog preset is used
        // instead.
        var preset = SpeechVoiceCatalog.FindStt(profileId) ?? SpeechVoiceCatalog.SttPresets[0];
        var direct = Path.Combine(modelsRoot, preset.ModelFileName);
        // The direct child of modelsRoot is tried first; only then is the whole tree searched and
        // the first match returned. GetFiles throws DirectoryNotFoundException if modelsRoot
        // itself is missing.
        if (File.Exists(direct)) return direct;

        var found = Directory.GetFiles(modelsRoot, preset.ModelFileName, SearchOption.AllDirectories)
            .FirstOrDefault();
        if (found is not null) return found;

        throw new FileNotFoundException(
            $"Whisper model '{preset.ModelFileName}' not found under {modelsRoot}. " +
            "Download a ggml model from https://huggingface.co/ggerganov/whisper.cpp");
    }

    public PiperPaths ResolvePiperPaths(string modelsRoot, SpeechVoiceCatalog.TtsPreset preset, string? piperPathOverride)
    {
        // The voice folder is modelsRoot joined with the preset's FolderName. A missing folder
        // fails before Piper is looked for.
        var voiceDir = SpeechPaths.ResolveModelFolder(modelsRoot, preset.FolderName);
        if (!Directory.Exists(voiceDir))
            throw new DirectoryNotFoundException($"TTS voice folder not found: {voiceDir}");

        // Only the top level is searched. If several .onnx files are present, the one used is
        // whichever the enumeration lists first.
        var onnx = Directory.GetFiles(voiceDir, "*.onnx", SearchOption.TopDirectoryOnly).FirstOrDefault()
                   ?? throw new FileNotFoundException($"No .onnx Piper model in {voiceDir}");

        var espeak = Path.Combine(voiceDir, "espeak-ng-data");
        // An empty string means "no espeak data". SynthesizeWithPiper checks for this and leaves
        // out --espeak_data.
        if (!Directory.Exists(espeak))
            espeak = string.Empty;

        var piper = ResolvePiperExecutable(piperPathOverride);

        return new PiperPaths(piper, onnx, espeak);
    }

    /// <summary>
    /// Blocks the calling thread until Piper exits or the two-minute limit passes.
    /// </summary>
    public void SynthesizeWithPiper(PiperPaths paths, string text, string outputPath, float speed)
    {
        _log.LogDebug("[speech] SynthesizeWithPiper — output='{OutputPath}' speed={Speed} textLen={Len}",
            outputPath, speed, text.Length);

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        // stdin uses UTF-8, so non-ASCII text reaches Piper unchanged.
        var psi = new ProcessStartInfo
        {
            FileName = paths.PiperExecutable,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = Encoding.UTF8,
        };

        // ArgumentList passes each entry as one argument, so paths containing spaces need no
        // manual quoting.
        psi.ArgumentList.Add("--model");
        psi.ArgumentList.Add(paths.ModelOnnx);
        psi.ArgumentList.Add("--output_file");
        psi.ArgumentList.Add(outputPath);
        if (!string.IsNullOrEmpty(paths.EspeakDataDir))
        {
            psi.ArgumentList.Add("--espeak_data");
            psi.ArgumentList.Add(paths.EspeakDataDir);
        }
        // Piper slows speech as the length scale grows, so speed is inverted. Speed 1.5 gives
        // 1/1.5 = 0.6667, written as "0.67"; speed 0.5 gives "2.00". Speeds within 0.01 of 1.0 add
        // no flag.
        if (Math.Abs(speed - 1.0f) > 0.01f)
        {
            psi.ArgumentList.Add("--length_scale");
            psi.ArgumentList.Add((1f / speed).ToString("F2", CultureInfo.InvariantCulture));
        }

        using var proc = Process.Start(psi)
                         ?? throw new InvalidOperationException("Failed to start Piper process.");

        proc.StandardInput.Write(text);
        // Closing stdin marks the end of the text, which lets Piper finish and exit.
        proc.StandardInput.Close();

        // Starts reading stderr before waiting, so a full stderr pipe cannot block Piper while we
        // wait on it and a hung Piper still reaches the timeout below.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var exited = proc.WaitForExit(TimeSpan.FromMinutes(2));

        if (!exited)
        {
            _log.LogWarning("[speech] Piper process timed out after 2 minutes — killing pid {Pid}.", proc.Id);
            // A failed kill is only logged, so the TimeoutException below is still thrown.
            try { proc.Kill(entireProcessTree: true); } catch (Exception ex) { _log.LogDebug(ex, "[speech] Piper kill failed (best effort)."); }
            // The stderr read that is already running is awaited, and its trimmed text goes into
            // the timeout message.
            throw new TimeoutException($"Piper TTS timed out after 2 minutes: {stderrTask.GetAwaiter().GetResult().Trim()}");
        }

        var stderr = stderrTask.GetAwaiter().GetResult();

        // Success needs both a zero exit code and the output file on disk; either failing throws
        // with Piper's stderr.
        if (proc.ExitCode != 0 || !File.Exists(outputPath))
        {
            _log.LogWarning("[speech] Piper TTS failed exit={ExitCode} stderr='{Stderr}'",
                proc.ExitCode, stderr.Trim());
            throw new InvalidOperationException($"Piper TTS failed (exit {proc.ExitCode}): {stderr.Trim()}");
        }

        _log.LogDebug("[speech] SynthesizeWithPiper completed — output='{OutputPath}'.", outputPath);
    }

    private void EnsureWhisperModel(string modelPath)
    {
        lock (_whisperLock)
        {
            // Same path, ignoring case, with a loaded factory means nothing to do.
            if (_whisperFactory is not null &&
                string.Equals(_loadedWhisperModel, modelPath, StringComparison.OrdinalIgnoreCase))
                return;

            _log.LogDebug("[speech] Loading Whisper model from '{ModelPath}'.", modelPath);
            // The previous factory is disposed before the new model loads, so only one model stays
            // in memory.
            _whisperFactory?.Dispose();
            _whisperFactory = WhisperFactory.FromPath(modelPath);
            _loadedWhisperModel = modelPath;
        }
    }

    /// <summary>
    /// Order of lookup: the configured path if that file exists, then the bundled binary, then each
    /// PATH entry.
    /// </summary>
    private static string ResolvePiperExecutable(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return configured.Trim();

        // The bundled binary is searched under the default models root, not under a modelsRoot the
        // caller configured.
        var bundled = Path.Combine(SpeechPaths.DefaultModelsRoot, "piper",
            OperatingSystem.IsWindows() ? "piper.exe" : "piper");
        if (File.Exists(bundled)) return bundled;

        var exeName = OperatingSystem.IsWindows() ? "piper.exe" : "piper";
        // When PATH is unset the loop runs zero times. Empty entries are skipped, and each entry
        // is trimmed before the file name is joined on.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim(), exeName);
            if (File.Exists(candidate)) return candidate;
        }

        throw new FileNotFoundException(
            "Piper executable not found. Install Piper (MIT) and add to PATH, or set piperPath / place binary at " +
            @"%LocalAppData%\Dalsavik\speech\models\piper\piper.exe");
    }

    /// <summary>
    /// An empty EspeakDataDir means the voice folder has no espeak-ng-data directory.
    /// </summary>
    public readonly record struct PiperPaths(string PiperExecutable, string ModelOnnx, string EspeakDataDir);
}
