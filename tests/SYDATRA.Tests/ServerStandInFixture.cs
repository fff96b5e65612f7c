using System.Net;
using System.Net.Sockets;
using ServerStandIn;

namespace SYDATRA.Tests;

/// <summary>
/// Starts the server stand-in in-process on a free 127.0.0.1 port with the shipped data.
/// </summary>
public sealed class ServerStandInFixture : IDisposable
{
    public ServerStandInFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = StandInServer.Start(port, Path.Combine(AppContext.BaseDirectory, "data"));
    }

    public StandInServer Server { get; }

    public HttpClient CreateClient() => new() { BaseAddress = Server.BaseAddress, Timeout = TimeSpan.FromSeconds(5) };

    public void Dispose() => Server.Dispose();
}
