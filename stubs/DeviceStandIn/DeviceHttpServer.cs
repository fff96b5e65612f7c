// Device stand-in: one printer's HTTP side, from the device file. IPP Get-Printer-Attributes on
// TCP 631; on TCP 80, the WS-Transfer metadata (POST /wsd) and, for a device that scans, eSCL
// (GET /eSCL/ScannerCapabilities).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using IppWireFormat;
using StandInHttp;

namespace DeviceStandIn;

internal sealed class DeviceHttpServer : HttpListenerHost
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Mex = "http://schemas.xmlsoap.org/ws/2004/09/mex";
    private static readonly XNamespace DevicesProfile = "http://schemas.xmlsoap.org/ws/2006/02/devprof";
    private static readonly XNamespace PnpX = "http://schemas.microsoft.com/windows/pnpx/2005/10";
    private static readonly XNamespace Escl = "http://schemas.hp.com/imaging/escl/2011/05/03";
    private static readonly XNamespace Pwg = "http://www.pwg.org/schemas/2010/12/sm";

    private readonly Device _device;

    public DeviceHttpServer(Device device, int ippPort = 631, int webPort = 80)
        : base($"http://{device.Address}:{ippPort}/", $"http://{device.Address}:{webPort}/")
    {
        _device = device;
        IppPort = ippPort;
    }

    private int IppPort { get; }

    protected override void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        byte[]? body = null;
        int status = 404;
        string contentType = "application/octet-stream";
        try
        {
            if (request.Url.Port == IppPort && request.HttpMethod == "POST" && _device.Json["ipp"] is JsonObject ipp)
            {
                body = AnswerIpp(ReadBody(request), ipp);
                contentType = "application/ipp";
            }
            else if (request.HttpMethod == "POST" && path == "/wsd" && _device.Json["wsd"] is JsonObject wsd)
            {
                body = Encoding.UTF8.GetBytes(TransferGetResponse(XDocument.Parse(Encoding.UTF8.GetString(ReadBody(request))), wsd));
                contentType = "application/soap+xml; charset=utf-8";
            }
            else if (request.HttpMethod == "GET" && path == "/eSCL/ScannerCapabilities" && _device.Json["escl"] is JsonObject escl)
            {
                body = Encoding.UTF8.GetBytes(ScannerCapabilities(escl));
                contentType = "text/xml; charset=utf-8";
            }
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
        {
            status = 400;
        }

        Reply(context, body != null ? 200 : status, contentType, body ?? []);
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Get-Printer-Attributes: the file's attributes ({"keyword": [..]}, {"boolean": true},
    /// {"integer": 5}, {"enum": [3, 5]}, {"text": ".."}, {"name": ".."}, {"uri": ".."}), all of
    /// them or those requested; any other operation is refused.
    /// </summary>
    private static byte[] AnswerIpp(byte[] requestBytes, JsonObject attributes)
    {
        var request = IppWireMessage.Decode(requestBytes);
        var response = new IppWireMessage { Version = request.Version, RequestId = request.RequestId };
        response.Groups.Add(new IppWireGroup(IppWireMessage.OperationGroup, new List<IppWireValue>
        {
            new(IppWireMessage.TagCharset, "attributes-charset", "utf-8"),
            new(IppWireMessage.TagLanguage, "attributes-natural-language", "en")
        }));
        if (request.Code != 0x000B)
        {
            response.Code = 0x0501; // server-error-operation-not-supported
            return response.Encode();
        }

        var operation = request.Groups.FirstOrDefault(g => g.Tag == IppWireMessage.OperationGroup)?.Values ?? new List<IppWireValue>();
        var requested = new List<string>();
        bool inRequested = false;
        foreach (var value in operation)
        {
            if (value.Name.Length > 0) inRequested = value.Name == "requested-attributes";
            if (inRequested) requested.Add(value.Value?.ToString() ?? string.Empty);
        }
        // Only "all" widens the answer here. Group keywords such as "printer-description", which
        // IPP defines as asking for a whole group of attributes, match nothing unless the device
        // file has an attribute with that exact name.
        bool all = requested.Count == 0 || requested.Contains("all");

        var printer = new List<IppWireValue>();
        foreach (var (name, typed) in attributes)
        {
            if (!all && !requested.Contains(name)) continue;
            var (type, node) = typed!.AsObject().Single();
            var values = node is JsonArray array ? array.ToList() : new List<JsonNode?> { node };
            byte tag = type switch
            {
                "keyword" => IppWireMessage.TagKeyword,
                "boolean" => IppWireMessage.TagBoolean,
                "integer" => IppWireMessage.TagInteger,
                "enum" => IppWireMessage.TagEnum,
                "text" => IppWireMessage.TagText,
                "name" => IppWireMessage.TagName,
                "uri" => IppWireMessage.TagUri,
                _ => throw new FormatException($"unknown IPP type {type}")
            };
            for (int i = 0; i < values.Count; i++)
            {
                object? value = tag switch
                {
                    IppWireMessage.TagBoolean => values[i]!.GetValue<bool>(),
                    IppWireMessage.TagInteger or IppWireMessage.TagEnum => values[i]!.GetValue<int>(),
                    _ => values[i]!.GetValue<string>()
                };
                printer.Add(new IppWireValue(tag, i == 0 ? name : string.Empty, value));
            }
        }
        response.Groups.Add(new IppWireGroup(IppWireMessage.PrinterGroup, printer));
        return response.Encode();
    }

    /// <summary>
    /// WS-Transfer Get: ThisModel, ThisDevice and the hosted print service, plus a scanner service
    /// with its hardware id when the file gives one.
    /// </summary>
    private string TransferGetResponse(XDocument get, JsonObject wsd)
    {
        var messageId = get.Descendants(Addressing + "MessageID").FirstOrDefault()?.Value ?? string.Empty;
        var uuid = (string?)wsd["uuid"] ?? string.Empty;
        var relationship = new XElement(DevicesProfile + "Relationship",
            new XAttribute("Type", "http://schemas.xmlsoap.org/ws/2006/02/devprof/host"),
            new XElement(DevicesProfile + "Host",
                new XElement(Addressing + "EndpointReference", new XElement(Addressing + "Address", $"urn:uuid:{uuid}")),
                new XElement(DevicesProfile + "Types", "wsdp:Device"),
                new XElement(DevicesProfile + "ServiceId", $"urn:uuid:{uuid}")),
            Hosted("PrinterService", "wprt:PrinterServiceType", null));
        if (wsd["scanner"] is JsonObject scanner)
        {
            relationship.Add(Hosted("ScannerService", "wscn:ScannerServiceType", (string?)scanner["hardwareId"]));
        }

        var response = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XAttribute(XNamespace.Xmlns + "wsa", Addressing),
            new XAttribute(XNamespace.Xmlns + "mex", Mex),
            new XAttribute(XNamespace.Xmlns + "wsdp", DevicesProfile),
            new XAttribute(XNamespace.Xmlns + "pnpx", PnpX),
            new XElement(Soap + "Header",
                new XElement(Addressing + "To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"),
                new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse"),
                new XElement(Addressing + "MessageID", $"urn:uuid:{Guid.NewGuid()}"),
                new XElement(Addressing + "RelatesTo", messageId)),
            new XElement(Soap + "Body",
                new XElement(Mex + "Metadata",
                    Section("ThisModel", new XElement(DevicesProfile + "ThisModel",
                        new XElement(DevicesProfile + "Manufacturer", (string?)wsd["manufacturer"]),
                        new XElement(DevicesProfile + "ModelName", (string?)wsd["model"]))),
                    Section("ThisDevice", new XElement(DevicesProfile + "ThisDevice",
                        new XElement(DevicesProfile + "FriendlyName", _device.Name),
                        new XElement(DevicesProfile + "SerialNumber", (string?)wsd["serial"]))),
                    Section("Relationship", relationship))));
        return response.ToString(SaveOptions.DisableFormatting);

        XElement Hosted(string service, string types, string? hardwareId) => new(DevicesProfile + "Hosted",
            new XElement(Addressing + "EndpointReference", new XElement(Addressing + "Address", $"http://{_device.Address}:80/{service}")),
            new XElement(DevicesProfile + "Types", types),
            new XElement(DevicesProfile + "ServiceId", $"urn:uuid:{uuid}/{service}"),
            hardwareId == null ? null : new XElement(PnpX + "HardwareId", hardwareId));

        static XElement Section(string dialect, XElement content) => new(Mex + "MetadataSection",
            new XAttribute("Dialect", $"http://schemas.xmlsoap.org/ws/2006/02/devprof/{dialect}"), content);
    }

    /// <summary>
    /// Unlike a real eSCL scanner, this answer lists only make and model, serial and one platen
    /// size, with no resolutions, colour modes or document formats. The version and the platen's
    /// maximum width and height are fixed values, not taken from the device file.
    /// </summary>
    private static string ScannerCapabilities(JsonObject escl) => new XElement(Escl + "ScannerCapabilities",
        new XAttribute(XNamespace.Xmlns + "scan", Escl),
        new XAttribute(XNamespace.Xmlns + "pwg", Pwg),
        new XElement(Pwg + "Version", "2.63"),
        new XElement(Pwg + "MakeAndModel", (string?)escl["makeAndModel"]),
        new XElement(Pwg + "SerialNumber", (string?)escl["serial"]),
        new XElement(Escl + "Platen", new XElement(Escl + "PlatenInputCaps",
            new XElement(Escl + "MaxWidth", 3508), new XElement(Escl + "MaxHeight", 4961)))).ToString();
}
