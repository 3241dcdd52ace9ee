/*
 * Collects the connector assemblies (this one, those already loaded, and matching DLLs in the app
 * folder) and registers their triggers, capability executor helpers, named HTTP clients and the
 * connector catalog with the dependency injection container. The assembly list is built once,
 * lazily, and then scanned by reflection for concrete `ITrigger` and `ICapabilityExecutor` types.
 * Public constructors of the discovered types are walked recursively so that concrete helper types
 * from connector assemblies get registered as singletons. Optional connectors such as the CAN bus
 * one are found by type and method name and invoked by reflection, and are skipped quietly when
 * the DLL or the method is absent.
 */
using System.Net.Http.Headers;
using System.Reflection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Connectors.Infrastructure.Triggers;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// DI registrations for connectors in DalsaVik.Infrastructure (catalogs + capability executors). Device-specific connectors live in their own assemblies.
/// </summary>
public static class ConnectorServiceCollectionExtensions
{
    /// <summary>
    /// Assemblies that may declare connectors or global triggers: this assembly, loaded connector assemblies,
    /// and <c>Dalsavik.Connector*.dll</c> / <c>Dalsavik.Connectors.CanBus.dll</c> beside the app.
    /// </summary>
    public static IReadOnlyList<System.Reflection.Assembly> LoadBuiltInAssemblies()
    {
        // Keyed by simple assembly name, ignoring case. `TryAdd` keeps the first entry, so this
        // assembly and already loaded ones take priority over files of the same name on disk.
        var byName = new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);

        // Drops assemblies with no name or a name outside the connector naming rules, so anything
        // loaded below is filtered again by its real assembly name.
        void Consider(System.Reflection.Assembly asm)
        {
            var n = asm.GetName().Name;
            if (string.IsNullOrEmpty(n))
                return;
            if (!IsConnectorAssemblyName(n))
                return;
            byName.TryAdd(n, asm);
        }

        // Added first so it is present even if it is not loaded yet, but only if its name passes
        // the filter.
        Consider(typeof(ManualStartExecutor).Assembly);

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            Consider(asm);

        var baseDir = AppContext.BaseDirectory;
        // The wildcard pattern already matches `Dalsavik.Connectors.CanBus.dll`, so that path can
        // appear twice. The `ContainsKey` check skips the second copy once the first load has
        // added it.
        foreach (var path in Directory.EnumerateFiles(baseDir, "Dalsavik.Connector*.dll", SearchOption.TopDirectoryOnly)
                     .Concat(
                         Directory.EnumerateFiles(baseDir, "Dalsavik.Connectors.CanBus.dll", SearchOption.TopDirectoryOnly)))
        {
            try
            {
                var fileBase = Path.GetFileNameWithoutExtension(path);
                // Skips files whose base name is already present, so an assembly that is already
                // loaded is not loaded a second time from disk.
                if (byName.ContainsKey(fileBase))
                    continue;
                Consider(System.Reflection.Assembly.LoadFrom(path));
            }
            catch (Exception ex)
            {
                // A file that fails to load is skipped and the scan goes on with the next path.
                NullLogger.Instance.LogDebug(ex, "Skip connector assembly {Path}", path);
            }
        }

