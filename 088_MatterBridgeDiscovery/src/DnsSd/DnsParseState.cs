using System;
using System.Collections.Generic;
using System.Net;
using MatterBridge.Core.Models;

namespace MatterBridge.Discovery.DnsSd;

/// <summary>
/// Mutable DNS-SD parse state, including endpoint metadata captured from Matter service instance names.
/// </summary>
public sealed class DnsParseState
{
    /// <summary>
    /// All maps compare keys case-insensitively, matching DNS name comparison.
    /// </summary>
    public Dictionary<string, MatterDeviceDiscovered> Instances { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by SRV target host name, filled from A/AAAA records.
    /// </summary>
    public Dictionary<string, IPAddress> HostAddresses { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by SRV target host name.
    /// </summary>
    public Dictionary<string, int> HostPorts { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// TXT records by Matter service instance name (for example CM, D, VP), used to fill commissioning metadata gaps.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> HostTxt { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}
