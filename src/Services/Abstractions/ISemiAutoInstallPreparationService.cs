/*
 * Contract that takes simple printer configs and returns a validation result, relying on callbacks
 * from the caller to pull an IP from a port name, report progress and apply each config with its
 * optional driver search result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SYDATRA.Models;
using AlroDor.Core.Models;

namespace SYDATRA.Services.Abstractions;

public interface ISemiAutoInstallPreparationService
{
    /// <summary>
    /// Only the first four arguments are required; cancellation, skipping device validation, the
    /// NAPS2 request and timing options all have defaults.
    /// </summary>
    Task<SemiAutoValidationResult> PrepareValidatedPrintersAsync(
        List<SimplePrinterConfig> printerConfigs,
        Func<string, string> extractIpFromPortName,
        Action<string, string> progressCallback,
        Action<PrinterInfo, DbDriverSearchResult?, SimplePrinterConfig> applyPrinterConfiguration,
        CancellationToken cancellationToken = default,
        bool skipDeviceValidation = false,
        bool installNaps2Requested = false,
        PrinterSearchTimingOptions? timingOptions = null);
}
