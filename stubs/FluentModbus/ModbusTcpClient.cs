// Stands in for the FluentModbus NuGet package (not served here): only the members the Modbus
// connector (085) and the Modbus discovery bridge (089) call. Speaks real Modbus TCP (MBAP
// framing, FC 1/2/3/4/5/6/16); coils come back packed, registers big-endian on the wire, and an
// exception reply raises ModbusException.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FluentModbus;

public enum ModbusEndianness
{
    LittleEndian,
    BigEndian,
}

public enum ModbusExceptionCode : byte
{
    IllegalFunction = 0x01,
    IllegalDataAddress = 0x02,
    IllegalDataValue = 0x03,
    ServerDeviceFailure = 0x04,
    Acknowledge = 0x05,
    ServerDeviceBusy = 0x06,
    MemoryParityError = 0x08,
    GatewayPathUnavailable = 0x0A,
    GatewayTargetDeviceFailedToRespond = 0x0B,
}

public sealed class ModbusException : Exception
{
    public ModbusException(ModbusExceptionCode exceptionCode, string message) : base(message)
        => ExceptionCode = exceptionCode;

    public ModbusExceptionCode ExceptionCode { get; }
}

public sealed class ModbusTcpClient : IDisposable
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ModbusEndianness _endianness = ModbusEndianness.LittleEndian;
    private ushort _transactionId;

    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;
    public bool IsConnected => _tcp?.Connected ?? false;

    public void Connect(IPEndPoint remoteEndpoint, ModbusEndianness endianness)
    {
        _endianness = endianness;
        _tcp = new TcpClient(remoteEndpoint.AddressFamily);
        // A non-blocking connect waited on with Poll: no thread-pool thread has to complete it, so
        // a busy pool cannot make a listening server look absent.
        var socket = _tcp.Client;
        socket.Blocking = false;
        try
        {
            socket.Connect(remoteEndpoint);
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress)
        {
        }

        if (!socket.Poll(TimeSpan.FromMilliseconds(Math.Max(ReadTimeout, 1)), SelectMode.SelectWrite))
        {
            _tcp.Dispose();
            throw new TimeoutException($"Connecting to {remoteEndpoint} timed out.");
        }

        if (socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) is int error && error != 0)
        {
            _tcp.Dispose();
            throw new SocketException(error);
        }

        socket.Blocking = true;
        _stream = _tcp.GetStream();
        _stream.ReadTimeout = ReadTimeout;
        _stream.WriteTimeout = WriteTimeout;
    }

    public Span<byte> ReadCoils(int unitIdentifier, int startingAddress, int quantity)
        => ReadBits(0x01, unitIdentifier, startingAddress, quantity);

    public Span<byte> ReadDiscreteInputs(int unitIdentifier, int startingAddress, int quantity)
        => ReadBits(0x02, unitIdentifier, startingAddress, quantity);

    public Span<T> ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        => ReadRegisters<T>(0x03, unitIdentifier, startingAddress, count);

    public Span<T> ReadInputRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        => ReadRegisters<T>(0x04, unitIdentifier, startingAddress, count);

    public void WriteSingleCoil(int unitIdentifier, int registerAddress, bool value)
        => Transact(unitIdentifier, [0x05, .. U16(registerAddress), value ? (byte)0xFF : (byte)0x00, 0x00]);

    public void WriteSingleRegister(int unitIdentifier, int registerAddress, ushort value)
        => Transact(unitIdentifier, [0x06, .. U16(registerAddress), .. Register(value)]);

    public void WriteMultipleRegisters<T>(int unitIdentifier, int startingAddress, T[] dataset) where T : unmanaged
    {
        var bytes = MemoryMarshal.AsBytes(dataset.AsSpan()).ToArray();
        var registers = new List<byte>(bytes.Length);
        for (int i = 0; i + 1 < bytes.Length; i += 2)
            registers.AddRange(Register(BitConverter.ToUInt16(bytes, i)));
        Transact(unitIdentifier, [0x10, .. U16(startingAddress), .. U16(registers.Count / 2), (byte)registers.Count, .. registers]);
    }

    private Span<byte> ReadBits(byte function, int unit, int start, int quantity)
    {
        var pdu = Transact(unit, [function, .. U16(start), .. U16(quantity)]);
        return pdu.AsSpan(2, pdu[1]);
    }

    private Span<T> ReadRegisters<T>(byte function, int unit, int start, int count) where T : unmanaged
    {
        int quantity = count * Marshal.SizeOf<T>() / 2;
        var pdu = Transact(unit, [function, .. U16(start), .. U16(quantity)]);
        var data = pdu.AsSpan(2, pdu[1]).ToArray();
        // Registers travel big-endian; they are turned into host order unless the caller asked
        // for little-endian (byte-swapped) registers.
        if (BitConverter.IsLittleEndian == (_endianness == ModbusEndianness.BigEndian))
        {
            for (int i = 0; i + 1 < data.Length; i += 2)
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
        }

        return MemoryMarshal.Cast<byte, T>(data.AsSpan());
    }

    private byte[] Register(ushort value)
    {
        var b = new byte[2];
        if (_endianness == ModbusEndianness.BigEndian)
            BinaryPrimitives.WriteUInt16BigEndian(b, value);
        else
            BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        return b;
    }

    private static byte[] U16(int value) => [(byte)(value >> 8), (byte)value];

    /// <summary>Sends one request PDU under an MBAP header and returns the response PDU.</summary>
    private byte[] Transact(int unit, byte[] pdu)
    {
        var stream = _stream ?? throw new InvalidOperationException("The client is not connected.");
        ushort id = ++_transactionId;
        var frame = new byte[7 + pdu.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, id);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
        frame[6] = (byte)unit;
        pdu.CopyTo(frame, 7);
        stream.Write(frame);

        var header = new byte[7];
        stream.ReadExactly(header);
        int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
        if (BinaryPrimitives.ReadUInt16BigEndian(header) != id || length < 2)
            throw new IOException("Invalid Modbus TCP response header.");

        var response = new byte[length - 1];
        stream.ReadExactly(response);
        if ((response[0] & 0x80) != 0)
        {
            var code = (ModbusExceptionCode)response[1];
            throw new ModbusException(code, $"The server replied with exception {code} (0x{response[1]:X2}).");
        }

        if (response[0] != pdu[0])
            throw new IOException($"Unexpected function code 0x{response[0]:X2} in response.");
        return response;
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
    }
}
