/*
 * Encodes and decodes CAN payloads as hex strings using a per-request schema that maps field names
 * to typed byte ranges. Encode validates the request, fills a zeroed buffer of the requested
 * length field by field, turns each value into a raw number as (value - OffsetValue) / Scale, and
 * returns uppercase hex. Decode parses the hex, reads each schema field's raw number and returns
 * raw * Scale + OffsetValue per name. Both directions check each field's byte range against the
 * buffer, then dispatch on the type name, ignoring case, to the byte-order helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using CanBusBridge.Core.Exceptions;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Core.Validation;

namespace CanBusBridge.Payload;

/// <summary>
/// Binary codec driven by a user schema. Field offsets are byte positions
/// inside the CAN payload, with scale/offset applied before serialization and after
/// deserialization.
/// </summary>
public sealed class CanPayloadCodec : ICanPayloadCodec
{
    public string Encode(CanBusEncodeRequest request)
    {
        CanBusWorkflowRequestValidator.Validate(request);

        var buffer = new byte[request.PayloadLength];
        foreach (var (name, field) in request.Schema)
        {
            // A schema field with no value, or a null value, is skipped, so its bytes stay zero in
            // the output.
            if (!request.Values.TryGetValue(name, out var raw) || raw is null)
            {
                continue;
            }

            var value = ToDouble(raw);
            WriteField(buffer, field, value);
        }

        return Convert.ToHexString(buffer);
    }

    public IReadOnlyDictionary<string, object?> Decode(CanBusDecodeRequest request)
    {
        CanBusWorkflowRequestValidator.Validate(request);

        // The bytes actually parsed, not any declared length, set the bound each field is checked
        // against, so a field past the end of the data throws.
        var data = CanBusGuard.ParseDataHex(request.DataHex, 64);
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, field) in request.Schema)
        {
            result[name] = ReadField(data, field);
        }

        return result;
    }

    /// <summary>
    /// Common numeric types widen directly; strings parse with the invariant culture, so "1.5"
    /// works and "1,5" throws; anything else goes through Convert.
    /// </summary>
    private static double ToDouble(object value) => value switch
    {
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        short s => s,
        byte b => b,
        uint ui => ui,
        ushort us => us,
        string s => double.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture),
    };

    private static void WriteField(Span<byte> buffer, CanBusPayloadFieldSchema field, double value)
    {
        ValidateField(field, buffer.Length);
        // Converts the engineering value to the raw stored number. With Scale 0.1 and OffsetValue
        // -40, a value of 25 gives (25 + 40) / 0.1 = 650.
        var scaled = (value - field.OffsetValue) / field.Scale;
        WriteNumeric(buffer, field, scaled);
    }

    private static object ReadField(ReadOnlySpan<byte> data, CanBusPayloadFieldSchema field)
    {
        ValidateField(field, data.Length);
        var raw = ReadNumeric(data, field);
        // Inverse of the write step: raw 650 with Scale 0.1 and OffsetValue -40 reads back as 25.
        // The result is always a boxed double.
        return raw * field.Scale + field.OffsetValue;
    }

    private static void ValidateField(CanBusPayloadFieldSchema field, int bufferLength)
    {
        // The field must start inside the buffer, be at least one byte long and end at or before
        // the buffer's end.
        if (field.Offset < 0 || field.Length <= 0 || (field.Offset + field.Length) > bufferLength)
        {
            throw new CanBusPayloadCodecException(
                $"Field at offset {field.Offset} length {field.Length} exceeds payload size {bufferLength}.");
        }
    }

    private static void WriteNumeric(Span<byte> buffer, CanBusPayloadFieldSchema field, double value)
    {
        var slice = buffer.Slice(field.Offset, field.Length);
        switch (field.Type.ToLowerInvariant())
        {
            case "uint8":
                // Integer types round to the nearest value (midpoints go to the even neighbour, so
                // 2.5 becomes 2) and then clamp to the type's range instead of wrapping.
                slice[0] = (byte)Math.Clamp(Math.Round(value), 0, byte.MaxValue);
                break;
            case "int8":
                // Clamps into the signed range before reinterpreting the bits. For example, -200
                // clamps to -128 and is stored as 0x80.
                slice[0] = unchecked((byte)(sbyte)Math.Clamp(Math.Round(value), sbyte.MinValue, sbyte.MaxValue));
                break;
            case "uint16":
                WriteUInt16(slice, (ushort)Math.Clamp(Math.Round(value), 0, ushort.MaxValue), field.LittleEndian);
                break;
            case "int16":
                WriteInt16(slice, (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue), field.LittleEndian);
                break;
            case "uint32":
                WriteUInt32(slice, (uint)Math.Clamp(Math.Round(value), 0, uint.MaxValue), field.LittleEndian);
                break;
            case "int32":
                WriteInt32(slice, (int)Math.Clamp(Math.Round(value), int.MinValue, int.MaxValue), field.LittleEndian);
                break;
            case "float32":
                // Float fields are neither rounded nor clamped; the scaled double is narrowed to
                // single precision.
                WriteFloat32(slice, (float)value, field.LittleEndian);
                break;
            default:
                throw new CanBusPayloadCodecException($"Unsupported field type '{field.Type}'.");
        }
    }

    private static double ReadNumeric(ReadOnlySpan<byte> data, CanBusPayloadFieldSchema field)
    {
        var slice = data.Slice(field.Offset, field.Length);
        return field.Type.ToLowerInvariant() switch
        {
            "uint8" => (double)slice[0],
            "int8" => unchecked((sbyte)slice[0]),
            "uint16" => ReadUInt16(slice, field.LittleEndian),
            "int16" => ReadInt16(slice, field.LittleEndian),
            "uint32" => ReadUInt32(slice, field.LittleEndian),
            "int32" => ReadInt32(slice, field.LittleEndian),
            "float32" => ReadFloat32(slice, field.LittleEndian),
            _ => throw new CanBusPayloadCodecException($"Unsupported field type '{field.Type}'."),
        };
    }

    private static void WriteUInt16(Span<byte> slice, ushort value, bool littleEndian)
    {
        if (littleEndian)
        {
            BitConverter.TryWriteBytes(slice, value);
        }
        else
        {
            // Big-endian puts the high byte first, so 650 (0x028A) becomes 02 8A.
            slice[0] = (byte)(value >> 8);
            slice[1] = (byte)value;
        }
    }

    /// <summary>
    /// Signed values reuse the unsigned writer by reinterpreting their bits, so -2 is written as
    /// 0xFFFE.
    /// </summary>
    private static void WriteInt16(Span<byte> slice, short value, bool littleEndian) =>
        WriteUInt16(slice, unchecked((ushort)value), littleEndian);

    private static void WriteUInt32(Span<byte> slice, uint value, bool littleEndian)
    {
        if (littleEndian)
        {
            BitConverter.TryWriteBytes(slice, value);
        }
        else
        {
            slice[0] = (byte)(value >> 24);
            slice[1] = (byte)(value >> 16);
            slice[2] = (byte)(value >> 8);
            slice[3] = (byte)value;
        }
    }

    private static void WriteInt32(Span<byte> slice, int value, bool littleEndian) =>
        WriteUInt32(slice, unchecked((uint)value), littleEndian);

    private static void WriteFloat32(Span<byte> slice, float value, bool littleEndian)
    {
        Span<byte> temp = stackalloc byte[4];
        BitConverter.TryWriteBytes(temp, value);
        // When the requested order differs from the machine's, the bytes are reversed before they
        // land in the slice; otherwise they are copied as produced.
        if (littleEndian != BitConverter.IsLittleEndian)
        {
            temp.CopyTo(slice);
            temp.Reverse();
            slice[0] = temp[0];
            slice[1] = temp[1];
            slice[2] = temp[2];
            slice[3] = temp[3];
        }
        else
        {
            temp.CopyTo(slice);
        }
    }

    /// <summary>
    /// The little-endian branch goes through BitConverter, which assumes the machine's order, while
    /// the big-endian branch assembles the bytes explicitly.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> slice, bool littleEndian) =>
        littleEndian
            ? BitConverter.ToUInt16(slice)
            : (ushort)((slice[0] << 8) | slice[1]);

    private static short ReadInt16(ReadOnlySpan<byte> slice, bool littleEndian) =>
        unchecked((short)ReadUInt16(slice, littleEndian));

    private static uint ReadUInt32(ReadOnlySpan<byte> slice, bool littleEndian) =>
        littleEndian
            ? BitConverter.ToUInt32(slice)
            : ((uint)slice[0] << 24) | ((uint)slice[1] << 16) | ((uint)slice[2] << 8) | slice[3];

    private static int ReadInt32(ReadOnlySpan<byte> slice, bool littleEndian) =>
        unchecked((int)ReadUInt32(slice, littleEndian));

    private static float ReadFloat32(ReadOnlySpan<byte> slice, bool littleEndian)
    {
        var bytes = slice.ToArray();
        // Flips the copied bytes only when the stored order differs from the machine's, so
        // BitConverter sees native order.
        if (littleEndian != BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToSingle(bytes, 0);
    }
}
