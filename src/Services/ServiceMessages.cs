namespace SYDATRA.Services
{
    // Messages the service interfaces name; those still empty have no reader yet.

    /// <summary>
    /// The server's answer to a login: the session token and who logged in, or why not.
    /// </summary>
    public class LoginResponse
    {
        public bool Success { get; set; }
        public string? Token { get; set; }
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public string? Email { get; set; }
        public int SessionTimeoutSeconds { get; set; }
        public string? Message { get; set; }
    }

    public class PrinterQueueRawInfoCollectorRequest { }
    public class PrinterQueueRawInfoCollectorResponse { }

    /// <summary>
    /// Wakes a sleeping device before it is probed.
    /// </summary>
    public interface IDeviceWakeService { }
}
