using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Runtime.Plugins;

/// <summary>
/// <para>
/// Isolates each provider DLL in its own <see cref="AssemblyLoadContext"/> so its dependencies
/// never collide with the Runtime host or other plugins.
/// </para>
/// <para>
/// Resolution order: already-loaded host assemblies in the default load context first, then the
/// plugin's own folder.
/// </para>
/// </summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
   private readonly AssemblyDependencyResolver _resolver;

   public PluginLoadContext(string pluginPath)
      : base(Path.GetFileNameWithoutExtension(pluginPath), isCollectible: false)
   {
      _resolver = new AssemblyDependencyResolver(pluginPath);
   }

   /// <summary>
   /// Host assemblies win so types such as DeviceConnectorDefinition share one identity with the
   /// host; otherwise the plugin's cast and IsAssignableFrom checks would fail.
   /// </summary>
   protected override Assembly? Load(AssemblyName assemblyName)
   {
      var hostAssembly = Default.Assemblies
         .FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase));
      if (hostAssembly is not null)
         return hostAssembly;

      var resolved = _resolver.ResolveAssemblyToPath(assemblyName);
      // Null lets the default context try to resolve the assembly instead.
      return resolved is not null ? LoadFromAssemblyPath(resolved) : null;
   }

   protected override nint LoadUnmanagedDll(string unmanagedDllName)
   {
      var resolved = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
      // Zero defers native library lookup to the default probing.
      return resolved is not null ? LoadUnmanagedDllFromPath(resolved) : nint.Zero;
   }
}

/// <summary>
/// Discovers and registers external connector/executor plugins from a directory into the
/// Runtime host's <see cref="IServiceCollection"/>.
///
/// <para><b>Contract for plugin authors:</b></para>
/// <list type="number">
///   <item>Implement <see cref="DeviceConnectorDefinition"/> — provides metadata/capabilities.</item>
///   <item>Implement <see cref="CapabilityExecutor"/> — provides per-capability logic.</item>
///   <item>Ship the compiled DLL (plus its own dependencies) in the plugin directory.</item>
/// </list>
///
/// <para><b>Dependency handling:</b> each DLL is loaded in its own <see cref="AssemblyLoadContext"/>.
/// Assemblies the host has already loaded resolve to the host copies; the plugin's other
/// dependencies that live beside the DLL in the plugin folder load from there.</para>
///
/// <para><b>Validation per DLL:</b></para>
/// <list type="bullet">
///   <item>Types implementing <see cref="DeviceConnectorDefinition"/> must be instantiable (public
///         parameterless constructor) and non-abstract.</item>
///   <item>ConnectorId must be unique across all loaded connectors (plugin + existing).</item>
///   <item>Capability list must be non-empty.</item>
///   <item>Executors must be instantiable and their ConnectorId + CapabilityId pair must not
///         collide with any already-registered executor.</item>
///   <item>A failure in one DLL logs a warning and is skipped — it never prevents others
///         from loading.</item>
/// </list>
/// </summary>
public static class PluginLoader
{
   /// <summary>
   /// Scans <paramref name="pluginDirectory"/> for DLLs, loads connector/executor types,
   /// and registers valid ones into <paramref name="services"/> as singletons.
   /// </summary>
   /// <returns>
   /// The <see cref="DeviceConnectorDefinition.ConnectorId"/> values of connectors contributed by
   /// plugins only.
   /// </returns>
   public static HashSet<string> LoadPlugins(
      IServiceCollection services,
      string             pluginDirectory,
      ILogger            logger,
      IReadOnlySet<string> existingConnectorIds,
      IReadOnlySet<string> existingExecutorKeys)
   {
      // Case-insensitive, so ids differing only in case count as the same connector.
      var loadedPluginConnectorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      if (!Directory.Exists(pluginDirectory))
      {
         logger.LogInformation("[Runtime] Plugin directory '{Dir}' not found — no plugins loaded.", pluginDirectory);
         return loadedPluginConnectorIds;
      }

      // Subfolders are not scanned, so plugin dependencies can sit beside the DLL without being
      // treated as plugins.
      var dllFiles = Directory.GetFiles(pluginDirectory, "*.dll", SearchOption.TopDirectoryOnly);
      if (dllFiles.Length == 0)
      {
         logger.LogInformation("[Runtime] No plugin DLLs found in '{Dir}'.", pluginDirectory);
         return loadedPluginConnectorIds;
      }

      // Copies so duplicate checks cover both existing and earlier-loaded plugin ids without
      // changing the caller's sets.
      var usedConnectorIds = new HashSet<string>(existingConnectorIds, StringComparer.OrdinalIgnoreCase);
      var usedExecutorKeys = new HashSet<string>(existingExecutorKeys, StringComparer.OrdinalIgnoreCase);

      // Files are processed in order, so when two plugins declare the same id the earlier one is
      // kept and the later is rejected.
      foreach (var dllPath in dllFiles)
         LoadSinglePlugin(services, dllPath, logger, usedConnectorIds, usedExecutorKeys, loadedPluginConnectorIds);

      return loadedPluginConnectorIds;
   }

