// IPP/1.1 binary encoding (RFC 8010): shared by the SharpIpp replacement and the device
// stand-in's IPP server.
using System.Buffers.Binary;
using System.Text;

namespace IppWireFormat;

/// <summary>One attribute value with its IPP value tag; Name is empty for additional values of
/// the attribute before it.</summary>
internal sealed record IppWireValue(byte Tag, string Name, object? Value);

internal sealed record IppWireGroup(byte Tag, List<IppWireValue> Values);

internal sealed class IppWireMessage
{
    public const byte OperationGroup = 0x01, EndOfAttributes = 0x03, PrinterGroup = 0x04;
    public const byte TagInteger = 0x21, TagBoolean = 0x22, TagEnum = 0x23, TagText = 0x41, TagName = 0x42;
    public const byte TagKeyword = 0x44, TagUri = 0x45, TagCharset = 0x47, TagLanguage = 0x48;
    public const byte TagBegCollection = 0x34, TagEndCollection = 0x37, TagMemberName = 0x4A;

    public short Version { get; set; } = 0x0101;
    /// <summary>Operation id in a request, status code in a response.</summary>
    public short Code { get; set; }
    public int RequestId { get; set; }
    public List<IppWireGroup> Groups { get; } = new();

    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        WriteShort(stream, Version);
        WriteShort(stream, Code);
        Span<byte> id = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(id, RequestId);
        stream.Write(id);
        foreach (var group in Groups)
        {
            stream.WriteByte(group.Tag);
            foreach (var value in group.Values)
            {
                stream.WriteByte(value.Tag);
                WriteBytes(stream, Encoding.UTF8.GetBytes(value.Name));
                WriteBytes(stream, EncodeValue(value.Tag, value.Value));
            }
        }
        stream.WriteByte(EndOfAttributes);
        return stream.ToArray();
    }

    /// <summary>Reads a message; collections are skipped, out-of-band values read as null.
    /// Throws FormatException on a truncated or malformed message.</summary>
    public static IppWireMessage Decode(byte[] data)
    {
        int position = 0;
        var message = new IppWireMessage
        {
            Version = ReadShort(data, ref position),
            Code = ReadShort(data, ref position),
            RequestId = BinaryPrimitives.ReadInt32BigEndian(Take(data, ref position, 4))
        };
        IppWireGroup? group = null;
        int collectionDepth = 0;
        while (true)
        {
            byte tag = Take(data, ref position, 1)[0];
            if (tag == EndOfAttributes && collectionDepth == 0) return message;
            if (tag < 0x10)
            {
                group = new IppWireGroup(tag, new List<IppWireValue>());
                message.Groups.Add(group);
                continue;
            }
            var name = Encoding.UTF8.GetString(Take(data, ref position, ReadShort(data, ref position)));
            var raw = Take(data, ref position, ReadShort(data, ref position));
            if (tag == TagBegCollection) { collectionDepth++; continue; }
            if (tag == TagEndCollection) { collectionDepth--; continue; }
            if (collectionDepth > 0) continue;
            if (group == null) throw new FormatException("attribute outside a group");
            group.Values.Add(new IppWireValue(tag, name, DecodeValue(tag, raw)));
        }
    }

    /// <summary>
    /// RFC 8010 gives resolution, rangeOfInteger and dateTime values binary forms, but here they
    /// fall to the last arm and go out as the UTF-8 text of the value. Only integer, enum, boolean
    /// and out-of-band values get their binary form.
    /// </summary>
    private static byte[] EncodeValue(byte tag, object? value) => tag switch
    {
        TagInteger or TagEnum => BigEndian(Convert.ToInt32(value)),
        TagBoolean => [(byte)(Equals(value, true) ? 1 : 0)],
        _ when tag < 0x20 => [],
        _ => Encoding.UTF8.GetBytes(value?.ToString() ?? string.Empty)
    };

    private static object? DecodeValue(byte tag, byte[] raw)
    {
        switch (tag)
        {
            case TagInteger or TagEnum when raw.Length == 4:
                return BinaryPrimitives.ReadInt32BigEndian(raw);
            case TagBoolean when raw.Length == 1:
                return raw[0] != 0;
            case 0x33 when raw.Length == 8: // rangeOfInteger
                return $"{BinaryPrimitives.ReadInt32BigEndian(raw)}-{BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(4))}";
            case 0x32 when raw.Length == 9: // resolution
                return $"{BinaryPrimitives.ReadInt32BigEndian(raw)}x{BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(4))}{(raw[8] == 3 ? "dpi" : "dpcm")}";
            case 0x35 or 0x36: // text or name with language
                int position = 0;
                Take(raw, ref position, ReadShort(raw, ref position));
                return Encoding.UTF8.GetString(Take(raw, ref position, ReadShort(raw, ref position)));
            case 0x31: // dateTime
                return raw;
            case < 0x20: // out-of-band: unsupported, unknown, no-value
                return null;
            case TagInteger or TagEnum or TagBoolean or 0x32 or 0x33:
                throw new FormatException($"bad length for value tag 0x{tag:X2}");
            default:
                return Encoding.UTF8.GetString(raw);
        }
    }

    private static byte[] BigEndian(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    private static void WriteShort(Stream stream, short value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteBytes(Stream stream, byte[] bytes)
    {
        WriteShort(stream, (short)bytes.Length);
        stream.Write(bytes);
    }

    private static short ReadShort(byte[] data, ref int position) => BinaryPrimitives.ReadInt16BigEndian(Take(data, ref position, 2));

    private static byte[] Take(byte[] data, ref int position, int count)
    {
        if (count < 0 || position + count > data.Length) throw new FormatException("truncated IPP message");
        var bytes = data[position..(position + count)];
        position += count;
        return bytes;
    }
}
