// Stand-in server: a small HTTP listener on 127.0.0.1 that answers SYDATRA's server calls from
// JSON data files. Not the real service.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ServerStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly DriverCatalog _catalog;
    private readonly Task _loop;

    private StandInServer(int port, string dataFolder)
    {
        _catalog = DriverCatalog.Load(Path.Combine(dataFolder, "catalog.json"));
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public Uri BaseAddress { get; }

    /// <summary>Scanner WSD reports received (POST /api/v2/DriverApi/scanner-wsd), oldest first.</summary>
    public List<JsonObject> ScannerReports { get; } = new();

    public static StandInServer Start(int port, string dataFolder) => new(port, dataFolder);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var (status, body) = (request.HttpMethod, path) switch
        {
            ("GET", "/api/v2/DriverApi/search") => _catalog.Search(
                request.QueryString["manufacturer"] ?? string.Empty,
                request.QueryString["model"] ?? string.Empty),
            ("POST", "/api/v2/DriverApi/scanner-wsd") => RecordScannerReport(request),
            _ => (404, new JsonObject { ["success"] = false, ["message"] = "not found" })
        };
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, JsonObject) RecordScannerReport(HttpListenerRequest request)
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
        if (body is not JsonObject report)
            return (400, new JsonObject { ["success"] = false, ["message"] = "JSON object expected" });
        lock (ScannerReports)
            ScannerReports.Add(report);
        Console.WriteLine($"scanner WSD report: {report.ToJsonString()}");
        return (200, new JsonObject { ["success"] = true });
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
