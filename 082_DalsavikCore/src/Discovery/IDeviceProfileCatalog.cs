using System.Security.Cryptography;

namespace Dalsavik.Core.Discovery;

/// <summary>Read-only catalog of known device profiles.</summary>
public interface IDeviceProfileCatalog
{
    /// <summary>
    /// GetProfile returns null for unknown ids.
    /// </summary>
    IReadOnlyList<DeviceProfile> AllProfiles { get; }
    DeviceProfile? GetProfile(string profileId);
}
