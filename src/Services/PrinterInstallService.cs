using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// Creates one print queue through PowerShell: the driver from its INF, the managed TCP/IP
    /// port, the queue and its print configuration; each queue gets its receipt.
    /// </summary>
    public class PrinterInstallService
    {
        private readonly PowerShellService _powerShellService;
        private readonly ManagedQueueReceiptStore _receiptStore;

        public PrinterInstallService(PowerShellService powerShellService, ManagedQueueReceiptStore receiptStore)
        {
            _powerShellService = powerShellService;
            _receiptStore = receiptStore;
        }

        /// <summary>
        /// The receipt id of a queue: the SHA-256 of its upper-cased name, usable as a file name.
        /// </summary>
        public static string QueueInstanceIdOf(string queueName) => PayloadIntegrityService.ComputeSha256(queueName.ToUpperInvariant());

        /// <summary>
        /// Installs the item's queue; the driver and port are added only when missing. False with
        /// the step's error when a step failed.
        /// </summary>
        public async Task<(bool Success, string Message)> InstallQueueAsync(PrinterInstallItem item)
        {
            var quotedName = PowerShellService.Quote(item.PrinterName);
            var drivers = await _powerShellService.QueryNamesAsync("Get-PrinterDriver");
            if (drivers == null || !drivers.Contains(item.DriverName!))
            {
                var driver = await _powerShellService.RunScriptAsync(
                    $"pnputil /add-driver {PowerShellService.Quote(item.InfPath)} /install\n" +
                    $"Add-PrinterDriver -Name {PowerShellService.Quote(item.DriverName)}");
                if (!driver.Success)
                {
                    return (false, $"드라이버 설치 실패: {driver.StandardError}");
                }
            }

            var ports = await _powerShellService.QueryNamesAsync("Get-PrinterPort");
            if (ports == null || !ports.Contains(item.PortName))
            {
                var port = await _powerShellService.RunScriptAsync(
                    $"Add-PrinterPort -Name {PowerShellService.Quote(item.PortName)} -PrinterHostAddress {PowerShellService.Quote(item.IpAddress)}");
                if (!port.Success)
                {
                    return (false, $"포트 생성 실패: {port.StandardError}");
                }
            }

            var queue = await _powerShellService.RunScriptAsync(
                $"Add-Printer -Name {quotedName} -DriverName {PowerShellService.Quote(item.DriverName)} -PortName {PowerShellService.Quote(item.PortName)}");
            if (!queue.Success)
            {
                return (false, $"프린터 생성 실패: {queue.StandardError}");
            }

            await _receiptStore.SaveAsync(new ManagedQueueReceipt
            {
                QueueInstanceId = QueueInstanceIdOf(item.PrinterName),
                State = "Installed",
                UpdatedAtUtc = DateTime.UtcNow
            });

            var configuration = new List<string>
            {
                $"Set-PrintConfiguration -PrinterName {quotedName} -Color {(item.IsColor ? "$true" : "$false")} -DuplexingMode {item.DuplexMode} -PaperSize {item.PaperSize}"
            };
            if (item.InputTray != null)
            {
                configuration.Add($"Set-PrinterProperty -PrinterName {quotedName} -PropertyName 'Config:InputBin' -Value {PowerShellService.Quote(item.InputTray)}");
            }

            if (item.IsDefault)
            {
                // WQL takes a quote in a name as \' ; PowerShell's double quotes need ` before $ and `.
                var wqlName = item.PrinterName.Replace("\\", "\\\\").Replace("'", "\\'").Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");
                configuration.Add($"Get-CimInstance -ClassName Win32_Printer -Filter \"Name='{wqlName}'\" | Invoke-CimMethod -MethodName SetDefaultPrinter");
            }

            var configured = await _powerShellService.RunScriptAsync(string.Join("\n", configuration));
            return configured.Success
                ? (true, $"{item.PrinterName} 설치 완료")
                : (false, $"인쇄 설정 실패: {configured.StandardError}");
        }
    }
}
