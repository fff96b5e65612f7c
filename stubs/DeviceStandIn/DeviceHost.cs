// Device stand-in: starts the services of every printer in the device file.
namespace DeviceStandIn;

public sealed class DeviceHost : IDisposable
{
    private readonly List<IDisposable> _services = new();

    private DeviceHost(List<Device> devices)
    {
        Devices = devices;
        try
        {
            foreach (var device in devices)
            {
                _services.Add(new SnmpAgent(device));
                if (device.Json["ipp"] != null || device.Json["wsd"] != null)
                    _services.Add(new DeviceHttpServer(device));
                if ((string?)device.Json["wsd"]?["uuid"] is { } uuid)
                    _services.Add(new WsDiscoveryResponder(device, uuid));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public IReadOnlyList<Device> Devices { get; }

    public static DeviceHost Start(string deviceFile) => new(Device.Load(deviceFile));

    public void Dispose()
    {
        foreach (var service in _services)
            service.Dispose();
        _services.Clear();
    }
}
