/*
 * Describes one frame to send; with no flags set it is a standard-ID classic data frame carrying
 * DataHex as payload.
 */
namespace CanBusBridge.Core.Models.Workflow;

public sealed record CanBusSendRequest
{
    public required string InterfaceName { get; init; }
    public required uint Id { get; init; }
    public required string DataHex { get; init; }
    public bool IsExtended { get; init; }
    public bool IsRemote { get; init; }
    public bool UseCanFd { get; init; }
}
