/*
 * Result and mode enums for the window's workflows: adding an A3 option, saving a backup, auto
 * install, creating shortcuts, duplicating a printer, exporting a config and adding a printer by
 * hand.
 */
namespace SYDATRA.Models
{
    public enum AddA3OptionWorkflowStatus
    {
        Success = 0,
        Cancelled = 1,
        BlockedByDb = 2,
        InvalidInput = 3
    }

    /// <summary>
    /// The first five members have the same names and numbers as InstalledBackupCollectionStage,
    /// and a sixth stage covers saving to the server.
    /// </summary>
    public enum BackupSaveProgressStage
    {
        DiscoverTargets = 1,
        ResolveActualModels = 2,
        ResolveFaxQueues = 3,
        MergeConfigs = 4,
        BuildSnapshot = 5,
        SaveToServer = 6
    }

    /// <summary>
    /// SemiAuto loads the config's printers into the window for the user to install; FullAuto
    /// installs them at once.
    /// </summary>
    public enum AutoInstallMode
    {
        SemiAuto = 0,
        FullAuto = 1
    }

    /// <summary>
    /// None is zero, so an unset action reads as None. SpoolerReset is a separate choice alongside
    /// the two install modes.
    /// </summary>
    public enum AutoInstallWorkflowAction
    {
        None = 0,
        SpoolerReset = 1,
        SemiAuto = 2,
        FullAuto = 3
    }

    /// <summary>
    /// Two of the failures, no network printers and no backup targets, are kept apart from
    /// SaveFailed and the general Error.
    /// </summary>
    public enum BackupSaveWorkflowStatus
    {
        Success = 0,
        NoNetworkPrinters = 1,
        NoBackupTargets = 2,
        SaveFailed = 3,
        Error = 4
    }

    public enum CreateShortcutWorkflowStatus
    {
        Success = 0,
        Unauthorized = 1,
        Error = 2
    }

    public enum DuplicatePrinterWorkflowStatus
    {
        Success = 0,
        InvalidInput = 1
    }

    public enum ExportConfigWorkflowStatus
    {
        Success = 0,
        InvalidInput = 1,
        NoBackupTargets = 2,
        Error = 3
    }

    public enum ManualAddPrinterWorkflowStatus
    {
        Success = 0,
        NotFound = 1,
        Error = 2,
        Timeout = 3,
        ValidationFailed = 4
    }
}
