/*
 * Produces successor contexts by copying a record with some fields advanced. The next exchange
 * gets an exchange id one higher, wrapping 65535 to 0, and optionally a counter one higher. The
 * next session only advances its message counter.
 */
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Messages;

namespace MatterBridge.Protocol.Exchanges;

public static class MatterExchangeFrame
{
    public static MatterExchangeContext NextExchange(MatterExchangeContext current, bool incrementCounter = true)
    {
        return current with
        {
            MessageCounter = incrementCounter ? current.MessageCounter + 1 : current.MessageCounter,
            ExchangeId = unchecked((ushort)(current.ExchangeId + 1))
        };
    }

    public static MatterSessionContext NextSession(MatterSessionContext current)
    {
        return current with
        {
            MessageCounter = current.MessageCounter + 1
        };
    }
}
