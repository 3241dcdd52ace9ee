/*
 * Runs OPC UA read, write and browse steps for workflow nodes. Each operation resolves connection
 * settings from the node's settings, using the device configuration only as an endpoint fallback.
 * In simulation mode it returns a canned result without any network traffic. Otherwise it opens a
 * fresh session through WithSessionAsync, runs one request and closes the session. One client
 * ApplicationConfiguration is built lazily on first use and shared by all later sessions in the
 * process, guarded by a semaphore. Exceptions become failed StepOutcomes through
 * FailFromException.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;
using OpcUaClient = Opc.Ua.Client;

namespace Dalsavik.Connector.OpcUa;

/// <summary>
/// Produced by Parse; TimeoutMs is used both as the endpoint operation timeout and as the session
/// timeout passed to Session.Create.
/// </summary>
internal sealed record OpcUaConnectionSettings(
    string EndpointUrl,
    string SecurityMode,
    string? Username,
    string? Password,
    int TimeoutMs);

internal static class OpcUaClientHelper
{
    /// <summary>
    /// A null logger, so the debug messages written for failed session closes and JSON parse
    /// fallbacks are discarded.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;
    /// <summary>
    /// Null until the first configuration has been built and validated; read without the lock as a
    /// fast path and rechecked under ConfigLock.
    /// </summary>
    private static Opc.Ua.ApplicationConfiguration? _appConfig;
    private static readonly SemaphoreSlim ConfigLock = new(1, 1);

    /// <summary>
    /// Only the endpoint URL falls back to the device configuration; security mode, credentials and
    /// timeout come from node settings alone. Setting objects are converted with ToString, so
    /// non-string values are accepted; for example a missing or non-numeric timeoutMs gives 10000,
    /// and "5000" gives 5000.
    /// </summary>
    internal static OpcUaConnectionSettings Parse(IReadOnlyDictionary<string, object> settings, DeviceInstance? device)
    {
        // The node setting wins over the device configuration, which wins over the localhost
        // default; an empty string is not null, so an empty node setting still wins and stays
        // empty after Trim.
        var endpoint = settings.GetValueOrDefault("endpointUrl")?.ToString()
                       ?? device?.Configuration.GetValueOrDefault("endpointUrl")?.ToString()
                       ?? "opc.tcp://localhost:4840";
        var securityMode = settings.GetValueOrDefault("securityMode")?.ToString() ?? "none";
        var username = settings.GetValueOrDefault("username")?.ToString();
        var password = settings.GetValueOrDefault("password")?.ToString();
        var timeoutRaw = settings.GetValueOrDefault("timeoutMs")?.ToString();
        var timeout = int.TryParse(timeoutRaw, out var t) ? t : 10_000;
        return new OpcUaConnectionSettings(endpoint.Trim(), securityMode, username, password, timeout);
    }

    /// <summary>
    /// Falls back only when the key is missing or its value is null; an empty or whitespace value
    /// is returned unchanged.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object> settings, string key, string fallback = "") =>
        settings.GetValueOrDefault(key)?.ToString() ?? fallback;

    internal static async Task<StepOutcome> ReadAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        DeviceInstance? device,
        ExecutionMode mode,
        CancellationToken ct)
    {
        // The node ID is checked before the simulation branch, so a missing ID fails even in
        // simulation.
        var cfg = Parse(node.Settings, device);
        var nodeId = S(node.Settings, "nodeId");
        if (string.IsNullOrWhiteSpace(nodeId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Node ID is required.");

        if (mode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                endpoint = cfg.EndpointUrl,
                nodeId,
                value = (object?)null,
                simulated = true
            });
        }

        try
        {
            return await WithSessionAsync(cfg, async session =>
            {
                // NodeId.Parse throws on malformed text; the catch below turns that into a failed
                // outcome through FailFromException.
                var id = Opc.Ua.NodeId.Parse(nodeId);
                var dataValue = session.ReadValue(id);
                // Both timestamps are converted to UTC and formatted with the round-trip "O"
                // pattern.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    endpoint = cfg.EndpointUrl,
                    nodeId = id.ToString(),
                    value = DecodeVariant(dataValue.WrappedValue),
                    statusCode = dataValue.StatusCode.ToString(),
                    sourceTimestamp = dataValue.SourceTimestamp.ToUniversalTime().ToString("O"),
                    serverTimestamp = dataValue.ServerTimestamp.ToUniversalTime().ToString("O")
                });
            }, ct);
        }
        catch (Exception ex)
        {
            return FailFromException(executor, node, ex);
        }
    }

    internal static async Task<StepOutcome> WriteAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        DeviceInstance? device,
        ExecutionMode mode,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // Order matters: ID check, value resolution from settings and upstream input, empty-value
        // check, then simulation, so a simulated write reports the resolved value as raw text.
        var cfg = Parse(node.Settings, device);
        var nodeId = S(node.Settings, "nodeId");
        if (string.IsNullOrWhiteSpace(nodeId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Node ID is required.");

        var rawValue = S(node.Settings, "value");
        var mergeInput = S(node.Settings, "mergeInput", "true");
        // mergeInput defaults to "true", and only the exact lowercase "false" turns merging off,
        // so "False" still merges; merging is also skipped while no node outputs are recorded.
        if (mergeInput != "false" && ctx.NodeOutputs.Count > 0)
        {
            var inputValue = ResolveInputFromContext(node, ctx);
            // CoalesceWriteValue keeps a non-empty preset unless it is the literal placeholder, so
            // upstream data only fills gaps.
            if (inputValue != null)
                rawValue = CoalesceWriteValue(rawValue, inputValue);
        }

        if (string.IsNullOrWhiteSpace(rawValue))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Write value is required.");

        var valueType = S(node.Settings, "valueType", "auto");

        if (mode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                endpoint = cfg.EndpointUrl,
                nodeId,
                written = rawValue,
                simulated = true
            });
        }

        try
        {
            return await WithSessionAsync(cfg, async session =>
            {
                var id = Opc.Ua.NodeId.Parse(nodeId);
                // In auto mode "42" becomes an Int32 and "true" a Boolean. With an explicit type,
                // bad text throws here, inside the try, and yields the generic failure message.
                var variant = ParseVariant(rawValue, valueType);
                var writeValue = new Opc.Ua.WriteValue
                {
                    NodeId = id,
                    AttributeId = Opc.Ua.Attributes.Value,
                    Value = new Opc.Ua.DataValue(variant)
                };

                // Exactly one WriteValue is sent, so results[0] is its status; a null or empty
                // result collection is treated as BadUnexpectedError.
                session.Write(null, new Opc.Ua.WriteValueCollection { writeValue },
                    out var results, out _);
                var status = results?.Count > 0 ? results[0] : Opc.Ua.StatusCodes.BadUnexpectedError;
                // Throwing InvalidOperationException makes FailFromException show this status text
                // to the user rather than the generic message.
                if (Opc.Ua.StatusCode.IsBad(status))
                    throw new InvalidOperationException($"OPC UA write failed: {status}");

                // written echoes the typed value actually sent, so an auto-parsed "42" comes back
                // as the number 42, not a string.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    endpoint = cfg.EndpointUrl,
                    nodeId = id.ToString(),
                    written = DecodeVariant(variant),
                    statusCode = status.ToString(),
                    timestamp = DateTime.UtcNow
                });
            }, ct);
        }
        catch (Exception ex)
        {
            return FailFromException(executor, node, ex);
        }
    }

    internal static async Task<StepOutcome> BrowseAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        DeviceInstance? device,
        ExecutionMode mode,
        CancellationToken ct)
    {
        var cfg = Parse(node.Settings, device);
        var browseNodeId = S(node.Settings, "browseNodeId", "i=85");
        var maxRaw = S(node.Settings, "maxResults", "50");
        // Clamped to 1..500: "0" gives 1, "1000" gives 500, and non-numeric text gives 50.
        var maxResults = int.TryParse(maxRaw, out var m) ? Math.Clamp(m, 1, 500) : 50;

        // Unlike read and write, browse has no required ID, because browseNodeId has a default
        // start node.
        if (mode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                endpoint = cfg.EndpointUrl,
                browseNodeId,
                items = Array.Empty<object>(),
                simulated = true
            });
        }

        try
        {
            return await WithSessionAsync(cfg, async session =>
            {
                var id = Opc.Ua.NodeId.Parse(browseNodeId);
                // Follows forward hierarchical references including subtypes, limited to Object,
                // Variable and Method nodes. A limit of 0 asks the server for no per-node cap, and
                // truncation happens client-side with Take. The continuation point is discarded,
                // so only the first batch the server returns is used.
                session.Browse(
                    null,
                    null,
                    id,
                    0u,
                    Opc.Ua.BrowseDirection.Forward,
                    Opc.Ua.ReferenceTypeIds.HierarchicalReferences,
                    true,
                    (uint)(Opc.Ua.NodeClass.Object | Opc.Ua.NodeClass.Variable | Opc.Ua.NodeClass.Method),
                    out _,
                    out var references);

                // Each ExpandedNodeId is mapped to a local NodeId through the session's namespace
                // table, falling back to its own text when that gives null. The display name falls
                // back to the browse name, then to an empty string.
                var items = references
                    .Take(maxResults)
                    .Select(r => new
                    {
                        displayName = r.DisplayName?.Text ?? r.BrowseName?.Name ?? "",
                        nodeId = Opc.Ua.ExpandedNodeId.ToNodeId(r.NodeId, session.NamespaceUris)?.ToString() ?? r.NodeId.ToString(),
                        nodeClass = r.NodeClass.ToString()
                    })
                    .ToList();

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    endpoint = cfg.EndpointUrl,
                    browseNodeId = id.ToString(),
                    count = items.Count,
                    items
                });
            }, ct);
        }
        catch (Exception ex)
        {
            return FailFromException(executor, node, ex);
        }
    }

    private static StepOutcome FailFromException(CapabilityExecutor executor, NodeInstance node, Exception ex)
    {
        // The is-check also matches derived types, so their messages pass through verbatim too.
        if (ex is InvalidOperationException)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);

        // Every other exception is reported through ExecutorOutcomeHelper.FailUser with the
        // executor's logger and ids and a fixed hint about endpoint, security and node ID.
        return ExecutorOutcomeHelper.FailUser(
            executor.Logger,
            executor.ConnectorId,
            executor.CapabilityId,
            node,
            "Unable to communicate with the OPC UA server. Check the endpoint, security settings, and node ID.",
            ex);
    }

    /// <summary>
    /// Opens a new session on every call and disposes it afterwards, whatever the action returns or
    /// throws. The action therefore must finish its OPC UA work before its task completes.
    /// </summary>
    private static async Task<StepOutcome> WithSessionAsync(
        OpcUaConnectionSettings cfg,
        Func<OpcUaClient.Session, Task<StepOutcome>> action,
        CancellationToken ct)
    {
        var appConfig = await GetApplicationConfigurationAsync(ct);
        // Any securityMode other than "none" (case-insensitive) only turns security on; the mode
        // string itself is not used further.
        var useSecurity = !cfg.SecurityMode.Equals("none", StringComparison.OrdinalIgnoreCase);
        // The cancellation token reaches only the configuration lock; endpoint selection and
        // session creation are not given it.
        var endpoint = OpcUaClient.CoreClientUtils.SelectEndpoint(cfg.EndpointUrl, useSecurity);
        var endpointConfig = Opc.Ua.EndpointConfiguration.Create(appConfig);
            endpointConfig.OperationTimeout = cfg.TimeoutMs;
            var configuredEndpoint = new Opc.Ua.ConfiguredEndpoint(null, endpoint, endpointConfig);
            // A blank username means an anonymous token; a username with a null password is sent
            // with an empty password.
            var userIdentity = string.IsNullOrWhiteSpace(cfg.Username)
                ? new Opc.Ua.UserIdentity(new Opc.Ua.AnonymousIdentityToken())
                : new Opc.Ua.UserIdentity(cfg.Username, cfg.Password ?? string.Empty);

            OpcUaClient.Session? session = null;
            try
            {
                session = await OpcUaClient.Session.Create(
                    appConfig,
                    configuredEndpoint,
                    false,
                    false,
                    "Dalsavik OPC UA",
                    (uint)cfg.TimeoutMs,
                    userIdentity,
                    null,
                    default);

                return await action(session);
            }
            finally
            {
                // Close failures are logged and swallowed so that Dispose still runs and the
                // caller sees the action's own result or exception.
                if (session != null)
                {
                    try
                    { session.Close(); }
                    catch (Exception ex)
                    {
                        _log.LogDebug(ex, "[OpcUaClientHelper] Session close failed (best effort).");
                    }

                    session.Dispose();
                }
            }
    }

    private static async Task<Opc.Ua.ApplicationConfiguration> GetApplicationConfigurationAsync(CancellationToken ct)
    {
        // Double-checked pattern: this unlocked check serves later calls cheaply, and the check
        // under the lock stops two first callers from both building.
        if (_appConfig != null)
            return _appConfig;

        // The token only cancels the wait for the lock; once the build starts it runs to
        // completion.
        await ConfigLock.WaitAsync(ct);
        try
        {
            if (_appConfig != null)
                return _appConfig;

            // Certificates are kept in a fixed folder under the system temp path; CreateDirectory
            // does nothing when the folder already exists.
            var certRoot = Path.Combine(Path.GetTempPath(), "dalsavik-opcua-certs");
            Directory.CreateDirectory(certRoot);

            var config = new Opc.Ua.ApplicationConfiguration
            {
                ApplicationName = "Dalsavik OPC UA Client",
                ApplicationUri = Opc.Ua.Utils.Format("urn:{0}:Dalsavik:OpcUaClient", Opc.Ua.Utils.GetHostName()),
                ApplicationType = Opc.Ua.ApplicationType.Client,
                SecurityConfiguration = new Opc.Ua.SecurityConfiguration
                {
                    ApplicationCertificate = new Opc.Ua.CertificateIdentifier
                    {
                        StoreType = "Directory",
                        StorePath = certRoot,
                        SubjectName = "CN=Dalsavik OPC UA Client"
                    },
                    AutoAcceptUntrustedCertificates = true,
                    RejectSHA1SignedCertificates = false,
                    MinimumCertificateKeySize = 1024
                },
                TransportQuotas = new Opc.Ua.TransportQuotas
                {
                    OperationTimeout = 15_000
                },
                ClientConfiguration = new Opc.Ua.ClientConfiguration
                {
                    DefaultSessionTimeout = 60_000
                },
                TraceConfiguration = new Opc.Ua.TraceConfiguration()
            };

            await config.Validate(Opc.Ua.ApplicationType.Client);
            // The handler is attached to the validator held by the configuration after Validate;
            // it accepts only the untrusted-certificate error and leaves other certificate errors
            // to their default outcome.
            config.CertificateValidator.CertificateValidation += (_, e) =>
            {
                if (e.Error.StatusCode == Opc.Ua.StatusCodes.BadCertificateUntrusted)
                    e.Accept = true;
            };

            // Cached only after validation succeeds, so a failed build leaves _appConfig null and
            // the next call tries again.
            _appConfig = config;
            return config;
        }
        finally
        {
            ConfigLock.Release();
        }
    }

    /// <summary>
    /// Unwraps a Variant to its inner value and returns arrays unchanged. An ExtensionObject with a
    /// body becomes the body's string, and one without a body is returned as the ExtensionObject
    /// itself.
    /// </summary>
    private static object? DecodeVariant(object? raw)
    {
        if (raw == null)
            return null;

        if (raw is Opc.Ua.Variant variant)
            raw = variant.Value;

        if (raw == null)
            return null;

        return raw switch
        {
            Array arr => arr,
            Opc.Ua.ExtensionObject ext when ext.Body != null => ext.Body.ToString(),
            _ => raw
        };
    }

    /// <summary>
    /// The type name is matched case-insensitively, and "string" or any unknown name writes the raw
    /// text. Explicit types use Parse and throw FormatException on bad text.
    /// </summary>
    private static Opc.Ua.Variant ParseVariant(string raw, string? valueType)
    {
        switch ((valueType ?? "auto").ToLowerInvariant())
        {
            // Tries Boolean, then Int32, then Double, then string: "True" gives a Boolean, "3.5" a
            // Double, and "0x1F" stays a string.
            case "auto":
                if (bool.TryParse(raw, out var b))
                    return new Opc.Ua.Variant(b);
                // The invariant culture makes "1.5" parse the same on any machine locale, and a
                // value too large for Int32 such as "3000000000" falls through to Double.
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    return new Opc.Ua.Variant(i);
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return new Opc.Ua.Variant(d);
                return new Opc.Ua.Variant(raw);
            case "boolean":
                return new Opc.Ua.Variant(bool.Parse(raw));
            case "int32":
                return new Opc.Ua.Variant(int.Parse(raw, CultureInfo.InvariantCulture));
            case "double":
                return new Opc.Ua.Variant(double.Parse(raw, CultureInfo.InvariantCulture));
            case "string":
                return new Opc.Ua.Variant(raw);
            default:
                return new Opc.Ua.Variant(raw);
        }
    }

    /// <summary>Uses the output of the single connected upstream node; otherwise the trigger payload.</summary>
    private static object? ResolveInputFromContext(NodeInstance node, ExecutionContext ctx)
    {
        if (node.Inputs.Count == 0)
            return ctx.TriggerPayload;

        // A single upstream node without a recorded output also falls through to the trigger
        // payload.
        if (node.Inputs.Count == 1 &&
            ctx.NodeOutputs.TryGetValue(node.Inputs[0].SourceNodeId, out var out1))
            return out1;

        return ctx.TriggerPayload;
    }

    /// <summary>
    /// Prefer explicit settings.value from the palette; fall back to upstream node output.
    /// </summary>
    private static string CoalesceWriteValue(string preset, object? input)
    {
        // The placeholder text counts as no preset, so upstream input replaces it.
        if (!string.IsNullOrWhiteSpace(preset) && preset != "{{$input.payload.value}}")
            return preset;

        // String input is returned as is, without any JSON inspection.
        if (input is string s)
            return s;

        // Only JsonException is caught, and WriteAsync calls this method before its own try block,
        // so any other serialization error leaves WriteAsync as an exception.
        try
        {
            // JsonElement input is read from its raw text, and other objects are serialized first.
            // For {"payload":{"value":7}} the result is "7", while a top-level "value" property
            // takes precedence over payload.value.
            var json = input is JsonElement je ? je.GetRawText() : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("value", out var v))
                    return v.ToString();
                if (doc.RootElement.TryGetProperty("payload", out var p) &&
                    p.ValueKind == JsonValueKind.Object &&
                    p.TryGetProperty("value", out var pv))
                    return pv.ToString();
            }
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[OpcUaClientHelper] Value JSON parse failed — using string conversion.");
        }

        // Reached for non-object JSON or objects without value fields, so input 12.5 becomes
        // "12.5"; the preset is only returned for a null input.
        return input?.ToString() ?? preset;
    }
}
