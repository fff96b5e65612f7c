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
    /// The installed-printers mode of the window: the PC's queues as rows, and deleting the
    /// selected ones.
    /// </summary>
    public class InstalledPrinterWorkflowService : IInstalledPrinterWorkflowService
    {
        private readonly WindowsPrinterService _windowsPrinterService;
        private readonly PrinterRemovalService _removalService;

        public InstalledPrinterWorkflowService(WindowsPrinterService windowsPrinterService, PrinterRemovalService removalService)
        {
            _windowsPrinterService = windowsPrinterService;
            _removalService = removalService;
        }

        public async Task<IReadOnlyList<PrinterInfo>> LoadInstalledPrintersAsync()
        {
            return ConvertToPrinterInfos(await _windowsPrinterService.GetInstalledPrintersAsync() ?? new List<InstalledPrinterInfo>());
        }

        /// <summary>
        /// One row per queue: its name, driver (shown as the model), port and the port's address
        /// (from the port name when the port has none).
        /// </summary>
        public IReadOnlyList<PrinterInfo> ConvertToPrinterInfos(IEnumerable<InstalledPrinterInfo> installedPrinters)
        {
            return installedPrinters.Select(installed => new PrinterInfo
            {
                PrinterName = installed.Name ?? string.Empty,
                Model = installed.DriverName ?? string.Empty,
                PortName = installed.PortName,
                IP = string.IsNullOrWhiteSpace(installed.HostAddress)
                    ? SydatraManagedPortHelper.ExtractIpAddress(installed.PortName ?? string.Empty)
                    : installed.HostAddress,
                IsDefaultPrinter = installed.IsDefault,
                IsSuccess = true,
                StatusMessage = "설치됨"
            }).ToList();
        }

        public List<InstalledPrinterInfo> CreateDeleteTargets(IEnumerable<PrinterInfo> selectedRows)
        {
            return selectedRows
                .Where(row => !string.IsNullOrWhiteSpace(row.PrinterName))
                .Select(row => new InstalledPrinterInfo { Name = row.PrinterName, PortName = row.PortName, DriverName = row.Model })
                .ToList();
        }

        /// <summary>
        /// Deletes every target in turn; false when there was none or any of them failed, the
        /// others are still deleted.
        /// </summary>
        public async Task<bool> DeleteInstalledPrintersAsync(
            IEnumerable<PrinterInfo> selectedRows,
            bool deleteDriver,
            Action<int, string>? progressCallback = null)
        {
            var targets = CreateDeleteTargets(selectedRows);
            var allDeleted = targets.Count > 0;
            for (int i = 0; i < targets.Count; i++)
            {
                progressCallback?.Invoke(i * 100 / targets.Count, $"{targets[i].Name} 삭제 중...");
                var (success, message) = await _removalService.RemovePrinterAsync(targets[i], deleteDriver);
                allDeleted &= success;
                progressCallback?.Invoke((i + 1) * 100 / targets.Count, message);
            }

            return allDeleted;
        }
    }
}
