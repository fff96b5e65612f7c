// Printer device stand-in: answers, on each printer's own loopback address (127.0.0.x), what a
// network printer answers (SNMP on UDP 161, IPP on TCP 631, WS-Discovery on UDP 3702, WSD
// metadata and eSCL over HTTP on TCP 80), from a JSON file describing the printers. Not a
// real device. Ports below 1024 need root.
// Usage: dotnet run --project stubs/DeviceStandIn -- [devices.json]
using DeviceStandIn;

var file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data", "devices.json");
using var devices = DeviceHost.Start(file);
foreach (var device in devices.Devices)
    Console.WriteLine($"{device.Address}: {device.Name} (community '{device.Community}', {device.Snmp.Count} OIDs)");
Console.WriteLine("Device stand-in running; Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
