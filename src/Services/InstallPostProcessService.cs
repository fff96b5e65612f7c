/*
 * Finishes an install run in a fixed order: show the summary, send error reports, then back up.
 * The failed counts given to the summary callback are the lengths of the failure lists. The
 * success counts arrive as plain numbers. Each step is awaited in turn, so an exception from
 * sending the reports propagates and the backup is not reached.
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
    /// After an install: the result for the user (not in unattended runs), the error reports to
    /// the server, and the backup when the request asks for one and a queue was made.
    /// </summary>
    public class InstallPostProcessService : IInstallPostProcessService
    {
        private readonly ErrorReportService _errorReportService;

        public InstallPostProcessService(ErrorReportService errorReportService)
        {
            _errorReportService = errorReportService;
        }

        public async Task HandleAsync(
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
            DriverExecutablePostProcessResult executablePostProcessResult)
        {
            // Unattended runs skip only the summary; reporting and backup still run.
            if (!isUnattendedMode)
            {
                showInstallationResult(
                    printerSuccessCount, printerFailedItems.Count, printerFailedItems,
                    scannerSuccessCount, scannerFailedItems.Count, scannerFailedItems,
                    faxSuccessCount, faxFailedItems.Count, faxFailedItems,
                    datProfileSuccessCount, datProfileFailureCount, datProfileDetails,
                    executablePostProcessResult);
            }

            if (errorReports.Count > 0)
            {
                // Reports are sent in one call and only when at least one was collected.
                await _errorReportService.SendInstallErrorsAsync(errorReports);
            }

            // Only successful printer queues count here; scanner or fax successes alone never
            // start a backup.
            if (requestContext.BackupAfterInstall && successfulPrinterQueues.Count > 0)
            {
                // The backup callback receives the unattended flag.
                await backupPrintersAsync(isUnattendedMode);
            }
        }
    }
}
