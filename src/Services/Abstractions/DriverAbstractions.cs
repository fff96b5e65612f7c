/*
 * Interfaces for getting printer drivers: downloading and extracting them within a driver file
 * session, choosing the INF, switching driver executables off or back on by policy, asking whether
 * a monitoring program is installed, and installing vendor fax support.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IDriverAcquisitionService
    {
        void BeginDriverFileSession();
        Task CleanupDriverFileSessionAsync();

        /// <summary>
        /// Only the base URL and printer are required. Compatibility, scanner mode, progress and a
        /// driver override are optional, and progress takes a nullable percent with a message.
        /// </summary>
        Task<DriverDownloadResult> DownloadAndExtractDriverAsync(
            string baseUrl,
            PrinterInfo printer,
            bool useCompatibility = false,
            bool isScanner = false,
            Action<int?, string>? progressReporter = null,
            DriverSearchResult? driverOverride = null);
    }

    public interface IDriverExecutableBatchStateService
    {
        /// <summary>
        /// The batch, disable and restore services all return DriverExecutablePostProcessResult, so
        /// their outcomes can be handled as one result type.
        /// </summary>
        Task<DriverExecutablePostProcessResult> ApplyDriverExecutableStatesAsync(
            IReadOnlyCollection<DriverExecutableStateRequest> requests);
    }

    public interface IDriverExecutablePostProcessService
    {
        Task<DriverExecutablePostProcessResult> DisableApprovedDriverExecutablesAsync(
            string driverModelName,
            IReadOnlyCollection<DriverExecutablePolicyDto> policies);
    }

    public interface IDriverExecutableRestoreService
    {
        Task<DriverExecutablePostProcessResult> RestoreApprovedDriverExecutablesAsync(
            string driverModelName,
            IReadOnlyCollection<DriverExecutablePolicyDto> policies);
    }

    public interface IDriverInfSelectionService
    {
        /// <summary>
        /// Returns an unnamed pair of strings. The DB names and the target INF file and path
        /// default to null, and desiredRole defaults to Printer.
        /// </summary>
        Task<(string, string)> FindDriverInfAsync(
            string extractFolder,
            string printerModel,
            bool useCompatibility = false,
            string? primaryNameFromDb = null,
            string? systemNameFromDb = null,
            string? targetInfFile = null,
            string? targetInfPath = null,
            DriverRole desiredRole = DriverRole.Printer);
    }

    public interface IDriverMonitoringProgramStateQueryService
    {
        /// <summary>
        /// The nullable bool lets callers tell an undetermined state apart from a definite yes or
        /// no.
        /// </summary>
        Task<bool?> QueryMonitoringProgramInstalledAsync(
            string driverName,
            IReadOnlyCollection<DriverExecutablePolicyDto> policies);
    }

    public interface IFaxVendorInstallService
    {
        /// <summary>
        /// Takes a manufacturer name, so a caller can check which vendor service applies before
        /// calling InstallOrRepairAsync.
        /// </summary>
        bool CanHandle(string manufacturer);
        Task<FaxVendorInstallResult> InstallOrRepairAsync(FaxVendorInstallContext context);
    }
}
