/*
 * Implements the discovery notifier by broadcasting to every client of the workflow hub. Both
 * events go through the single client method "DiscoveryEvent", and a "type" field separates
 * device-found payloads from session updates. Anonymous objects fix the camelCase names clients
 * receive.
 */
using Microsoft.AspNetCore.SignalR;
using Dalsavik.Api.Engine.Discovery;
using Dalsavik.Api.Services.Notifications;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Services.Discovery;

public sealed class SignalRDiscoveryNotifier : IDiscoveryNotifier
{
    private readonly IHubContext<WorkflowHub> _hub;

    public SignalRDiscoveryNotifier(IHubContext<WorkflowHub> hub) => _hub = hub;

    /// <summary>
    /// Goes to all connected clients, not only those watching this session, so receivers must
    /// filter on sessionId.
    /// </summary>
    public Task DeviceDiscoveredAsync(string sessionId, DiscoveredDevice device) =>
        _hub.Clients.All.SendAsync("DiscoveryEvent", new
        {
            type = "DeviceDiscovered",
            sessionId,
            device = MapDevice(device)
        });

    public Task DiscoverySessionUpdatedAsync(DiscoverySession session) =>
        _hub.Clients.All.SendAsync("DiscoveryEvent", new
        {
            type = "SessionUpdated",
            sessionId = session.SessionId,
            state = session.State.ToString(),
            deviceCount = session.Devices.Count,
            stoppedAt = session.StoppedAt
        });

    /// <summary>
    /// Exposes DiscoveryKey under the name deviceKey and copies the other fields as they are.
    /// </summary>
    private static object MapDevice(DiscoveredDevice d) => new
    {
        deviceKey = d.DiscoveryKey,
        protocol = d.Protocol,
        address = d.Address,
        friendlyName = d.FriendlyName,
        signalStrengthDbm = d.SignalStrengthDbm,
        metadata = d.Metadata,
        discoveredAt = d.DiscoveredAt,
        suggestedConnectorId = d.SuggestedConnectorId,
        profileId = d.ProfileId,
        suggestedFirmwareAdapterId = d.SuggestedFirmwareAdapterId
    };
}
