/*
 * Copies printer driver lookup results field by field between the AlroDor.Core.Models types and
 * the same-named types resolved from this namespace, in both directions. Convert maps core objects
 * to local ones and ConvertToCore maps them back. Each search-result overload sends its four
 * driver slots through the matching driver-info overload. The core driver info travels as a
 * Nullable value. Both directions apply the same defaults: a missing driver stays null, null
 * capabilities stay null, and a null profile list or executable-policy list becomes an empty list.
 */
using AlroDor.Core.Models;

namespace SYDATRA.Services
{
    public static class DbDriverSearchResultAdapter
    {
        /// <summary>
        /// Precondition: source must not be null, because its members are read without a check. For
        /// example, a result with only StandardDriver filled comes back with the compatibility,
        /// scanner and fax slots null.
        /// </summary>
        public static DbDriverSearchResult Convert(AlroDor.Core.Models.DbDriverSearchResult source)
        {
            // A null DriverInstallProfiles becomes an empty list, so callers can enumerate the
            // converted result without a null check.
            return new DbDriverSearchResult
            {
                StandardDriver = Convert(source.StandardDriver),
                CompatibilityDriver = Convert(source.CompatibilityDriver),
                ScannerDriver = Convert(source.ScannerDriver),
                FaxDriver = Convert(source.FaxDriver),
                CompatibilityMissing = source.CompatibilityMissing,
                PrinterTypeId = source.PrinterTypeId,
                PrinterTypeName = source.PrinterTypeName,
                SupportsEscl = source.SupportsEscl,
                DriverLookupFailed = source.DriverLookupFailed,
                DriverLookupFailureMessage = source.DriverLookupFailureMessage,
                DriverInstallProfiles = source.DriverInstallProfiles ?? new System.Collections.Generic.List<DriverInstallProfile>()
            };
        }

        /// <summary>
        /// The pattern `is not { }` is true when the Nullable has no value, and the method then
        /// returns null. Otherwise sourceDriver holds the contained value and its fields are read
        /// from it.
        /// </summary>
        public static DbDriverInfo? Convert(System.Nullable<AlroDor.Core.Models.DbDriverInfo> source)
        {
            if (source is not { } sourceDriver)
            {
                return null;
            }

            // Capabilities is not assigned directly but rebuilt as a new local
            // DbDriverCapabilities with each flag and PrinterMethod copied. A null Capabilities
            // stays null rather than becoming an all-false object.
            return new DbDriverInfo
            {
                DriverId = sourceDriver.DriverId,
                DirectProfileId = sourceDriver.DirectProfileId,
                DirectProfileSource = sourceDriver.DirectProfileSource,
                PrimaryModelName = sourceDriver.PrimaryModelName,
                DisplayName = sourceDriver.DisplayName,
                FileName = sourceDriver.FileName,
                ManufacturerFolder = sourceDriver.ManufacturerFolder,
                InfDriverName = sourceDriver.InfDriverName,
                Version = sourceDriver.Version,
                Architecture = sourceDriver.Architecture,
                MatchType = sourceDriver.MatchType,
                IsCompatibility = sourceDriver.IsCompatibility,
                CompatibilityMissing = sourceDriver.CompatibilityMissing,
                CompatibleTargetModel = sourceDriver.CompatibleTargetModel,
                TargetInfFile = sourceDriver.TargetInfFile,
                TargetInfPath = sourceDriver.TargetInfPath,
                ExpectedInfHash = sourceDriver.ExpectedInfHash,
                ArchiveSha256 = sourceDriver.ArchiveSha256,
                ScannerHardwareId = sourceDriver.ScannerHardwareId,
                RegistryConfigs = sourceDriver.RegistryConfigs,
                ExecutablePolicies = sourceDriver.ExecutablePolicies ?? new System.Collections.Generic.List<AlroDor.Core.Models.DriverExecutablePolicyDto>(),
                DriverRole = sourceDriver.DriverRole,
                Capabilities = sourceDriver.Capabilities is null
                    ? null
                    : new DbDriverCapabilities
                    {
                        SupportsA3 = sourceDriver.Capabilities.SupportsA3,
                        SupportsColor = sourceDriver.Capabilities.SupportsColor,
                        SupportsDuplex = sourceDriver.Capabilities.SupportsDuplex,
                        SupportsFax = sourceDriver.Capabilities.SupportsFax,
                        SupportsWifi = sourceDriver.Capabilities.SupportsWifi,
                        SupportsScanner = sourceDriver.Capabilities.SupportsScanner,
                        SupportsManualFeed = sourceDriver.Capabilities.SupportsManualFeed,
                        PrinterMethod = sourceDriver.Capabilities.PrinterMethod
                    }
            };
        }

