/*
 * Turns an export request (either a single ExportManifest or a BundleManifest) plus host
 * configuration into the runtime appsettings values written into the package. Both paths do the
 * same steps. They normalize the control-plane URL against the configured public base, add a cloud
 * auth URL only when a configured admin base differs from that control plane, and fill a
 * RuntimeExportedAppsettings. The five-argument overloads first call the three-argument ones. They
 * then resolve the memory-vault Ollama mode from the already-resolved URLs and copy everything
 * into a new instance with those fields added. Every member is static and no state is kept between
 * calls.
 */
using Microsoft.Extensions.Configuration;
using System;
using Dalsavik.Core;
using System.Collections.Generic;
using System.Linq;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Builds effective OEM <c>appsettings.json</c> overrides from export request settings.
/// Single-workflow exports read the manifest; bundles read <see cref="BundleManifest"/> SSOT.
/// </summary>
public static class ExportRuntimeAppsettingsResolver
{
    /// <summary>
    /// Approval support decides two things: whether a public dashboard URL is built, and whether
    /// the agent token is reused as the dashboard action token. Approval alerts always start
    /// disabled here.
    /// </summary>
    public static RuntimeExportedAppsettings ResolveForManifest(
        IConfiguration config,
        ExportManifest manifest,
        bool includeApprovalSupport)
    {
        var dashboardUrl = includeApprovalSupport
            ? BuildPublicDashboardUrl(manifest.ControlPlaneUrl, manifest.DashboardPort)
            : null;

        // The fallback base prefers Authentication:PublicBaseUrl over Cloud:BaseUrl. If
        // normalization yields null, the raw manifest URL is kept as it stands.
        var canonicalControlPlane = DalsavikPublicOrigin.NormalizeControlPlaneBase(
                                        manifest.ControlPlaneUrl,
                                        config["Authentication:PublicBaseUrl"] ?? config["Cloud:BaseUrl"])
                                    ?? manifest.ControlPlaneUrl;
        // Dashboard auth is on whenever any non-blank control-plane URL survives, so a blank
        // manifest URL that also fails normalization turns it off.
        var dashboardAuthEnabled = !string.IsNullOrWhiteSpace(canonicalControlPlane);

        var cloudAuthUrl = ResolveCloudAuthUrl(config, manifest.MonitoringTarget, canonicalControlPlane);

        return new RuntimeExportedAppsettings
        {
            ControlPlaneUrl = canonicalControlPlane,
            CloudAuthUrl = cloudAuthUrl,
            AgentToken = manifest.AgentToken,
            MonitoringTarget = manifest.MonitoringTarget,
            MqttBrokerHost = manifest.MqttBrokerHost,
            MqttBrokerPort = manifest.MqttBrokerPort,
            DashboardAuthEnabled = dashboardAuthEnabled,
            IncludeApprovalSupport = includeApprovalSupport,
            DashboardActionToken = includeApprovalSupport ? manifest.AgentToken : null,
            ApprovalAlertsEnabled = false,
            ApprovalAlertsPublicDashboardUrl = dashboardUrl
        };
    }

    /// <summary>
    /// The base settings must be resolved first, because their CloudAuthUrl and ControlPlaneUrl are
    /// the last fallbacks for the memory-vault landing URL.
    /// </summary>
    public static RuntimeExportedAppsettings ResolveForManifest(
        IConfiguration config,
        ExportManifest manifest,
        bool includeApprovalSupport,
        string? memoryVaultOllamaMode,
        string? memoryVaultOllamaUrl)
    {
        var baseSettings = ResolveForManifest(config, manifest, includeApprovalSupport);
        var mv = ResolveMemoryVaultOllama(
            config,
            memoryVaultOllamaMode,
            memoryVaultOllamaUrl,
            baseSettings.CloudAuthUrl,
            baseSettings.ControlPlaneUrl);

        return WithMemoryVault(baseSettings, mv);
    }

    /// <summary>
    /// Repeats ResolveForManifest step for step, reading the same fields from the bundle instead. A
    /// change to either body needs the same change in the other to keep both export kinds
    /// consistent.
    /// </summary>
    public static RuntimeExportedAppsettings ResolveForBundle(
        IConfiguration config,
        BundleManifest bundle,
        bool includeApprovalSupport)
    {
        var dashboardUrl = includeApprovalSupport
            ? BuildPublicDashboardUrl(bundle.ControlPlaneUrl, bundle.DashboardPort)
            : null;

        var canonicalControlPlane = DalsavikPublicOrigin.NormalizeControlPlaneBase(
                                        bundle.ControlPlaneUrl,
                                        config["Authentication:PublicBaseUrl"] ?? config["Cloud:BaseUrl"])
                                    ?? bundle.ControlPlaneUrl;
        var dashboardAuthEnabled = !string.IsNullOrWhiteSpace(canonicalControlPlane);

        var cloudAuthUrl = ResolveCloudAuthUrl(config, bundle.MonitoringTarget, canonicalControlPlane);

        return new RuntimeExportedAppsettings
        {
            ControlPlaneUrl = canonicalControlPlane,
            CloudAuthUrl = cloudAuthUrl,
            AgentToken = bundle.AgentToken,
            MonitoringTarget = bundle.MonitoringTarget,
            MqttBrokerHost = bundle.MqttBrokerHost,
            MqttBrokerPort = bundle.MqttBrokerPort,
            DashboardAuthEnabled = dashboardAuthEnabled,
            IncludeApprovalSupport = includeApprovalSupport,
            DashboardActionToken = includeApprovalSupport ? bundle.AgentToken : null,
            ApprovalAlertsEnabled = false,
            ApprovalAlertsPublicDashboardUrl = dashboardUrl
        };
    }

