using System.Net;

namespace MatterBridge.Core.Models.Thread;

/// <summary>
/// Represents a discovered Thread border router or MeshCoP service mDNS record.
/// </summary>
/// <param name="ServiceInstance">The mDNS service instance name.</param>
/// <param name="HostName">The mDNS host name.</param>
/// <param name="Address">The resolved socket address.</param>
/// <param name="Port">The mDNS service port.</param>
/// <param name="TxtRecords">The TXT-record attributes returned by the responder.</param>
public sealed record ThreadBorderRouterInfo(
    string ServiceInstance,
    string HostName,
    IPAddress Address,
    int Port,
    IReadOnlyDictionary<string, string> TxtRecords);
