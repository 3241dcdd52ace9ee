namespace CanBusBridge.Core.Models;

/// <summary>Helpers for workflow JSON responses.</summary>
public static class CanBusMessageExtensions
{
    /// <summary>Formats a frame as workflow JSON fragment.</summary>
    public static string ToWorkflowJsonShape(this CanBusMessage message) =>
        $"{{\"id\":{message.Id},\"idHex\":\"{message.IdHex}\",\"dataHex\":\"{message.DataHex}\"," +
        $"\"length\":{message.Length},\"timestamp\":\"{message.Timestamp:O}\"," +
        $"\"isExtended\":{message.IsExtended.ToString().ToLowerInvariant()}," +
        $"\"isRemote\":{message.IsRemote.ToString().ToLowerInvariant()}}}";
}
