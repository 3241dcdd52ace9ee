/*
 * Stops a step before it runs when a remote model binding on the MySQL vault provider points at a
 * loopback URL. Each check is an early return, so the exception is thrown only when all of these
 * hold: the binding is not search-only, no SearchOnly config is true, the source is "remote", the
 * provider is "mysql" and the URL parses as loopback.
 */
namespace Dalsavik.Connectors.MemoryVault.Internal;

/// <summary>Fails fast when a cloud workflow uses an unreachable localhost Ollama URL.</summary>
internal static class MemoryVaultOllamaGuard
{
    public static void EnsureReachableForHost(IDalsavikConfig config, ModelBindingSettings.Resolved binding)
    {
        if (binding.SearchOnly)
            return;

        if (bool.TryParse(config.Get("MemoryVault:SearchOnly"), out var searchOnlyOpt) && searchOnlyOpt)
            return;

        // Landing (cloud-managed) models are never checked against the node's localhost.
        if (string.Equals(binding.Source, "landing", StringComparison.OrdinalIgnoreCase))
            return;

        if (!string.Equals(binding.Source, "remote", StringComparison.OrdinalIgnoreCase))
            return;

        // An unset provider counts as "sqlite", so only an explicit mysql setting reaches the URL
        // check.
        var provider = (config.Get("MemoryVault:Provider") ?? "sqlite").Trim();
        if (!provider.Equals("mysql", StringComparison.OrdinalIgnoreCase))
            return;

        if (string.IsNullOrWhiteSpace(binding.RemoteUrl) || !IsLoopbackHttpUrl(binding.RemoteUrl))
            return;

        throw new InvalidOperationException(
            "Memory Vault cloud execution cannot use a node remoteUrl of localhost/127.0.0.1 (that is your PC, not the cloud host). " +
            "Leave remoteUrl empty, set “Dalsavik Cloud AI” (modelSource=landing), use {{$var.ollamaUrl}}, or set a reachable URL / SearchOnly.");
    }

    private static bool IsLoopbackHttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Text that does not parse as an absolute URI is treated as non-loopback and never
        // triggers the exception.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return false;

        return uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host is "127.0.0.1" or "::1";
    }
}
