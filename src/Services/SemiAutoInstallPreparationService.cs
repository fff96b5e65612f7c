using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// A config's printers checked against the devices at their addresses and configured as
    /// saved.
    /// </summary>
    public class SemiAutoInstallPreparationService : ISemiAutoInstallPreparationService
    {
        private readonly PrinterValidationService _validationService;
        private readonly DriverSearchService _driverSearchService;

        public SemiAutoInstallPreparationService(PrinterValidationService validationService, DriverSearchService driverSearchService)
        {
            _validationService = validationService;
            _driverSearchService = driverSearchService;
        }

        /// <summary>
        /// Each config becomes a printer at its IP (from its port name where it has none); the
        /// device there must be the config's maker and model, unless device validation is skipped.
        /// Each valid printer gets its driver result and its config through
        /// applyPrinterConfiguration; the others come back as mismatches with their reasons.
        /// </summary>
        public async Task<SemiAutoValidationResult> PrepareValidatedPrintersAsync(
            List<SimplePrinterConfig> printerConfigs,
            Func<string, string> extractIpFromPortName,
            Action<string, string> progressCallback,
            Action<PrinterInfo, DbDriverSearchResult?, SimplePrinterConfig> applyPrinterConfiguration,
            CancellationToken cancellationToken = default,
            bool skipDeviceValidation = false,
            bool installNaps2Requested = false,
            PrinterSearchTimingOptions? timingOptions = null)
        {
            var printers = printerConfigs.Select(config => new PrinterInfo(
                string.IsNullOrWhiteSpace(config.Ip) ? extractIpFromPortName(config.Common?.PortName ?? config.LegacyPortName ?? string.Empty) : config.Ip)
            {
                Manufacturer = config.Manufacturer ?? string.Empty,
                Model = config.Model ?? string.Empty,
                AutoInstallConfig = config
            }).ToList();

            var result = await _validationService.ValidateSemiAutoPrintersAsync(printers, progressCallback, cancellationToken, skipDeviceValidation, timingOptions);
            foreach (var printer in result.ValidatedPrinters)
            {
                var config = (SimplePrinterConfig)printer.AutoInstallConfig!;
                var dbResult = await _driverSearchService.SearchDriverAsync(printer.Manufacturer, printer.Model, cancellationToken);
                applyPrinterConfiguration(printer, dbResult, config);
                printer.InstallNaps2 = installNaps2Requested && printer.InstallScanner;
            }

            return result;
        }
    }
}
