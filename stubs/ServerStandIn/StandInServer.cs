// Stand-in server: a small HTTP listener on 127.0.0.1 that answers SYDATRA's server calls from
// JSON data files. Not the real service.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using StandInHttp;

namespace ServerStandIn;

public sealed class StandInServer : HttpListenerHost
{
    private readonly DriverCatalog _catalog;
    private readonly string _dataFolder;
    private readonly AccountsAndBackups _accounts;

    private StandInServer(int port, string dataFolder, DriverCatalog catalog) : base($"http://127.0.0.1:{port}/")
    {
        _catalog = catalog;
        _dataFolder = dataFolder;
        _accounts = new AccountsAndBackups(dataFolder);
        DirectInstall = new DirectInstallApi(dataFolder, $"http://127.0.0.1:{port}/");
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
    }

    public Uri BaseAddress { get; }

    /// <summary>Direct install: domains, prefixes, URL creation and its subscription check.</summary>
    public DirectInstallApi DirectInstall { get; }

    /// <summary>Scanner WSD reports received (POST /api/v2/DriverApi/scanner-wsd), oldest first.</summary>
    public List<JsonObject> ScannerReports { get; } = new();

    /// <summary>Install error reports received (POST /api/v2/ErrorReport/install), oldest first.</summary>
    public List<JsonNode> ErrorReports { get; } = new();

    public static StandInServer Start(int port, string dataFolder) =>
        new(port, dataFolder, DriverCatalog.Load(Path.Combine(dataFolder, "catalog.json")));

    protected override void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "GET" && path.StartsWith("/drivers/", StringComparison.Ordinal))
        {
            var package = DriverPackages.Build(_dataFolder, Uri.UnescapeDataString(path["/drivers/".Length..]));
            if (package != null)
            {
                Reply(context, 200, "application/zip", package);
                return;
            }
        }

        if (request.HttpMethod == "GET" && path == "/api/v2/Naps2/package")
        {
            if (_accounts.IsSignedIn(request))
                Reply(context, 200, "application/zip", DriverPackages.Zip(Path.Combine(_dataFolder, "naps2")));
            else
                Reply(context, 401, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"success\":false,\"message\":\"로그인이 필요합니다.\"}"));
            return;
        }

        if (path.StartsWith("/api/v2/DirectInstall/", StringComparison.Ordinal))
        {
            var (code, node) = _accounts.IsSignedIn(request)
                ? DirectInstall.Answer(request, path)
                : (401, new JsonObject { ["errorCode"] = "Unauthorized", ["message"] = "로그인이 필요합니다." });
            Reply(context, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(node.ToJsonString()));
            return;
        }

        if (path.StartsWith("/api/v2/Auth/", StringComparison.Ordinal) || path.StartsWith("/api/v2/Backup", StringComparison.Ordinal))
        {
            var (code, node) = _accounts.Answer(request, path);
            Reply(context, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(node.ToJsonString()));
            return;
        }

        var (status, body) = (request.HttpMethod, path) switch
        {
            ("GET", "/api/v2/DriverApi/search") => _catalog.Search(
                request.QueryString["manufacturer"] ?? string.Empty,
                request.QueryString["model"] ?? string.Empty),
            ("POST", "/api/v2/DriverApi/scanner-wsd") => Record(request, ScannerReports, "scanner WSD report"),
            ("GET", "/api/v2/Notice") => (200, JsonNode.Parse(File.ReadAllText(Path.Combine(_dataFolder, "notices.json")))!.AsObject()),
            ("POST", "/api/v2/ErrorReport/install") => Record(request, ErrorReports, "install error reports"),
            _ => (404, new JsonObject { ["success"] = false, ["message"] = "not found" })
        };
        Reply(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    /// <summary>
    /// Keeps the JSON body of a request (a T: an object for scanner reports, any JSON for error
    /// reports) and prints it.
    /// </summary>
    private static (int, JsonObject) Record<T>(HttpListenerRequest request, List<T> into, string what) where T : JsonNode
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        JsonNode? body;
        try
        {
            body = JsonNode.Parse(reader.ReadToEnd());
        }
        catch (System.Text.Json.JsonException)
        {
            body = null;
        }
        if (body is not T report)
            return (400, new JsonObject { ["success"] = false, ["message"] = typeof(T) == typeof(JsonObject) ? "JSON object expected" : "JSON expected" });
        lock (into)
            into.Add(report);
        Console.WriteLine($"{what}: {report.ToJsonString()}");
        return (200, new JsonObject { ["success"] = true });
    }
}
