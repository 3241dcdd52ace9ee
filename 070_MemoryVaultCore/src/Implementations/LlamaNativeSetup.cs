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
            NativeLibraryConfig.All.WithCuda(cuda).WithVulkan(vulkan).WithAutoFallback(true);
            logger.Info($"AI backend: gpuBackend={backend} gpuLayerCount={options.EffectiveGpuLayers} (cuda={cuda}, vulkan={vulkan}, fallback=CPU).");
            _applied = true;
        }
    }
}
