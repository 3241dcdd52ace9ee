/*
 * Discovers connector definitions and capability executors by reflecting over the built-in
 * assemblies returned by ConnectorServiceCollectionExtensions.LoadBuiltInAssemblies.
 * EnumerateConcreteSubtypes walks those assemblies and yields every concrete type assignable to a
 * given base. GetDefinitions builds definitions through parameterless constructors, while
 * GetExecutors builds executors through ActivatorUtilities with a service provider. The definition
 * list and the cached executor list are built on first request and guarded by one lock.
 * GetConnectorIds and GetExecutorKeys derive case-insensitive sets from them, and types that throw
 * during construction are skipped instead of failing the call.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// 内置连接器发现。
/// </summary>
public sealed class BuiltInConnectorCatalog
{
    /// <summary>
    /// Single lock shared by the definition cache and the executor cache, so the first build of
    /// each happens at most once at a time.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyList<Assembly>? _assemblies;
    private IReadOnlyList<DeviceConnectorDefinition>? _definitions;
    private IReadOnlyList<ICapabilityExecutor>? _executors;

    /// <summary>
    /// Gets Definitions.
    /// </summary>
    public IReadOnlyList<DeviceConnectorDefinition> GetDefinitions()
    {
        lock (_gate)
        {
            // The cached list is returned even when it is empty, so a first scan that found
            // nothing is never retried.
            if (_definitions is not null) return _definitions;

            var list = new List<DeviceConnectorDefinition>();
            foreach (var type in EnumerateConcreteSubtypes(typeof(DeviceConnectorDefinition)))
            {
                try
                {
                    // Requires a public parameterless constructor, and a definition with a blank
                    // ConnectorId is dropped without an exception.
                    if (Activator.CreateInstance(type) is DeviceConnectorDefinition d &&
                        !string.IsNullOrWhiteSpace(d.ConnectorId))
                        list.Add(d);
                }
                catch (Exception ex)
                {
                    // NullLogger.Instance discards the entry, so a failing type simply goes
                    // missing from the result.
                    NullLogger.Instance.LogDebug(ex, "Skip connector definition {Type}", type.FullName);
                }
            }

            _definitions = list;
            return _definitions;
        }
    }

    /// <summary>
    /// Gets Executors.
    /// </summary>
    public IReadOnlyList<ICapabilityExecutor> GetExecutors(IServiceProvider sp, bool cache = true)
    {
        ArgumentNullException.ThrowIfNull(sp);

        // With caching, the first provider passed decides the executor instances, and later
        // providers are ignored. Passing false builds new instances on every call.
        if (cache)
        {
            lock (_gate)
            {
                if (_executors is not null) return _executors;
                _executors = CreateExecutors(sp);
                return _executors;
            }
        }

        return CreateExecutors(sp);
    }

    private List<ICapabilityExecutor> CreateExecutors(IServiceProvider sp)
    {
        var list = new List<ICapabilityExecutor>();
        foreach (var type in EnumerateConcreteSubtypes(typeof(ICapabilityExecutor)))
        {
            // Types without a public instance constructor are left out before activation, because
            // ActivatorUtilities would throw on them.
            if (!type.GetConstructors(BindingFlags.Instance | BindingFlags.Public).Any())
                continue;

            try
            {
                // Constructor arguments are resolved from sp, so an executor with an unregistered
                // dependency throws here and is skipped.
                if (ActivatorUtilities.CreateInstance(sp, type) is ICapabilityExecutor executor)
                    list.Add(executor);
            }
            catch (Exception ex)
            {
                NullLogger.Instance.LogDebug(ex, "Skip capability executor {Type}", type.FullName);
            }
        }

        return list;
    }

    /// <summary>
    /// Gets ConnectorIds.
    /// </summary>
    public HashSet<string> GetConnectorIds()
    {
        // Comparison ignores case, so IDs that differ only in case collapse into one entry. A new
        // set is built on each call.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in GetDefinitions())
            ids.Add(d.ConnectorId);
        return ids;
    }

    /// <summary>
    /// 执行器键（<c>connectorId.capabilityId</c>）。
    /// 传入 <paramref name="sp"/> 时与 <see cref="GetExecutors"/> 一致；否则回退为 <see cref="Activator.CreateInstance(Type)"/>。
    /// </summary>
    public HashSet<string> GetExecutorKeys(IServiceProvider? sp = null)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (sp is not null)
        {
            foreach (var executor in GetExecutors(sp))
            {
                if (string.IsNullOrWhiteSpace(executor.ConnectorId) || string.IsNullOrWhiteSpace(executor.CapabilityId))
                    continue;

                // A key joins the two IDs with a dot. For example, connector "modbus" with
                // capability "read" gives "modbus.read".
                keys.Add($"{executor.ConnectorId}.{executor.CapabilityId}");
            }

            return keys;
        }

        // Without a provider, only executors with a parameterless constructor can be created. Any
        // others throw and are silently left out.
        foreach (var type in EnumerateConcreteSubtypes(typeof(ICapabilityExecutor)))
        {
            try
            {
                if (Activator.CreateInstance(type) is not ICapabilityExecutor executor)
                    continue;
                if (string.IsNullOrWhiteSpace(executor.ConnectorId) || string.IsNullOrWhiteSpace(executor.CapabilityId))
                    continue;
                keys.Add($"{executor.ConnectorId}.{executor.CapabilityId}");
            }
            catch
            {
                // ignore
            }
        }

        return keys;
    }

    /// <summary>
    /// Invokes WarmDefinitions.
    /// </summary>
    public void WarmDefinitions() => GetDefinitions();

    private IEnumerable<Type> EnumerateConcreteSubtypes(Type baseType)
    {
        foreach (var asm in GetAssemblies())
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types in an assembly fail to load, the scan keeps the types that did
                // load instead of dropping the whole assembly.
                types = ex.Types.Where(t => t is not null).Cast<Type>().ToArray()!;
            }

            foreach (var type in types)
            {
                if (type is null) continue;
                if (type.IsAbstract || type.IsInterface) continue;
                if (!baseType.IsAssignableFrom(type)) continue;
                yield return type;
            }
        }
    }

    private IReadOnlyList<Assembly> GetAssemblies()
    {
        // The assembly list is reused after it has been set, and this assignment runs outside the
        // lock.
        _assemblies ??= ConnectorServiceCollectionExtensions.LoadBuiltInAssemblies();
        return _assemblies;
    }
}
