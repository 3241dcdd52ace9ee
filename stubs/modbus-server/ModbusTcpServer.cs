// Stand-in for a Modbus TCP device (PLC, meter) for the Modbus connector (085), the Modbus
// discovery bridge (089) and the modbus probe/heartbeat (093). Loopback TCP server speaking
// Modbus TCP: FC 1/2/3/4/5/6/16 over per-unit coil/input/register tables; a bad address gets
// exception 0x02, an unknown function 0x01, a bad quantity 0x03, an unknown unit id 0x0B.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Dalsavik.Stubs.ModbusServer;

public sealed class ModbusUnit
{
    public ModbusUnit(int size)
    {
        Coils = new bool[size];
        DiscreteInputs = new bool[size];
        HoldingRegisters = new ushort[size];
        InputRegisters = new ushort[size];
    }

    public bool[] Coils { get; }
    public bool[] DiscreteInputs { get; }
    public ushort[] HoldingRegisters { get; }
    public ushort[] InputRegisters { get; }
}

public sealed class ModbusTcpServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpClient> _clients = new();

    /// <summary>Starts listening on 127.0.0.1 at <paramref name="port"/> (a free one for 0); each unit id gets tables of <paramref name="size"/> entries.</summary>
    public ModbusTcpServer(IEnumerable<byte> unitIds, int size = 100, int port = 0)
    {
        _listener = new(IPAddress.Loopback, port);
        foreach (var id in unitIds) Units[id] = new ModbusUnit(size);
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    public Dictionary<byte, ModbusUnit> Units { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    // Its own threads and blocking sockets, not the thread pool: like a real device, the server
    // answers in time however busy the calling process is.
    private void AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); } catch { return; }
            lock (_clients) _clients.Add(client);
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            var header = new byte[7];
            try
            {
                var stream = client.GetStream();
                while (!_stop.IsCancellationRequested)
                {
                    stream.ReadExactly(header);
                    var pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
                    stream.ReadExactly(pdu);
                    byte[] reply;
                    lock (Units) reply = Handle(header[6], pdu);
                    var frame = new byte[7 + reply.Length];
                    header.AsSpan(0, 4).CopyTo(frame);
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                    frame[6] = header[6];
                    reply.CopyTo(frame, 7);
                    stream.Write(frame);
                }
            }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or InvalidOperationException) { }
        }

        lock (_clients) _clients.Remove(client);
    }

    private byte[] Handle(byte unitId, byte[] pdu)
    {
        byte fc = pdu[0];
        if (!Units.TryGetValue(unitId, out var unit)) return Error(fc, 0x0B);
        // The length is checked before the function code, so a short PDU with an unknown function
        // gets 0x03 instead of the 0x01 Modbus gives.
        if (pdu.Length < 5) return Error(fc, 0x03);
        int address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        int value = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        switch (fc)
        {
            case 0x01 or 0x02:
            {
                var table = fc == 0x01 ? unit.Coils : unit.DiscreteInputs;
                if (value is < 1 or > 2000) return Error(fc, 0x03);
                if (address + value > table.Length) return Error(fc, 0x02);
                var packed = new byte[(value + 7) / 8];
                for (int i = 0; i < value; i++)
                    if (table[address + i]) packed[i / 8] |= (byte)(1 << (i % 8));
                return [fc, (byte)packed.Length, .. packed];
            }
            case 0x03 or 0x04:
            {
                var table = fc == 0x03 ? unit.HoldingRegisters : unit.InputRegisters;
                if (value is < 1 or > 125) return Error(fc, 0x03);
                if (address + value > table.Length) return Error(fc, 0x02);
                var data = new byte[value * 2];
                for (int i = 0; i < value; i++)
                    BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), table[address + i]);
                return [fc, (byte)data.Length, .. data];
            }
            case 0x05:
                if (address >= unit.Coils.Length) return Error(fc, 0x02);
                if (value is not (0xFF00 or 0x0000)) return Error(fc, 0x03);
                unit.Coils[address] = value == 0xFF00;
                return pdu[..5];
            case 0x06:
                if (address >= unit.HoldingRegisters.Length) return Error(fc, 0x02);
                unit.HoldingRegisters[address] = (ushort)value;
                return pdu[..5];
            case 0x10:
                // The byte-count field at pdu[5] is not compared with twice the quantity, a
                // mismatch Modbus answers with exception 0x03.
                if (value is < 1 or > 123 || pdu.Length < 6 + value * 2) return Error(fc, 0x03);
                if (address + value > unit.HoldingRegisters.Length) return Error(fc, 0x02);
                for (int i = 0; i < value; i++)
                    unit.HoldingRegisters[address + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                return pdu[..5];
            default:
                return Error(fc, 0x01);
        }
    }

    private static byte[] Error(byte fc, byte code) => [(byte)(fc | 0x80), code];

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_clients)
            foreach (var client in _clients)
                client.Close();
    }
}
