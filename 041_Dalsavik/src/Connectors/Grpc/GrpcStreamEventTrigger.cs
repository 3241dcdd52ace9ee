/*
 * Exposes a gRPC server-streaming method as a workflow trigger. ListenAsync reads the same
 * settings as the unary call and forwards each message from GrpcConnectionHelper.StreamServerAsync
 * as a TriggerEvent. As an async iterator it does no work until enumeration starts. It ends
 * without producing any events if a required setting is blank or the metadata JSON is invalid. The
 * enumerator's cancellation token is passed on into the stream.
 */
namespace Dalsavik.Connectors.Grpc;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;
using System.Runtime.CompilerServices;

using ILogger = Microsoft.Extensions.Logging.ILogger;

public sealed class GrpcStreamEventTrigger : ITrigger
{
    /// <summary>
    /// NullLogger discards every message, so the debug log in ListenAsync produces no output.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;
    public string TypeId => "GrpcStreamEventTrigger";
    public string Title => "gRPC Stream Event";
    public string Icon => "⚙️";
    public string Color => "#2b6cb0";
    public string Description => "Fires when a message arrives on a subscribed gRPC server stream.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new SettingDefinition
        {
            Name = "endpoint",
            Label = "Endpoint (host:port)",
            Type = "text",
            Required = true,
            DefaultValue = "localhost:50051"
        },
        new SettingDefinition
        {
            Name = "service",
            Label = "Service Name",
            Type = "text",
            Required = true,
            Placeholder = "my.package.EventService"
        },
        new SettingDefinition
        {
            Name = "method",
            Label = "Method Name",
            Type = "text",
            Required = true,
            Placeholder = "Subscribe"
        },
        new SettingDefinition
        {
            Name = "requestPayload",
            Label = "Request (JSON)",
            Type = "textarea",
            DefaultValue = "{}"
        },
        new SettingDefinition
        {
            Name = "metadata",
            Label = "Metadata (JSON)",
            Type = "textarea"
        },
        new SettingDefinition
        {
            Name = "useTls",
            Label = "Use TLS",
            Type = "toggle",
            DefaultValue = "true"
        }
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var endpoint = config.GetValueOrDefault("endpoint")?.ToString() ?? "";
        var service = config.GetValueOrDefault("service")?.ToString() ?? "";
        var method = config.GetValueOrDefault("method")?.ToString() ?? "";
        var requestPayload = config.GetValueOrDefault("requestPayload")?.ToString() ?? "{}";
        var metadataJson = config.GetValueOrDefault("metadata")?.ToString();
        // The TLS rule is the same as the call executor's: only the exact string "false" turns TLS
        // off.
        var useTls = config.GetValueOrDefault("useTls")?.ToString() != "false";

        // Missing required settings end the sequence quietly instead of throwing, so the consumer
        // sees an empty stream with no error.
        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(service) ||
            string.IsNullOrWhiteSpace(method))
        {
            yield break;
        }

        Dictionary<string, string>? metadata = null;

        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            try
            {
                // The metadata must be a JSON object of string values; anything else ends the
                // listener before any connection is made.
                metadata = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(metadataJson);
            }
            catch (System.Text.Json.JsonException ex)
            {
                _log.LogDebug(ex, "[GrpcStreamEventTrigger] Metadata JSON invalid — stopping listener.");
                yield break;
            }
        }

        // Each streamed message produces exactly one event, and the loop runs until the sequence
        // from StreamServerAsync ends. Exceptions from the stream are not caught here, so they
        // propagate to whoever enumerates the trigger.
        await foreach (var payloadObj in GrpcConnectionHelper.StreamServerAsync(
                           endpoint, service, method, requestPayload, metadata, useTls, cancellationToken))
        {
            // receivedAt is stamped in UTC when the event is built rather than read from the
            // message, so it records local arrival time.
            yield return new TriggerEvent
            {
                TriggerTypeId = TypeId,
                Payload = new
                {
                    endpoint,
                    service,
                    method,
                    stream = payloadObj,
                    receivedAt = DateTime.UtcNow
                }
            };
        }
    }
}
