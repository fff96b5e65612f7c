// Driver catalog of the server stand-in: models and their drivers from data/catalog.json.
using System.Text.Json.Nodes;

namespace ServerStandIn;

public sealed class DriverCatalog
{
    private readonly JsonArray _models;

    private DriverCatalog(JsonArray models) => _models = models;

    public static DriverCatalog Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        return new DriverCatalog(root["models"]!.AsArray());
    }

    /// <summary>
    /// GET /api/v2/DriverApi/search: the entry whose manufacturer and model (or one of its
    /// aliases) match, ignoring case, spaces, hyphens and underscores; success false when none does.
    /// </summary>
    public (int Status, JsonObject Body) Search(string manufacturer, string model)
    {
        if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
            return (400, new JsonObject { ["success"] = false, ["message"] = "manufacturer and model are required" });

        foreach (var entry in _models)
        {
            if (entry is null || Key(entry["manufacturer"]?.GetValue<string>()) != Key(manufacturer))
                continue;
            var names = new List<string?> { entry["model"]?.GetValue<string>() };
            names.AddRange(entry["aliases"]?.AsArray().Select(a => a?.GetValue<string>()) ?? []);
            if (!names.Any(n => Key(n) == Key(model)))
                continue;

            var body = entry["response"]!.DeepClone().AsObject();
            body["success"] = true;
            return (200, body);
        }
        return (200, new JsonObject { ["success"] = false, ["message"] = "일치하는 드라이버가 없습니다." });
    }

    private static string Key(string? text) =>
        new((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').Select(char.ToUpperInvariant).ToArray());
}