    public static RuntimeExportedAppsettings ResolveForBundle(
        IConfiguration config,
        BundleManifest bundle,
        bool includeApprovalSupport,
        string? memoryVaultOllamaMode,
        string? memoryVaultOllamaUrl)
    {
        var baseSettings = ResolveForBundle(config, bundle, includeApprovalSupport);
        var mv = ResolveMemoryVaultOllama(
            config,
            memoryVaultOllamaMode,
            memoryVaultOllamaUrl,
            baseSettings.CloudAuthUrl,
            baseSettings.ControlPlaneUrl);

        return WithMemoryVault(baseSettings, mv);
    }

    /// <summary>
    /// Builds a new instance instead of changing baseSettings. Any property added to
    /// RuntimeExportedAppsettings must also be copied here, or the memory-vault overloads drop it.
    /// The webhook fields are never set by the base resolvers, so they carry whatever defaults the
    /// type gives them.
    /// </summary>
    private static RuntimeExportedAppsettings WithMemoryVault(
        RuntimeExportedAppsettings baseSettings,
        MemoryVaultOllamaExport mv) =>
        new()
        {
            ControlPlaneUrl = baseSettings.ControlPlaneUrl,
            CloudAuthUrl = baseSettings.CloudAuthUrl,
            AgentToken = baseSettings.AgentToken,
            MonitoringTarget = baseSettings.MonitoringTarget,
            MqttBrokerHost = baseSettings.MqttBrokerHost,
            MqttBrokerPort = baseSettings.MqttBrokerPort,
            DashboardAuthEnabled = baseSettings.DashboardAuthEnabled,
            IncludeApprovalSupport = baseSettings.IncludeApprovalSupport,
            DashboardActionToken = baseSettings.DashboardActionToken,
            ApprovalAlertsEnabled = baseSettings.ApprovalAlertsEnabled,
            ApprovalAlertsWebhookUrl = baseSettings.ApprovalAlertsWebhookUrl,
            ApprovalAlertsWebhookPlatform = baseSettings.ApprovalAlertsWebhookPlatform,
            ApprovalAlertsPublicDashboardUrl = baseSettings.ApprovalAlertsPublicDashboardUrl,
            MemoryVaultOllamaMode = mv.Mode,
            MemoryVaultOllamaBaseUrl = mv.OllamaBaseUrl,
            MemoryVaultSearchOnly = mv.SearchOnly,
            MemoryVaultLandingOllamaUrl = mv.LandingOllamaUrl
        };

    /// <summary>
    /// A blank requested mode becomes "agentLocal". Other values are trimmed but keep their case
    /// until the switch lowercases them.
    /// </summary>
    private static MemoryVaultOllamaExport ResolveMemoryVaultOllama(
        IConfiguration config,
        string? requestMode,
        string? requestUrl,
        string? cloudAuthUrl,
        string? controlPlaneUrl)
    {
        var mode = string.IsNullOrWhiteSpace(requestMode)
            ? "agentLocal"
            : requestMode.Trim();

        // The preference order here is Cloud:BaseUrl first, then Authentication:PublicBaseUrl,
        // which is reversed from the control-plane fallback. After those come the resolved cloud
        // auth and control-plane URLs, with no second base passed. If normalization returns null,
        // the raw cloud auth URL and then the raw control-plane URL are used.
        var landingBase = DalsavikPublicOrigin.NormalizeControlPlaneBase(
                              config["Cloud:BaseUrl"]
                              ?? config["Authentication:PublicBaseUrl"]
                              ?? cloudAuthUrl
                              ?? controlPlaneUrl,
                              null)
                          ?? cloudAuthUrl ?? controlPlaneUrl;
        // A trailing slash on the base is removed before "/api/ollama" is appended, so the result
        // never contains a double slash.
        var landingUrl = string.IsNullOrWhiteSpace(landingBase)
            ? null
            : landingBase.Trim().TrimEnd('/') + "/api/ollama";

        // Matching ignores case. "search" and "searchonly" both map to the canonical "searchOnly",
        // which has no base URL. "custom" with a blank URL falls through to the default, as does
        // any unknown mode: agentLocal pointing at the local Ollama default port. For "landing",
        // both URLs come from the landing endpoint, falling back to the trimmed request URL; that
        // fallback is not trailing-slash trimmed.
        return mode.ToLowerInvariant() switch
        {
            "landing" => new MemoryVaultOllamaExport(
                "landing",
                landingUrl ?? requestUrl?.Trim(),
                false,
                landingUrl ?? requestUrl?.Trim()),
            "custom" when !string.IsNullOrWhiteSpace(requestUrl) => new MemoryVaultOllamaExport(
                "custom",
                requestUrl.Trim().TrimEnd('/'),
                false,
                landingUrl),
            "searchonly" or "search" => new MemoryVaultOllamaExport(
                "searchOnly",
                null,
                true,
                landingUrl),
            _ => new MemoryVaultOllamaExport(
                "agentLocal",
                "http://127.0.0.1:11434",
                false,
                landingUrl)
        };
    }

