/*
 * Enums that rate how complete a backup collection is and name its five collection stages,
 * numbered one to five.
 */
namespace SYDATRA.Models
{
    public enum BackupCollectionCompleteness
    {
        Invalid = 0,
        Partial = 1,
        Complete = 2
    }

    public enum InstalledBackupCollectionStage
    {
        DiscoverTargets = 1,
        ResolveActualModels = 2,
        ResolveFaxQueues = 3,
        MergeConfigs = 4,
        BuildSnapshot = 5
    }
}
