/*
 * Declares the codec contract that turns a message context and payload into wire bytes and back.
 * Encoding either returns an array or fills a caller buffer and returns the byte count, and
 * decoding reports failure as false.
 */
using System;
using MatterBridge.Core.Crypto;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Encoding;

namespace MatterBridge.Protocol.Codecs;

public interface IMatterMessageCodec
{
    byte[] EncodeMessage(in MatterMessageContext context, ReadOnlySpan<byte> payload);
    int EncodeMessage(in MatterMessageContext context, ReadOnlySpan<byte> payload, Span<byte> destination);
    bool TryDecodeMessage(ReadOnlySpan<byte> message, out MatterDecodedMessage decodedMessage);
    bool TryDecodeMessage(ReadOnlySpan<byte> message, ReadOnlySpan<byte> sessionKey, out MatterDecodedMessage decodedMessage);
}
