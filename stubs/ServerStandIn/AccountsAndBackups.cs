// Sign-in, sites, departments and printer backups of the server stand-in, from data/accounts.json;
// backups are recorded as data/backups/<backupId>.json. Sessions live in memory. Not the real
// service.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ServerStandIn;

public sealed class AccountsAndBackups
{
    private readonly JsonObject _accounts;
    private readonly string _backupFolder;
    private readonly ConcurrentDictionary<string, string> _sessions = new();

    public AccountsAndBackups(string dataFolder)
    {
        _accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "accounts.json")))!.AsObject();
        _backupFolder = Path.Combine(dataFolder, "backups");
    }

    public (int Status, JsonNode Body) Answer(HttpListenerRequest request, string path)
    {
        if (request.HttpMethod == "POST" && path == "/api/v2/Auth/login")
            return Login(JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()));
        if (!IsSignedIn(request))
            return (401, Failure("로그인이 필요합니다."));

        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries); // api v2 Backup ...
        return (request.HttpMethod, parts.Length > 3 ? parts[3] : string.Empty) switch
        {
            ("GET", "sites") when parts.Length == 4 => (200, new JsonArray(Sites().Select(s => (JsonNode)new JsonObject { ["id"] = s["id"]!.GetValue<int>(), ["name"] = s["name"]!.GetValue<string>() }).ToArray())),
            ("GET", "sites") when parts.Length == 6 && parts[5] == "departments" => Departments(parts[4]),
            ("GET", "device") when parts.Length == 5 => Latest(b => (string?)b["deviceId"] == Uri.UnescapeDataString(parts[4])),
            ("GET", "search") => Latest(b => string.Equals((string?)b["pcName"], request.QueryString["pcName"], StringComparison.OrdinalIgnoreCase)
                && Matches(b["siteId"], request.QueryString["siteId"]) && Matches(b["departmentId"], request.QueryString["departmentId"])),
            ("POST", "") when parts.Length == 3 => Save(JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd())),
            _ => (404, Failure("not found"))
        };
    }

    /// <summary>The request carries the bearer token of a session.</summary>
    public bool IsSignedIn(HttpListenerRequest request)
    {
        var token = request.Headers["Authorization"]?.Replace("Bearer ", string.Empty);
        return token != null && _sessions.ContainsKey(token);
    }

    private (int, JsonNode) Login(JsonNode? body)
    {
        var userId = (string?)body?["userId"];
        var user = _accounts["users"]!.AsArray().FirstOrDefault(u => (string?)u!["userId"] == userId);
        if (user == null || (string?)user["password"] != (string?)body?["password"])
            return (401, Failure("아이디 또는 비밀번호가 올바르지 않습니다."));
        var token = Guid.NewGuid().ToString("N");
        _sessions[token] = userId!;
        return (200, new JsonObject
        {
            ["success"] = true,
            ["token"] = token,
            ["userId"] = userId,
            ["userName"] = (string?)user["userName"],
            ["email"] = (string?)user["email"],
            ["sessionTimeoutSeconds"] = _accounts["sessionTimeoutSeconds"]!.GetValue<int>()
        });
    }

    private IEnumerable<JsonNode> Sites() => _accounts["sites"]!.AsArray().Select(s => s!);

    private (int, JsonNode) Departments(string siteId)
    {
        var site = Sites().FirstOrDefault(s => s["id"]!.GetValue<int>().ToString() == siteId);
        return site == null ? (404, Failure("site not found")) : (200, site["departments"]!.DeepClone());
    }

    private static bool Matches(JsonNode? stored, string? wanted) => string.IsNullOrEmpty(wanted) || stored?.ToString() == wanted;

    private (int, JsonNode) Latest(Func<JsonNode, bool> filter)
    {
        var latest = (Directory.Exists(_backupFolder) ? Directory.GetFiles(_backupFolder, "*.json") : [])
            .Select(f => JsonNode.Parse(File.ReadAllText(f))!)
            .Where(filter)
            .MaxBy(b => (DateTime?)b["savedAt"]);
        return latest == null ? (404, Failure("backup not found")) : (200, latest);
    }

    private (int, JsonNode) Save(JsonNode? backup)
    {
        if (backup is not JsonObject stored || string.IsNullOrWhiteSpace((string?)stored["deviceId"]))
            return (400, Failure("deviceId required"));
        var id = Guid.NewGuid().ToString("N");
        stored["backupId"] = id;
        stored["savedAt"] = DateTime.UtcNow;
        Directory.CreateDirectory(_backupFolder);
        File.WriteAllText(Path.Combine(_backupFolder, id + ".json"), stored.ToJsonString());
        Console.WriteLine($"backup saved: {id} ({stored["pcName"]}, {stored["siteName"]} / {stored["departmentName"]})");
        return (200, stored);
    }

    private static JsonObject Failure(string message) => new() { ["success"] = false, ["message"] = message };
}
