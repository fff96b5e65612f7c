/*
 * Decides whether the app runs without UI, as in unattended or spooler-fix mode, and whether a
 * non-blank alert should be shown.
 */
namespace SYDATRA.Presentation;

public static class UnattendedPresentationPolicy
{
    public static bool IsHeadlessMode(bool isUnattendedMode, bool isSpoolerFixMode)
    {
        return isUnattendedMode || isSpoolerFixMode;
    }

    public static bool ShouldShowAlert(string? alertMessage, bool isUnattendedMode)
    {
        return !isUnattendedMode && !string.IsNullOrWhiteSpace(alertMessage);
    }
}
