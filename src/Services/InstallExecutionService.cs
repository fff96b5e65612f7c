/*
 * Moves install items through two passes over the same dictionary. PreflightAsync downloads each
 * item's driver and picks its INF, writing InfPath and DriverName, or else a FailureReason, onto
 * the item. ExecuteAsync later creates a queue only for items still without a FailureReason. In
 * between, PrepareFaxVendorDependenciesAsync works from the fax printers that the preflight
 * collected. Items are changed in place, so the same dictionary must go to both passes, preflight
 * first. A failing item never stops the loops.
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
    /// Gets each install item's driver ready (download, INF choice), prepares the fax vendors'
    /// parts, then creates the queues; failures are collected per item, not thrown.
    /// </summary>
    public class InstallExecutionService : IInstallExecutionService
    {
        private readonly PrinterInstallService _installService;
        /// <summary>
        /// Checked in list order; for each manufacturer the first service whose CanHandle accepts
        /// it is the one used.
        /// </summary>
        private readonly IReadOnlyList<IFaxVendorInstallService> _faxVendorInstallServices;

        public InstallExecutionService(PrinterInstallService installService, IReadOnlyList<IFaxVendorInstallService> faxVendorInstallServices)
        {
            _installService = installService;
            _faxVendorInstallServices = faxVendorInstallServices;
        }

        public async Task<InstallPreflightResult> PreflightAsync(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
            Action<int?, string> progressReporter,
            Func<PrinterInfo, bool, DriverSearchResult, Task<DriverDownloadResult>> downloadDriverAsync,
            Func<string, string, bool, string, string, string, string, DriverRole, Task<(string, string)>> findDriverInfAsync)
        {
            var result = new InstallPreflightResult();
            foreach (var (printer, items) in allInstallItems)
            {
                progressReporter(null, $"{printer.Model} 드라이버 준비 중...");
                foreach (var item in items)
                {
                    // An item without a driver is marked failed and skipped here; ExecuteAsync
                    // later reports that reason instead of installing it.
                    if (item.Driver == null)
                    {
                        item.FailureReason = "설치할 드라이버 정보가 없습니다.";
                        continue;
                    }

                    // Downloads happen per item, not per printer, so a printer with several queues
                    // calls the download delegate once for each of them.
                    var download = await downloadDriverAsync(printer, item.UseCompatibility, item.Driver);
                    if (!download.Success)
                    {
                        item.FailureReason = download.ErrorMessage;
                        continue;
                    }

                    // The driver's INF hints are passed on as they are; an empty or null infPath
                    // is what signals that no INF matched.
                    var (infPath, driverName) = await findDriverInfAsync(
                        download.ExtractFolder, printer.Model, item.UseCompatibility, item.Driver.PrimaryModelName,
                        item.Driver.InfDriverName!, item.Driver.TargetInfFile!, item.Driver.TargetInfPath!, item.Role);
                    if (string.IsNullOrEmpty(infPath))
                    {
                        // The message names the INF driver when known, otherwise the printer
                        // model.
                        item.FailureReason = $"드라이버 패키지에서 {item.Driver.InfDriverName ?? printer.Model} INF를 찾을 수 없습니다.";
                        continue;
                    }

                    item.InfPath = infPath;
                    item.DriverName = driverName;
                }

                // A printer is listed for fax vendor preparation only if at least one of its fax
                // items came through preflight without a failure.
                if (items.Any(i => i.Role == DriverRole.Fax && i.FailureReason == null))
                {
                    result.FaxPrinters.Add(printer);
                }
            }

            return result;
        }

        /// <summary>
        /// The first fax vendor service that handles the printer's manufacturer installs or
        /// repairs its parts.
        /// </summary>
        public async Task PrepareFaxVendorDependenciesAsync(InstallPreflightResult preflightResult, Action<int?, string> progressReporter)
        {
            foreach (var printer in preflightResult.FaxPrinters)
            {
                var service = _faxVendorInstallServices.FirstOrDefault(s => s.CanHandle(printer.Manufacturer));
                if (service != null)
                {
                    progressReporter(null, $"{printer.Manufacturer} 팩스 구성요소 준비 중...");
                    // The context is created with no values set here, so the vendor service
                    // receives nothing about this particular printer.
                    await service.InstallOrRepairAsync(new FaxVendorInstallContext());
                }
            }
        }

        public async Task<InstallExecutionResult> ExecuteAsync(
            Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
            InstallPreflightResult preflightResult,
            Action<int?, string> progressReporter,
            Func<PrinterInfo, bool, DriverSearchResult, Task<DriverDownloadResult>> downloadDriverAsync,
            Func<string, string, bool, string, string, string, string, DriverRole, Task<(string, string)>> findDriverInfAsync,
            Action<PrinterInfo>? currentDeviceReporter = null)
        {
            var result = new InstallExecutionResult();
            // total is at least 1 so the percentage never divides by zero on an empty dictionary;
            // with 4 items the reports are 0, 25, 50, 75, and 100 comes after the loop.
            var total = Math.Max(1, allInstallItems.Values.Sum(items => items.Count));
            var done = 0;
            foreach (var (printer, items) in allInstallItems)
            {
                currentDeviceReporter?.Invoke(printer);
                foreach (var item in items)
                {
                    // done is incremented after use, so each percentage counts only the items
                    // finished before this one.
                    progressReporter(done++ * 100 / total, $"{item.PrinterName} 설치 중...");
                    // A reason set by preparation or preflight is carried over and the queue is
                    // not created.
                    var failure = item.FailureReason;
                    if (failure == null)
                    {
                        var (success, message) = await _installService.InstallQueueAsync(item);
                        failure = success ? null : message;
                    }

                    var isFax = item.Role == DriverRole.Fax;
                    if (failure == null)
                    {
                        if (isFax)
                        {
                            // Fax successes are counted but not added to SuccessfulPrinterQueues,
                            // so on their own they never trigger the post-install backup.
                            result.FaxSuccessCount++;
                            continue;
                        }

                        result.PrinterSuccessCount++;
                        result.SuccessfulPrinterQueues.Add(new InstalledPrinterQueueInfo { QueueName = item.PrinterName, PortName = item.PortName, DriverName = item.DriverName!, IpAddress = item.IpAddress });
                        continue;
                    }

                    (isFax ? result.FaxFailedItems : result.PrinterFailedItems).Add($"{item.PrinterName}: {failure}");
                    // Every failure, from preflight or from queue creation, also becomes an error
                    // report with the printer's IP, make and model and the queue name.
                    result.ErrorReports.Add(new InstallErrorReportInfo { PrinterIp = printer.IP, Manufacturer = printer.Manufacturer, Model = printer.Model, QueueName = item.PrinterName, Message = failure });
                }
            }

            progressReporter(100, "프린터 설치 완료");
            return result;
        }
    }
}
