namespace MemoryVault.Core.Implementations;

using LLama.Native;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;

/// <summary>
/// Configures llama.cpp native backend selection at first host use (cuda, vulkan or cpu).
/// </summary>
public static class LlamaNativeSetup
{
    private static readonly object Gate = new();
    /// <summary>
    /// Guarded by Gate so the native library configuration is applied once per process, even with
    /// concurrent callers.
    /// </summary>
    private static bool _applied;

    public static void Apply(MemoryVaultRuntimeOptions options, IMemoryVaultLogger logger)
    {
        lock (Gate)
        {
            if (_applied)
                return;

            // Null selects "auto", which is handled exactly like "cpu"; any unrecognized value
            // also leaves both GPU flags false.
            var backend = (options.GpuBackend ?? "auto").Trim().ToLowerInvariant();
            var cuda = backend == "cuda";
            var vulkan = backend == "vulkan";
            var cpu = backend is "cpu" or "auto";
            if (cpu)
            {
                cuda = false;
                vulkan = false;
            }

            // Auto fallback lets loading fall back to CPU when the requested GPU backend cannot
            // load.
            try
            {
                NativeLibraryConfig.All.WithCuda(cuda).WithVulkan(vulkan).WithAutoFallback(true);
            }
            catch (InvalidOperationException ex)
            {
                // Another part of the process (the chat assistant's model) loaded llama.cpp
                // first; the library already in use is kept.
                logger.Info($"AI backend already loaded in this process; keeping it ({ex.Message}).");
                _applied = true;
                return;
            }
            logger.Info($"AI backend: gpuBackend={backend} gpuLayerCount={options.EffectiveGpuLayers} (cuda={cuda}, vulkan={vulkan}, fallback=CPU).");
            _applied = true;
        }
    }
}
