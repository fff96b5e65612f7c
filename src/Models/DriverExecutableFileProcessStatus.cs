/*
 * Outcome of disabling or restoring one driver executable file.
 */
namespace SYDATRA.Models
{
    public enum DriverExecutableFileProcessStatus
    {
        Disabled,
        AlreadyDisabled,
        Restored,
        AlreadyEnabled,
        SourceMissing,
        Failed
    }
}
