/*
 * Interfaces for reading NAPS2 profiles, loading notices, running external processes with a
 * timeout, and scanning the network with enrichment and IPP capability queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface INaps2ProfileScannerCollector
    {
        /// <summary>
        /// Returns a HashSet, so each IP address appears at most once.
        /// </summary>
        Task<HashSet<string>> CollectProfileIpAddressesAsync();
        Task<Naps2ProfileSnapshot> CollectProfilesAsync();
        Task<bool> HasInstalledNaps2Async();
    }

    public interface INoticeService
    {
        Task<NoticeContainer> LoadNoticeContainerAsync(bool allowFallback = true);
        Task RefreshNoticeFromWebAsync();
    }

    public interface IProcessRunner
    {
        /// <summary>
        /// commandType and stageName are strings passed with each run. The timeout is required, and
        /// the cancellation token is optional.
        /// </summary>
        Task<ProcessResult> RunAsync(
            ProcessStartInfo startInfo,
            string commandType,
            string stageName,
            TimeSpan timeout,
            CancellationToken cancellationToken = default);
    }

    public interface IScanWorkflowService
    {
        Task<ScanWorkflowResult> ScanAndEnrichAsync(ScanWorkflowContext context);
        Task<ScanWorkflowResult> FastScanAndEnrichAsync(ScanWorkflowContext context);

        /// <summary>
        /// Takes the printer list and an optional cancellation token, and returns no value.
        /// </summary>
        Task QuerySelectedPrinterIppCapabilitiesAsync(
            List<PrinterInfo> printers,
            CancellationToken cancellationToken = default);
    }
}
