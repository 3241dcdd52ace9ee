/*
 * Builds and caches MemoryVault runtimes from host configuration plus an optional model binding.
 * CreateWithModelBinding resolves a binding from node context fields and passes it to the Ollama
 * guard, then calls Create. Create merges the storage resolver's output with binding and host
 * overrides, then joins the merged values with the binding's source and profile into a key. A
 * runtime is built only the first time a key is seen; later calls with equal settings get the same
 * instance.
 */
using System;
using System.Collections.Concurrent;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Implementations;

namespace Dalsavik.Connectors.MemoryVault.Internal;

internal static class DalsavikRuntimeFactory
{
    /// <summary>
    /// Keys compare case-insensitively, so settings that differ only in letter case share one
    /// runtime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MemoryVaultRuntime> Cache = new(System.StringComparer.OrdinalIgnoreCase);

    public static MemoryVaultRuntime Create(IDalsavikConfig config, IDalsavikLogger logger)
        => Create(config, logger, null);

    public static MemoryVaultRuntime Create(IDalsavikConfig config, IDalsavikLogger logger, ModelBindingSettings.Resolved? binding)
    {
        var baseResolved = MemoryVaultStorageResolver.Build(config);
        var ollamaBaseUrl = ResolveOllamaBaseUrl(config, binding, baseResolved.OllamaBaseUrl);
        // For each model the binding wins, then the host key, then the resolver default;
        // SearchOnly is on if either the binding or the resolver sets it.
        var resolved = new MemoryVaultConfig
        {
            StorageKind = baseResolved.StorageKind,
            MySqlConnectionString = baseResolved.MySqlConnectionString,
            DataDirectory = baseResolved.DataDirectory,
            DefaultUserId = baseResolved.DefaultUserId,
            DefaultWorkspaceId = baseResolved.DefaultWorkspaceId,
            OllamaBaseUrl = ollamaBaseUrl,
            EmbeddingModel = binding?.EmbeddingModel ?? config.Get("MemoryVault:EmbeddingModel") ?? baseResolved.EmbeddingModel,
            ChatModel = binding?.ChatModel ?? config.Get("MemoryVault:ChatModel") ?? baseResolved.ChatModel,
            GpuBackend = baseResolved.GpuBackend,
            GpuLayerCount = baseResolved.GpuLayerCount,
            OcrLanguages = baseResolved.OcrLanguages,
            TimeZoneId = baseResolved.TimeZoneId,
            LazyChat = baseResolved.LazyChat,
            SearchOnly = (binding?.SearchOnly == true) || baseResolved.SearchOnly
        };
        var key = string.Join("|",
            resolved.StorageKind,
            resolved.DataDirectory,
            resolved.SqlitePath,
            resolved.MySqlConnectionString ?? "",
            resolved.ChatModel,
            resolved.EmbeddingModel,
            resolved.OllamaBaseUrl,
            resolved.GpuBackend,
            resolved.GpuLayerCount,
            resolved.OcrLanguages,
            resolved.LazyChat,
            resolved.SearchOnly,
            resolved.TimeZoneId ?? "",
            resolved.DefaultUserId,
            resolved.DefaultWorkspaceId,
            binding?.Source ?? "",
            binding?.Profile ?? "");
        // Under concurrent first calls the factory may run more than once, but only one runtime is
        // stored and returned to all callers. It carries the logger of the call whose runtime was
        // stored.
        return Cache.GetOrAdd(key, _ => MemoryVaultRuntime.Create(resolved, new DalsavikLoggerAdapter(logger)));
    }

    public static (MemoryVaultRuntime Runtime, ModelBindingSettings.Resolved Binding) CreateWithModelBinding(
        IDalsavikConfig config,
        IDalsavikLogger logger,
        Dalsavik.Connectors.MemoryVault.NodeExecutionContext context)
    {
        var binding = ModelBindingSettings.Resolve(
            Read(context, "modelSource"),
            Read(context, "modelProfile"),
            Read(context, "remoteUrl"),
            Read(context, "remoteChatModel"),
            Read(context, "remoteEmbeddingModel"));
        MemoryVaultOllamaGuard.EnsureReachableForHost(config, binding);
        return (Create(config, logger, binding), binding);
    }

    /// <summary>
    /// A null from the context stays null; any other object is turned into text by ToString.
    /// </summary>
    private static string? Read(Dalsavik.Connectors.MemoryVault.NodeExecutionContext context, params string[] keys)
        => context.Get(keys)?.ToString();

    internal static string? ResolveOllamaBaseUrl(IDalsavikConfig config, ModelBindingSettings.Resolved? binding, string? fallback)
    {
        // For a "landing" source with only Cloud:BaseUrl set to "host/", the result is
        // "host/api/ollama".
        if (binding != null && string.Equals(binding.Source, "landing", System.StringComparison.OrdinalIgnoreCase))
        {
            var landing = config.Get("MemoryVault:LandingOllamaUrl")
                ?? config.Get("Ollama:PublicBaseUrl")
                ?? BuildLandingOllamaFromCloudBase(config);
            // If no landing URL can be built, resolution continues with the remote URL and then
            // the host key.
            if (!string.IsNullOrWhiteSpace(landing))
                return landing.Trim().TrimEnd('/');
        }

        if (!string.IsNullOrWhiteSpace(binding?.RemoteUrl))
            return binding!.RemoteUrl!.Trim().TrimEnd('/');

        // Unlike the other branches, this value is returned untrimmed.
        return config.Get("MemoryVault:OllamaBaseUrl") ?? fallback;
    }

    private static string? BuildLandingOllamaFromCloudBase(IDalsavikConfig config)
    {
        // The first non-null key in this order wins; a blank result yields null.
        var cloudBase = config.Get("Cloud:BaseUrl")
            ?? config.Get("Authentication:PublicBaseUrl")
            ?? config.Get("Runtime:CloudAuthUrl")
            ?? config.Get("Runtime:ControlPlaneUrl");
        if (string.IsNullOrWhiteSpace(cloudBase))
            return null;
        return cloudBase!.Trim().TrimEnd('/') + "/api/ollama";
    }
}
