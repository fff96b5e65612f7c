/*
 * Enums describing installed devices picked for deletion, how complete a deletion snapshot is, and
 * the states an install journal passes through.
 */
namespace SYDATRA.Models
{
    /// <summary>
    /// Unknown is zero, so a field left at the enum's default value reads as Unknown rather than as
    /// a definite answer.
    /// </summary>
    public enum InstallDeletionDefaultState
    {
        Unknown = 0,
        NotDefault = 1,
        Default = 2
    }

    public enum InstallDeletionDeviceType
    {
        PrinterQueue = 0,
        ScannerDevice = 1
    }

    /// <summary>
    /// As with the default-state enum, zero is Unknown, so an unset value makes no claim either
    /// way.
    /// </summary>
    public enum InstallDeletionSharedState
    {
        Unknown = 0,
        NotShared = 1,
        Shared = 2
    }

    public enum InstallDeletionSnapshotCompleteness
    {
        Incomplete = 0,
        Ambiguous = 1,
        Complete = 2
    }

    /// <summary>
    /// The numbers are explicit, so reordering the members would not change the value stored for
    /// any state.
    /// </summary>
    public enum InstallJournalState
    {
        Planned = 0,
        ArtifactReady = 1,
        DeletionTargetsRecorded = 2,
        OldQueueRemoved = 3,
        DeletionOutcomeUnknown = 4,
        NewQueueCreated = 5,
        Configured = 6,
        Verified = 7,
        WorkflowCompleted = 8,
        WorkflowStopped = 9,
        WorkflowFailed = 10,
        Committed = 11,
        Compensated = 12,
        ManualRecoveryRequired = 13
    }

    public enum InstalledDeviceDeletionType
    {
        Printer = 0,
        ManagedFax = 1,
        LegacyFax = 2,
        Scanner = 3
    }
}
