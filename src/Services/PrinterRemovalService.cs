using System;
using System.Linq;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// Removes an installed queue, then what only it used: its SYDATRA_ port, and on request its
    /// driver.
    /// </summary>
    public class PrinterRemovalService
    {
        private readonly PowerShellService _powerShellService;
        private readonly WindowsPrinterService _windowsPrinterService;
        private readonly ManagedQueueReceiptStore _receiptStore;

        public PrinterRemovalService(PowerShellService powerShellService, WindowsPrinterService windowsPrinterService, ManagedQueueReceiptStore receiptStore)
        {
            _powerShellService = powerShellService;
            _windowsPrinterService = windowsPrinterService;
            _receiptStore = receiptStore;
        }

        /// <summary>
        /// Removes the queue and marks its receipt removed, if it has one. Its port goes too when it is a managed (SYDATRA_) port that no other
        /// queue uses; with deleteDriver, the driver goes when no queue still uses it. False with
        /// the reason when the queue could not be removed; a port or driver that stays is no
        /// failure.
        /// </summary>
        public async Task<(bool Success, string Message)> RemovePrinterAsync(InstalledPrinterInfo target, bool deleteDriver)
        {
            var removal = await _powerShellService.RunScriptAsync($"Remove-Printer -Name {PowerShellService.Quote(target.Name)}");
            if (!removal.Success)
            {
                return (false, $"{target.Name} 삭제 실패: {removal.StandardError}");
            }

            await _receiptStore.MarkRemovedAsync(PrinterInstallService.QueueInstanceIdOf(target.Name ?? string.Empty));

            var remaining = await _windowsPrinterService.GetInstalledPrintersAsync();
            if (remaining == null)
            {
                return (true, $"{target.Name} 삭제 완료 (포트/드라이버 확인 실패)");
            }

            if (SydatraManagedPortHelper.IsManagedPrinterPort(target.PortName ?? string.Empty)
                && !remaining.Any(p => string.Equals(p.PortName, target.PortName, StringComparison.OrdinalIgnoreCase)))
            {
                await _powerShellService.RunScriptAsync($"Remove-PrinterPort -Name {PowerShellService.Quote(target.PortName)}");
            }

            if (deleteDriver && !string.IsNullOrWhiteSpace(target.DriverName)
                && !remaining.Any(p => string.Equals(p.DriverName, target.DriverName, StringComparison.OrdinalIgnoreCase)))
            {
                await _powerShellService.RunScriptAsync($"Remove-PrinterDriver -Name {PowerShellService.Quote(target.DriverName)}");
            }

            return (true, $"{target.Name} 삭제 완료");
        }
    }
}
