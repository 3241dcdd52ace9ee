// Stand-in for the S7netplus NuGet package (namespace S7.Net), which is not served here. Holds only the
// members the S7 connector (031) calls: CpuType, Plc(cpu, ip, rack, slot), Open, Read(address),
// Write(address, value), Dispose. Speaks S7comm over ISO-on-TCP (RFC 1006, TCP port 102):
// COTP connect, S7 setup communication, then one Read Var / Write Var job per call.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace S7.Net;

public enum CpuType { S7200 = 0, S7300 = 10, S7400 = 20, S71200 = 30, S71500 = 40 }

public sealed class Plc : IDisposable
{
    private const int IsoTcpPort = 102;
    private readonly CpuType _cpu;
    private readonly string _ip;
    private readonly short _rack, _slot;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ushort _pduRef;

    public Plc(CpuType cpu, string ip, short rack, short slot)
    {
        _cpu = cpu; _ip = ip; _rack = rack; _slot = slot;
    }

    public int MaxPDUSize { get; private set; }

    /// <summary>Connects: TCP, COTP connection request (TSAPs from CPU type, rack and slot), S7 setup communication.</summary>
    public void Open()
    {
        _tcp = new TcpClient { ReceiveTimeout = 5000, SendTimeout = 5000 };
        if (!_tcp.ConnectAsync(_ip, IsoTcpPort).Wait(5000))
            throw new TimeoutException($"Connection to {_ip}:{IsoTcpPort} timed out.");
        _stream = _tcp.GetStream();

        var (localTsap, remoteTsap) = _cpu == CpuType.S7200
            ? ((ushort)0x1000, (ushort)0x1001)
            : ((ushort)0x0100, (ushort)(0x0300 | (_rack << 5) | _slot));
        byte[] cr =
        [
            0xE0, 0x00, 0x00, 0x00, 0x01, 0x00,            // CR, dst ref, src ref, class 0
            0xC0, 0x01, 0x0A,                              // TPDU size 1024
            0xC1, 0x02, (byte)(localTsap >> 8), (byte)localTsap,
            0xC2, 0x02, (byte)(remoteTsap >> 8), (byte)remoteTsap,
        ];
        SendTpkt([(byte)cr.Length, .. cr]);
        var cc = ReceiveTpkt();
        if (cc.Length < 2 || cc[1] != 0xD0)
            throw new IOException("The PLC refused the ISO connection request.");

        byte[] setup = [0xF0, 0x00, 0x00, 0x01, 0x00, 0x01, 0x03, 0xC0]; // 1/1 jobs, PDU 960
        var (param, _) = Job(setup, []);
        if (param.Length < 8 || param[0] != 0xF0)
            throw new IOException("Unexpected answer to S7 setup communication.");
        MaxPDUSize = BinaryPrimitives.ReadUInt16BigEndian(param.AsSpan(6));
    }

    /// <summary>Reads one variable, e.g. DB1.DBX0.1 (bool), DB1.DBB2 (byte), DB1.DBW4 (ushort), DB1.DBD8 (uint), M0.0, MW2, I0.1, QB0.</summary>
    public object Read(string address)
    {
        var v = Address.Parse(address);
        var count = v.Size == 0 ? 1 : v.Size;
        var (_, data) = Job([0x04, 0x01, .. v.Item(v.Size == 0 ? (byte)0x01 : (byte)0x02, count)], []);
        if (data.Length < 4 || data[0] != 0xFF)
            throw new IOException($"Reading {address} failed: return code 0x{(data.Length > 0 ? data[0] : 0):X2}.");
        var bytes = data.AsSpan(4);
        return v.Size switch
        {
            0 => bytes[0] != 0,
            1 => bytes[0],
            2 => BinaryPrimitives.ReadUInt16BigEndian(bytes),
            _ => (object)BinaryPrimitives.ReadUInt32BigEndian(bytes),
        };
    }

    /// <summary>Writes one variable; the value type must fit the address width (bool, byte, short/ushort, float/int/uint, or a string of bytes).</summary>
    public void Write(string address, object value)
    {
        var v = Address.Parse(address);
        byte[] payload = (v.Size, value) switch
        {
            (0, bool b) => [(byte)(b ? 1 : 0)],
            (1, byte b) => [b],
            (1, string s) => Encoding.ASCII.GetBytes(s),
            (2, short s) => BigEndian(w => BinaryPrimitives.WriteInt16BigEndian(w, s), 2),
            (2, ushort s) => BigEndian(w => BinaryPrimitives.WriteUInt16BigEndian(w, s), 2),
            (4, float f) => BigEndian(w => BinaryPrimitives.WriteSingleBigEndian(w, f), 4),
            (4, int i) => BigEndian(w => BinaryPrimitives.WriteInt32BigEndian(w, i), 4),
            (4, uint u) => BigEndian(w => BinaryPrimitives.WriteUInt32BigEndian(w, u), 4),
            _ => throw new ArgumentException($"A {value.GetType().Name} value does not fit address {address}."),
        };
        var isBit = v.Size == 0;
        byte[] item = v.Item(isBit ? (byte)0x01 : (byte)0x02, payload.Length);
        var bits = isBit ? 1 : payload.Length * 8;
        byte[] data = [0x00, isBit ? (byte)0x03 : (byte)0x04, (byte)(bits >> 8), (byte)bits, .. payload];
        var (_, answer) = Job([0x05, 0x01, .. item], data);
        if (answer.Length < 1 || answer[0] != 0xFF)
            throw new IOException($"Writing {address} failed: return code 0x{(answer.Length > 0 ? answer[0] : 0):X2}.");
    }

