/*
 * Protocol identifier and invoke request and response opcode bytes for interaction-model messages.
 */
namespace MatterBridge.Core.Common;

public static class MatterInteractionModel
{
    public const uint ProtocolId = 0x0001;
    public const byte InvokeRequestOpcode = 0x08;
    public const byte InvokeResponseOpcode = 0x09;
}
