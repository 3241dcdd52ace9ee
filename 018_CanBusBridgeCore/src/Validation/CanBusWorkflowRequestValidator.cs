/*
 * One Validate overload per workflow request type, each throwing on the first bad field and
 * returning nothing on success. Shared checks come from CanBusGuard. The send and decode overloads
 * parse the payload hex only to validate it and discard the bytes. Send caps the payload by its
 * UseCanFd flag, while decode always allows the CAN FD maximum.
 */
using CanBusBridge.Core.Common;
using CanBusBridge.Core.Models.Workflow;

namespace CanBusBridge.Core.Validation;

/// <summary>Validates workflow request contracts.</summary>
public static class CanBusWorkflowRequestValidator
{
    /// <summary>Validates a discovery request.</summary>
    public static void Validate(CanBusDiscoveryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A zero duration is accepted; only negative values throw.
        if (request.PassiveListenDuration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(request.PassiveListenDuration));
        }
    }

    /// <summary>Validates a send request.</summary>
    public static void Validate(CanBusSendRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CanBusGuard.NotNullOrWhiteSpace(request.InterfaceName, nameof(request.InterfaceName));
        CanBusGuard.ValidCanId(request.Id, request.IsExtended);
        // The parsed bytes are discarded; the call matters only for its exceptions. The limit is
        // the CAN FD maximum when UseCanFd is set, otherwise the standard CAN maximum.
        CanBusGuard.ParseDataHex(request.DataHex, request.UseCanFd ? CanBusProtocolDefaults.CanFdMaxDataLength : CanBusProtocolDefaults.StandardCanMaxDataLength);
    }

    /// <summary>Validates a receive request.</summary>
    public static void Validate(CanBusReceiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CanBusGuard.NotNullOrWhiteSpace(request.InterfaceName, nameof(request.InterfaceName));
        // A zero timeout passes; only negative values are rejected.
        if (request.Timeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(request.Timeout));
        }
    }

    /// <summary>Validates a listen request.</summary>
    public static void Validate(CanBusListenRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CanBusGuard.NotNullOrWhiteSpace(request.InterfaceName, nameof(request.InterfaceName));
        CanBusGuard.Positive(request.ReceiveBufferSize, nameof(request.ReceiveBufferSize));
        CanBusGuard.Positive(request.ReceiveQueueCapacity, nameof(request.ReceiveQueueCapacity));
        // Unlike the receive timeout, the reconnect delay must be strictly positive, so zero
        // throws here.
        if (request.ReconnectDelay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(request.ReconnectDelay));
        }

        // The maximum may equal the starting delay, for example 1s and 1s passes, but 2s with a 1s
        // maximum throws.
        if (request.MaxReconnectDelay < request.ReconnectDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(request.MaxReconnectDelay));
        }
    }

    /// <summary>Validates signal encode request.</summary>
    public static void Validate(CanBusEncodeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Values);
        ArgumentNullException.ThrowIfNull(request.Schema);
        // Values and Schema are only checked for null; their contents are not inspected.
        CanBusGuard.Positive(request.PayloadLength, nameof(request.PayloadLength));
    }

    /// <summary>Validates signal decode request.</summary>
    public static void Validate(CanBusDecodeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Schema);
        // Decode always allows the CAN FD length limit, whatever kind of frame the payload came
        // from.
        CanBusGuard.ParseDataHex(request.DataHex, CanBusProtocolDefaults.CanFdMaxDataLength);
    }
}
