/*
 * Runs a printer install as a fixed sequence of services. Preparation builds and names the items.
 * The execution service preflights drivers, prepares fax vendor parts and creates queues. The
 * scanner workflow runs over the same items, and post-processing reports and backs up. Every stage
 * shares one item dictionary that earlier stages modify. One semaphore allows a single guarded run
 * at a time, and each guarded run opens a driver-file session and always cleans it up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Runs an install through its stages (preparation, driver preflight, fax vendor parts,
    /// queues, scanners, post-processing) inside one driver-file session; one install at a time.
    /// </summary>
    public class PrinterInstallCoordinator : IPrinterInstallCoordinator
    {
        private readonly IInstallPreparationService _preparationService;
        private readonly IInstallExecutionService _executionService;
        private readonly IScannerWorkflowService _scannerWorkflowService;
        private readonly IInstallPostProcessService _postProcessService;
        private readonly IDriverAcquisitionService _driverAcquisitionService;
        private readonly IDriverInfSelectionService _driverInfSelectionService;
        private readonly string _driverBaseUrl;
        /// <summary>
        /// With a count of 1 the semaphore lets only one run through at a time, shared by
        /// ExecuteAsync and ExecuteDirectAsync.
        /// </summary>
        private readonly SemaphoreSlim _installGuard = new(1, 1);

        public PrinterInstallCoordinator(
            IInstallPreparationService preparationService,
            IInstallExecutionService executionService,
            IScannerWorkflowService scannerWorkflowService,
            IInstallPostProcessService postProcessService,
            IDriverAcquisitionService driverAcquisitionService,
            IDriverInfSelectionService driverInfSelectionService,
            string driverBaseUrl)
        {
            _preparationService = preparationService;
            _executionService = executionService;
            _scannerWorkflowService = scannerWorkflowService;
            _postProcessService = postProcessService;
            _driverAcquisitionService = driverAcquisitionService;
            _driverInfSelectionService = driverInfSelectionService;
            _driverBaseUrl = driverBaseUrl;
        }

        public async Task<InstallWorkflowResult> ExecuteAsync(List<PrinterInfo> selectedPrinters, InstallWorkflowCallbacks callbacks)
        {
            var result = new InstallWorkflowResult();
            // Uses the base URL given at construction; callers of RunStagesAsync supply their own.
            await RunGuardedAsync(() => RunStagesAsync(selectedPrinters, callbacks, _driverBaseUrl, result), result);
            return result;
        }

        /// <summary>
        /// The stages of an install, without the guard and session that ExecuteAsync and
        /// ExecuteDirectAsync put around them; the counts and failures go into result.
        /// </summary>
        public async Task RunStagesAsync(List<PrinterInfo> selectedPrinters, InstallWorkflowCallbacks callbacks, string driverBaseUrl, InstallWorkflowResult result)
        {
            var progress = callbacks.ProgressReporter;
            progress(null, "설치 준비 중...");
            // A missing IPP callback becomes a no-op, so unqueried printers stay unqueried and
            // preparation continues.
            var preparation = await _preparationService.PrepareAsync(
                selectedPrinters,
                callbacks.QueryIppCapabilitiesAsync ?? (_ => Task.CompletedTask),
                callbacks.ApplyPrinterConfiguration,
                callbacks.SkipConfiguredPrinterValidation);
            var items = preparation.AllInstallItems;
            // Names are made unique after preparation and before preflight, checked against the
            // queues installed at this moment.
            _preparationService.RefreshInstallItemNamesAgainstCurrentPrinters(items);

            // These local functions bind the base URL and progress reporter, so the execution
            // service passes only per-item values; a driver whose role is Scanner is flagged to
            // the download.
            Task<DriverDownloadResult> DownloadAsync(PrinterInfo printer, bool useCompatibility, DriverSearchResult driver) =>
                _driverAcquisitionService.DownloadAndExtractDriverAsync(driverBaseUrl, printer, useCompatibility, driver.DriverRole == DriverRole.Scanner, progress, driver);
            Task<(string, string)> FindInfAsync(string folder, string model, bool useCompatibility, string primaryName, string systemName, string infFile, string infPath, DriverRole role) =>
                _driverInfSelectionService.FindDriverInfAsync(folder, model, useCompatibility, primaryName, systemName, infFile, infPath, role);

            // Order matters: preflight writes INF data and failures onto the items and collects
            // fax printers, which the next two calls read.
            var preflight = await _executionService.PreflightAsync(items, progress, DownloadAsync, FindInfAsync);
            await _executionService.PrepareFaxVendorDependenciesAsync(preflight, progress);
            var execution = await _executionService.ExecuteAsync(items, preflight, progress, DownloadAsync, FindInfAsync, callbacks.CurrentDeviceReporter);
            // Scanners are handled after all queues, with the same progress and device callbacks.
            var scanners = await _scannerWorkflowService.ExecuteAsync(items, progress, callbacks.CurrentDeviceReporter);

            // Printers refused by preparation are reported as printer failures, ahead of failures
            // from queue creation.
            var printerFailures = preparation.FailedItems.Concat(execution.PrinterFailedItems).ToList();
            // Data-profile counts are fixed at zero and an empty executable result is passed, so
            // this path reports neither; absent summary or backup callbacks become no-ops.
            await _postProcessService.HandleAsync(
                items,
                execution.PrinterSuccessCount, printerFailures,
                scanners.SuccessCount, scanners.FailedItems,
                execution.FaxSuccessCount, execution.FaxFailedItems,
                0, 0, new List<string>(),
                execution.SuccessfulPrinterQueues,
                preparation.ErrorReports.Concat(execution.ErrorReports).ToList(),
                callbacks.RequestContext,
                callbacks.IsUnattendedMode,
                callbacks.ShowInstallationResult ?? ((_, _, _, _, _, _, _, _, _, _, _, _, _) => { }),
                callbacks.BackupPrintersAsync ?? (_ => Task.CompletedTask),
                new DriverExecutablePostProcessResult());

            result.PrinterSuccessCount = execution.PrinterSuccessCount;
            result.ScannerSuccessCount = scanners.SuccessCount;
            // FailedItems lists printer failures, then fax, then scanner failures; fax successes
            // have no count in this result.
            result.FailedItems.AddRange(printerFailures.Concat(execution.FaxFailedItems).Concat(scanners.FailedItems));
        }

        public Task ExecuteDirectAsync(Func<Task> installAction)
        {
            // A direct run shares the guard and driver-file session, but its result is discarded,
            // so a refused direct run returns without running and without a message.
            return RunGuardedAsync(installAction, new InstallWorkflowResult());
        }

        /// <summary>
        /// Refused (with ErrorMessage) while another install runs; the driver files of the session
        /// are removed at the end whatever happens.
        /// </summary>
        private async Task RunGuardedAsync(Func<Task> action, InstallWorkflowResult result)
        {
            // WaitAsync(0) does not wait; it returns false at once when another run holds the
            // guard.
            if (!await _installGuard.WaitAsync(0))
            {
                result.ErrorMessage = "다른 설치 작업이 진행 중입니다.";
                return;
            }

            // The session opens only after the guard is taken, so a refused call never touches the
            // running install's driver files.
            _driverAcquisitionService.BeginDriverFileSession();
            try
            {
                await action();
            }
            finally
            {
                // Cleanup comes before the release, so the next install cannot start while this
                // one's files are being removed; an exception from the action still propagates
                // after both.
                await _driverAcquisitionService.CleanupDriverFileSessionAsync();
                _installGuard.Release();
            }
        }
    }
}
