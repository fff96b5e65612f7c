/*
 * Runs the manual "add printer by IP" flow. It asks PrinterValidationService to validate a device
 * at the given address, then turns a failure into Timeout or ValidationFailed and passes any
 * driver search result, mapped to the app's own model, to the caller's callback. Any exception,
 * including one thrown by the callback, becomes an Error result carrying the exception message.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;
using AlroDor.Core.Models;

namespace SYDATRA.Services
{
    public class ManualAddPrinterWorkflowService : IManualAddPrinterWorkflowService
    {
        private readonly PrinterValidationService _printerValidationService;

        public ManualAddPrinterWorkflowService(PrinterValidationService printerValidationService)
        {
            _printerValidationService = printerValidationService;
        }

        public async Task<ManualAddPrinterWorkflowResult> ExecuteAsync(
            IPAddress? ipAddress,
            Action<PrinterInfo, DbDriverSearchResult?> applyPrinterConfiguration,
            CancellationToken cancellationToken = default,
            PrinterSearchTimingOptions? timingOptions = null)
        {
            try
            {
                // No configuration is passed; the timing options and cancellation token are
                // forwarded unchanged. Cancellation ends in the catch below and is reported as
                // Error.
                PrinterDeviceValidationResult validationResult = await _printerValidationService.ValidatePrinterDeviceAsync(
                    new PrinterInfo { IP = ipAddress.ToString() },
                    cancellationToken: cancellationToken,
                    config: null,
                    timingOptions: timingOptions);

                // Success requires both the flag and a validated printer.
                if (!validationResult.Success || validationResult.ValidatedPrinter == null)
                {
                    return new ManualAddPrinterWorkflowResult
                    {
                        Status = string.Equals(
                            validationResult.Reason,
                            "검증 시간 초과",
                            StringComparison.OrdinalIgnoreCase)
                            ? ManualAddPrinterWorkflowStatus.Timeout
                            : ManualAddPrinterWorkflowStatus.ValidationFailed,
                        ErrorMessage = validationResult.Reason
                    };
                }

                PrinterInfo printerInfo = validationResult.ValidatedPrinter;
                // Without a driver search result the callback isn't called, but the outcome is
                // still Success.
                if (validationResult.DriverSearchResult.HasValue)
                {
                    applyPrinterConfiguration(printerInfo, MapDriverSearchResult(validationResult.DriverSearchResult.Value));
                }

                return new ManualAddPrinterWorkflowResult
                {
                    Status = ManualAddPrinterWorkflowStatus.Success,
                    PrinterInfo = printerInfo
                };
            }
            catch (Exception ex)
            {
                return new ManualAddPrinterWorkflowResult
                {
                    Status = ManualAddPrinterWorkflowStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Converts the external model into the app's own DbDriverSearchResult type through the
        /// adapter.
        /// </summary>
        public static DbDriverSearchResult MapDriverSearchResult(AlroDor.Core.Models.DbDriverSearchResult source)
        {
            return DbDriverSearchResultAdapter.Convert(source);
        }
    }
}