        return byName.Values.ToList();
    }

    /// <summary>
    /// Resolves a Dalsavik connector DLL by file name (e.g. <c>Dalsavik.Connectors.CanBus.dll</c>): reuses a loaded assembly or loads it from the app folder.
    /// </summary>
    public static System.Reflection.Assembly TryLoadConnectorAssembly(string assemblyFileName)
    {
        if (string.IsNullOrWhiteSpace(assemblyFileName))
            return null;

        // Matching is by simple name only, ignoring case and version, so any loaded assembly with
        // that name is reused.
        var baseName = Path.GetFileNameWithoutExtension(assemblyFileName);
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, baseName, StringComparison.OrdinalIgnoreCase));
        if (loaded != null)
            return loaded;

        // `GetFileName` strips any directory part, so the lookup only ever targets the app folder.
        // For example, `sub/Dalsavik.Connector.X.dll` resolves to
        // `<base>/Dalsavik.Connector.X.dll`.
        var path = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(assemblyFileName));
        if (!File.Exists(path))
            return null;
        try
        {
            return System.Reflection.Assembly.LoadFrom(path);
        }
        catch (Exception ex)
        {
            NullLogger.Instance.LogDebug(ex, "Skip connector assembly {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Accepts two exact names plus two prefixes. For example, `Dalsavik.Connector.Foo` and
    /// `Dalsavik.Connectors.Bar` pass, while `Dalsavik.Core` fails.
    /// </summary>
    private static bool IsConnectorAssemblyName(string name) =>
        name.Equals("DalsaVik.Infrastructure", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Dalsavik.Connectors.CanBus", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Dalsavik.Connector.", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Dalsavik.Connectors.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Computed once, on first access from `EnumerateConcreteSubtypes`. Later calls to the public
    /// `LoadBuiltInAssemblies` scan again without updating this cached list.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<System.Reflection.Assembly>> BuiltInAssemblies =
        new(LoadBuiltInAssemblies);

    /// <summary>
    /// Registers <see cref="BuiltInConnectorCatalog"/> as a singleton.
    /// </summary>
    public static IServiceCollection AddAllConnectorDefinitions(this IServiceCollection services)
    {
        // `TryAdd` makes repeat calls, and a catalog already registered by
        // `AddAllCapabilityExecutors`, a no-op.
        services.TryAddSingleton<BuiltInConnectorCatalog>();
        return services;
    }

    /// <summary>Named <see cref="HttpClient"/>s used by capability executors.</summary>
    public static IServiceCollection AddConnectorHttpClients(this IServiceCollection services)
    {
        // Clients are looked up by these names through `IHttpClientFactory`. Only two of them get
        // a preset base address.
        services.AddHttpClient("hubspot",
            c => c.BaseAddress = new Uri("https://api.hubapi.com"));
        services.AddHttpClient("slack");
        services.AddHttpClient("salesforce");
        services.AddHttpClient("stripe", c => c.BaseAddress = new Uri("https://api.stripe.com"));
        return services;
    }

    /// <summary>
    /// Registers the connector HTTP clients and <see cref="BuiltInConnectorCatalog"/>.
    /// </summary>
    public static IServiceCollection AddAllCapabilityExecutors(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        services.AddConnectorHttpClients();
        // Executors themselves are not registered here. Only their concrete helper types are, so
        // the catalog can resolve those helpers when it builds executors.
        services.TryAddSingleton<BuiltInConnectorCatalog>();
        // Connector-local constructor helpers of executors (e.g. SpeechEngineHost) are registered as
        // for triggers, so the catalog can build those executors.
        foreach (var t in EnumerateConcreteSubtypes(typeof(ICapabilityExecutor)))
            TryAddConnectorLocalHelpers(services, t);
        return services;
    }

    /// <summary>
    /// Registers webhook ingress (<see cref="WebhookTrigger"/>), cron (<see cref="CronTrigger"/>), MQTT (<see cref="MqttEventTrigger"/>), device health,
    /// plus <see cref="ITrigger"/> implementations with public constructors discovered on <see cref="BuiltInAssemblies"/>.
    /// </summary>
    public static IServiceCollection AddLoadedConnectorTriggers(this IServiceCollection services)
    {
        // `WebhookTrigger` is registered once as a concrete singleton, and the `ITrigger` and
        // `IWebhookDispatcher` entries forward to it, so both resolve to the same instance.
        services.AddSingleton<WebhookTrigger>();
        services.AddSingleton<ITrigger>(sp => sp.GetRequiredService<WebhookTrigger>());
        services.AddSingleton<IWebhookDispatcher>(sp => sp.GetRequiredService<WebhookTrigger>());
        services.AddSingleton<ITrigger, CronTrigger>();
        services.AddSingleton<ITrigger, MqttEventTrigger>();
        services.AddSingleton<ITrigger, OnDeviceHealthChangedTrigger>();

        // These four are registered explicitly above. `skip.Add` below returns false for them, so
        // the discovery loop does not register them a second time.
        var skip = new HashSet<Type>
        {
            typeof(WebhookTrigger),
            typeof(CronTrigger),
            typeof(MqttEventTrigger),
            typeof(OnDeviceHealthChangedTrigger)
        };

        foreach (var t in EnumerateConcreteSubtypes(typeof(ITrigger)))
        {
            if (!skip.Add(t))
            {
                continue;
            }

            // The container can only build types with a public instance constructor, so others are
            // left out.
            if (t.GetConstructors(BindingFlags.Public | BindingFlags.Instance) is not { Length: > 0 })
            {
                continue;
            }

            // Helpers are registered before the trigger itself, so its constructor dependencies
            // from connector assemblies can be resolved.
            TryAddConnectorLocalHelpers(services, t);
            services.AddSingleton(t);
            // This forwarding factory makes the `ITrigger` enumeration share the single instance
            // of the concrete type.
            services.AddSingleton(typeof(ITrigger), sp => sp.GetRequiredService(t));

            foreach (var iface in t.GetInterfaces())
            {
                if (iface == typeof(ITrigger) || iface == typeof(IWebhookDispatcher))
                {
                    continue;
                }

                // Only interfaces whose name ends in `WebhookDispatcher` are forwarded. For
                // example, an `IFooWebhookDispatcher` on a trigger maps to that trigger's
                // instance.
                if (!iface.Name.EndsWith("WebhookDispatcher", StringComparison.Ordinal))
                {
                    continue;
                }

                // If any registration for the interface already exists, the earlier one wins and
                // the later trigger is not bound to it.
                if (services.Any(d => d.ServiceType == iface))
                {
                    continue;
                }

                services.AddSingleton(iface, sp => sp.GetRequiredService(t));
            }
        }

        return services;
    }

    /// <summary>
    /// Optional CAN bus connector (separate assembly).
    /// Safe to call unconditionally from the default API host.
    /// </summary>
    /// <returns>The same collection; CAN bus registration is skipped when its assembly is not present.</returns>
    public static IServiceCollection TryAddCanBusConnector(
        this IServiceCollection services,
        bool? forceSimulation = null,
        bool? enableSimulator = null,
        string? simulatedInterface = null)
    {
        var asm = TryLoadConnectorAssembly("Dalsavik.Connectors.CanBus.dll");
        if (asm is null)
            return services;

        // Both types are looked up by full name, so a rename in the CAN bus assembly makes this
        // method return without registering anything.
        var extensionsType = asm.GetType("Dalsavik.Connectors.CanBus.CanBusConnectorServiceCollectionExtensions");
        var optionsType = asm.GetType("Dalsavik.Connectors.CanBus.CanBusConnectorOptions");
        if (extensionsType is null || optionsType is null)
            return services;

        var method = extensionsType.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m =>
            {
                if (m.Name != "AddCanBusConnector")
                    return false;
                var p = m.GetParameters();
                // Only the arity and the first parameter are checked. The second parameter
                // receives either null or the configure delegate built below.
                return p is { Length: 2 } && p[0].ParameterType == typeof(IServiceCollection);
            });
        if (method is null)
            return services;

        Delegate? configure = null;
        // With no overrides, `null` is passed, leaving the options as the CAN bus extension sets
        // them.
        if (forceSimulation.HasValue || enableSimulator.HasValue || simulatedInterface is not null)
        {
            // `BuildCanBusConfigure` is made generic over the options type, found at runtime, to
            // produce an `Action<TOptions>` matching the extension's parameter.
            configure = (Delegate)typeof(ConnectorServiceCollectionExtensions)
                .GetMethod(nameof(BuildCanBusConfigure), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(optionsType)
                .Invoke(null, [forceSimulation, enableSimulator, simulatedInterface])!;
        }

        method.Invoke(null, [services, configure]);
        return services;
    }

    /// <summary>
    /// Loads an optional connector assembly and invokes its <see cref="IServiceCollection"/> extension method when present.
    /// Safe to call unconditionally from the API host.
    /// </summary>
    public static IServiceCollection TryAddOptionalConnector(
        this IServiceCollection services,
        string assemblyName,
        string extensionsTypeName,
        string methodName)
    {
        // ".dll" is appended when missing, so "Dalsavik.Connector.X" and
        // "Dalsavik.Connector.X.dll" resolve to the same file.
        var asm = TryLoadConnectorAssembly(assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? assemblyName
            : assemblyName + ".dll");
        // Missing assembly, type or matching method all lead to an unchanged collection instead of
        // an exception.
        if (asm is null)
            return services;

        var t = asm.GetType(extensionsTypeName);
        var method = t?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m =>
            {
                if (m.Name != methodName)
                    return false;
                var p = m.GetParameters();
                // The method must take exactly one `IServiceCollection` parameter. Overloads with
                // more parameters are ignored.
                return p is { Length: 1 } && p[0].ParameterType == typeof(IServiceCollection);
            });
        if (method is null)
            return services;

        method.Invoke(null, [services]);
        return services;
    }

    /// <summary>
    /// `nameof` yields the parameter names, such as `forceSimulation`. `TrySetProp` matches them
    /// case-insensitively, so they bind to properties like `ForceSimulation`. Arguments that are
    /// null are left untouched on the options.
    /// </summary>
    private static Action<TOptions> BuildCanBusConfigure<TOptions>(
        bool? forceSimulation,
        bool? enableSimulator,
        string? simulatedInterface) where TOptions : class =>
        options =>
        {
            if (forceSimulation.HasValue)
                TrySetProp(options, nameof(forceSimulation), forceSimulation.Value);
            if (enableSimulator.HasValue)
                TrySetProp(options, nameof(enableSimulator), enableSimulator.Value);
            if (simulatedInterface is not null)
                TrySetProp(options, nameof(simulatedInterface), simulatedInterface);
        };

    /// <summary>
    /// Registers concrete constructor parameter types from connector assemblies (other than <see cref="ICapabilityExecutor"/>
    /// and <see cref="DeviceConnectorDefinition"/> types) as singletons, recursively.
    /// </summary>
    private static void TryAddConnectorLocalHelpers(IServiceCollection services, Type consumerType)
    {
        foreach (var ctor in consumerType.GetConstructors(BindingFlags.Public | BindingFlags.Instance))
        {
            foreach (var param in ctor.GetParameters())
            {
                var pType = param.ParameterType;
                // `Lazy<T>` parameters are skipped, so their target types are not discovered
                // through this walk.
                if (pType.IsGenericType && pType.GetGenericTypeDefinition() == typeof(Lazy<>))
                {
                    continue;
                }

                // Only concrete reference types other than string can be registered by type alone.
                if (pType.IsInterface || pType.IsAbstract || pType.IsValueType || pType == typeof(string))
                {
                    continue;
                }

                var pn = pType.Assembly.GetName().Name;
                if (string.IsNullOrEmpty(pn) || !IsConnectorAssemblyName(pn))
                {
                    continue;
                }

                // Executors and connector definitions are left out of the helper registrations.
                if (typeof(ICapabilityExecutor).IsAssignableFrom(pType) ||
                    typeof(DeviceConnectorDefinition).IsAssignableFrom(pType))
                {
                    continue;
                }

                // This check also ends the recursion on cycles. If A needs B and B needs A, A is
                // registered first, B is then registered, and the walk stops when it returns to A.
                if (services.Any(d => d.ServiceType == pType))
                {
                    continue;
                }

                // Registered as a singleton, then the walk continues into this helper's own
                // constructors to pick up its dependencies.
                services.TryAddSingleton(pType);
                TryAddConnectorLocalHelpers(services, pType);
            }
        }
    }

    /// <summary>Enumerates concrete types on <see cref="BuiltInAssemblies"/> assignable to <paramref name="baseType"/>.</summary>
    private static IEnumerable<Type> EnumerateConcreteSubtypes(Type baseType)
    {
        // The enumeration is deferred, so the assembly list is first loaded when a caller starts
        // iterating.
        foreach (var asm in BuiltInAssemblies.Value)
        {
            Type?[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are kept and the null
                // entries are removed.
                types = ex.Types.Cast<Type?>().Where(t => t is not null).ToArray();
            }

            foreach (var t in types)
            {
                if (t is null || t.IsAbstract || t.IsInterface)
                {
                    continue;
                }

                if (baseType.IsAssignableFrom(t))
                {
                    yield return t;
                }
            }
        }
    }

    /// <summary>
    /// <see cref="BuiltInConnectorCatalog"/> connector ids.
    /// </summary>
    public static HashSet<string> GetBuiltInConnectorIds() =>
        new BuiltInConnectorCatalog().GetConnectorIds();

    /// <summary>
    /// <see cref="BuiltInConnectorCatalog"/> executor keys.
    /// </summary>
    public static HashSet<string> GetBuiltInExecutorKeys() =>
        new BuiltInConnectorCatalog().GetExecutorKeys(null);

    private static void TrySetProp<TOptions>(TOptions options, string name, object value) where TOptions : class
    {
        // `value` is typed `object`, so this check only returns early for a null reference.
        if (value is null)
            return;
        var prop = typeof(TOptions).GetProperty(
            name,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        // Missing or read-only properties are skipped silently.
        if (prop is null || !prop.CanWrite)
            return;

        // Nullable property types are unwrapped. For example, a `bool?` property becomes `bool` as
        // the conversion target.
        var pt = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
        // Non-string convertible values are converted to the property type, so `true` set on a
        // string property becomes `"True"`. Strings pass through unchanged. `ChangeType` throws
        // when no conversion exists.
        var converted = value is IConvertible && value is not string
            ? Convert.ChangeType(value, pt)
            : value;
        prop.SetValue(options, converted);
    }
}