   /// <summary>
   /// Loads one DLL as a unit: any failure skips the whole file and leaves services and the shared
   /// sets unchanged.
   /// </summary>
   private static void LoadSinglePlugin(
      IServiceCollection     services,
      string                 dllPath,
      ILogger                logger,
      HashSet<string>        usedConnectorIds,
      HashSet<string>        usedExecutorKeys,
      HashSet<string>        loadedPluginConnectorIds)
   {
      var fileName = Path.GetFileName(dllPath);
      logger.LogInformation("[Runtime] Loading plugin: {File}", fileName);

      Assembly assembly;
      try
      {
         // A new context per DLL keeps each plugin's dependencies apart from other plugins.
         var context  = new PluginLoadContext(dllPath);
         assembly = context.LoadFromAssemblyPath(dllPath);
      }
      catch (Exception ex)
      {
         logger.LogError(ex, "[Runtime] Plugin '{File}': failed to load assembly — skipped.", fileName);
         return;
      }

      List<Type> connectorTypes;
      List<Type> executorTypes;
      try
      {
         // GetTypes can throw when a referenced assembly is missing, which is why discovery sits
         // in its own try.
         var allTypes = assembly.GetTypes();
         // Types without a public parameterless constructor are silently ignored rather than
         // reported as errors.
         connectorTypes = allTypes
            .Where(t => !t.IsAbstract && t.IsClass
                        && typeof(DeviceConnectorDefinition).IsAssignableFrom(t)
                        && t.GetConstructor(Type.EmptyTypes) is not null)
            .ToList();

         executorTypes = allTypes
            .Where(t => !t.IsAbstract && t.IsClass
                        && typeof(CapabilityExecutor).IsAssignableFrom(t)
                        && t.GetConstructor(Type.EmptyTypes) is not null)
            .ToList();
      }
      catch (Exception ex)
      {
         logger.LogError(ex, "[Runtime] Plugin '{File}': type discovery failed — skipped.", fileName);
         return;
      }

      // A DLL with nothing usable, such as a dependency library, is skipped with only a warning.
      if (connectorTypes.Count == 0 && executorTypes.Count == 0)
      {
         logger.LogWarning(
            "[Runtime] Plugin '{File}': no connectors or executors found — skipped.", fileName);
         return;
      }

      // --- Validate all instances before registering any ------------------------
      var pendingConnectors  = new List<DeviceConnectorDefinition>(connectorTypes.Count);
      // Instances are collected first and registered only after every check passes, so a bad
      // plugin adds nothing.
      var pendingExecutors   = new List<CapabilityExecutor>(executorTypes.Count);
      var pluginConnectorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var pluginExecutorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var hasError           = false;

      foreach (var type in connectorTypes)
      {
         DeviceConnectorDefinition instance;
         try
         {
            instance = (DeviceConnectorDefinition)Activator.CreateInstance(type)!;
         }
         catch (Exception ex)
         {
            logger.LogError(ex,
               "[Runtime] Plugin '{File}': connector '{Type}' could not be instantiated — plugin skipped.",
               fileName, type.FullName);
            hasError = true;
            break;
         }

         try
         {
            // Checks against both earlier registrations and connectors found earlier in this same
            // DLL.
            if (usedConnectorIds.Contains(instance.ConnectorId) || pluginConnectorIds.Contains(instance.ConnectorId))
            {
               logger.LogError(
                  "[Runtime] Plugin '{File}': connector '{Type}' has duplicate ConnectorId '{Id}' — plugin skipped.",
                  fileName, type.FullName, instance.ConnectorId);
               hasError = true;
               break;
            }

            if (instance.Capabilities.Count == 0)
            {
               logger.LogError(
                  "[Runtime] Plugin '{File}': connector '{Id}' declares no capabilities — plugin skipped.",
                  fileName, instance.ConnectorId);
               hasError = true;
               break;
            }

            // A break here only leaves the capability loop; hasError carries the failure out to the
            // connector loop below.
            foreach (var cap in instance.Capabilities)
            {
               if (string.IsNullOrWhiteSpace(cap.CapabilityId))
               {
                  logger.LogError(
                     "[Runtime] Plugin '{File}': connector '{Id}' has a capability with empty CapabilityId — plugin skipped.",
                     fileName, instance.ConnectorId);
                  hasError = true;
                  break;
               }

               // Casting any integer to an enum compiles, so undefined values are rejected
               // explicitly.
               if (!Enum.IsDefined(typeof(CapabilityType), cap.CapabilityType))
               {
                  logger.LogError(
                     "[Runtime] Plugin '{File}': connector '{Id}' capability '{Cap}' has unknown CapabilityType — plugin skipped.",
                     fileName, instance.ConnectorId, cap.CapabilityId);
                  hasError = true;
                  break;
               }

               if (!Enum.IsDefined(typeof(SecurityLevel), cap.SecurityLevel))
               {
                  logger.LogError(
                     "[Runtime] Plugin '{File}': connector '{Id}' capability '{Cap}' has unknown SecurityLevel — plugin skipped.",
                     fileName, instance.ConnectorId, cap.CapabilityId);
                  hasError = true;
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            logger.LogError(ex,
               "[Runtime] Plugin '{File}': connector '{Type}' failed validation — plugin skipped.",
               fileName, type.FullName);
            hasError = true;
            break;
         }

         if (hasError)
            break;

         pluginConnectorIds.Add(instance.ConnectorId);
         pendingConnectors.Add(instance);
      }

      // Executors are validated only when every connector passed.
      if (!hasError)
      {
         foreach (var type in executorTypes)
         {
            CapabilityExecutor instance;
            string key;
            try
            {
               instance = (CapabilityExecutor)Activator.CreateInstance(type)!;
               // The key format matches the existing executor keys, e.g. connector "mqtt" and
               // capability "publish" give "mqtt.publish".
               key = $"{instance.ConnectorId}.{instance.CapabilityId}";
            }
            catch (Exception ex)
            {
               logger.LogError(ex,
                  "[Runtime] Plugin '{File}': executor '{Type}' could not be instantiated — plugin skipped.",
                  fileName, type.FullName);
               hasError = true;
               break;
            }

            if (usedExecutorKeys.Contains(key) || pluginExecutorKeys.Contains(key))
            {
               logger.LogError(
                  "[Runtime] Plugin '{File}': executor '{Type}' has duplicate key '{Key}' — plugin skipped.",
                  fileName, type.FullName, key);
               hasError = true;
               break;
            }

            pluginExecutorKeys.Add(key);
            pendingExecutors.Add(instance);
         }
      }

      if (hasError)
      {
         logger.LogWarning("[Runtime] Plugin '{File}' was rejected and will not be registered.", fileName);
         return;
      }

      // --- Commit all registrations at once ------------------------------------
      foreach (var connector in pendingConnectors)
      {
         // Instances are registered as created during validation, so each plugin connector is a
         // single shared object.
         services.AddSingleton(connector);
         // Updating the shared sets now makes later DLLs see these ids as taken.
         usedConnectorIds.Add(connector.ConnectorId);
         loadedPluginConnectorIds.Add(connector.ConnectorId);
         logger.LogInformation(
            "[Runtime] Plugin '{File}': registered connector '{Id}' with {Count} capabilities.",
            fileName, connector.ConnectorId, connector.Capabilities.Count);
      }

      foreach (var executor in pendingExecutors)
      {
         // Registered under the interface so the host can resolve all executors together.
         services.AddSingleton<ICapabilityExecutor>(executor);
         usedExecutorKeys.Add($"{executor.ConnectorId}.{executor.CapabilityId}");
         logger.LogInformation(
            "[Runtime] Plugin '{File}': registered executor '{ConnId}.{CapId}'.",
            fileName, executor.ConnectorId, executor.CapabilityId);
      }

      logger.LogInformation(
         "[Runtime] Plugin '{File}': loaded successfully — {C} connector(s), {E} executor(s).",
         fileName, pendingConnectors.Count, pendingExecutors.Count);
   }
}
