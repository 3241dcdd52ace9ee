using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Dalsavik.Api.Engine.Plugins;

/// <summary>
/// One <see cref="AssemblyLoadContext"/> per plugin assembly.
/// </summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// The second base argument is false, so this context is not collectible and its assemblies
    /// stay loaded until process exit.
    /// </summary>
    public PluginLoadContext(string pluginPath) : base(Path.GetFileNameWithoutExtension(pluginPath), false)
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Delegate to the default context if the assembly is already loaded there
        // (e.g. Dalsavik.Core, Microsoft.Extensions.*) — shared type identity matters.
        var existing = Default.Assemblies.FirstOrDefault(a =>
            string.Equals(a.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;

        var resolved = _resolver.ResolveAssemblyToPath(assemblyName);
        // Returning null lets the runtime fall back to the default context for assemblies the
        // plugin's deps file does not list.
        return resolved is null ? null : LoadFromAssemblyPath(resolved);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var resolved = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // nint.Zero tells the runtime to use its default native library probing.
        return resolved is null ? nint.Zero : LoadUnmanagedDllFromPath(resolved);
    }
}
