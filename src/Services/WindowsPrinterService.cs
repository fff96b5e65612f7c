using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// The print queues installed on this PC, read through PowerShell (Win32_Printer for the
    /// queues with their default and shared flags, Get-PrinterPort for the ports' addresses).
    /// </summary>
    public class WindowsPrinterService
    {
        private readonly PowerShellService _powerShellService;

        public WindowsPrinterService(PowerShellService powerShellService)
        {
            _powerShellService = powerShellService;
        }

        /// <summary>
        /// Every installed queue; null when Windows could not be asked.
        /// </summary>
        public async Task<List<InstalledPrinterInfo>?> GetInstalledPrintersAsync()
        {
            var queues = await _powerShellService.QueryJsonAsync(
                "Get-CimInstance -ClassName Win32_Printer | Select-Object -Property Name,DriverName,PortName,Default,Shared,Comment | ConvertTo-Json");
            var ports = await _powerShellService.QueryJsonAsync(
                "Get-PrinterPort | Select-Object -Property Name,PrinterHostAddress | ConvertTo-Json");
            if (queues == null || ports == null)
            {
                return null;
            }

            var hostByPort = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var port in ports)
            {
                hostByPort[Text(port, "Name")] = Text(port, "PrinterHostAddress");
            }

            return queues.Select(queue => new InstalledPrinterInfo
            {
                Name = Text(queue, "Name"),
                DriverName = Text(queue, "DriverName"),
                PortName = Text(queue, "PortName"),
                Comment = Text(queue, "Comment"),
                HostAddress = hostByPort.GetValueOrDefault(Text(queue, "PortName"), string.Empty),
                IsDefault = Flag(queue, "Default"),
                IsShared = Flag(queue, "Shared")
            }).ToList();
        }

        /// <summary>
        /// The names of the installed queues; empty when Windows could not be asked.
        /// </summary>
        public async Task<List<string>> GetInstalledPrinterNamesAsync()
        {
            return (await _powerShellService.QueryNamesAsync("Get-Printer"))?.ToList() ?? new List<string>();
        }

        private static string Text(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

        private static bool Flag(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }
}
