// Replacement for the SharpIpp package: Get-Printer-Attributes over HTTP, only the members
// SYDATRA's IppPrinterService calls, written from its callers.
using System.Net.Http.Headers;
using IppWireFormat;
using SharpIpp.Models;
using SharpIpp.Protocol.Models;

namespace SharpIpp
{
    public sealed class SharpIppClient : IDisposable
    {
        private const short GetPrinterAttributesOperation = 0x000B;
        private static int _requestId;
        private readonly HttpClient _httpClient;

        /// <summary>The client is used as given and not disposed with this one.</summary>
        public SharpIppClient(HttpClient httpClient) => _httpClient = httpClient;

        /// <summary>
        /// Sends Get-Printer-Attributes to the printer URI (ipp:// and ipps:// go as http:// and
        /// https:// on the same port). Throws HttpRequestException on an HTTP error and
        /// on an IPP error status too.
        /// </summary>
        public async Task<GetPrinterAttributesResponse> GetPrinterAttributesAsync(GetPrinterAttributesRequest request, CancellationToken cancellationToken = default)
        {
            var message = new IppWireMessage
            {
                Code = GetPrinterAttributesOperation,
                RequestId = Interlocked.Increment(ref _requestId)
            };
            var operation = new List<IppWireValue>
            {
                new(IppWireMessage.TagCharset, "attributes-charset", "utf-8"),
                new(IppWireMessage.TagLanguage, "attributes-natural-language", "en"),
                new(IppWireMessage.TagUri, "printer-uri", request.PrinterUri.ToString())
            };
            var requested = request.RequestedAttributes ?? new List<string>();
            operation.AddRange(requested.Select((name, i) => new IppWireValue(IppWireMessage.TagKeyword, i == 0 ? "requested-attributes" : string.Empty, name)));
            message.Groups.Add(new IppWireGroup(IppWireMessage.OperationGroup, operation));

            var builder = new UriBuilder(request.PrinterUri)
            {
                Scheme = request.PrinterUri.Scheme == "ipps" ? "https" : request.PrinterUri.Scheme == "ipp" ? "http" : request.PrinterUri.Scheme,
                Port = request.PrinterUri.Port
            };
            using var content = new ByteArrayContent(message.Encode());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
            using var response = await _httpClient.PostAsync(builder.Uri, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var reply = IppWireMessage.Decode(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            if (reply.Code >= 0x0400)
                throw new HttpRequestException($"IPP status 0x{reply.Code:X4}");

            return new GetPrinterAttributesResponse
            {
                Sections = reply.Groups.Select(group => new IppSection { Attributes = ToAttributes(group.Values) }).ToList()
            };
        }

        /// <summary>Additional values keep the name of the attribute they belong to.</summary>
        private static List<IppAttribute> ToAttributes(List<IppWireValue> values)
        {
            var attributes = new List<IppAttribute>();
            var name = string.Empty;
            foreach (var value in values)
            {
                if (value.Name.Length > 0) name = value.Name;
                attributes.Add(new IppAttribute(name, value.Value));
            }
            return attributes;
        }

        public void Dispose()
        {
        }
    }
}

namespace SharpIpp.Models
{
    public sealed class GetPrinterAttributesRequest
    {
        public Uri PrinterUri { get; set; } = null!;

        public List<string>? RequestedAttributes { get; set; }
    }

    public sealed class GetPrinterAttributesResponse
    {
        public List<IppSection> Sections { get; set; } = new();
    }
}

namespace SharpIpp.Protocol.Models
{
    public sealed class IppSection
    {
        public List<IppAttribute> Attributes { get; set; } = new();
    }

    /// <summary>One value of an attribute: integers and enums as int, booleans as bool,
    /// strings, keywords and URIs as string, out-of-band values as null.</summary>
    public sealed class IppAttribute
    {
        public IppAttribute(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object? Value { get; }
    }
}
