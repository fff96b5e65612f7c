/*
 * Process exit codes for unattended runs: zero is success, and each failure kind has its own
 * multiple of ten.
 */
namespace SYDATRA.Models
{
    public enum UnattendedExitCode
    {
        Success = 0,
        PartialSuccess = 10,
        ConfigurationOrAuthenticationError = 20,
        NetworkOrArtifactError = 30,
        WindowsPrintSystemError = 40,
        CancelledOrTimedOut = 50,
        InternalError = 60
    }
}
