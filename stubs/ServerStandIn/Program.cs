// Stand-in for the servers SYDATRA talks to (driver catalog and the rest), for runs and tests on
// this machine only. It answers from the JSON files in data/ and listens on 127.0.0.1.
// Usage: dotnet run --project stubs/ServerStandIn -- [port] [dataFolder]
using ServerStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var server = StandInServer.Start(port, dataFolder);
Console.WriteLine($"Server stand-in listening on {server.BaseAddress} (data: {dataFolder}); Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
