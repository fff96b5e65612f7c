// Direct install ("바로설치") of the server stand-in: domains and prefixes from
// data/directinstall.json, and URL creation that numbers a queue name per printer and prefix. The
// subscription is the server's billing check: it answers unpaid (SubscriptionExpired) unless a
// test's own code sets SubscriptionActive; no file, setting or start sets it. Not the real service.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ServerStandIn;

public sealed class DirectInstallApi
{
    private readonly JsonArray _domains;
    private readonly string _baseAddress;
    private readonly ConcurrentDictionary<int, int> _sequences = new();

    public DirectInstallApi(string dataFolder, string baseAddress)
    {
        _domains = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "directinstall.json")))!["domains"]!.AsArray();
        _baseAddress = baseAddress;
    }

    /// <summary>Whether the company's subscription is paid; false unless a test sets it.</summary>
    public bool SubscriptionActive { get; set; }

    public (int Status, JsonNode Body) Answer(HttpListenerRequest request, string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries); // api v2 DirectInstall ...
        if (request.HttpMethod == "GET" && parts.Length == 4 && parts[3] == "domains")
            return (200, new JsonObject { ["domains"] = new JsonArray(_domains.Select(d => (JsonNode)Without(d!, "prefixes")).ToArray()) });
        if (request.HttpMethod == "GET" && parts.Length == 6 && parts[5] == "prefixes")
        {
            var domain = Domain(parts[4]);
            return domain == null ? (404, Error("DomainNotFound", "도메인을 찾을 수 없습니다.")) : (200, new JsonObject { ["prefixes"] = domain["prefixes"]!.DeepClone() });
        }
        if (request.HttpMethod == "POST" && parts.Length == 4 && parts[3] == "urls")
            return Create(JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()));
        return (404, Error("NotFound", "not found"));
    }

    private (int, JsonNode) Create(JsonNode? body)
    {
        if (!SubscriptionActive)
            return (402, Error("SubscriptionExpired", "subscription expired"));
        var domain = Domain(body?["domainId"]?.ToString() ?? string.Empty);
        if (domain == null)
            return (403, Error("DomainNotAllowed", "domain not allowed"));
        var prefixId = (int?)body!["prefixId"];
        var prefix = prefixId == null ? null : domain["prefixes"]!.AsArray().FirstOrDefault(p => (int)p!["effectivePrefixId"]! == prefixId);
        if (prefixId != null && (prefix == null || !(bool)prefix["isActive"]!))
            return (403, Error("PrefixNotAllowed", "prefix not allowed"));

        var text = prefix == null ? string.Empty : (string)prefix["prefix"]!;
        var width = prefix == null ? 3 : (int)prefix["sequenceWidth"]!;
        var names = new JsonArray();
        foreach (var _ in body["printers"]?.AsArray() ?? [])
            names.Add(text + _sequences.AddOrUpdate(prefixId ?? 0, 1, (_, n) => n + 1).ToString().PadLeft(width, '0'));
        var url = $"{_baseAddress}direct/{Guid.NewGuid():N}";
        Console.WriteLine($"direct install URL: {url} ({names.ToJsonString()})");
        return (200, new JsonObject { ["url"] = url, ["queueNames"] = names });
    }

    private JsonNode? Domain(string id) => _domains.FirstOrDefault(d => d!["domainId"]!.ToString() == id);

    private static JsonObject Without(JsonNode node, string property)
    {
        var copy = node.DeepClone().AsObject();
        copy.Remove(property);
        return copy;
    }

    private static JsonObject Error(string code, string message) => new() { ["errorCode"] = code, ["message"] = message };
}
