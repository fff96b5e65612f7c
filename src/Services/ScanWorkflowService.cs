/*
 * Turns the scan target text into addresses, probes them concurrently through a per-scan delegate,
 * and hands each enriched printer to the context's PrinterFound callback. The two public scans
 * differ only in the delegate and timeout they pass to RunAsync. The context supplies the target
 * text, the timeout text, the token and both callbacks. Stopping the token ends the run with
 * Cancelled set and the count found so far, while an address whose probe fails on its own is
 * skipped.
 */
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
    /// The window's network scans. The detailed scan ("상세검색") asks each address over SNMP
    /// with the walk fallback, then over WSD and IPP where SNMP finds nothing; the fast scan asks
    /// SNMP alone with a short timeout. Found printers are enriched (driver catalog, IPP, WSD
    /// scanner) and handed to the context.
    /// </summary>
    public class ScanWorkflowService : IScanWorkflowService
    {
        private const int DefaultTimeoutSeconds = 3;
        /// <summary>
        /// Upper bound on the fast scan's per-address timeout; because the parsed seconds are at
        /// least 1, the fast scan always ends up with exactly 1000 ms.
        /// </summary>
        private const int FastScanTimeoutMilliseconds = 1000;
        private const int ParallelProbes = 32;

        private readonly PrinterSearchService _searchService;
        private readonly SnmpPrinterScanner _scanner;
        private readonly DeviceDiscoveryClient _discoveryClient;
        private readonly PrinterEnrichmentService _enrichmentService;

        public ScanWorkflowService(
            PrinterSearchService searchService,
            SnmpPrinterScanner scanner,
            DeviceDiscoveryClient discoveryClient,
            PrinterEnrichmentService enrichmentService)
        {
            _searchService = searchService;
            _scanner = scanner;
            _discoveryClient = discoveryClient;
            _enrichmentService = enrichmentService;
        }

        public Task<ScanWorkflowResult> ScanAndEnrichAsync(ScanWorkflowContext context)
        {
            var timeout = TimeoutMilliseconds(context);
            return RunAsync(context, async (address, token) =>
            {
                var snapshot = await _scanner.QueryAsync(address, timeout, true, token);
                // A device whose SNMP query does not succeed is asked again through the discovery
                // client, and that second snapshot is used whatever it holds.
                return snapshot.IsQuerySuccessful ? snapshot : await _discoveryClient.QueryAsync(address, token);
            });
        }

        public Task<ScanWorkflowResult> FastScanAndEnrichAsync(ScanWorkflowContext context)
        {
            var timeout = Math.Min(TimeoutMilliseconds(context), FastScanTimeoutMilliseconds);
            return RunAsync(context, (address, token) => _scanner.QueryAsync(address, timeout, false, token));
        }

        public Task QuerySelectedPrinterIppCapabilitiesAsync(List<PrinterInfo> printers, CancellationToken cancellationToken = default)
        {
            return _enrichmentService.QuerySelectedPrinterIppCapabilitiesAsync(printers, cancellationToken);
        }

        /// <summary>
        /// The timeout box's seconds; text that is no positive number keeps the default.
        /// </summary>
        private static int TimeoutMilliseconds(ScanWorkflowContext context)
        {
            // Example: " 5 " gives 5000 ms; "0", "abc" or null give 3 * 1000 = 3000 ms.
            return (int.TryParse(context.TimeoutSecondsText?.Trim(), out var seconds) && seconds > 0 ? seconds : DefaultTimeoutSeconds) * 1000;
        }

        private async Task<ScanWorkflowResult> RunAsync(
            ScanWorkflowContext context,
            Func<string, CancellationToken, Task<PrinterDiscoverySnapshot>> probeAsync)
        {
            var (addresses, errorMessage) = _searchService.ResolveTargetAddresses(context.TargetText);
            if (errorMessage != null)
            {
                return new ScanWorkflowResult { ErrorMessage = errorMessage };
            }

            var token = context.CancellationToken;
            var found = 0;
            var done = 0;
            // Disposed only after Task.WhenAll below returns, and WhenAll waits for every probe
            // task, cancelled ones included, so every Release has run by then.
            using var slots = new SemaphoreSlim(ParallelProbes);
            // ToList starts every probe task at once, and each then waits for a slot. A WaitAsync
            // cancelled by the token throws before the try, so that task never holds a slot, never
            // releases one and never reports progress.
            var probes = addresses.Select(async address =>
            {
                await slots.WaitAsync(token);
                // The catch filter swallows failures only while the token is not cancelled. After
                // a stop, an OperationCanceledException leaves the task and surfaces from
                // Task.WhenAll, which marks the run cancelled.
                try
                {
                    var snapshot = await probeAsync(address, token);
                    // A reachable device that lacks either a manufacturer or a model is not
                    // treated as a printer, so it is neither counted nor reported.
                    if (snapshot.IsReachable && !string.IsNullOrWhiteSpace(snapshot.Manufacturer) && !string.IsNullOrWhiteSpace(snapshot.Model))
                    {
                        var printer = PrinterDiscoverySnapshotMapper.ToPrinterInfo(snapshot);
                        await _enrichmentService.EnrichPrinterInfoAsync(printer, token);
                        // Checked after enrichment, so a printer finished after a stop is neither
                        // counted nor handed to PrinterFound.
                        token.ThrowIfCancellationRequested();
                        Interlocked.Increment(ref found);
                        context.PrinterFound?.Invoke(printer);
                    }
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // An address whose probe failed is passed over; the scan goes on.
                }
                finally
                {
                    slots.Release();
                    // Counted in finally, so failed and non-printer addresses also advance
                    // progress. For example, the 5th of 20 finished addresses reports 5 * 100 / 20
                    // = 25 percent, and the last one always reports 100.
                    var finished = Interlocked.Increment(ref done);
                    context.ProgressReporter?.Invoke(finished * 100 / addresses.Count, $"검색 중... ({finished}/{addresses.Count}, 발견 {found}대)");
                }
            }).ToList();

            var cancelled = false;
            try
            {
                await Task.WhenAll(probes);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }

            return new ScanWorkflowResult { FoundCount = found, Cancelled = cancelled };
        }
    }
}
