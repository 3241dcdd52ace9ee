/*
 * Immutable records describe a Matter exchange, a fabric, and a message context that bundles
 * session, exchange and security data with its creation time and flags.
 */
using System;
using System.Collections.Generic;

namespace MatterBridge.Core.Models;

/// <summary>
/// Only the first five values are required; the payload flags default to zero and the remaining
/// members to null.
/// </summary>
public sealed record MatterExchangeContext(
    ushort ExchangeId,
    uint ProtocolId,
    byte Opcode,
    uint MessageCounter,
    bool IsInitiator,
    byte PayloadFlags = 0,
    IReadOnlyDictionary<string, object>? Metadata = null,
    uint? AckMessageCounter = null);

public sealed record MatterMessageContext(
    MatterSessionContext Session,
    MatterExchangeContext Exchange,
    MatterSecurityContext Security,
    DateTimeOffset CreatedAt,
    ushort MessageFlags,
    byte SecurityFlags,
    IReadOnlyDictionary<string, object>? Metadata = null);

public sealed record MatterFabricContext(
    ulong FabricId,
    ulong NodeId,
    uint VendorId,
    string Label,
    ReadOnlyMemory<byte>? RootPublicKey = null,
    IReadOnlyDictionary<string, object>? Metadata = null);
