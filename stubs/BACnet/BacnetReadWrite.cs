// Stands in for the BACnet NuGet package (System.IO.BACnet, not served here): the ReadProperty and
// WriteProperty members the BACnet connector (086) calls. Real BACnet/IP confirmed requests over
// UDP: BVLC original-unicast + NPDU + confirmed-request APDU, answered by ComplexAck / SimpleAck.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace System.IO.BACnet;

public enum BacnetObjectTypes : uint
{
    OBJECT_ANALOG_INPUT = 0, OBJECT_ANALOG_OUTPUT = 1, OBJECT_ANALOG_VALUE = 2,
    OBJECT_BINARY_INPUT = 3, OBJECT_BINARY_OUTPUT = 4, OBJECT_BINARY_VALUE = 5,
    OBJECT_DEVICE = 8, OBJECT_MULTI_STATE_INPUT = 13, OBJECT_MULTI_STATE_OUTPUT = 14, OBJECT_MULTI_STATE_VALUE = 19,
}

public enum BacnetPropertyIds : uint
{
    PROP_ACTIVE_TEXT = 4, PROP_COV_INCREMENT = 22, PROP_DEADBAND = 25, PROP_DESCRIPTION = 28, PROP_EVENT_STATE = 36,
    PROP_HIGH_LIMIT = 45, PROP_INACTIVE_TEXT = 46, PROP_LOCATION = 58, PROP_LOW_LIMIT = 59, PROP_MAX_PRES_VALUE = 65,
    PROP_MIN_PRES_VALUE = 69, PROP_MODEL_NAME = 70, PROP_NUMBER_OF_STATES = 74, PROP_OBJECT_IDENTIFIER = 75,
    PROP_OBJECT_NAME = 77, PROP_OBJECT_TYPE = 79, PROP_OUT_OF_SERVICE = 81, PROP_POLARITY = 84, PROP_PRESENT_VALUE = 85,
    PROP_PRIORITY_ARRAY = 87, PROP_RELIABILITY = 103, PROP_RELINQUISH_DEFAULT = 104, PROP_RESOLUTION = 106,
    PROP_STATE_TEXT = 110, PROP_STATUS_FLAGS = 111, PROP_UNITS = 117, PROP_VENDOR_NAME = 121,
}

public readonly struct BacnetObjectId
{
    public BacnetObjectId(BacnetObjectTypes type, uint instance) { Type = type; Instance = instance; }
    public BacnetObjectTypes Type { get; }
    public uint Instance { get; }
    public override string ToString() => $"{Type}:{Instance}";
}

/// <summary>
/// Only two application tags are named here, while the library's enum lists every one; a value
/// given without a tag is encoded from its .NET type.
/// </summary>
public enum BacnetApplicationTags : uint { BACNET_APPLICATION_TAG_UNSIGNED_INT = 2, BACNET_APPLICATION_TAG_ENUMERATED = 9 }

/// <summary>One application-tagged value: float → REAL, uint → UNSIGNED, int → SIGNED, bool → BOOLEAN, string → CHARSTRING,
/// or the tag given (ENUMERATED takes a uint).</summary>
public readonly struct BacnetValue
{
    public BacnetValue(object value) { Value = value; }
    public BacnetValue(BacnetApplicationTags tag, object value) { Tag = tag; Value = value; }
    public BacnetApplicationTags? Tag { get; }
    public object Value { get; }
    public override string ToString() => Value?.ToString() ?? "";
}

