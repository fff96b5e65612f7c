// BER encoding of SNMPv1/v2c messages (RFC 1157, RFC 3416): shared by the Lextm.SharpSnmpLib
// replacement and the device stand-in's agent.
namespace SnmpWire;

/// <summary>One variable binding: the OID's arcs, and the value's BER tag and content.</summary>
internal sealed record SnmpVarBind(uint[] Oid, byte Tag, byte[] Value);

/// <summary>An SNMP message with one PDU; for GetBulk, ErrorStatus and ErrorIndex hold
/// non-repeaters and max-repetitions.</summary>
internal sealed class SnmpPacket
{
    public const byte GetRequest = 0xA0, GetNextRequest = 0xA1, Response = 0xA2, GetBulkRequest = 0xA5;
    public const byte TagInteger = 0x02, TagOctetString = 0x04, TagNull = 0x05, TagOid = 0x06, TagSequence = 0x30;
    public const byte TagIpAddress = 0x40, TagCounter32 = 0x41, TagGauge32 = 0x42, TagTimeTicks = 0x43, TagCounter64 = 0x46;
    public const byte TagNoSuchObject = 0x80, TagNoSuchInstance = 0x81, TagEndOfMibView = 0x82;

    public int Version { get; set; }
    public byte[] Community { get; set; } = [];
    public byte PduType { get; set; }
    public int RequestId { get; set; }
    public int ErrorStatus { get; set; }
    public int ErrorIndex { get; set; }
    public List<SnmpVarBind> VarBinds { get; set; } = new();

    public byte[] Encode()
    {
        var bindings = VarBinds.SelectMany(vb => Tlv(TagSequence, [.. Tlv(TagOid, EncodeOid(vb.Oid)), .. Tlv(vb.Tag, vb.Value)])).ToArray();
        byte[] pdu = Tlv(PduType,
        [
            .. Tlv(TagInteger, EncodeSigned(RequestId)),
            .. Tlv(TagInteger, EncodeSigned(ErrorStatus)),
            .. Tlv(TagInteger, EncodeSigned(ErrorIndex)),
            .. Tlv(TagSequence, bindings)
        ]);
        return Tlv(TagSequence, [.. Tlv(TagInteger, EncodeSigned(Version)), .. Tlv(TagOctetString, Community), .. pdu]);
    }

    /// <summary>Reads a message; throws FormatException on anything that is not one.</summary>
    public static SnmpPacket Decode(byte[] data)
    {
        var message = new Reader(data).Read(TagSequence);
        // Only the community-based layout is read. In an SNMPv3 message a header sequence stands
        // where the community octet string is expected, so the Read call throws FormatException,
        // whereas SharpSnmpLib parses v3 messages.
        var packet = new SnmpPacket
        {
            Version = (int)DecodeSigned(message.Read(TagInteger).Content),
            Community = message.Read(TagOctetString).Content
        };
        // Every PDU is read as request-id, error-status, error-index and bindings. An SNMPv1 Trap
        // PDU (tag 0xA4) opens with an enterprise OID instead, so it throws FormatException here,
        // while SharpSnmpLib reads it as a TrapV1Message.
        var (pduType, pdu) = message.ReadAny();
        packet.PduType = pduType;
        packet.RequestId = (int)DecodeSigned(pdu.Read(TagInteger).Content);
        packet.ErrorStatus = (int)DecodeSigned(pdu.Read(TagInteger).Content);
        packet.ErrorIndex = (int)DecodeSigned(pdu.Read(TagInteger).Content);
        var bindings = pdu.Read(TagSequence);
        while (!bindings.AtEnd)
        {
            var binding = bindings.Read(TagSequence);
            var oid = DecodeOid(binding.Read(TagOid).Content);
            var (tag, value) = binding.ReadAny();
            packet.VarBinds.Add(new SnmpVarBind(oid, tag, value.Content));
        }
        return packet;
    }

