/*
 * Holds heartbeat adapters by device instance id; lookup returns a list, so one id may map to
 * several adapters.
 */
namespace Dalsavik.Core.Engine;

public interface IHeartbeatAdapterRegistry
{
    void                             Register(IHeartbeatAdapter adapter);
    IReadOnlyList<IHeartbeatAdapter> GetAdapters(string deviceInstanceId);
    IReadOnlyList<IHeartbeatAdapter> GetAll();
    void                             Remove(string deviceInstanceId);
}
