/*
 * Interface for adding one printer by IP address. A callback applies the found driver
 * configuration, and cancellation and search timing are optional.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IManualAddPrinterWorkflowService
    {
        Task<ManualAddPrinterWorkflowResult> ExecuteAsync(
            IPAddress ipAddress,
            Action<PrinterInfo, DbDriverSearchResult?> applyPrinterConfiguration,
            CancellationToken cancellationToken = default,
            PrinterSearchTimingOptions? timingOptions = null);
    }
}