    public static byte[] Tlv(byte tag, byte[] content)
    {
        byte[] length = content.Length < 0x80
            ? [(byte)content.Length]
            : content.Length <= 0xFF ? [0x81, (byte)content.Length] : [0x82, (byte)(content.Length >> 8), (byte)content.Length];
        return [tag, .. length, .. content];
    }

    /// <summary>Two's complement, shortest form.</summary>
    public static byte[] EncodeSigned(long value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        }
        while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
        return bytes.ToArray();
    }

    /// <summary>Unsigned values (Counter32, Gauge32, TimeTicks, Counter64) with a leading zero
    /// where the top bit is set.</summary>
    public static byte[] EncodeUnsigned(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        }
        while (value != 0);
        if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
        return bytes.ToArray();
    }

    public static long DecodeSigned(byte[] content)
    {
        if (content.Length == 0 || content.Length > 8) throw new FormatException("bad INTEGER length");
        long value = (sbyte)content[0];
        for (int i = 1; i < content.Length; i++) value = (value << 8) | content[i];
        return value;
    }

    public static ulong DecodeUnsigned(byte[] content)
    {
        if (content.Length == 0 || content.Length > 9) throw new FormatException("bad unsigned length");
        ulong value = 0;
        foreach (var b in content) value = (value << 8) | b;
        return value;
    }

    public static byte[] EncodeOid(uint[] arcs)
    {
        if (arcs.Length < 2) throw new FormatException("an OID needs two arcs");
        var bytes = new List<byte>();
        AppendArc(bytes, arcs[0] * 40UL + arcs[1]);
        foreach (var arc in arcs.Skip(2)) AppendArc(bytes, arc);
        return bytes.ToArray();

        static void AppendArc(List<byte> bytes, ulong arc)
        {
            var chunk = new List<byte> { (byte)(arc & 0x7F) };
            for (arc >>= 7; arc != 0; arc >>= 7) chunk.Insert(0, (byte)(0x80 | (arc & 0x7F)));
            bytes.AddRange(chunk);
        }
    }

    public static uint[] DecodeOid(byte[] content)
    {
        var arcs = new List<uint>();
        ulong arc = 0;
        for (int i = 0; i < content.Length; i++)
        {
            arc = (arc << 7) | (uint)(content[i] & 0x7F);
            if ((content[i] & 0x80) != 0) continue;
            if (arcs.Count == 0)
            {
                var first = Math.Min(arc / 40, 2);
                arcs.Add((uint)first);
                arcs.Add((uint)(arc - first * 40));
            }
            else
            {
                arcs.Add((uint)arc);
            }
            arc = 0;
        }
        if (arcs.Count == 0) throw new FormatException("empty OID");
        return arcs.ToArray();
    }

    private sealed class Reader
    {
        private readonly byte[] _data;
        private int _position;
        private readonly int _end;

        public Reader(byte[] data, int start = 0, int end = -1)
        {
            _data = data;
            _position = start;
            _end = end < 0 ? data.Length : end;
        }

        public bool AtEnd => _position >= _end;

        public byte[] Content => _data[_position.._end];

        public Reader Read(byte expectedTag)
        {
            var (tag, reader) = ReadAny();
            if (tag != expectedTag) throw new FormatException($"expected tag 0x{expectedTag:X2}, found 0x{tag:X2}");
            return reader;
        }

        public (byte Tag, Reader Content) ReadAny()
        {
            if (_position + 2 > _end) throw new FormatException("truncated");
            byte tag = _data[_position++];
            int length = _data[_position++];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                if (count == 0 || count > 4 || _position + count > _end) throw new FormatException("bad length");
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | _data[_position++];
            }
            if (length < 0 || _position + length > _end) throw new FormatException("truncated");
            var content = new Reader(_data, _position, _position + length);
            _position += length;
            return (tag, content);
        }
    }
}
