/*
 * Installs printers from a list of saved configs in two awaited steps. First the semi-auto
 * preparation service validates and configures the printers. Then the install coordinator installs
 * only those that passed. Mismatches from the first step become "ip: reason" failure lines, placed
 * ahead of the coordinator's failures, so one result carries both stages. The caller's
 * configuration callback goes to both steps. Progress from the first step is prefixed with the
 * printer's IP.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Installs a config's printers at once: the semi-auto preparation, then the install chain.
    /// </summary>
    public class FullAutoInstallService : IFullAutoInstallService
    {
        private readonly ISemiAutoInstallPreparationService _preparationService;
        private readonly IPrinterInstallCoordinator _installCoordinator;

        public FullAutoInstallService(ISemiAutoInstallPreparationService preparationService, IPrinterInstallCoordinator installCoordinator)
        {
            _preparationService = preparationService;
            _installCoordinator = installCoordinator;
        }

        public async Task<FullAutoInstallResult> ExecuteAsync(
            List<SimplePrinterConfig> printerConfigs,
            Action<int?, string> progressReporter,
            Action<PrinterInfo, DbDriverSearchResult?, SimplePrinterConfig> applyPrinterConfiguration,
            Action<int, int> currentTargetReporter,
            Action<IReadOnlyList<PrinterInfo>>? preparedPrintersReporter = null,
            PrinterSearchTimingOptions? timingOptions = null,
            bool installNaps2Requested = false)
        {
            var result = new FullAutoInstallResult();
            // Preparation reports progress with a null percentage, so the caller's progress value
            // is not moved while printers are being validated.
            var validation = await _preparationService.PrepareValidatedPrintersAsync(
                printerConfigs,
                SydatraManagedPortHelper.ExtractIpAddress,
                (ip, message) => progressReporter(null, $"{ip}: {message}"),
                applyPrinterConfiguration,
                installNaps2Requested: installNaps2Requested,
                timingOptions: timingOptions);
            foreach (var mismatch in validation.Mismatches)
            {
                result.Failures.Add($"{mismatch.IpAddress}: {mismatch.Reason}");
            }

            var printers = validation.ValidatedPrinters;
            // PreparedCount counts only printers that passed validation; mismatched printers
            // appear only as failure lines.
            result.PreparedCount = printers.Count;
            preparedPrintersReporter?.Invoke(printers);
            // With nothing validated the coordinator is never called, so the success counts keep
            // their defaults and the result holds only the mismatch failures.
            if (printers.Count == 0)
            {
                return result;
            }

            // SkipConfiguredPrinterValidation is true because preparation has just validated these
            // printers. The device reporter turns a printer into a 1-based position, e.g. the
            // second of three printers reports (2, 3); a printer missing from the list would
            // report 0.
            var install = await _installCoordinator.ExecuteAsync(printers, new InstallWorkflowCallbacks
            {
                ProgressReporter = progressReporter,
                CurrentDeviceReporter = printer => currentTargetReporter(printers.IndexOf(printer) + 1, printers.Count),
                ApplyPrinterConfiguration = applyPrinterConfiguration,
                SkipConfiguredPrinterValidation = true
            });
            result.PrinterSuccessCount = install.PrinterSuccessCount;
            result.ScannerSuccessCount = install.ScannerSuccessCount;
            result.Failures.AddRange(install.FailedItems);
            // The coordinator sets ErrorMessage when it refuses the run because another install
            // holds its guard.
            result.ErrorMessage = install.ErrorMessage;
            return result;
        }
    }
}
