/*
 * Contract for pushing newly found devices and discovery session state changes to listeners.
 */
using System.Threading.Tasks;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery;

public interface IDiscoveryNotifier
{
    Task DeviceDiscoveredAsync(string sessionId, DiscoveredDevice device);
    Task DiscoverySessionUpdatedAsync(DiscoverySession session);
}
