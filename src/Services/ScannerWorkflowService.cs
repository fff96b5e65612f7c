/*
 * Installs scanner drivers for the printers that asked for a scanner and can have one, one printer
 * after another. Each printer's driver package is downloaded and extracted, its INF is located,
 * and the INF is handed to pnputil. The result counts successes and NAPS2-only scanners, and lists
 * each failure with the printer's IP, model and reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Installs the scanners of the printers set to install one: their scanner driver package
    /// through pnputil, so Windows sets up the WSD scanner device. A scanner known only through
    /// eSCL is left to a NAPS2 profile.
    /// </summary>
    public class ScannerWorkflowService : IScannerWorkflowService
    {
        private readonly IDriverAcquisitionService _driverAcquisitionService;
        private readonly IDriverInfSelectionService _driverInfSelectionService;
        private readonly PowerShellService _powerShellService;
        private readonly string _driverBaseUrl;

        public ScannerWorkflowService(
            IDriverAcquisitionService driverAcquisitionService,
            IDriverInfSelectionService driverInfSelectionService,
            PowerShellService powerShellService,
            string driverBaseUrl)
        {
            _driverAcquisitionService = driverAcquisitionService;
            _driverInfSelectionService = driverInfSelectionService;
            _powerShellService = powerShellService;
            _driverBaseUrl = driverBaseUrl;
        }

        public async Task<ScannerWorkflowResult> ExecuteAsync(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
            Action<int?, string> progressReporter,
            Action<PrinterInfo>? currentDeviceReporter = null)
        {
            var result = new ScannerWorkflowResult();
            // Only the dictionary's keys are read here; a printer is handled only when both its
            // InstallScanner choice and CanInstallScanner hold.
            foreach (var printer in allInstallItems.Keys.Where(p => p.InstallScanner && p.CanInstallScanner))
            {
                currentDeviceReporter?.Invoke(printer);
                progressReporter(null, $"{printer.Model} 스캐너 설치 중...");
                // A scanner with no WSD UUID that has only the eSCL fallback gets no driver
                // install; it is counted toward a NAPS2 profile, not as a success or a failure.
                if (string.IsNullOrWhiteSpace(printer.ScannerUuid) && printer.HasEsclProfileOnlyFallback())
                {
                    result.Naps2ProfileCount++;
                    continue;
                }

                // Null means success; any text is the failure reason, which is recorded together
                // with the printer's IP and model.
                var failure = await InstallScannerDriverAsync(printer, progressReporter);
                if (failure == null)
                {
                    result.SuccessCount++;
                }
                else
                {
                    result.FailedItems.Add($"{printer.IP} {printer.Model} 스캐너: {failure}");
                }
            }

            return result;
        }

        /// <summary>
        /// The steps stop at the first failure, in this order: missing driver entry, failed
        /// download, no INF found in the extracted folder, then pnputil. Each failure returns its
        /// own reason.
        /// </summary>
        private async Task<string?> InstallScannerDriverAsync(PrinterInfo printer, Action<int?, string> progressReporter)
        {
            var driver = printer.ScannerDriver;
            if (driver == null)
            {
                return "스캐너 드라이버 정보가 없습니다.";
            }

            var download = await _driverAcquisitionService.DownloadAndExtractDriverAsync(_driverBaseUrl, printer, isScanner: true, progressReporter: progressReporter);
            if (!download.Success)
            {
                return download.ErrorMessage;
            }

            var (infPath, _) = await _driverInfSelectionService.FindDriverInfAsync(
                download.ExtractFolder, printer.Model, false, driver.PrimaryModelName, driver.InfDriverName, driver.TargetInfFile, driver.TargetInfPath, DriverRole.Scanner);
            if (string.IsNullOrEmpty(infPath))
            {
                return "스캐너 드라이버 INF를 찾을 수 없습니다.";
            }

            // pnputil /add-driver with /install adds the INF's package to the driver store and
            // installs it on matching present devices; the path is quoted for the command line.
            var install = await _powerShellService.RunScriptAsync($"pnputil /add-driver {PowerShellService.Quote(infPath)} /install");
            return install.Success ? null : $"스캐너 드라이버 설치 실패: {install.StandardError}";
        }
    }
}
