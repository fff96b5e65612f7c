/*
 * Decides whether a counter upload takes the v2 route or the legacy route. It supplies the schema
 * tag that CounterUploadService stamps on each record and the relative batch paths that records
 * are later grouped by.
 */
namespace AlroDor.Core.Services;

public static class CounterUploadRoutePolicy
{
    public const string LegacyBatchPath = "api/printers/data/batch";
    public const string LegacyAliasBatchPath = "api/printers/data/legacy-batch";
    public const string V2BatchPath = "api/v2/printers/data/batch";

    public const string LegacySchemaVersion = "legacy";
    public const string V2SchemaVersion = "v2";

    /// <summary>
    /// All four conditions are needed for v2, and a null id counts as 0. For example, memberId 5
    /// with a null printerId gives false and the legacy route.
    /// </summary>
    public static bool ShouldUseV2(int? memberId, int? printerId, bool isServerIdentityVerified, string instanceId)
    {
        return isServerIdentityVerified
            && memberId.GetValueOrDefault() > 0
            && printerId.GetValueOrDefault() > 0
            && !string.IsNullOrWhiteSpace(instanceId);
    }

    public static string GetSchemaVersion(bool useV2)
    {
        return useV2 ? V2SchemaVersion : LegacySchemaVersion;
    }

    public static string GetBatchPath(bool useV2, bool useLegacyAlias = false)
    {
        if (useV2)
        {
            return V2BatchPath;
        }

        return useLegacyAlias ? LegacyAliasBatchPath : LegacyBatchPath;
    }
}
