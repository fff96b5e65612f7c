// Device stand-in: WS-Discovery on UDP 3702 of one printer's address. A Probe gets a ProbeMatch,
// sent back to the port it came from, with the printer's endpoint UUID and metadata address.
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace DeviceStandIn;

internal sealed class WsDiscoveryResponder : UdpResponder
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

    private readonly Device _device;
    private readonly string _uuid;

    public WsDiscoveryResponder(Device device, string uuid, int port = 3702) : base(new IPEndPoint(device.Address, port))
    {
        _device = device;
        _uuid = uuid;
    }

    internal override byte[]? Answer(byte[] datagram)
    {
        XDocument probe;
        try
        {
            probe = XDocument.Parse(Encoding.UTF8.GetString(datagram));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
        // Any Probe is answered. The Types and Scopes it asks for are not checked against the
        // device, whereas a WS-Discovery target sends a ProbeMatch only for probes that match it.
        if (!probe.Descendants(Discovery + "Probe").Any())
            return null;

        var messageId = probe.Descendants(Addressing + "MessageID").FirstOrDefault()?.Value ?? string.Empty;
        var match = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XAttribute(XNamespace.Xmlns + "wsa", Addressing),
            new XAttribute(XNamespace.Xmlns + "wsd", Discovery),
            new XElement(Soap + "Header",
                new XElement(Addressing + "To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"),
                new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches"),
                new XElement(Addressing + "MessageID", $"urn:uuid:{Guid.NewGuid()}"),
                new XElement(Addressing + "RelatesTo", messageId)),
            new XElement(Soap + "Body",
                new XElement(Discovery + "ProbeMatches",
                    new XElement(Discovery + "ProbeMatch",
                        new XElement(Addressing + "EndpointReference", new XElement(Addressing + "Address", $"urn:uuid:{_uuid}")),
                        new XElement(Discovery + "Types", "wsdp:Device wprt:PrintDeviceType"),
                        new XElement(Discovery + "XAddrs", $"http://{_device.Address}:80/wsd"),
                        new XElement(Discovery + "MetadataVersion", 1)))));
        return Encoding.UTF8.GetBytes(match.ToString(SaveOptions.DisableFormatting));
    }
}
