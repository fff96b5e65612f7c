// Device stand-in: the JSON file that describes the printers it plays.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using SnmpWire;

namespace DeviceStandIn;

/// <summary>One printer of the device file.</summary>
public sealed class Device
{
    public required string Name { get; init; }
    public required IPAddress Address { get; init; }
    public string Community { get; init; } = "public";

    /// <summary>OID -> (BER tag, content), sorted by OID for GETNEXT.</summary>
    internal SortedDictionary<uint[], (byte Tag, byte[] Value)> Snmp { get; } = new(OidComparer.Instance);

    public JsonObject Json { get; init; } = new();

    /// <summary>
    /// Reads the file: {"devices":[{"name","address","community","snmp":{"oid":{"Type":value}}}]}
    /// with Type one of OctetString, Integer, Counter32, Gauge32, TimeTicks, Counter64,
    /// ObjectIdentifier, IpAddress; optionally "ipp" (IPP attributes), "wsd" (uuid, manufacturer,
    /// model, serial, and "scanner": {"hardwareId"} for a device that scans) and "escl"
    /// (makeAndModel, serial) for a device that answers eSCL.
    /// </summary>
    public static List<Device> Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        var devices = new List<Device>();
        foreach (var node in root["devices"]!.AsArray())
        {
            var json = node!.AsObject();
            var device = new Device
            {
                Name = (string?)json["name"] ?? "printer",
                Address = IPAddress.Parse((string)json["address"]!),
                Community = (string?)json["community"] ?? "public",
                Json = json
            };
            foreach (var (oid, typed) in json["snmp"]?.AsObject() ?? new JsonObject())
            {
                var (type, value) = typed!.AsObject().Single();
                device.Snmp[ParseOid(oid)] = Encode(type, value!);
            }
            devices.Add(device);
        }
        return devices;
    }

    internal static uint[] ParseOid(string dotted) => dotted.Trim('.').Split('.').Select(uint.Parse).ToArray();

    private static (byte, byte[]) Encode(string type, JsonNode value) => type switch
    {
        "OctetString" => (SnmpPacket.TagOctetString, System.Text.Encoding.UTF8.GetBytes(value.GetValue<string>())),
        "Integer" => (SnmpPacket.TagInteger, SnmpPacket.EncodeSigned(value.GetValue<long>())),
        "Counter32" => (SnmpPacket.TagCounter32, SnmpPacket.EncodeUnsigned(value.GetValue<uint>())),
        "Gauge32" => (SnmpPacket.TagGauge32, SnmpPacket.EncodeUnsigned(value.GetValue<uint>())),
        "TimeTicks" => (SnmpPacket.TagTimeTicks, SnmpPacket.EncodeUnsigned(value.GetValue<uint>())),
        "Counter64" => (SnmpPacket.TagCounter64, SnmpPacket.EncodeUnsigned(value.GetValue<ulong>())),
        "ObjectIdentifier" => (SnmpPacket.TagOid, SnmpPacket.EncodeOid(ParseOid(value.GetValue<string>()))),
        "IpAddress" => (SnmpPacket.TagIpAddress, IPAddress.Parse(value.GetValue<string>()).GetAddressBytes()),
        _ => throw new JsonException($"unknown SNMP type {type}")
    };
}

internal sealed class OidComparer : IComparer<uint[]>
{
    public static readonly OidComparer Instance = new();

    public int Compare(uint[]? x, uint[]? y)
    {
        for (int i = 0; i < Math.Min(x!.Length, y!.Length); i++)
        {
            if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        }
        return x.Length.CompareTo(y.Length);
    }
}
