/*
 * Enums naming how a deletion target was chosen and what happened on entering an exclusive
 * operation.
 */
namespace SYDATRA.Services
{
    public enum DeletionTargetIntentType
    {
        SelectedInstalledItem = 0,
        PrinterIp = 1,
        ScannerIdentifier = 2
    }

    public enum ExclusiveOperationEnterResult
    {
        Entered = 0,
        Busy = 1,
        Scanning = 2
    }
}