public sealed partial class BacnetClient
{
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]>> _pending = new();
    private int _invokeId;

    public bool ReadPropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, out IList<BacnetValue> valueList)
    {
        valueList = new List<BacnetValue>();
        var reply = Confirmed(adr, 12, [.. ObjectAndProperty(objectId, propertyId)]);
        if (reply is null || reply[0] != 0x30) return false;
        // ComplexAck: type, invoke id, service, then tag 0 object id, tag 1 property, [3] values [/3].
        int p = 3 + 5;
        p += 1 + (reply[p] & 0x07);
        if (reply[p] == 0x29) p += 2;                       // optional array index
        if (reply[p++] != 0x3E) return false;
        while (p < reply.Length && reply[p] != 0x3F) valueList.Add(DecodeValue(reply, ref p));
        return true;
    }

    public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList) =>
        Write(adr, objectId, propertyId, valueList, null);

    public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList, byte priority) =>
        Write(adr, objectId, propertyId, valueList, priority);

    private bool Write(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> values, byte? priority)
    {
        var body = new List<byte>(ObjectAndProperty(objectId, propertyId)) { 0x3E };
        foreach (var v in values) body.AddRange(EncodeValue(v.Tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED ? new Enumerated((uint)v.Value) : v.Value));
        body.Add(0x3F);
        if (priority is { } pr) body.AddRange([0x49, pr]);
        var reply = Confirmed(adr, 15, [.. body]);
        return reply is not null && reply[0] == 0x20;
    }

    /// <summary>Sends a confirmed request and waits for the reply with the same invoke id; null on timeout, Error, Reject or Abort.</summary>
    private byte[]? Confirmed(BacnetAddress adr, byte service, byte[] body)
    {
        var invokeId = (byte)Interlocked.Increment(ref _invokeId);
        byte[] npduApdu = [0x01, 0x04, 0x00, 0x05, invokeId, service, .. body];
        byte[] frame = [0x81, 0x0A, (byte)((4 + npduApdu.Length) >> 8), (byte)(4 + npduApdu.Length), .. npduApdu];
        var target = ParseEndPoint(adr.Address);
        for (var attempt = 0; attempt < Math.Max(1, Retries); attempt++)
        {
            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[invokeId] = tcs;
            _transport.Udp!.Send(frame, frame.Length, target);
            if (tcs.Task.Wait(Timeout)) { _pending.TryRemove(invokeId, out _); return tcs.Task.Result[0] is 0x20 or 0x30 ? tcs.Task.Result : null; }
        }
        _pending.TryRemove(invokeId, out _);
        return null;
    }

    /// <summary>Hands a SimpleAck/ComplexAck/Error/Reject/Abort APDU to the request waiting for its invoke id.</summary>
    private bool TryCompleteRequest(byte[] b)
    {
        if (b.Length < 6 || b[0] != 0x81 || b[4] != 0x01) return false;
        int p = 6;
        if ((b[5] & 0x08) != 0) { p += 2; p += 1 + b[p]; }   // SNET, SLEN, SADR
        if (p + 2 > b.Length) return false;
        var type = b[p] & 0xF0;
        if (type is not (0x20 or 0x30 or 0x50 or 0x60 or 0x70)) return false;
        if (_pending.TryGetValue(b[p + 1], out var tcs)) tcs.TrySetResult(b[p..]);
        return true;
    }

    private static IPEndPoint ParseEndPoint(string address)
    {
        var parts = address.Split(':');
        return new IPEndPoint(IPAddress.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 47808);
    }

    private static IEnumerable<byte> ObjectAndProperty(BacnetObjectId id, BacnetPropertyIds prop)
    {
        var oid = ((uint)id.Type << 22) | (id.Instance & 0x3FFFFF);
        yield return 0x0C;
        foreach (var x in BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(oid))) yield return x;
        var pid = (uint)prop;
        if (pid <= 0xFF) { yield return 0x19; yield return (byte)pid; }
        else { yield return 0x1A; yield return (byte)(pid >> 8); yield return (byte)pid; }
    }

    internal static byte[] EncodeValue(object value)
    {
        static byte[] Tagged(int tag, byte[] data) => data.Length <= 4
            ? [(byte)((tag << 4) | data.Length), .. data]
            : [(byte)((tag << 4) | 5), (byte)data.Length, .. data];
        static byte[] Minimal(uint v) => v <= 0xFF ? [(byte)v] : v <= 0xFFFF ? [(byte)(v >> 8), (byte)v] : [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        return value switch
        {
            bool bv => [(byte)(0x10 | (bv ? 1 : 0))],
            uint u => Tagged(2, Minimal(u)),
            Enumerated e => Tagged(9, Minimal(e.Value)),
            int i => Tagged(3, BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(i))),
            float f => Tagged(4, BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(BitConverter.SingleToInt32Bits(f)))),
            double d => Tagged(5, BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(BitConverter.DoubleToInt64Bits(d)))),
            _ => Tagged(7, [0x00, .. Encoding.UTF8.GetBytes(value.ToString() ?? "")]),
        };
    }

    private readonly record struct Enumerated(uint Value);

    internal static BacnetValue DecodeValue(byte[] b, ref int p)
    {
        int tag = b[p] >> 4, len = b[p] & 0x07;
        p++;
        if (tag == 1) return new BacnetValue(len == 1);
        // A length octet of 254 or 255, which BACnet uses to announce a two- or four-byte length,
        // is taken here as the length itself; the library reads the longer forms.
        if (len == 5) len = b[p++];
        var data = b[p..(p + len)];
        p += len;
        uint Unsigned() { uint v = 0; foreach (var x in data) v = (v << 8) | x; return v; }
        // Bit strings, dates, times, object identifiers and other tags come back as raw byte
        // arrays here; the library decodes them into typed values.
        return tag switch
        {
            2 or 9 => new BacnetValue(Unsigned()),
            3 => new BacnetValue((int)Unsigned() << (32 - 8 * len) >> (32 - 8 * len)),
            4 => new BacnetValue(BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data))),
            5 => new BacnetValue(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(data))),
            7 => new BacnetValue(Encoding.UTF8.GetString(data[1..])),
            _ => new BacnetValue(data),
        };
    }
}
