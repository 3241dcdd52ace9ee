/*
 * Turns CAN frames received on an interface into workflow trigger events. ListenAsync builds a
 * placeholder trigger node and device from the caller's config. It turns them into a listen
 * request and yields one TriggerEvent per message from the shared listener. It stops when that
 * stream ends or the token is cancelled.
 */
using System.Runtime.CompilerServices;
using CanBusBridge.Integration;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.CanBus;

/// <summary>
/// Monitors CAN frames on an interface and emits one trigger event per frame.
/// </summary>
public sealed class CanBusMessageReceivedTrigger : ITrigger
{
    private CanBusBridgeComponents _components;

    public CanBusMessageReceivedTrigger(CanBusBridgeComponents components)
    {
        _components = components;
    }

    public string TypeId => "canBus.messageReceived";

    public string Title => "CAN Message Received";

    public string Icon => "📡";

    public string Color => "#4ade80";

    public string Description =>
        "Starts a workflow when a CAN frame is received on the configured interface.";

    /// <summary>
    /// The settings schema comes from the shared listen definitions, so it stays aligned with what
    /// BuildListenRequest reads from the config.
    /// </summary>
    public IEnumerable<SettingDefinition> Properties => CanBusCapabilitySettings.ListenSettings();

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The same config dictionary serves as both the node settings and the device
        // configuration, so the request builder can read values from either.
        NodeInstance node = new()
        {
            NodeId = "trigger",
            NodeType = TypeId,
            Label = Title,
            Settings = config,
        };

        var device = new DeviceInstance { Configuration = config };
        var listenRequest = CanBusExecutorHelpers.BuildListenRequest(node, device);

        // The attribute on the token lets a token supplied through WithCancellation reach the
        // listener, which ends the loop when it is cancelled.
        await foreach (var message in _components.Listener
            .ListenAsync(listenRequest, cancellationToken)
            .ConfigureAwait(false))
        {
            yield return new TriggerEvent
            {
                TriggerTypeId = TypeId,
                Payload = CanBusExecutorHelpers.ToOutput(message),
            };
        }
    }
}
