/*
 * Boots the runtime host. It loads the runtime bundle manifest from the resolved content root and
 * prints bundle and warning summaries to the console. It then builds an ASP.NET Core web
 * application that can run as a Windows service or under systemd. Configuration, the manifest and
 * the resolved data paths decide the dashboard port, a few process environment variables, logging,
 * and a long list of singleton and hosted-service registrations. After Build, startup diagnostics
 * and informational logs run against the built service provider, the middleware pipeline and
 * endpoints are mapped, and RunAsync blocks until shutdown. Exit code 1 means the manifest could
 * not be loaded, and 0 means a normal stop.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Events;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Notifications;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Messaging;
using Dalsavik.Core.Security;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Runtime;
using Dalsavik.Runtime.Events;
using Dalsavik.Runtime.Logging;
using Dalsavik.Runtime.ServiceInstaller;
using Dalsavik.Runtime.Notifications;
using Dalsavik.Runtime.Persistence;
using Dalsavik.Runtime.Dashboard;
using Dalsavik.Runtime.Plugins;
using Dalsavik.Runtime.Security;
using Dalsavik.Runtime.Stripe;
using Dalsavik.Connector.Stripe;
using Dalsavik.Connector.Business.FormInput;
using Dalsavik.Api.Data;
using Serilog;

// ============================================================
//  Dalsavik.Runtime — Windows Service Host
// ============================================================

var contentRoot = RuntimePaths.ResolveContentRoot(args);

// Declared outside the try so the compiler sees it as definitely assigned after the catch, which
// always returns.
RuntimeBundleManifest bundleManifest;
try
{
    bundleManifest = RuntimeBundleManifest.Load(contentRoot);
}
catch (Exception ex)
{
    // Goes straight to stderr because Serilog is not configured yet at this point.
    Console.Error.WriteLine($"[FATAL] Failed to load runtime manifest: {ex.GetType().Name}: {ex.Message}");
    // Walks the whole InnerException chain, printing one indented line per level, so a cause
    // wrapped inside the load error is still visible.
    for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
    {
        Console.Error.WriteLine($"  → {inner.GetType().Name}: {inner.Message}");
    }

    // A top-level return ends the process with exit code 1 before any host or service is built.
    return 1;
}

// The single-workflow manifest points at the primary workflow, which is also what
// single-workflow installs see. Multi-workflow code paths read bundleManifest.
RuntimeManifest manifest = bundleManifest.PrimaryWorkflow;

// Only multi-workflow bundles get the listing; a single-workflow install prints nothing here.
if (bundleManifest.IsMultiWorkflow)
{
    Console.ForegroundColor = ConsoleColor.Cyan;
    Console.WriteLine($"[BUNDLE] '{bundleManifest.BundleName}' — {bundleManifest.Workflows.Count} workflow(s):");
    foreach (var wfManifest in bundleManifest.Workflows)
    {
        Console.WriteLine($"  • {wfManifest.WorkflowName} (Id={wfManifest.WorkflowId})");
    }
    Console.ResetColor();
}

// Infrastructure warnings are only printed; they never stop startup.
if (bundleManifest.Warnings.Count > 0)
{
    Console.ForegroundColor = ConsoleColor.Yellow;
    Console.WriteLine($"[WARNING] This runtime package has {bundleManifest.Warnings.Count} infrastructure warning(s):");
    foreach (var warn in bundleManifest.Warnings)
    {
        Console.WriteLine($"  ⚠ {warn}");
    }
    Console.ResetColor();
}

// ---- Build host (Windows Service when under SCM) ----
var builder = WebApplication.CreateBuilder(args);

// Later sources win: command line over RUNTIME_ environment variables, over
// appsettings.Production.json, over appsettings.json. The files are read beside the executable
// (bin/), where the export writes them, whatever the service's working directory.
builder.Configuration
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
    .AddJsonFile("appsettings.Production.json", optional: true, reloadOnChange: false)
    .AddEnvironmentVariables(prefix: "RUNTIME_")
    .AddCommandLine(args);

// A configured Runtime:MqttBrokerHost wins over the manifest value. Trim plus IsNullOrWhiteSpace
// means a whitespace-only setting counts as unset.
var mqttBridgeHost = builder.Configuration["Runtime:MqttBrokerHost"]?.Trim();
if (string.IsNullOrWhiteSpace(mqttBridgeHost))
{
    mqttBridgeHost = manifest.MqttBrokerHost;
}

// When neither source gives a host, DefaultBridgeHost is left as it was.
if (!string.IsNullOrWhiteSpace(mqttBridgeHost))
{
    // This static default is assigned before the host is built, so it is already in place when any
    // service is constructed.
    MqttBrokerHostResolver.DefaultBridgeHost = mqttBridgeHost;
}

// The preferred port comes from configuration and the bundle manifest; it may still be replaced
// below if it is in use.
var dashboardPort = RuntimeDashboardPortResolver.GetPreferredPort(builder.Configuration, bundleManifest);
// Runs before ASPNETCORE_URLS is assigned further down and only rewrites wildcard bindings on
// Windows; see the helper at the end of the file.
ApplyListenUrlsFromEnvironment(dashboardPort);

// The second tuple element is discarded; only the port is used from here on.
var (resolvedDashboardPort, _) = RuntimeDashboardPortResolver.ResolveAvailablePort(dashboardPort);
// For example, a preferred port of 5080 that is already taken yields a different resolved port,
// and this yellow notice reports both numbers.
if (resolvedDashboardPort != dashboardPort)
{
    Console.ForegroundColor = ConsoleColor.Yellow;
    Console.WriteLine(
        $"[RUNTIME] Dashboard port {dashboardPort} is not available on this machine. " +
        $"Using port {resolvedDashboardPort} instead.");
    Console.ResetColor();
}

// The listen URL is built from the resolved port, not the preferred one.
var listenUrl = RuntimeNetworkHelper.BuildListenUrl(resolvedDashboardPort);
// The process environment variable is set to the same URL so that any code reading ASPNETCORE_URLS
// later sees the address actually in use.
Environment.SetEnvironmentVariable("ASPNETCORE_URLS", listenUrl);

// UseUrls binds Kestrel to the resolved URL directly, independent of the environment variable.
builder.WebHost.UseUrls(listenUrl);

// Resolves every on-disk location (database, logs, identity, session, memory vault) from the
// content root, configuration and manifests.
var dataPaths = RuntimeDataPaths.Resolve(contentRoot, builder.Configuration, manifest, bundleManifest);
// The double underscore is the .NET environment-variable form of the MemoryVault:DataDirectory
// key.
Environment.SetEnvironmentVariable("MemoryVault__DataDirectory", dataPaths.MemoryVaultDataDirectory);
// The memory vault provider is fixed to sqlite for the runtime.
Environment.SetEnvironmentVariable("MemoryVault__Provider", "sqlite");

if (OperatingSystem.IsWindows())
{
    // Runs only on Windows, before Serilog is configured, so the log directories' access rules are
    // in place before logging writes to them.
    WindowsLogDirectoryAcl.EnsureOperatorReadAccess(dataPaths);
}

// ---- Serilog early init ----
SerilogSetup.Configure(manifest, dataPaths, builder.Configuration);

// These console lines appear even if Serilog sinks fail, which helps when diagnosing a service
// that will not start.
Console.WriteLine($"[RUNTIME] Content root: {dataPaths.ContentRoot}");
Console.WriteLine($"[RUNTIME] Executable dir: {AppContext.BaseDirectory}");
// Lists every log directory the runtime can write to, joined with "; ".
Console.WriteLine(
    $"[RUNTIME] Log directory: {dataPaths.LogDirectory} (writable: {string.Join("; ", RuntimeLogPaths.ResolveWritableLogDirectories(dataPaths))})");

// Hands the host the static Serilog logger that SerilogSetup.Configure built just above; the order
// of these two calls matters.
builder.Host.UseSerilog();

// ---- Windows Service hosting ----
builder.Host.UseWindowsService(opts =>
{
    // The service control manager name is derived from the workflow name; for example, "My Flow
    // #2" becomes "dalsavik-my-flow-2".
    opts.ServiceName = SanitizeServiceName(manifest.WorkflowName);
});

// Linux systemd hosting (no-op on Windows)
builder.Host.UseSystemd();

// ============================================================
//  DI Container
// ============================================================

var endpointInfo = new RuntimeEndpointInfo
{
    PreferredDashboardPort = dashboardPort,
    DashboardPort = resolvedDashboardPort
};

// MVC controllers with views back the dashboard; the default route further down sends "/" to
// Dashboard/Index.
builder.Services.AddControllersWithViews();
// Swagger registration takes the bundle manifest; the matching middleware is added by
// UseRuntimeSwagger.
builder.Services.AddRuntimeSwagger(bundleManifest);

// ---- Manifest engine ----
var services = builder.Services;
// Kept as a short alias of builder.Configuration for the registrations that follow.
var configuration = builder.Configuration;

// Runtime:DbPath overrides the resolved path. This one database file is shared by the job, metric,
// variable, schedule, display and dashboard config stores.
var dbPath = configuration["Runtime:DbPath"] ?? dataPaths.DatabasePath;

services.AddSingleton(dataPaths);
services.AddSingleton(endpointInfo);
services.AddSingleton<RuntimeAgentGate>();
services.AddSingleton<RuntimeLogTailReader>();
// The heartbeat config is resolved from both manifests and configuration when first requested.
services.AddSingleton(sp => AgentHeartbeatConfig.Resolve(bundleManifest, manifest, sp.GetRequiredService<IConfiguration>()));
// The dashboard auth config is built on top of the heartbeat config, so resolving it also resolves
// the heartbeat config.
services.AddSingleton(sp => RuntimeDashboardAuthConfig.Resolve(sp.GetRequiredService<AgentHeartbeatConfig>(), sp.GetRequiredService<IConfiguration>()));
// The session store is constructed with the agent session path from the registered
// RuntimeDataPaths singleton.
services.AddSingleton(sp =>
    new AgentSessionStore(sp.GetRequiredService<RuntimeDataPaths>().AgentSessionPath));
services.AddSingleton<RuntimeInMemoryRateLimiter>();
services.AddSingleton<RuntimeAgentAuthService>();
// Named client with a 45-second timeout, resolved by name elsewhere for control-plane
// authentication calls.
services.AddHttpClient("ControlPlaneAuth", c => c.Timeout = TimeSpan.FromSeconds(45));
services.AddSingleton<RuntimeDashboardAuthService>();
services.AddSingleton<AgentLocalLogWriter>();
services.AddSingleton(manifest);
services.AddSingleton(bundleManifest);
services.AddSingleton<LicenseStatus>();
// Receives the resolved dashboard port from RuntimeEndpointInfo rather than the preferred one,
// together with configuration.
services.AddSingleton<RuntimeApprovalAlertConfig>(sp =>
    RuntimeApprovalAlertConfig.From(
        sp.GetRequiredService<IConfiguration>(),
        sp.GetRequiredService<RuntimeEndpointInfo>().DashboardPort));
services.AddSingleton<RuntimeApprovalAlertService>();
services.AddSingleton<RuntimeDashboardActionAuth>();
// One RuntimeWorkflowNotifier instance is registered first, and the two interface registrations
// below forward to it.
services.AddSingleton<RuntimeWorkflowNotifier>();
// Forwarding factories make IWorkflowNotifier and IExecutionNotifier resolve to that same
// singleton, not to two separate instances.
services.AddSingleton<IWorkflowNotifier>(sp => sp.GetRequiredService<RuntimeWorkflowNotifier>());
services.AddSingleton<IExecutionNotifier>(sp => sp.GetRequiredService<RuntimeWorkflowNotifier>());
services.AddSingleton<IMessageBus, InMemoryMessageBus>();
services.AddAllConnectorDefinitions();
// CanBus:ForceSimulation overrides the default, which forces simulation on any OS other than
// Linux. For example, on Windows with no key set, forceSimulation is true.
services.TryAddCanBusConnector(
    forceSimulation: configuration.GetValue<bool?>("CanBus:ForceSimulation")
        ?? !OperatingSystem.IsLinux(),
    enableSimulator: configuration.GetValue("CanBus:EnableSimulator", true),
    simulatedInterface: configuration["CanBus:SimulatedInterface"] ?? "vcan0");
// Optional connectors are named by assembly, extension type and method, so this host takes no
// compile-time reference to them.
services.TryAddOptionalConnector(
    "Dalsavik.Connector.Ldap",
    "Dalsavik.Connectors.Ldap.LdapConnectorServiceCollectionExtensions",
    "AddLdapConnector");
services.TryAddOptionalConnector(
    "Dalsavik.Connector.ActiveDirectory",
    "Dalsavik.Connectors.ActiveDirectory.ActiveDirectoryConnectorServiceCollectionExtensions",
    "AddActiveDirectoryConnector");
// Capability executors are registered as singletons, matching the singleton resolver and engine
// below.
services.AddAllCapabilityExecutors(ServiceLifetime.Singleton);
services.AddLoadedConnectorTriggers();

// The Lazy wrapper defers resolving IExecutionEngine until Value is first read, so a service can
// take the engine without resolving it at construction time.
services.AddSingleton(sp =>
    new Lazy<IExecutionEngine>(() => sp.GetRequiredService<IExecutionEngine>()));

// ---- Plugins ----
HashSet<string> loadedPluginConnectorIds;
// A throwaway console logger factory is used because the host's logging is not built yet; it is
// disposed at the end of this block.
using (var pluginLoggerFactory = LoggerFactory.Create(b => b.AddConsole()))
{
    var pluginLogger = pluginLoggerFactory.CreateLogger("RuntimePluginLoader");
    var customPluginDir = RuntimePaths.ResolveCustomPluginDirectory(contentRoot);

    // Plugin loading is skipped when the custom plugin directory is missing or has no DLL at its
    // top level; subfolders are not searched.
    if (!Directory.Exists(customPluginDir) || Directory.GetFiles(customPluginDir, "*.dll", SearchOption.TopDirectoryOnly).Length == 0)
    {
        // An empty set, case-insensitive like the connector ids it would otherwise hold.
        loadedPluginConnectorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
    else
    {
        // The built-in connector ids and executor keys are handed to the loader so plugins can be
        // checked against them.
        var builtInConnectorIdSet = ConnectorServiceCollectionExtensions.GetBuiltInConnectorIds();
        var builtInExecutorKeySet = ConnectorServiceCollectionExtensions.GetBuiltInExecutorKeys();

        loadedPluginConnectorIds = PluginLoader.LoadPlugins(
            services,
            customPluginDir,
            pluginLogger,
            builtInConnectorIdSet,
            builtInExecutorKeySet);
    }

    // Registered in both branches, so PluginConnectorIds can always be resolved, possibly holding
    // an empty set.
    services.AddSingleton(new PluginConnectorIds(loadedPluginConnectorIds));
}

// ---- Core engine infrastructure ----
services.AddSingleton<INodeRegistry, NodeRegistry>();

// Seed device instances from manifest
services.AddSingleton<IDeviceInstanceRegistry>(sp =>
{
    // This factory runs once, on first resolution of the registry, and seeds it from the primary
    // workflow's devices only.
    var registry = new InMemoryDeviceInstanceRegistry();
    foreach (var dev in manifest.Devices)
    {
        // Each device's configuration is copied so the injected keys below do not change the
        // manifest's own dictionaries.
        var devConfig = new Dictionary<string, object?>(dev.Configuration);

        // Inject top-level broker host if present
        if (!string.IsNullOrWhiteSpace(manifest.MqttBrokerHost))
        {
            // A top-level broker host fills in the host only for devices that declare none of their
            // own; the heartbeat broker host is set for every device.
            devConfig.TryAdd("host", manifest.MqttBrokerHost);
            devConfig["heartbeat:mqtt:host"] = manifest.MqttBrokerHost;
        }

        // The Z-Wave API URL is added only for devices whose connector id is "zwave"
        // (case-insensitive), and it overwrites any value already set.
        if (!string.IsNullOrWhiteSpace(manifest.ZWaveApiUrl) && dev.ConnectorId.Equals("zwave", StringComparison.OrdinalIgnoreCase))
        {
            devConfig["zwaveApiUrl"] = manifest.ZWaveApiUrl;
        }

        registry.Register(new DeviceInstance
        {
            DeviceInstanceId  = dev.DeviceInstanceId,
            ConnectorId       = dev.ConnectorId,
            DisplayName       = dev.DisplayName,
            Configuration     = devConfig,
            ProfileId         = dev.ProfileId,
            FirmwareAdapterId = dev.FirmwareAdapterId
        });
    }

    var logger = sp.GetRequiredService<ILogger<InMemoryDeviceInstanceRegistry>>();
    // Logs the manifest's device count, which equals the number registered above.
    logger.LogInformation("[Runtime] Seeded {Count} device(s) from manifest.", manifest.Devices.Count);

    return registry;
});

// Combines executors from the built-in catalog with every ICapabilityExecutor registered in the
// container, including those added by plugins.
services.AddSingleton<ICapabilityExecutorResolver>(sp =>
{
    var builtInCatalog = sp.GetRequiredService<BuiltInConnectorCatalog>();
    var builtInExecutors = builtInCatalog.GetExecutors(sp, true);
    var pluginExecutors  = sp.GetServices<ICapabilityExecutor>();
    var all = builtInExecutors.Concat(pluginExecutors);
    return new CapabilityExecutorResolver(all, sp.GetRequiredService<ILoggerFactory>());
});

// The concrete engine is registered once, and the interface forwards to it so both names share one
// instance.
services.AddSingleton<ExecutionEngine>();
services.AddSingleton<IExecutionEngine>(sp => sp.GetRequiredService<ExecutionEngine>());

// The diagnostic secret service is also audited at startup, after Build.
services.AddSingleton<IWorkflowSecretService, DiagnosticWorkflowSecretService>();
// Transient because the HTTP client factory creates a new handler instance for each handler
// pipeline it builds.
services.AddTransient<RuntimeHttpLoggingHandler>();
// Adds the logging handler to every HttpClient created by the factory, including the named
// ControlPlaneAuth and AgentHeartbeat clients.
services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler<RuntimeHttpLoggingHandler>());

services.AddSingleton<ISubWorkflowProvider, ManifestSubWorkflowProvider>();

// Job store backed by SQLite — survives restarts
services.AddSingleton<IJobStore>(_ => new SqliteRuntimeJobStore(dbPath));

// Metrics — batched SQLite persistence + optional reporting
services.AddSingleton(new MetricBufferOptions());
// Buffer and retention options use their default values; only reporting options are read from
// configuration.
services.AddSingleton(new MetricRetentionPolicy());
services.AddSingleton(sp =>
{
    // The defaults apply when the keys are absent: reporting on, every 60 seconds, at most 500
    // items or 512000 bytes per batch.
    var cfg = sp.GetRequiredService<IConfiguration>();
    return new MetricReportingOptions
    {
        Enabled      = cfg.GetValue("MetricsReporting:Enabled", true),
        IntervalSeconds = cfg.GetValue("MetricsReporting:IntervalSeconds", 60),
        MaxBatchSize = cfg.GetValue("MetricsReporting:MaxBatchSize", 500),
        MaxBatchBytes = cfg.GetValue("MetricsReporting:MaxBatchBytes", 512000),
    };
});
// The same MetricBuffer singleton is passed to the SQLite store below and used by the buffer
// hosted service.
services.AddSingleton<MetricBuffer>();
services.AddSingleton<IMetricStore>(sp =>
    new SqliteMetricStore(
        dbPath,
        sp.GetRequiredService<MetricBuffer>(),
        sp.GetService<ILogger<SqliteMetricStore>>()));
// One hosted service handles the batched buffer and the other enforces retention.
services.AddHostedService<MetricBufferHostedService>();
services.AddHostedService<MetricRetentionHostedService>();

// Variable store backed by SQLite — survives restarts, seeded from manifest
services.AddSingleton<IVariableStore>(sp =>
{
    // Seeds variables from every workflow in the bundle, not only the primary one.
    var varStore = new SqliteRuntimeVariableStore(dbPath);

    // Seed manifest variables, one per workflow and key
    var manifestVars = bundleManifest.Workflows
        .SelectMany(w => w.Variables)
        .GroupBy(v => (v.WorkflowId, v.Key))
        .Select(g => g.First())
        .ToList();

    // Duplicates keep the first occurrence in workflow order; for example, two entries for the
    // same workflow id and key "limit" seed only the first value.
    foreach (var v in manifestVars)
    {
        // The DI factory is synchronous, so the async write is waited on; this runs once, on first
        // resolution of the store.
        varStore.SetAsync(v.WorkflowId, v.Key, v.Value).GetAwaiter().GetResult();
    }

    var varLogger = sp.GetRequiredService<ILogger<SqliteRuntimeVariableStore>>();
    varLogger.LogInformation("[Runtime] Seeded {Count} variable(s) from manifest.", manifestVars.Count);

    return varStore;
});

// Schedule store backed by SQLite — survives restarts; dashboard overlay
services.AddSingleton<IWorkflowScheduleStore>(sp =>
    new SqliteRuntimeScheduleStore(dbPath, sp.GetRequiredService<ILogger<SqliteRuntimeScheduleStore>>()));
// Display and dashboard configuration share the runtime database file.
services.AddSingleton(_ => new DisplayConfigStore(dbPath));
services.AddSingleton(_ => new DashboardConfigStore(dbPath));
services.AddSingleton<RuntimeDashboardConfigService>();
services.AddSingleton<RuntimeIngressStatus>();
services.AddSingleton<WorkflowSettingsCatalogBuilder>();
services.AddSingleton<RuntimeConnectionsService>();
// Ordering needs both the bundle manifest and the execution engine, so resolving it also builds
// the engine.
services.AddSingleton(sp =>
    new WorkflowComponentOrdering(
        sp.GetRequiredService<RuntimeBundleManifest>(),
        sp.GetRequiredService<IExecutionEngine>()));
services.AddSingleton<RuntimeVariableCatalogBuilder>();
services.AddSingleton<RuntimeDashboardScheduleService>();

// Heartbeat adapters are looked up through this registry by the health monitor.
services.AddSingleton<IHeartbeatAdapterRegistry, HeartbeatAdapterRegistry>();
// The monitor is registered once and exposed as IDeviceHealthMonitor and as a hosted service
// through forwarding factories, so all three share one instance.
services.AddSingleton<RuntimeDeviceHealthMonitor>();
services.AddSingleton<IDeviceHealthMonitor>(sp => sp.GetRequiredService<RuntimeDeviceHealthMonitor>());
services.AddHostedService(sp => sp.GetRequiredService<RuntimeDeviceHealthMonitor>());

services.AddSingleton<IStripeTriggerConfigProvider, ManifestStripeTriggerConfigProvider>();
// The trigger, approval-timeout and scheduler services start with the host in registration order.
services.AddHostedService<RuntimeTriggerService>();
services.AddHostedService<ApprovalTimeoutService>();
services.AddHostedService<RuntimeSchedulerService>();
// The webhook listener is registered only if some workflow's trigger type id equals
// "WebhookTrigger" exactly; the comparison is case-sensitive.
if (bundleManifest.Workflows.Any(wf => wf.TriggerTypeId == "WebhookTrigger"))
{
    services.AddHostedService<RuntimeWebhookListener>();
}

// ---- Agent identity — scoped to this runtime content instance ----
var agentIdentity = AgentIdentity.Load(dataPaths.AgentIdentityPath);
// The identity is loaded once, before Build, and the same instance feeds MQTT ingress and the
// metric context.
services.AddSingleton(agentIdentity);
// Metrics are tagged with this agent's id.
services.AddSingleton(new MetricAgentContext { AgentId = agentIdentity.AgentId });

// ---- Runtime-level dashboard services ----
services.AddSingleton<RuntimeDashboardService>();

// ---- Event ingress (external systems) ----
services.AddSingleton<EventIngressAuth>();
// Routes events coming from external systems; ingress requests are checked by EventIngressAuth.
services.AddSingleton<IEventRouter, RuntimeEventRouter>();
// MQTT ingress settings come from the bundle, the agent identity and configuration.
services.AddSingleton(sp => MqttIngressConfig.Resolve(
    bundleManifest,
    sp.GetRequiredService<AgentIdentity>(),
    sp.GetRequiredService<IConfiguration>()));
// File-watch ingress settings come from the bundle and configuration.
services.AddSingleton(sp => FileWatchIngressConfig.Resolve(
    bundleManifest,
    sp.GetRequiredService<IConfiguration>()));
services.AddSingleton<RuntimeMqttLocalCommandHandler>();
// Both ingress services start with the host; whether they act depends on the Enabled flags logged
// after Build.
services.AddHostedService<RuntimeMqttIngressService>();
services.AddHostedService<RuntimeFileWatchIngressService>();

// ---- Agent heartbeat ----
services.AddHttpClient("AgentHeartbeat", c => c.Timeout = TimeSpan.FromSeconds(20));
// Heartbeats use the named AgentHeartbeat client with a 20-second timeout.
services.AddHostedService<AgentHeartbeatService>();
services.AddHostedService<AgentMetricsReportingService>();

// ============================================================
//  Build
// ============================================================
var app = builder.Build();

// Added first, so request logging wraps everything later in the pipeline, including the exception
// handler.
app.UseMiddleware<RuntimeRequestLoggingMiddleware>();

// Unhandled exceptions become a plain-text 500 response; details go only to the log, never to the
// client.
app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    // The feature can be missing, so a null error still produces the 500 response, just without a
    // log entry.
    var exception = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
    if (exception is not null)
    {
        var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
        logger.LogError(
            exception,
            "[FATAL] Unhandled exception on {Method} {Path}",
            context.Request.Method,
            context.Request.Path);
    }

    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    await context.Response.WriteAsync("Internal server error.");
}));

// Resolved from the built provider, so it writes through Serilog like the rest of the host.
var logger        = app.Services.GetRequiredService<ILogger<Program>>();

RuntimeStartupDiagnostics.LogManifestLoad(contentRoot, bundleManifest, logger);
// Given the data-paths content root rather than the raw content root used on the line above.
RuntimeStartupDiagnostics.TryDecryptManifestPreview(dataPaths.ContentRoot, logger);

// Runs before RunAsync, so the dashboard overlay is seeded from the export before any request can
// read it.
app.Services.GetRequiredService<RuntimeDashboardConfigService>().SeedOverlayFromExportIfEmpty();

// The pattern match succeeds only while the registered secret service is the diagnostic one; each
// workflow graph is then audited with the label "startup:" plus the workflow name.
if (app.Services.GetRequiredService<IWorkflowSecretService>() is DiagnosticWorkflowSecretService graphSecretAudit)
{
    foreach (var auditWorkflow in bundleManifest.Workflows)
    {
        graphSecretAudit.AuditGraph(auditWorkflow.GraphJson, "startup:" + auditWorkflow.WorkflowName);
    }
}

// Repeats the earlier console notice through the logger so it also reaches the log files.
if (endpointInfo.UsedFallback)
{
    logger.LogWarning(
        "Dashboard port {Preferred} was unavailable; listening on {Resolved} instead.",
        endpointInfo.PreferredDashboardPort,
        endpointInfo.DashboardPort);
}

if (bundleManifest.IsMultiWorkflow)
{
    logger.LogInformation("Dalsavik Runtime starting. Bundle='{Name}' ({Count} workflows) ExportedAt={ExportedAt:O}  Dashboard={Url}",
        bundleManifest.BundleName, bundleManifest.Workflows.Count,
        bundleManifest.ExportedAt, listenUrl);
}
else
{
    logger.LogInformation("Dalsavik Runtime starting. Workflow='{Name}' (Id={Id}) ExportedAt={ExportedAt:O}  Dashboard={Url}",
        manifest.WorkflowName, manifest.WorkflowId,
        manifest.ExportedAt, listenUrl);
}

// A bundle-level monitoring target takes precedence over the primary workflow's; only "cloud", in
// any case, turns on this logging.
var monitoringTarget = bundleManifest.MonitoringTarget ?? manifest.MonitoringTarget;
if (string.Equals(monitoringTarget, "cloud", StringComparison.OrdinalIgnoreCase))
{
    // ---- Log where heartbeat is going ----
    var hbConfig    = AgentHeartbeatConfig.Resolve(bundleManifest, manifest, builder.Configuration);
    // This resolves the heartbeat config again from builder configuration rather than from the
    // container, only to log its target.
    var hbTarget    = hbConfig.ControlPlaneUrl ?? "(not set)";
    // HasSession reports whether this agent has already been paired.
    var sessionStore = app.Services.GetRequiredService<AgentSessionStore>();
    logger.LogInformation("Cloud monitoring enabled — heartbeat target: {Url}, paired: {Paired}, agent logs: {LogPath}",
        hbTarget, sessionStore.HasSession, Path.Combine(dataPaths.LogDirectory, "agent-heartbeat.log"));
    logger.LogInformation("Agent log files — heartbeat: {HeartbeatLog}, daily: {DailyLog}, info: {InfoFile}",
        Path.Combine(dataPaths.LogDirectory, "agent-heartbeat.log"),
        RuntimeLogPaths.TodayFilePath(dataPaths.LogDirectory, "agent"),
        Path.Combine(dataPaths.LogDirectory, "agent-info.txt"));
}

// Logs the event ingress endpoint separately because it works whether or not heartbeats run.
logger.LogInformation("Event ingress at {Url}/api/agent/event (independent from heartbeat).", listenUrl.TrimEnd('/'));

var authAccessConfig = app.Services.GetRequiredService<RuntimeDashboardAuthConfig>();
// The control plane is labelled "cloud" or "on-prem" from IsCloud.
if (authAccessConfig.Enabled)
{
    logger.LogInformation(
        "Dashboard login enabled — control plane: {Url} ({Target}). Pair at /pair if heartbeats are not yet linked.",
        authAccessConfig.ControlPlaneUrl,
        authAccessConfig.IsCloud ? "cloud" : "on-prem");
}

// Written after the port is final, so the file holds the address actually in use.
WriteDashboardUrlFile(dataPaths.LogDirectory, endpointInfo, authAccessConfig, logger);

// Only the log message depends on Runtime:SwaggerEnabled, which defaults to true; the Swagger
// middleware itself is added by UseRuntimeSwagger.
if (builder.Configuration.GetValue("Runtime:SwaggerEnabled", true))
{
    logger.LogInformation(
        "Swagger UI at {Url}/swagger — try Event Ingress endpoints with X-Agent-Token.",
        listenUrl.TrimEnd('/'));
}

var mqttIngressConfig = app.Services.GetRequiredService<MqttIngressConfig>();
// Logs the broker address and the comma-joined subscribed topics when MQTT ingress is on.
if (mqttIngressConfig.Enabled)
{
    logger.LogInformation(
        "[MqttIngress] Broker {Host}:{Port} — topics: {Topics}",
        mqttIngressConfig.Host,
        mqttIngressConfig.Port,
        string.Join(", ", mqttIngressConfig.SubscribeTopics));
}

var fileWatchIngressConfig = app.Services.GetRequiredService<FileWatchIngressConfig>();
// Logs the number of file-watch routes when that ingress is on.
if (fileWatchIngressConfig.Enabled)
{
    logger.LogInformation(
        "[FileWatchIngress] Watching {Count} path(s).",
        fileWatchIngressConfig.Routes.Count);
}

// Static files are served before routing and the auth middleware, so they short-circuit without a
// dashboard login.
app.UseStaticFiles();
app.UseRouting();
// Placed after UseRouting so the auth middleware runs with the matched endpoint already selected.
app.UseMiddleware<RuntimeDashboardAuthMiddleware>();
app.UseRuntimeSwagger();
app.MapControllers();
// Maps the Stripe webhook endpoint at /webhooks/stripe, as the log line further down reports.
StripeWebhookEndpoint.Map(app);
// Forms pass the dashboard login; a form with requireAuth asks it here (open while login is off).
FormEndpoints.Map(app, http => !http.RequestServices.GetRequiredService<RuntimeDashboardAuthService>().IsEnabled
    || http.Items.ContainsKey("RuntimeDashboardUserSession"));
// "/" with no controller or action goes to Dashboard/Index.
app.MapControllerRoute(
    name:    "default",
    pattern: "{controller=Dashboard}/{action=Index}/{id?}");

// Only logs the Stripe route, and only if a workflow uses the "stripe.webhookEvent" trigger.
if (bundleManifest.Workflows.Any(wf => wf.TriggerTypeId == "stripe.webhookEvent"))
{
    logger.LogInformation("Stripe webhook endpoint at {Url}{Route}", listenUrl.TrimEnd('/'), "/webhooks/stripe");
}

// Blocks until the host stops, whether through the service control manager, systemd or Ctrl+C.
await app.RunAsync();
// Flushes buffered Serilog sinks so the last entries are not lost on exit.
await Log.CloseAndFlushAsync();
return 0;

static void ApplyListenUrlsFromEnvironment(int dashboardPort)
{
    if (!OperatingSystem.IsWindows())
    {
        return;
    }

    var currentUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
    if (string.IsNullOrWhiteSpace(currentUrls))
    {
        return;
    }

    if (currentUrls.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
        || currentUrls.Contains("localhost", StringComparison.OrdinalIgnoreCase)
        || currentUrls.Contains("0.0.0.0", StringComparison.OrdinalIgnoreCase))
    {
        return;
    }

    if (currentUrls.Contains("://+:", StringComparison.Ordinal)
        || currentUrls.Contains("://*:", StringComparison.Ordinal))
    {
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", $"http://0.0.0.0:{dashboardPort}");
    }
}

// Write a simple URL file into the log directory so operators know where to navigate.
static void WriteDashboardUrlFile(
    string logDirectory,
    RuntimeEndpointInfo endpoints,
    RuntimeDashboardAuthConfig auth,
    Microsoft.Extensions.Logging.ILogger logger)
{
    try
    {
        Directory.CreateDirectory(logDirectory);
        // With login enabled, the URL opens the login page in first-run mode; otherwise it opens
        // the dashboard root.
        var path = auth.Enabled ? "/login?firstRun=1" : "/";
        var url = $"http://127.0.0.1:{endpoints.DashboardPort}{path}";
        var target = Path.Combine(logDirectory, "dashboard.url");
        File.WriteAllText(target, url);
        logger.LogInformation("Dashboard login URL written to {Path}", target);

        RefreshDashboardAccessArtifacts(logDirectory, url, logger);
    }
    catch (Exception ex)
    {
        // Failure is logged only at Debug level and never stops startup.
        logger.LogDebug(ex, "Could not write dashboard.url file.");
    }
}

// Rewrites shortcut files next to the log directory. For example, log directory C:\pkg\svc\logs
// gives a service package root of C:\pkg\svc and a package root of C:\pkg.
static void RefreshDashboardAccessArtifacts(
    string logDirectory,
    string url,
    Microsoft.Extensions.Logging.ILogger logger)
{
    try
    {
        var servicePackageRoot = Directory.GetParent(logDirectory)?.FullName;
        var packageRoot = servicePackageRoot is null ? null : Directory.GetParent(servicePackageRoot)?.FullName;
        var internetShortcutBody = DashboardAccessArtifacts.BuildInternetShortcut(url);
        // The package root is handled first; either entry may be null when the log directory has
        // no parent.
        var roots = new[] { packageRoot, servicePackageRoot };

        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            // Each root has its own try, so a failure in one still lets the other be refreshed.
            try
            {
                // Only the top level of each root is searched; every .url file there except
                // dashboard.url gets the internet shortcut body.
                foreach (var existing in Directory.EnumerateFiles(root, "*.url"))
                {
                    var fileName = Path.GetFileName(existing);
                    if (fileName.Equals("dashboard.url", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    File.WriteAllText(existing, internetShortcutBody);
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not refresh package dashboard shortcuts in {Dir}", root);
            }
        }

        // Listing files name helper paths one per line; the second candidate exists only when a
        // package root was found.
        var shortcutListingCandidates = new[]
        {
            Path.Combine(logDirectory, "dashboard-shortcuts.txt"),
            packageRoot is null ? null : Path.Combine(packageRoot, "logs", "dashboard-shortcuts.txt")
        };

        foreach (var listingPath in shortcutListingCandidates)
        {
            if (string.IsNullOrWhiteSpace(listingPath) || !File.Exists(listingPath))
            {
                continue;
            }

            foreach (var line in File.ReadAllLines(listingPath))
            {
                var trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                // Each listed path has its own try, so one bad path does not stop the rest.
                try
                {
                    var fileName = Path.GetFileName(trimmed);
                    if (fileName.Equals("dashboard.url", StringComparison.OrdinalIgnoreCase)
                        || fileName.EndsWith(
                            ".dashboard.url",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Files named dashboard.url or ending in .dashboard.url get the bare URL,
                        // matching the file written in the log directory.
                        File.WriteAllText(trimmed, url);
                    }
                    else if (fileName.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                    {
                        // Other .url files get the internet shortcut body; paths with any other
                        // extension are left alone.
                        File.WriteAllText(trimmed, internetShortcutBody);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Could not refresh dashboard access helper {Path}", trimmed);
                }
            }
        }
    }
    catch (Exception ex)
    {
        logger.LogDebug(ex, "Could not refresh dashboard access helpers.");
    }
}

// Keeps letters, digits and hyphens, turns spaces into hyphens, drops everything else, trims edge
// hyphens and lowercases the result. For example, "My Flow #2" becomes "dalsavik-my-flow-2".
// Consecutive spaces remain as repeated hyphens, so "A  B" becomes "dalsavik-a--b".
static string SanitizeServiceName(string name)
{
    var sb = new System.Text.StringBuilder();
    foreach (var c in name)
    {
        // IsLetterOrDigit is Unicode-aware, so accented letters are kept; tabs and other non-space
        // whitespace are dropped rather than turned into hyphens.
        if (char.IsLetterOrDigit(c) || c == '-') sb.Append(c);
        else if (c == ' ') sb.Append('-');
    }

    // Trim removes only leading and trailing hyphens; inner runs, including ones that were already
    // in the name, stay.
    var sanitized = sb.ToString().Trim('-');
    // A name with no usable characters falls back to "dalsavik-runtime".
    return string.IsNullOrEmpty(sanitized) ? "dalsavik-runtime" : "dalsavik-" + sanitized.ToLowerInvariant();
}
