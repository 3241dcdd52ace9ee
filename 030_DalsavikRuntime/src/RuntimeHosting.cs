using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.OpenApi.Models;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime;

/// <summary>Resolves the folder that holds the manifest and plugins.</summary>
public static class RuntimePaths
{
    /// <summary>
    /// <c>--manifest &lt;path&gt;</c> (as the install scripts pass it) gives the manifest's folder;
    /// otherwise the first of the working directory, the base directory or the parent of <c>bin/</c>
    /// that holds a manifest; otherwise the working directory.
    /// </summary>
    public static string ResolveContentRoot(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            string? value = null;
            // Both "--manifest <path>" and "--manifest=<path>" are accepted. A final "--manifest"
            // with no value, or a blank value, is skipped and the scan goes on.
            if (args[i].Equals("--manifest", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                value = args[i + 1];
            else if (args[i].StartsWith("--manifest=", StringComparison.OrdinalIgnoreCase))
                value = args[i]["--manifest=".Length..];
            if (string.IsNullOrWhiteSpace(value)) continue;
            // Surrounding quotes are dropped, and a relative path resolves against the working
            // directory.
            var full = Path.GetFullPath(value.Trim('"'));
            // An existing folder is used as is. Anything else is taken as a file path and its
            // parent folder is returned, whether or not the file exists.
            return Directory.Exists(full) ? full : Path.GetDirectoryName(full)!;
        }

        var baseDir = Path.GetFullPath(AppContext.BaseDirectory);
        // Order decides: working directory, then base directory, then the folder above a base
        // directory named bin. The trailing separator is trimmed first, because otherwise the last
        // segment reads as empty.
        var candidates = new[]
        {
            Directory.GetCurrentDirectory(),
            baseDir,
            Path.GetFileName(baseDir.TrimEnd(Path.DirectorySeparatorChar)).Equals("bin", StringComparison.OrdinalIgnoreCase)
                ? Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar))?.FullName
                : null,
        };
        foreach (var dir in candidates)
        {
            if (dir is null) continue;
            if (HasManifest(dir)) return dir;
        }
        return Directory.GetCurrentDirectory();
    }

    private static bool HasManifest(string dir) =>
        new[] { RuntimeBundleManifest.BundlePackageFileName, RuntimeManifest.PackageFileName }
            .Any(f => File.Exists(Path.Combine(dir, f)) || File.Exists(Path.Combine(dir, "config", f)));

    public static string ResolveCustomPluginDirectory(string contentRoot) =>
        Path.Combine(contentRoot, "plugins", "custom");
}

/// <summary>Listen and dashboard URLs for the dashboard port.</summary>
public static class RuntimeNetworkHelper
{
    public static string BuildListenUrl(int port) => $"http://0.0.0.0:{port}";

    public static string BuildDashboardUrl(int port) => $"http://{GetLanIpAddress()}:{port}";

    public static string BuildLocalDashboardUrl(int port) => $"http://127.0.0.1:{port}";

    /// <summary>First IPv4 address of an interface that is up and not loopback; else 127.0.0.1.</summary>
    private static string GetLanIpAddress()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                // Only IPv4 addresses count, and interfaces are tried in the order the OS lists
                // them, so with several adapters the first one that is up wins.
                var addr = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a.Address));
                if (addr != null) return addr.Address.ToString();
            }
        }
        catch (NetworkInformationException) { }
        return "127.0.0.1";
    }
}

/// <summary>Gives local users read access to the log folder (Windows only).</summary>
public static class WindowsLogDirectoryAcl
{
    public static void EnsureOperatorReadAccess(RuntimeDataPaths paths)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var dir = new DirectoryInfo(paths.LogDirectory);
            // A log folder that does not exist yet is left alone, not created.
            if (!dir.Exists) return;
            var security = dir.GetAccessControl();
            // The rule is added beside the existing ones and is inherited by subfolders and files.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            dir.SetAccessControl(security);
        }
        catch (Exception ex)
        {
            // Any failure is only printed, so an ACL problem never stops startup.
            Console.WriteLine($"[RUNTIME] Could not grant operator read access to {paths.LogDirectory}: {ex.Message}");
        }
    }
}

