/*
 * Interfaces for an install run: preparing selected printers into install items, building the user
 * prompt, a driver preflight, fax vendor dependencies, execution, a journal store and
 * post-processing. A dictionary from each PrinterInfo to its PrinterInstallItem list is passed to
 * the preflight, execution and post-processing steps. One preflight result feeds both
 * PrepareFaxVendorDependenciesAsync and ExecuteAsync. Driver download and INF lookup come in as
 * delegates rather than as service dependencies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IInstallExecutionService
    {
        /// <summary>
        /// findDriverInfAsync has the same eight parameters and return pair as
        /// IDriverInfSelectionService.FindDriverInfAsync, so that method matches it.
        /// downloadDriverAsync takes a printer, a bool and a driver search result.
        /// </summary>
        Task<InstallPreflightResult> PreflightAsync(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
            Action<int?, string> progressReporter,
            Func<PrinterInfo, bool, DriverSearchResult, Task<DriverDownloadResult>> downloadDriverAsync,
            Func<string, string, bool, string, string, string, string, DriverRole, Task<(string, string)>> findDriverInfAsync);

        Task PrepareFaxVendorDependenciesAsync(
            InstallPreflightResult preflightResult,
            Action<int?, string> progressReporter);

        /// <summary>
        /// The delegates have the same shapes as in the preflight. The optional
        /// currentDeviceReporter is handed a PrinterInfo while the run proceeds.
        /// </summary>
        Task<InstallExecutionResult> ExecuteAsync(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
            InstallPreflightResult preflightResult,
            Action<int?, string> progressReporter,
            Func<PrinterInfo, bool, DriverSearchResult, Task<DriverDownloadResult>> downloadDriverAsync,
            Func<string, string, bool, string, string, string, string, DriverRole, Task<(string, string)>> findDriverInfAsync,
            Action<PrinterInfo>? currentDeviceReporter = null);
    }

    public interface IInstallJournalStore
    {
        Task SaveAsync(InstallJournal journal);
    }

    public interface IInstallPostProcessService
    {
        /// <summary>
        /// Takes success counts and failure lists for printers, scanners, fax and DAT profiles. It
        /// also takes a result-display callback whose twelve leading parameters form four groups of
        /// two ints and a list, and a backup callback taking a bool.
        /// </summary>
        Task HandleAsync(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
            int printerSuccessCount,
            List<string> printerFailedItems,
            int scannerSuccessCount,
            List<string> scannerFailedItems,
            int faxSuccessCount,
            List<string> faxFailedItems,
            int datProfileSuccessCount,
            int datProfileFailureCount,
            List<string> datProfileDetails,
            List<InstalledPrinterQueueInfo> successfulPrinterQueues,
            List<InstallErrorReportInfo> errorReports,
            InstallRequestContext requestContext,
            bool isUnattendedMode,
            Action<int, int, List<string>, int, int, List<string>, int, int, List<string>, int, int, List<string>, DriverExecutablePostProcessResult> showInstallationResult,
            Func<bool, Task> backupPrintersAsync,
            DriverExecutablePostProcessResult executablePostProcessResult);
    }

    public interface IInstallPreparationService
    {
        /// <summary>
        /// Both the IPP capability query and the configuration step are supplied as delegates.
        /// skipConfiguredPrinterValidation is a required flag.
        /// </summary>
        Task<InstallPreparationResult> PrepareAsync(
            List<PrinterInfo> selectedPrinters,
            Func<List<PrinterInfo>, Task> queryIppCapabilitiesAsync,
            Action<PrinterInfo, DbDriverSearchResult?, SimplePrinterConfig> applyPrinterConfiguration,
            bool skipConfiguredPrinterValidation);

        /// <summary>
        /// Works on the same printer-to-items dictionary used by the execution service.
        /// </summary>
        void RefreshInstallItemNamesAgainstCurrentPrinters(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems);
    }

    public interface IInstallPromptService
    {
        InstallPromptPlan BuildPromptPlan(InstallPreparationResult prepResult);
    }

    public interface IInstallWorkflowService
    {
        Task<InstallWorkflowResult> ExecuteAsync(List<PrinterInfo> selectedPrinters, InstallWorkflowCallbacks callbacks);
    }

    /// <summary>
    /// The ExecuteAsync signature matches IInstallWorkflowService's. ExecuteDirectAsync instead
    /// takes the install step itself as a delegate.
    /// </summary>
    public interface IPrinterInstallCoordinator
    {
        Task<InstallWorkflowResult> ExecuteAsync(List<PrinterInfo> selectedPrinters, InstallWorkflowCallbacks callbacks);
        Task ExecuteDirectAsync(Func<Task> installAction);
    }
}
