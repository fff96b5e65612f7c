/*
 * Identifies a network device by its IP address in three stages that run in a fixed order. First,
 * a unicast WS-Discovery Probe over UDP yields the device's endpoint address and transport
 * addresses. Next, a SOAP WS-Transfer Get to those addresses yields the manufacturer, model, UUID
 * and scanner details. Last, an eSCL GET of the capabilities page tests for scanning over HTTP and
 * then HTTPS. All stages write into the one WsdMetadata that GetMetadataAsync creates and returns;
 * timeouts, socket and HTTP failures and malformed XML become empty or false fields, while the
 * caller's cancellation propagates.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlroDor.Core.Services;

/// <summary>
/// Reads a device's identity over WSD: a directed WS-Discovery probe (UDP 3702), a WS-Transfer
/// Get of its metadata, and, unless skipped, an eSCL probe of its scanner.
/// </summary>
public class WsdDiscoveryService
{
    private const int DiscoveryPort = 3702;
    /// <summary>
    /// The whole probe, the send plus every reply waited for, must finish within this window;
    /// replies arriving later are never read.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Applied to the shared client, so each metadata POST and each eSCL GET gets at most two
    /// seconds; a silent device costs up to two seconds per XAddr and per eSCL URL.
    /// </summary>
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Text ignores namespaces, but the ProbeMatch, ThisModel, ThisDevice and Hosted queries use
    /// these exact namespaces, so a reply in another version's namespace finds none of them.
    /// </summary>
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    private static readonly XNamespace DevicesProfile = "http://schemas.xmlsoap.org/ws/2006/02/devprof";

    /// <summary>eSCL is tried on plain HTTP first, then on HTTPS.</summary>
    private static readonly string[] EsclBaseFormats = { "http://{0}:80/eSCL", "https://{0}:443/eSCL" };

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        // Printers use self-signed certificates.
        ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
    })
    {
        Timeout = HttpTimeout
    };

    /// <summary>
    /// What WSD and eSCL told about a device. IsAvailable is false when the device did not answer
    /// the probe or its metadata could not be read.
    /// </summary>
    public sealed class WsdMetadata
    {
        /// <summary>
        /// Set only by ReadDeviceMetadataAsync after some XAddr answered with parsable XML; the
        /// eSCL fields are filled independently of it.
        /// </summary>
        public bool IsAvailable { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        /// <summary>Hardware id of the hosted scanner service, when the device scans.</summary>
        public string? HardwareId { get; set; }
        /// <summary>
        /// The endpoint address with its urn:uuid: prefix removed, or a hash-derived id when the
        /// caller allows the address fallback.
        /// </summary>
        public string? DeviceUuid { get; set; }
        public string? ScannerSerial { get; set; }
        /// <summary>The eSCL scanner capabilities page answered (HTTP 200).</summary>
        public bool HasScannerPageResponse { get; set; }
        /// <summary>
        /// True whenever the eSCL stage ran, even if every request failed.
        /// </summary>
        public bool EsclValidationAttempted { get; set; }
        /// <summary>
        /// One line per URL tried, holding either the status code and reason phrase or the
        /// exception type name.
        /// </summary>
        public string? EsclProbeDebugText { get; set; }
        /// <summary>The page held eSCL ScannerCapabilities.</summary>
        public bool SupportsEscl { get; set; }
        /// <summary>
        /// Base URL, without /ScannerCapabilities, of the first scheme whose page held
        /// ScannerCapabilities.
        /// </summary>
        public string? EsclBaseUri { get; set; }
    }

    /// <summary>
    /// Metadata of the device at ip. manufacturer and model fill in what the device does not say.
    /// With allowAddressOnlyUuidFallback, a device that answers without a UUID gets one derived
    /// from its address alone. Never throws for an unreachable device; cancellation is thrown.
    /// </summary>
    public async Task<WsdMetadata> GetMetadataAsync(
        string ip,
        bool skipEsclProbe,
        string? manufacturer,
        string? model,
        CancellationToken cancellationToken = default,
        bool allowAddressOnlyUuidFallback = false)
    {
        var metadata = new WsdMetadata();
        // An unparsable ip returns an empty result before any network traffic, with IsAvailable
        // false and no eSCL attempt.
        if (!IPAddress.TryParse(ip, out var address))
        {
            return metadata;
        }

        var probeMatch = await ProbeAsync(address, cancellationToken).ConfigureAwait(false);
        // No match (timeout, socket error, or a ProbeMatch without Address) leaves IsAvailable
        // false.
        if (probeMatch != null)
        {
            await ReadDeviceMetadataAsync(metadata, probeMatch.Value.EndpointAddress, probeMatch.Value.XAddrs, cancellationToken).ConfigureAwait(false);
        }

        // Caller-supplied manufacturer and model only fill gaps, and only for a device that
        // answered; an unavailable device keeps them null.
        if (metadata.IsAvailable)
        {
            metadata.Manufacturer ??= manufacturer;
            metadata.Model ??= model;
            if (string.IsNullOrWhiteSpace(metadata.DeviceUuid) && allowAddressOnlyUuidFallback)
            {
                // The first 16 bytes of the SHA-256 of "wsd:" plus the address become the GUID, so
                // the same address always yields the same id across runs and machines, and two
                // devices that use one address in turn get the same id.
                metadata.DeviceUuid = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"wsd:{address}")).AsSpan(0, 16)).ToString();
            }
        }

        // The eSCL probe runs even when WSD found nothing, so a scanner without WSD can still
        // report SupportsEscl.
        if (!skipEsclProbe)
        {
            await ProbeEsclAsync(metadata, address, cancellationToken).ConfigureAwait(false);
        }

        return metadata;
    }

    /// <summary>Directed probe: the device answers to the port the probe came from.</summary>
    private static async Task<(string EndpointAddress, string[] XAddrs)?> ProbeAsync(IPAddress address, CancellationToken cancellationToken)
    {
        // A fresh id per probe; a reply is accepted only if its RelatesTo echoes it, which filters
        // out other discovery traffic reaching the socket.
        var messageId = $"urn:uuid:{Guid.NewGuid()}";
        var probe = new XDocument(
            new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "wsa", Addressing),
                new XAttribute(XNamespace.Xmlns + "wsd", Discovery),
                new XAttribute(XNamespace.Xmlns + "wsdp", DevicesProfile),
                new XElement(Soap + "Header",
                    new XElement(Addressing + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery"),
                    new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe"),
                    new XElement(Addressing + "MessageID", messageId)),
                new XElement(Soap + "Body",
                    new XElement(Discovery + "Probe", new XElement(Discovery + "Types", "wsdp:Device")))));

        // An unbound client of the address's own family, so IPv6 targets work; the system picks
        // the local port that the device replies to.
        using var udp = new UdpClient(address.AddressFamily);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Linking lets the caller's token still cancel while the timer bounds the wait; the catch
        // below tells the two apart.
        timeout.CancelAfter(ProbeTimeout);
        try
        {
            var datagram = Encoding.UTF8.GetBytes(probe.ToString(SaveOptions.DisableFormatting));
            await udp.SendAsync(datagram, new IPEndPoint(address, DiscoveryPort), timeout.Token).ConfigureAwait(false);
            while (true)
            {
                // Receives until a matching reply arrives or the deadline passes; each unrelated
                // or unparsable datagram just loops.
                var received = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                var reply = TryParse(received.Buffer);
                var match = reply?.Descendants(Discovery + "ProbeMatch").FirstOrDefault();
                // Text searches all descendants, so the first RelatesTo anywhere in the reply is
                // the one compared.
                if (match == null || Text(reply!, "RelatesTo") != messageId)
                {
                    continue;
                }

                var endpoint = Text(match, "Address");
                // XAddrs is a space-separated list; when it is missing the array is empty and
                // ReadDeviceMetadataAsync has nothing to try.
                var xaddrs = (Text(match, "XAddrs") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A ProbeMatch without Address ends the probe with null instead of waiting for
                // another reply.
                return endpoint == null ? null : (endpoint, xaddrs);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the local timeout lands here; a cancelled caller token rethrows.
            return null;
        }
        catch (SocketException)
        {
            // Socket errors on send or receive count as no answer.
            return null;
        }
    }

    /// <summary>
    /// Tries each transport address in order and stops at the first that returns parsable XML,
    /// filling metadata from it; if none does, metadata is left untouched.
    /// </summary>
    private static async Task ReadDeviceMetadataAsync(WsdMetadata metadata, string endpointAddress, string[] xaddrs, CancellationToken cancellationToken)
    {
        foreach (var xaddr in xaddrs)
        {
            // A Get with an empty body addressed to the device endpoint; the anonymous ReplyTo
            // asks for the answer on the HTTP response itself.
            var get = new XDocument(
                new XElement(Soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soap", Soap),
                    new XAttribute(XNamespace.Xmlns + "wsa", Addressing),
                    new XElement(Soap + "Header",
                        new XElement(Addressing + "To", endpointAddress),
                        new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get"),
                        new XElement(Addressing + "MessageID", $"urn:uuid:{Guid.NewGuid()}"),
                        new XElement(Addressing + "ReplyTo",
                            new XElement(Addressing + "Address", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"))),
                    new XElement(Soap + "Body")));
            XDocument? reply;
            try
            {
                using var content = new StringContent(get.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
                // The shared client's two-second timeout surfaces as a cancellation, which the
                // filter below treats as a failure of this address while the caller's token is not
                // cancelled.
                using var response = await Http.PostAsync(xaddr, content, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status moves on to the next XAddr.
                    continue;
                }

                reply = TryParse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                continue;
            }

            if (reply == null)
            {
                continue;
            }

            var thisModel = reply.Descendants(DevicesProfile + "ThisModel").FirstOrDefault();
            var thisDevice = reply.Descendants(DevicesProfile + "ThisDevice").FirstOrDefault();
            // The scanner is the first Hosted service whose Types text contains ScannerServiceType
            // as an ordinal substring, whatever prefix precedes it.
            var scanner = reply.Descendants(DevicesProfile + "Hosted")
                .FirstOrDefault(hosted => (Text(hosted, "Types") ?? string.Empty).Contains("ScannerServiceType", StringComparison.Ordinal));

            metadata.IsAvailable = true;
            // Overwritten, even with null when ThisModel is missing, which is why GetMetadataAsync
            // fills gaps afterwards with ??=.
            metadata.Manufacturer = thisModel == null ? null : Text(thisModel, "Manufacturer");
            metadata.Model = thisModel == null ? null : Text(thisModel, "ModelName");
            // For example, urn:uuid:abc becomes abc; any other endpoint form leaves DeviceUuid
            // null, which lets the address fallback apply.
            metadata.DeviceUuid = endpointAddress.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)
                ? endpointAddress.Substring("urn:uuid:".Length)
                : null;
            if (scanner != null)
            {
                metadata.HardwareId = Text(scanner, "HardwareId");
                // The serial is read only for devices that host a scanner service.
                metadata.ScannerSerial = thisDevice == null ? null : Text(thisDevice, "SerialNumber");
            }

            // The first usable reply ends the loop; the remaining XAddrs are not contacted.
            return;
        }
    }

    private static async Task ProbeEsclAsync(WsdMetadata metadata, IPAddress address, CancellationToken cancellationToken)
    {
        // Set first so callers can tell a skipped probe from one that found nothing.
        metadata.EsclValidationAttempted = true;
        var log = new StringBuilder();
        // IPv6 addresses are bracketed so their colons are not read as the port separator in the
        // URL.
        var host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        foreach (var format in EsclBaseFormats)
        {
            var baseUri = string.Format(format, host);
            var url = $"{baseUri}/ScannerCapabilities";
            try
            {
                using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                log.AppendLine($"GET {url}: {(int)response.StatusCode} {response.ReasonPhrase}");
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                // Any success response sets this, even if the body then fails the
                // ScannerCapabilities test and the HTTPS URL is tried next.
                metadata.HasScannerPageResponse = true;
                var capabilities = TryParse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
                // Only the root's local name is checked, so any namespace passes.
                if (capabilities?.Root?.Name.LocalName == "ScannerCapabilities")
                {
                    metadata.SupportsEscl = true;
                    metadata.EsclBaseUri = baseUri;
                    // Success over HTTP stops the loop before HTTPS is tried.
                    break;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                log.AppendLine($"GET {url}: {ex.GetType().Name}");
            }
        }

        // The trailing newline is trimmed; this line is reached only if no caller cancellation
        // escaped the loop.
        metadata.EsclProbeDebugText = log.ToString().TrimEnd();
    }

    private static XDocument? TryParse(byte[] xml)
    {
        try
        {
            // Bytes are always decoded as UTF-8, whatever encoding the XML declares; malformed XML
            // returns null instead of throwing.
            return XDocument.Parse(Encoding.UTF8.GetString(xml));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>Trimmed text of the first descendant with that local name, whatever its namespace.</summary>
    private static string? Text(XContainer container, string localName)
    {
        var text = container.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
        // Empty or whitespace-only content counts as absent.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
