// Replacement for Lextm.SharpSnmpLib's data types: only what SYDATRA calls, written from its callers.
using System.Text;
using SnmpWire;

namespace Lextm.SharpSnmpLib;

public enum VersionCode
{
    V1 = 0,
    V2 = 1,
    V3 = 3
}

/// <summary>
/// The members keep C#'s default values 0 to 12 in this stub. SharpSnmpLib numbers them with their
/// BER tags instead (Integer32 is 2, OctetString is 4), so casting a TypeCode to int gives
/// different numbers here.
/// </summary>
public enum SnmpType
{
    Integer32,
    OctetString,
    Null,
    ObjectIdentifier,
    IPAddress,
    Counter32,
    Gauge32,
    TimeTicks,
    Opaque,
    Counter64,
    NoSuchObject,
    NoSuchInstance,
    EndOfMibView
}

/// <summary>SNMP error-status values (RFC 3416).</summary>
public enum ErrorCode
{
    NoError = 0,
    TooBig = 1,
    NoSuchName = 2,
    BadValue = 3,
    ReadOnly = 4,
    GenError = 5,
    NoAccess = 6,
    WrongType = 7,
    WrongLength = 8,
    WrongEncoding = 9,
    WrongValue = 10,
    NoCreation = 11,
    InconsistentValue = 12,
    ResourceUnavailable = 13,
    CommitFailed = 14,
    UndoFailed = 15,
    AuthorizationError = 16,
    NotWritable = 17,
    InconsistentName = 18
}

public interface ISnmpData
{
    SnmpType TypeCode { get; }
}

public interface ISnmpPdu
{
    Integer32 ErrorStatus { get; }
    IList<Variable> Variables { get; }
}

public class SnmpException : Exception
{
    public SnmpException(string message) : base(message)
    {
    }
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;

    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text);

    internal OctetString(byte[] raw) => _raw = raw;

    public SnmpType TypeCode => SnmpType.OctetString;

    public byte[] GetRaw() => (byte[])_raw.Clone();

    public override string ToString() => Encoding.UTF8.GetString(_raw);
}

public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>
{
    private readonly uint[] _arcs;

    /// <summary>Dotted numbers, with or without a leading dot.</summary>
    public ObjectIdentifier(string dotted)
    {
        _arcs = dotted.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray();
        if (_arcs.Length < 2) throw new ArgumentException($"not an OID: {dotted}", nameof(dotted));
    }

    internal ObjectIdentifier(uint[] arcs) => _arcs = arcs;

    public SnmpType TypeCode => SnmpType.ObjectIdentifier;

    public uint[] ToNumerical() => (uint[])_arcs.Clone();

    /// <summary>Lexicographic by arc, a prefix before its children.</summary>
    public int CompareTo(ObjectIdentifier? other)
    {
        if (other is null) return 1;
        for (int i = 0; i < Math.Min(_arcs.Length, other._arcs.Length); i++)
        {
            if (_arcs[i] != other._arcs[i]) return _arcs[i].CompareTo(other._arcs[i]);
        }
        return _arcs.Length.CompareTo(other._arcs.Length);
    }

    internal bool IsWithin(ObjectIdentifier root) =>
        _arcs.Length > root._arcs.Length && root._arcs.SequenceEqual(_arcs.Take(root._arcs.Length));

    public override bool Equals(object? obj) => obj is ObjectIdentifier other && CompareTo(other) == 0;

    public override int GetHashCode() => ToString().GetHashCode();

    public override string ToString() => string.Join(".", _arcs);
}

public sealed class Variable
{
    public Variable(ObjectIdentifier id) : this(id, new Null())
    {
    }

    internal Variable(ObjectIdentifier id, ISnmpData data)
    {
        Id = id;
        Data = data;
    }

    public ObjectIdentifier Id { get; }

    public ISnmpData Data { get; }

    internal SnmpVarBind ToVarBind() => new(Id.ToNumerical(), SnmpPacket.TagNull, []);

