using DeviceStandIn;

namespace SYDATRA.Tests;

/// <summary>
/// The device stand-in with the shipped sample file (127.0.0.21 HP, 127.0.0.22 Epson), started
/// once for every test class of the "Devices" collection.
/// </summary>
public sealed class DeviceStandInFixture : IDisposable
{
    public const string Hp = "127.0.0.21";
    public const string Epson = "127.0.0.22";
    public const string Silent = "127.0.0.99";

    public DeviceHost Host { get; } = DeviceHost.Start(Path.Combine(AppContext.BaseDirectory, "data", "devices.json"));

    /// <summary>Starts the stand-in on a device file written by the test.</summary>
    public static DeviceHost StartCustom(string json)
    {
        var path = Path.Combine(Path.GetTempPath(), $"devices-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return DeviceHost.Start(path);
    }

    public void Dispose() => Host.Dispose();
}

[CollectionDefinition("Devices")]
public sealed class DevicesCollection : ICollectionFixture<DeviceStandInFixture>
{
}

internal static class TestThreadPool
{
    /// <summary>
    /// The stand-ins run in the test process and answer on pool threads while the SNMP client
    /// blocks others; enough threads from the start keep their answers from waiting on the pool.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Grow() => ThreadPool.SetMinThreads(64, 64);
}
