namespace SYDATRA.Services
{
    // Messages the service interfaces name; nothing reads a member of them yet.

    public class LoginResponse { }
    public class PrinterQueueRawInfoCollectorRequest { }
    public class PrinterQueueRawInfoCollectorResponse { }

    /// <summary>
    /// Wakes a sleeping device before it is probed.
    /// </summary>
    public interface IDeviceWakeService { }
}