    internal static Variable FromVarBind(SnmpVarBind binding)
    {
        var id = new ObjectIdentifier(binding.Oid);
        ISnmpData data = binding.Tag switch
        {
            SnmpPacket.TagInteger => new Integer32((int)SnmpPacket.DecodeSigned(binding.Value)),
            SnmpPacket.TagOctetString => new OctetString(binding.Value),
            SnmpPacket.TagNull => new Null(),
            SnmpPacket.TagOid => new ObjectIdentifier(SnmpPacket.DecodeOid(binding.Value)),
            SnmpPacket.TagCounter32 => new Counter32((uint)SnmpPacket.DecodeUnsigned(binding.Value)),
            SnmpPacket.TagGauge32 => new Gauge32((uint)SnmpPacket.DecodeUnsigned(binding.Value)),
            SnmpPacket.TagCounter64 => new Counter64(SnmpPacket.DecodeUnsigned(binding.Value)),
            SnmpPacket.TagNoSuchObject => new NoSuchObject(),
            SnmpPacket.TagNoSuchInstance => new NoSuchInstance(),
            SnmpPacket.TagEndOfMibView => new EndOfMibView(),
            _ => new OtherData(binding.Tag, binding.Value)
        };
        return new Variable(id, data);
    }
}

public sealed class Integer32 : ISnmpData
{
    private readonly int _value;

    /// <summary>
    /// This constructor is internal in the stub, and so are those of Counter32, Gauge32 and
    /// Counter64. SharpSnmpLib makes them public, so here these values only come out of decoded
    /// responses.
    /// </summary>
    internal Integer32(int value) => _value = value;

    public SnmpType TypeCode => SnmpType.Integer32;

    public int ToInt32() => _value;

    public ErrorCode ToErrorCode() => _value is >= 0 and <= 18
        ? (ErrorCode)_value
        : throw new InvalidCastException($"{_value} is not an SNMP error code");

    public override string ToString() => _value.ToString();
}

public sealed class Counter32 : ISnmpData
{
    private readonly uint _value;

    internal Counter32(uint value) => _value = value;

    public SnmpType TypeCode => SnmpType.Counter32;

    public uint ToUInt32() => _value;

    public override string ToString() => _value.ToString();
}

public sealed class Gauge32 : ISnmpData
{
    private readonly uint _value;

    internal Gauge32(uint value) => _value = value;

    public SnmpType TypeCode => SnmpType.Gauge32;

    public uint ToUInt32() => _value;

    public override string ToString() => _value.ToString();
}

public sealed class Counter64 : ISnmpData
{
    private readonly ulong _value;

    internal Counter64(ulong value) => _value = value;

    public SnmpType TypeCode => SnmpType.Counter64;

    public ulong ToUInt64() => _value;

    public override string ToString() => _value.ToString();
}

public sealed class NoSuchObject : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchObject;

    public override string ToString() => "NoSuchObject";
}

public sealed class NoSuchInstance : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchInstance;

    public override string ToString() => "NoSuchInstance";
}

public sealed class EndOfMibView : ISnmpData
{
    public SnmpType TypeCode => SnmpType.EndOfMibView;

    public override string ToString() => "EndOfMibView";
}

/// <summary>
/// Internal in this stub, whereas SharpSnmpLib's Null is a public class. Outside this assembly a
/// null value can only be recognised through its TypeCode.
/// </summary>
internal sealed class Null : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Null;

    public override string ToString() => "Null";
}

/// <summary>IpAddress, TimeTicks, Opaque and unknown tags: only their text is used.</summary>
internal sealed class OtherData : ISnmpData
{
    private readonly byte _tag;
    private readonly byte[] _raw;

    public OtherData(byte tag, byte[] raw)
    {
        _tag = tag;
        _raw = raw;
    }

    public SnmpType TypeCode => _tag switch
    {
        SnmpPacket.TagIpAddress => SnmpType.IPAddress,
        SnmpPacket.TagTimeTicks => SnmpType.TimeTicks,
        _ => SnmpType.Opaque
    };

    public override string ToString() => _tag switch
    {
        SnmpPacket.TagIpAddress when _raw.Length == 4 => string.Join(".", _raw),
        SnmpPacket.TagTimeTicks => SnmpPacket.DecodeUnsigned(_raw).ToString(),
        _ => Convert.ToHexString(_raw)
    };
}