    /// <summary>
    /// Returns null in three cases: the target is "cloud" (ignoring case), no admin base is
    /// configured, or the admin base equals the normalized control plane. A separate auth URL is
    /// emitted only when it points somewhere else.
    /// </summary>
    private static string? ResolveCloudAuthUrl(
        IConfiguration config,
        string? monitoringTarget,
        string? controlPlaneUrl)
    {
        if (string.Equals(monitoringTarget, "cloud", StringComparison.OrdinalIgnoreCase))
            return null;

        // The admin base prefers Cloud:ControlPlaneUrl over Cloud:BaseUrl.
        var adminBase = DalsavikPublicOrigin.NormalizeControlPlaneBase(
            config["Cloud:ControlPlaneUrl"] ?? config["Cloud:BaseUrl"],
            config["Authentication:PublicBaseUrl"] ?? config["Cloud:BaseUrl"]);

        if (string.IsNullOrWhiteSpace(adminBase))
            return null;

        // The fallback trims whitespace and a trailing slash, and the comparison ignores case.
        // That way a control-plane URL differing from the admin base only by a trailing slash or
        // casing still counts as the same.
        var canonicalControlPlane = DalsavikPublicOrigin.NormalizeControlPlaneBase(controlPlaneUrl, null)
                                    ?? controlPlaneUrl?.Trim().TrimEnd('/');

        if (!string.IsNullOrWhiteSpace(canonicalControlPlane)
            && string.Equals(adminBase, canonicalControlPlane, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return adminBase;
    }

    /// <summary>
    /// An explicit request always wins, including false. Only a null request defers to the security
    /// scanner's reading of the export warnings.
    /// </summary>
    public static bool ResolveIncludeApprovalSupport(
        bool? requested,
        IEnumerable<string> exportWarnings)
    {
        return requested ?? ExportGraphSecurityScanner.ManifestRequiresApprovalSupport(exportWarnings);
    }

    /// <summary>
    /// Ports outside 1024–65535 are replaced with 9090; for example, 80 becomes 9090 while 8080 is
    /// kept. The scheme is always http.
    /// </summary>
    public static string BuildPublicDashboardUrl(string controlPlaneUrl, int dashboardPort)
    {
        if (dashboardPort is < 1024 or > 65535)
            dashboardPort = 9090;

        var host = ResolveDashboardHost(controlPlaneUrl);
        return $"http://{host}:{dashboardPort}";
    }

    /// <summary>
    /// Host choice runs in order. First comes the control-plane host, if the URL parses as absolute
    /// and is not loopback. Next is the machine's LAN address, if that is not loopback. Last comes
    /// 127.0.0.1.
    /// </summary>
    private static string ResolveDashboardHost(string controlPlaneUrl)
    {
        if (!string.IsNullOrWhiteSpace(controlPlaneUrl)
            && Uri.TryCreate(controlPlaneUrl.Trim(), UriKind.Absolute, out var uri)
            && !IsLoopbackHost(uri.Host))
        {
            return uri.Host;
        }

        var lan = ControlPlaneUrlResolver.GetLanIpAddress();
        if (!IsLoopbackHost(lan))
            return lan;

        return "127.0.0.1";
    }

    /// <summary>
    /// Only these three literal forms count as loopback, and only "localhost" is compared ignoring
    /// case. Any other address is treated as reachable.
    /// </summary>
    private static bool IsLoopbackHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host == "127.0.0.1"
        || host == "::1";

    /// <summary>
    /// The landing URL is carried separately from the base URL, so the agentLocal, custom and
    /// searchOnly modes still expose the landing endpoint.
    /// </summary>
    private sealed record MemoryVaultOllamaExport(
        string Mode,
        string? OllamaBaseUrl,
        bool SearchOnly,
        string? LandingOllamaUrl);
}