/// <summary>Startup log lines about the manifest that was loaded.</summary>
public static class RuntimeStartupDiagnostics
{
    public static void LogManifestLoad(string root, RuntimeBundleManifest bundle, ILogger logger)
    {
        logger.LogInformation(
            "[Startup] Manifest loaded from {Root}: schema {Schema}, {Count} workflow(s), single-workflow package: {Single}.",
            root, bundle.SchemaVersion, bundle.Workflows.Count, bundle.IsSingleWorkflowFallback);
        foreach (var wf in bundle.Workflows)
            logger.LogInformation(
                "[Startup]   Workflow {Id} '{Name}': graph {GraphLength} chars, trigger '{Trigger}', {Devices} device(s), {Variables} variable(s).",
                wf.WorkflowId, wf.WorkflowName, wf.GraphJson?.Length ?? 0, wf.TriggerTypeId ?? "(none)",
                wf.Devices.Count, wf.Variables.Count);
    }

    /// <summary>
    /// Decrypts the package again and logs its top-level keys only (no values), so a package
    /// written by another version shows which fields it carries.
    /// </summary>
    public static void TryDecryptManifestPreview(string root, ILogger logger)
    {
        foreach (var name in new[] { RuntimeBundleManifest.BundlePackageFileName, RuntimeManifest.PackageFileName })
        {
            // The root folder is checked before config, and the bundle package before the
            // single-workflow one.
            var path = new[] { Path.Combine(root, name), Path.Combine(root, "config", name) }.FirstOrDefault(File.Exists);
            if (path is null) continue;
            try
            {
                using var doc = JsonDocument.Parse(RuntimeManifestIO.ReadJson(path));
                var keys = doc.RootElement.ValueKind == JsonValueKind.Object
                    ? string.Join(", ", doc.RootElement.EnumerateObject().Select(p => p.Name))
                    : doc.RootElement.ValueKind.ToString();
                logger.LogDebug("[Startup] {File} fields: {Keys}", Path.GetFileName(path), keys);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[Startup] Could not preview {File}.", path);
            }
            // Only the first package found is previewed, even when its preview failed.
            return;
        }
    }
}

/// <summary>Swagger for the Runtime's API, with the X-Agent-Token scheme the ingress endpoints take.</summary>
public static class RuntimeSwagger
{
    public static IServiceCollection AddRuntimeSwagger(this IServiceCollection services, RuntimeBundleManifest bundle)
    {
        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen(o =>
        {
            o.SwaggerDoc("v1", new OpenApiInfo
            {
                Title = "Dalsavik Runtime",
                Version = "v1",
                Description = bundle.IsMultiWorkflow
                    ? $"Bundle '{bundle.BundleName}' ({bundle.Workflows.Count} workflows)"
                    : $"Workflow '{bundle.PrimaryWorkflow.WorkflowName}' (Id={bundle.PrimaryWorkflow.WorkflowId})",
            });
            o.AddSecurityDefinition("AgentToken", new OpenApiSecurityScheme
            {
                Name = "X-Agent-Token",
                In = ParameterLocation.Header,
                Type = SecuritySchemeType.ApiKey,
                Description = "Agent or event-ingress token. Loopback callers need none while no token is configured.",
            });
            o.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                [new OpenApiSecurityScheme { Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "AgentToken" } }] = Array.Empty<string>(),
            });
            o.DocInclusionPredicate((_, api) => api.HttpMethod != null);
            // Full type names keep schema ids apart for same-named types in different namespaces.
            o.CustomSchemaIds(t => t.FullName);
        });
        return services;
    }

    public static WebApplication UseRuntimeSwagger(this WebApplication app)
    {
        // Swagger is on unless Runtime:SwaggerEnabled is set to false.
        if (!app.Configuration.GetValue("Runtime:SwaggerEnabled", true)) return app;
        app.UseSwagger();
        app.UseSwaggerUI(o => o.SwaggerEndpoint("/swagger/v1/swagger.json", "Dalsavik Runtime v1"));
        return app;
    }
}

/// <summary>Picks the workflow an ingress message names.</summary>
public static class RuntimeWorkflowResolver
{
    /// <summary>
    /// By id first, then by name (case-insensitive); with neither given, a single-workflow bundle
    /// answers with its only workflow.
    /// </summary>
    public static RuntimeManifest? Resolve(RuntimeBundleManifest bundle, int? workflowId, string? workflowName)
    {
        // A positive id decides alone: if no workflow has it, the result is null even when a
        // matching name is given.
        if (workflowId is > 0)
            return bundle.Workflows.FirstOrDefault(w => w.WorkflowId == workflowId);
        if (!string.IsNullOrWhiteSpace(workflowName))
            return bundle.Workflows.FirstOrDefault(w =>
                string.Equals(w.WorkflowName, workflowName.Trim(), StringComparison.OrdinalIgnoreCase));
        // With neither given, a bundle of zero or several workflows gives null.
        return bundle.Workflows.Count == 1 ? bundle.Workflows[0] : null;
    }
}