    public void Close()
    {
        _stream?.Dispose(); _tcp?.Dispose();
        _stream = null; _tcp = null;
    }

    public void Dispose() => Close();

    private static byte[] BigEndian(Action<Span<byte>> write, int size)
    {
        var b = new byte[size];
        write(b);
        return b;
    }

    /// <summary>Sends an S7 job (ROSCTR 1) in a COTP data TPDU and returns the ack's parameter and data parts.</summary>
    private (byte[] Param, byte[] Data) Job(byte[] param, byte[] data)
    {
        if (_stream is null) throw new InvalidOperationException("The PLC connection is not open.");
        var pduRef = ++_pduRef;
        byte[] header =
        [
            0x32, 0x01, 0x00, 0x00, (byte)(pduRef >> 8), (byte)pduRef,
            (byte)(param.Length >> 8), (byte)param.Length, (byte)(data.Length >> 8), (byte)data.Length,
        ];
        SendTpkt([0x02, 0xF0, 0x80, .. header, .. param, .. data]);
        var frame = ReceiveTpkt();
        // COTP DT (3 bytes), then the S7 ack-data header of 12 bytes.
        if (frame.Length < 15 || frame[1] != 0xF0 || frame[3] != 0x32 || frame[4] != 0x03)
            throw new IOException("Unexpected S7 answer.");
        if (frame[13] != 0 || frame[14] != 0)
            throw new IOException($"The PLC answered with error class 0x{frame[13]:X2} code 0x{frame[14]:X2}.");
        var pLen = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(9));
        var dLen = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(11));
        return (frame.AsSpan(15, pLen).ToArray(), frame.AsSpan(15 + pLen, dLen).ToArray());
    }

    private void SendTpkt(byte[] payload)
    {
        var len = payload.Length + 4;
        _stream!.Write([0x03, 0x00, (byte)(len >> 8), (byte)len, .. payload]);
    }

    private byte[] ReceiveTpkt()
    {
        var head = new byte[4];
        _stream!.ReadExactly(head);
        if (head[0] != 0x03) throw new IOException("Not an ISO-on-TCP frame.");
        var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 4];
        _stream.ReadExactly(body);
        return body;
    }

    /// <summary>A parsed variable address: memory area, DB number, byte and bit offset, width in bytes (0 = bit).</summary>
    private sealed record Address(byte Area, int Db, int Byte, int Bit, int Size)
    {
        private static readonly Regex DbRx = new(@"^DB(\d+)\.DB([XBWD])(\d+)(?:\.([0-7]))?$", RegexOptions.IgnoreCase);
        private static readonly Regex AreaRx = new(@"^([MIEQA])([BWD]?)(\d+)(?:\.([0-7]))?$", RegexOptions.IgnoreCase);

        public static Address Parse(string address)
        {
            var text = address.Trim();
            var m = DbRx.Match(text);
            if (m.Success)
                return Make(0x84, int.Parse(m.Groups[1].Value), m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value, m.Groups[4].Value, address);
            m = AreaRx.Match(text);
            if (!m.Success) throw new ArgumentException($"Invalid S7 address '{address}'.");
            byte area = char.ToUpperInvariant(m.Groups[1].Value[0]) switch { 'M' => 0x83, 'I' or 'E' => 0x81, _ => 0x82 };
            var width = m.Groups[2].Value.Length == 0 ? "X" : m.Groups[2].Value.ToUpperInvariant();
            return Make(area, 0, width, m.Groups[3].Value, m.Groups[4].Value, address);
        }

        private static Address Make(byte area, int db, string width, string byteText, string bitText, string address)
        {
            var isBit = width == "X";
            if (isBit != (bitText.Length > 0)) throw new ArgumentException($"Invalid S7 address '{address}'.");
            var size = width switch { "X" => 0, "B" => 1, "W" => 2, _ => 4 };
            return new Address(area, db, int.Parse(byteText), isBit ? int.Parse(bitText) : 0, size);
        }

        /// <summary>Read/Write Var item in any-pointer form (syntax id 0x10).</summary>
        public byte[] Item(byte transportSize, int count)
        {
            var bitAddress = Byte * 8 + Bit;
            return
            [
                0x12, 0x0A, 0x10, transportSize, (byte)(count >> 8), (byte)count, (byte)(Db >> 8), (byte)Db,
                Area, (byte)(bitAddress >> 16), (byte)(bitAddress >> 8), (byte)bitAddress,
            ];
        }
    }
}
