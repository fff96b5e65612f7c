using System.Text.Json.Nodes;

namespace SYDATRA.Tests;

/// <summary>
/// The print-system stand-in (stubs/PrintSystemStandIn/powershell.exe) first on PATH, over a state
/// file of the test's own. Tests that use it belong to the "Devices" collection, so no two of them
/// share the state at once.
/// </summary>
internal static class PrintSystemStandIn
{
    static PrintSystemStandIn()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "PrintSystemStandIn");
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Starts a new state file holding the given JSON and points the stand-in at it.</summary>
    public static void Reset(string json = "{}")
    {
        var path = Path.Combine(Path.GetTempPath(), $"print-state-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        Environment.SetEnvironmentVariable("SYDATRA_PRINT_STATE", path);
    }

    public static JsonNode State() => JsonNode.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("SYDATRA_PRINT_STATE")!))!;

    public static string[] Names(string collection) =>
        State()[collection]!.AsArray().Select(item => (string)item!["Name"]!).ToArray();
}
