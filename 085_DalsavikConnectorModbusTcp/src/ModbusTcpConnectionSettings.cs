/*
 * Immutable connection parameters that Parse builds and each request uses.
 */
using FluentModbus;

namespace Dalsavik.Connector.ModbusTcp;

internal sealed record ModbusTcpConnectionSettings(
    string Host,
    int Port,
    byte UnitId,
    int TimeoutMs,
    ModbusEndianness Endianness);