        /// <summary>
        /// This mirrors Convert in reverse. Because both directions turn a null profile list into
        /// an empty one, a round trip never produces null DriverInstallProfiles. As in Convert,
        /// source itself must not be null.
        /// </summary>
        public static AlroDor.Core.Models.DbDriverSearchResult ConvertToCore(DbDriverSearchResult source)
        {
            return new AlroDor.Core.Models.DbDriverSearchResult
            {
                StandardDriver = ConvertToCore(source.StandardDriver),
                CompatibilityDriver = ConvertToCore(source.CompatibilityDriver),
                ScannerDriver = ConvertToCore(source.ScannerDriver),
                FaxDriver = ConvertToCore(source.FaxDriver),
                CompatibilityMissing = source.CompatibilityMissing,
                PrinterTypeId = source.PrinterTypeId,
                PrinterTypeName = source.PrinterTypeName,
                SupportsEscl = source.SupportsEscl,
                DriverLookupFailed = source.DriverLookupFailed,
                DriverLookupFailureMessage = source.DriverLookupFailureMessage,
                DriverInstallProfiles = source.DriverInstallProfiles ?? new System.Collections.Generic.List<DriverInstallProfile>()
            };
        }

        /// <summary>
        /// Here `{ }` matches only a non-null local driver info. A null input becomes a Nullable
        /// core value with HasValue false, which is what Convert treats as a missing driver.
        /// </summary>
        public static System.Nullable<AlroDor.Core.Models.DbDriverInfo> ConvertToCore(DbDriverInfo? source)
        {
            if (source is not { } sourceDriver)
            {
                return null;
            }

            // This field list must stay in step with the one in Convert. Any property not assigned
            // here is left at its default in the core object, so it is lost on the way back.
            return new AlroDor.Core.Models.DbDriverInfo
            {
                DriverId = sourceDriver.DriverId,
                DirectProfileId = sourceDriver.DirectProfileId,
                DirectProfileSource = sourceDriver.DirectProfileSource,
                PrimaryModelName = sourceDriver.PrimaryModelName,
                DisplayName = sourceDriver.DisplayName,
                FileName = sourceDriver.FileName,
                ManufacturerFolder = sourceDriver.ManufacturerFolder,
                InfDriverName = sourceDriver.InfDriverName,
                Version = sourceDriver.Version,
                Architecture = sourceDriver.Architecture,
                MatchType = sourceDriver.MatchType,
                IsCompatibility = sourceDriver.IsCompatibility,
                CompatibilityMissing = sourceDriver.CompatibilityMissing,
                CompatibleTargetModel = sourceDriver.CompatibleTargetModel,
                TargetInfFile = sourceDriver.TargetInfFile,
                TargetInfPath = sourceDriver.TargetInfPath,
                ExpectedInfHash = sourceDriver.ExpectedInfHash,
                ArchiveSha256 = sourceDriver.ArchiveSha256,
                ScannerHardwareId = sourceDriver.ScannerHardwareId,
                RegistryConfigs = sourceDriver.RegistryConfigs,
                ExecutablePolicies = sourceDriver.ExecutablePolicies ?? new System.Collections.Generic.List<AlroDor.Core.Models.DriverExecutablePolicyDto>(),
                DriverRole = sourceDriver.DriverRole,
                Capabilities = sourceDriver.Capabilities is null
                    ? null
                    : new AlroDor.Core.Models.DbDriverCapabilities
                    {
                        SupportsA3 = sourceDriver.Capabilities.SupportsA3,
                        SupportsColor = sourceDriver.Capabilities.SupportsColor,
                        SupportsDuplex = sourceDriver.Capabilities.SupportsDuplex,
                        SupportsFax = sourceDriver.Capabilities.SupportsFax,
                        SupportsWifi = sourceDriver.Capabilities.SupportsWifi,
                        SupportsScanner = sourceDriver.Capabilities.SupportsScanner,
                        SupportsManualFeed = sourceDriver.Capabilities.SupportsManualFeed,
                        PrinterMethod = sourceDriver.Capabilities.PrinterMethod
                    }
            };
        }
    }
}
