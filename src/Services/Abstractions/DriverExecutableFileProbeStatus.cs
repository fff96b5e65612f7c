/*
 * Result of checking one driver executable file: present, missing, access denied, or another
 * error.
 */
namespace SYDATRA.Services.Abstractions
{
    public enum DriverExecutableFileProbeStatus
    {
        Exists = 0,
        Missing = 1,
        AccessDenied = 2,
        Error = 3
    }
}
