/*
 * Loads plugin assemblies and adds their connector definitions and capability executors to the
 * service collection as singletons. LoadPlugins copies the caller's existing connector ids and
 * executor keys into working sets and hands each top-level DLL to LoadSinglePlugin in turn.
 * LoadSinglePlugin loads the assembly, finds concrete classes with a public parameterless
 * constructor, creates and validates each one, and registers them only when all of them pass. Ids
 * from accepted plugins join the working sets, so a later DLL reusing them is rejected; case is
 * ignored in every comparison.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Reflection;
using System.Runtime.Loader;

namespace Dalsavik.Api.Engine.Plugins
{
    /// <summary>
    /// Discovers and loads plugin DLLs from a configured directory.
    ///
    /// A valid plugin DLL must contain at least one of:
    ///   - public, non-abstract classes deriving from DeviceConnectorDefinition
    ///   - public, non-abstract classes deriving from CapabilityExecutor
    ///
    /// Each discovered type is instantiated directly (no DI inside the plugin DLL).
    /// Validation covers capabilities, duplicate IDs and missing required fields.
    /// A plugin with any invalid entry is logged and rejected as a whole; core catalog entries are always preserved.
    /// </summary>
    public static class PluginLoader
    {
        /// <summary>
        /// Loads all valid plugins from <paramref name="pluginDirectory"/>.
        /// Registers them as singletons in <paramref name="services"/>.
        /// Returns the set of connector IDs added by plugins.
        /// </summary>
        public static HashSet<string> LoadPlugins(
            IServiceCollection services,
            string pluginDirectory,
            ILogger logger,
            IReadOnlySet<string> existingConnectorIds,
            IReadOnlySet<string> existingExecutorKeys)
        {
            // Holds only ids from plugins that were registered; it comes back empty when the
            // directory is missing, holds no DLLs, or every plugin is rejected.
            var loadedPluginConnectorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!Directory.Exists(pluginDirectory))
            {
                logger.LogInformation("Plugin directory '{Dir}' not found — no plugins loaded.", pluginDirectory);
                return loadedPluginConnectorIds;
            }

            // Subdirectories are not searched, and every DLL found is treated as a candidate; one
            // without eligible types is skipped with a warning.
            var dllFiles = Directory.GetFiles(pluginDirectory, "*.dll", SearchOption.TopDirectoryOnly);
            if (dllFiles.Length == 0)
            {
                logger.LogInformation("No plugin DLLs found in '{Dir}'.", pluginDirectory);
                return loadedPluginConnectorIds;
            }

            // Working copy of used IDs so core IDs are protected and plugins can't clash with each other
            var usedConnectorIds = new HashSet<string>(existingConnectorIds, StringComparer.OrdinalIgnoreCase);
            // Copied so the caller's sets stay unchanged while this call adds accepted plugin ids
            // to them.
            var usedExecutorKeys = new HashSet<string>(existingExecutorKeys, StringComparer.OrdinalIgnoreCase);

            // Processing order decides which of two clashing plugins wins: the first one accepted
            // claims the id and the second is rejected.
            foreach (var dllPath in dllFiles)
            {
                LoadSinglePlugin(services, dllPath, logger, usedConnectorIds, usedExecutorKeys, loadedPluginConnectorIds);
            }

            return loadedPluginConnectorIds;
        }

        private static void LoadSinglePlugin(
            IServiceCollection services,
            string dllPath,
            ILogger logger,
            HashSet<string> usedConnectorIds,
            HashSet<string> usedExecutorKeys,
            HashSet<string> loadedPluginConnectorIds)
        {
            var fileName = Path.GetFileName(dllPath);
            logger.LogInformation("Loading plugin: {File}", fileName);

            Assembly assembly;
            try
            {
                var context = new PluginLoadContext(dllPath);
                assembly = context.LoadFromAssemblyPath(dllPath);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Plugin '{File}': failed to load assembly — skipped.", fileName);
                // A load failure skips only this file; the remaining DLLs are still processed.
                return;
            }

            // ── Discover all eligible types ──────────────────────────────────
            List<Type> discoveredConnectors;
            List<Type> discoveredExecutors;
            try
            {
                // GetTypes throws when some types cannot load, for example when a dependency is
                // missing; the catch then skips the whole plugin.
                var allTypes = assembly.GetTypes();
                // A public parameterless constructor is required because Activator.CreateInstance
                // is called below with no arguments.
                discoveredConnectors = allTypes
                    .Where(t => !t.IsAbstract && t.IsClass && typeof(DeviceConnectorDefinition).IsAssignableFrom(t)
                                && t.GetConstructor(Type.EmptyTypes) is not null)
                    .ToList();
                discoveredExecutors = allTypes
                    .Where(t => !t.IsAbstract && t.IsClass && typeof(CapabilityExecutor).IsAssignableFrom(t)
                                && t.GetConstructor(Type.EmptyTypes) is not null)
                    .ToList();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Plugin '{File}': type discovery failed — skipped.", fileName);
                return;
            }

            if (discoveredConnectors.Count == 0 && discoveredExecutors.Count == 0)
            {
                logger.LogWarning("Plugin '{File}': no connectors or executors found — skipped.", fileName);
                return;
            }

            // ── Instantiate + validate connectors ────────────────────────────
            var validConnectors = new List<DeviceConnectorDefinition>(discoveredConnectors.Count);
            var validExecutors = new List<CapabilityExecutor>(discoveredExecutors.Count);

            // Per-plugin dedup tracking (within the same DLL)
            var pluginConnectorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pluginExecutorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Set by any failed check; each loop then breaks, and nothing from this DLL is
            // registered, including entries that had already passed.
            bool pluginRejected = false;

            foreach (var t in discoveredConnectors)
            {
                DeviceConnectorDefinition instance;
                // Exceptions thrown by the plugin's constructor are caught here like any other
                // failure and reject the plugin.
                try { instance = (DeviceConnectorDefinition)Activator.CreateInstance(t)!; }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Plugin '{File}': connector '{Type}' could not be instantiated — plugin skipped.", fileName, t.FullName);
                    pluginRejected = true;
                    break;
                }

                // Checked against core ids, ids from plugins accepted earlier and ids already seen
                // in this DLL; with the ignore-case comparer, Acme and acme clash.
                if (usedConnectorIds.Contains(instance.ConnectorId) || pluginConnectorIds.Contains(instance.ConnectorId))
                {
                    logger.LogError("Plugin '{File}': connector '{Type}' has duplicate ConnectorId '{Id}' — plugin skipped.",
                        fileName, t.FullName, instance.ConnectorId);
                    pluginRejected = true;
                    break;
                }

                if (instance.Capabilities.Count == 0)
                {
                    logger.LogError("Plugin '{File}': connector '{Id}' declares no capabilities — plugin skipped.", fileName, instance.ConnectorId);
                    pluginRejected = true;
                    break;
                }

                // A break inside this loop leaves only the capability loop, so the flag is checked
                // again below to stop the connector loop.
                foreach (var cap in instance.Capabilities)
                {
                    if (string.IsNullOrWhiteSpace(cap.CapabilityId))
                    {
                        logger.LogError("Plugin '{File}': connector '{Id}' has a capability with empty CapabilityId — plugin skipped.", fileName, instance.ConnectorId);
                        pluginRejected = true;
                        break;
                    }
                    // Rejects values outside the enum's declared members, such as a capability
                    // type cast from an undeclared number.
                    if (!Enum.IsDefined(typeof(CapabilityType), cap.CapabilityType))
                    {
                        logger.LogError("Plugin '{File}': connector '{Id}' capability '{Cap}' has unknown CapabilityType — plugin skipped.",
                            fileName, instance.ConnectorId, cap.CapabilityId);
                        pluginRejected = true;
                        break;
                    }
                    if (!Enum.IsDefined(typeof(SecurityLevel), cap.SecurityLevel))
                    {
                        logger.LogError("Plugin '{File}': connector '{Id}' capability '{Cap}' has unknown SecurityLevel — plugin skipped.",
                            fileName, instance.ConnectorId, cap.CapabilityId);
                        pluginRejected = true;
                        break;
                    }
                }

                if (pluginRejected) break;

                // Recorded only after all checks pass, so a later connector in this DLL with the
                // same id is caught as a duplicate.
                pluginConnectorIds.Add(instance.ConnectorId);
                validConnectors.Add(instance);
            }

            // Executors are examined only when every connector in this DLL passed.
            if (!pluginRejected)
            {
                foreach (var t in discoveredExecutors)
                {
                    CapabilityExecutor instance;
                    try { instance = (CapabilityExecutor)Activator.CreateInstance(t)!; }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Plugin '{File}': executor '{Type}' could not be instantiated — plugin skipped.", fileName, t.FullName);
                        pluginRejected = true;
                        break;
                    }

                    // An executor for connector acme and capability toggle gets key acme.toggle,
                    // which must be unique across core, earlier plugins and this DLL.
                    var key = $"{instance.ConnectorId}.{instance.CapabilityId}";
                    if (usedExecutorKeys.Contains(key) || pluginExecutorKeys.Contains(key))
                    {
                        logger.LogError("Plugin '{File}': executor '{Type}' has duplicate key '{Key}' — plugin skipped.", fileName, t.FullName, key);
                        pluginRejected = true;
                        break;
                    }

                    pluginExecutorKeys.Add(key);
                    validExecutors.Add(instance);
                }
            }

            // The working sets are still untouched here, so a rejected plugin's ids stay free for
            // later DLLs.
            if (pluginRejected)
            {
                logger.LogWarning("Plugin '{File}' was rejected and will not be registered.", fileName);
                return;
            }

            // ── Register approved plugins ────────────────────────────────────
            foreach (var def in validConnectors)
            {
                // The instance created during validation is the one registered, so the container
                // hands out that same object.
                services.AddSingleton<DeviceConnectorDefinition>(def);
                // Adding to the shared set only now makes later DLLs treat this id as taken.
                usedConnectorIds.Add(def.ConnectorId);
                loadedPluginConnectorIds.Add(def.ConnectorId);
                logger.LogInformation("Plugin '{File}': registered connector '{Id}' with {Count} capabilities.",
                    fileName, def.ConnectorId, def.Capabilities.Count);
            }

            foreach (var exec in validExecutors)
            {
                // Registered under the interface type, while discovery matched on the
                // CapabilityExecutor base class.
                services.AddSingleton<ICapabilityExecutor>(exec);
                // Built in the same format as the validation key so duplicate checks for later
                // DLLs match it.
                usedExecutorKeys.Add($"{exec.ConnectorId}.{exec.CapabilityId}");
                logger.LogInformation("Plugin '{File}': registered executor '{ConnId}.{CapId}'.",
                    fileName, exec.ConnectorId, exec.CapabilityId);
            }

            logger.LogInformation("Plugin '{File}': loaded successfully — {C} connector(s), {E} executor(s).",
                fileName, validConnectors.Count, validExecutors.Count);
        }
    }
}
