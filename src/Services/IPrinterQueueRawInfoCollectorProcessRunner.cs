/*
 * Interface that sends a raw printer-queue info request to a collector and returns its response,
 * with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace SYDATRA.Services
{
    public interface IPrinterQueueRawInfoCollectorProcessRunner
    {
        Task<PrinterQueueRawInfoCollectorResponse> CollectAsync(
            PrinterQueueRawInfoCollectorRequest request,
            CancellationToken cancellationToken = default);
    }
}
