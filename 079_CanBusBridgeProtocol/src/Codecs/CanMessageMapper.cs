/*
 * Translates between raw frames and the domain message and send-request shapes. Decoding formats
 * the ID and payload as hex strings, and encoding validates the request before parsing it into a
 * frame.
 */
using CanBusBridge.Core.Models;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Core.Validation;
using CanBusBridge.Protocol.Frames;

namespace CanBusBridge.Protocol.Codecs;

/// <summary>Converts between the domain <see cref="CanBusMessage"/>/<see cref="CanBusSendRequest"/> shapes and raw low-level frames.</summary>
public static class CanMessageMapper
{
    /// <summary>
    /// Timestamp falls back to the current UTC time when none is given. Length is the payload byte
    /// count, so data 01 02 03 gives Length 3 and DataHex "010203".
    /// </summary>
    public static CanBusMessage ToMessage(RawCanFrame frame, string interfaceName, DateTimeOffset? timestamp = null)
        => new()
        {
            Id = frame.Id,
            IdHex = CanFrameFormatter.FormatIdHex(frame.Id, frame.IsExtended),
            DataHex = CanFrameFormatter.FormatDataHex(frame.Data),
            Length = frame.Data.Length,
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            IsExtended = frame.IsExtended,
            IsRemote = frame.IsRemote,
            IsCanFd = frame.IsCanFd,
            InterfaceName = interfaceName,
        };

    public static RawCanFrame FromSendRequest(CanBusSendRequest request)
    {
        // Request-level validation runs before Parse, which separately limits the payload to 8
        // bytes, or 64 when UseCanFd is set, and checks the ID.
        CanBusWorkflowRequestValidator.Validate(request);
        return CanFrameFormatter.Parse(request.Id, request.DataHex, request.IsExtended, request.IsRemote, request.UseCanFd);
    }
}
