/*
 * Turns discovered network printers into filled-in PrinterInfo records.
 * PrinterDiscoverySnapshotMapper builds the first record from a discovery snapshot.
 * PrinterEnrichmentService then adds capabilities: it takes them from a cached driver-database
 * lookup, or falls back to an IPP query when there is no usable match. A WSD metadata probe then
 * sets the scanner, hardware-id and eSCL fields, and the scanner install flags are checked last.
 * All external calls go through injected delegates, and a shared semaphore limits how many
 * printers are enriched at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.Services;

internal static class PrinterDiscoverySnapshotMapper
{
    /// <summary>
    /// Null text fields become "Unknown" or "-", and null capability flags become false.
    /// PrinterTechnology is matched exactly, so "Inkjet" gives 0, "Laser" gives 1, and null or any
    /// other spelling such as "laser" gives -1.
    /// </summary>
    public static PrinterInfo ToPrinterInfo(PrinterDiscoverySnapshot snapshot)
    {
        return new PrinterInfo(snapshot.NetworkAddress)
        {
            Manufacturer = snapshot.Manufacturer ?? "Unknown",
            Model = snapshot.Model ?? "Unknown",
            SerialNumber = snapshot.SerialNumber ?? "-",
            IsReachable = snapshot.IsReachable,
            IsSuccess = snapshot.IsQuerySuccessful,
            SupportsColor = snapshot.SupportsColor ?? false,
            SupportsDuplex = snapshot.SupportsDuplex ?? false,
            SupportsManualFeed = snapshot.SupportsManualFeed ?? false,
            SupportsA3 = snapshot.SupportsA3 ?? false,
            PrinterMethod = snapshot.PrinterTechnology switch
            {
                "Inkjet" => 0,
                "Laser" => 1,
                _ => -1
            }
        };
    }
}

public class PrinterEnrichmentService
{
    /// <summary>
    /// Each dependency is held as a delegate, so the enrichment logic never touches the concrete
    /// service types directly.
    /// </summary>
    private readonly Func<string, string, Task<DbDriverSearchResult?>> _searchDriverAsync;
    private readonly Func<string, Task<IppPrinterCapabilities>> _getPrinterCapabilitiesAsync;
    private readonly Func<string, bool, string, string, bool, Task<AlroDor.Core.Services.WsdDiscoveryService.WsdMetadata>> _getMetadataAsync;
    /// <summary>
    /// This delegate is optional. When it is null, WSD scanner results are never reported.
    /// </summary>
    private readonly Func<string, string, string, string, string, Task>? _reportScannerWsdAsync;
    private readonly Action<PrinterInfo, DbDriverSearchResult?> _applyPrinterConfiguration;
    /// <summary>
    /// At most five EnrichPrinterInfoAsync calls run past the wait at a time. The others queue on
    /// WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _enrichmentSemaphore = new SemaphoreSlim(5);
    /// <summary>
    /// The cache stores the Task itself, so concurrent lookups for the same key share one search.
    /// Keys compare case-insensitively, so "HP|LaserJet" and "hp|laserjet" hit the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<DbDriverSearchResult?>> _driverSearchCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adapts the concrete driver, IPP and WSD services into the delegate form the second
    /// constructor takes, and always wires up scanner reporting.
    /// </summary>
    public PrinterEnrichmentService(
        DriverSearchService driverSearchService,
        IppPrinterService ippService,
        WsdDiscoveryService wsdService,
        Action<PrinterInfo, DbDriverSearchResult?> applyPrinterConfiguration)
        : this(
            (manufacturer, model) => driverSearchService.SearchDriverAsync(manufacturer, model),
            ip => ippService.GetPrinterCapabilitiesAsync(ip),
            (ip, skipEsclProbe, manufacturer, model, allowAddressOnlyUuidFallback) => wsdService.GetMetadataAsync(ip, skipEsclProbe, manufacturer, model, allowAddressOnlyUuidFallback: allowAddressOnlyUuidFallback),
            applyPrinterConfiguration,
            (manufacturer, model, hardwareId, uuid, ip) => driverSearchService.ReportScannerWsdAsync(manufacturer, model, hardwareId, uuid, ip))
    {
    }

    public PrinterEnrichmentService(
        Func<string, string, Task<DbDriverSearchResult?>> searchDriverAsync,
        Func<string, Task<IppPrinterCapabilities>> getPrinterCapabilitiesAsync,
        Func<string, bool, string, string, bool, Task<AlroDor.Core.Services.WsdDiscoveryService.WsdMetadata>> getMetadataAsync,
        Action<PrinterInfo, DbDriverSearchResult?> applyPrinterConfiguration,
        Func<string, string, string, string, string, Task>? reportScannerWsdAsync = null)
    {
        _searchDriverAsync = searchDriverAsync;
        _getPrinterCapabilitiesAsync = getPrinterCapabilitiesAsync;
        _getMetadataAsync = getMetadataAsync;
        _applyPrinterConfiguration = applyPrinterConfiguration;
        _reportScannerWsdAsync = reportScannerWsdAsync;
    }

    /// <summary>
    /// All printers start at once, but the semaphore still lets only five through. A cancellation
    /// thrown by WaitAsync surfaces through WhenAll.
    /// </summary>
    public async Task EnrichPrintersInfoAsync(IEnumerable<PrinterInfo> printers, CancellationToken cancellationToken)
    {
        await Task.WhenAll(printers.Select(printer => EnrichPrinterInfoAsync(printer, cancellationToken)));
    }

    public virtual async Task EnrichPrinterInfoAsync(PrinterInfo printer, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so finally releases only a slot that was actually
        // acquired.
        await _enrichmentSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Cancellation that arrives after the slot is taken skips enrichment quietly. The
            // finally block still releases the slot.
            if (cancellationToken.IsCancellationRequested) return;

            // DriverSearchService를 통해 정보 조회
            var dbInfo = await SearchDriverWithCacheAsync(printer.Manufacturer, printer.Model);
            // A result flagged DriverLookupFailed is treated like no result, so it falls through
            // to the IPP branch.
            if (dbInfo != null && !dbInfo.Value.DriverLookupFailed)
            {
                // When a database match exists, it decides the capabilities and IPP is not
                // queried. IPP is used when there is no match or the server could not be asked.
                _applyPrinterConfiguration(printer, dbInfo.Value);
            }
            else
            {
                // This is set before the IPP call, so the printer counts as checked even if IPP is
                // unavailable or the call throws.
                printer.SupportCheckCompleted = true;
                var ippCaps = await _getPrinterCapabilitiesAsync(printer.IP);
                if (ippCaps.IsAvailable)
                {
                    printer.SupportsColor = ippCaps.SupportsColor;
                    printer.SupportsDuplex = ippCaps.SupportsDuplex;
                    printer.SupportsManualFeed = ippCaps.SupportsManualFeed;
                    printer.SupportsA3 = ippCaps.SupportsA3;
                    printer.PrinterMethod = ippCaps.PrinterMethod;
                    printer.IppQueried = true;
                    // Defaults are applied only after the IPP capabilities have been copied, and
                    // only when IPP answered.
                    printer.ApplyDefaultPrinterSettings();
                }
            }

            // WSD Scan Check
            if (!printer.IsScannerInstallBlockedByType && (printer.SupportsScanner || printer.ScannerDriver != null))
            {
                // This gets its value from the same scanner condition that guards this block.
                bool allowAddressOnlyUuidFallback = printer.SupportsScanner || printer.ScannerDriver != null;
                var wsdMeta = await _getMetadataAsync(printer.IP, false, printer.Manufacturer, printer.Model, allowAddressOnlyUuidFallback);
                if (wsdMeta.IsAvailable)
                {
                    printer.ScannerHardwareId = wsdMeta.HardwareId;
                    printer.ScannerUuid = wsdMeta.DeviceUuid;
                    printer.ScannerSerial = wsdMeta.ScannerSerial;
                    printer.HasScannerPageResponse = wsdMeta.HasScannerPageResponse;
                    printer.EsclValidationAttempted = wsdMeta.EsclValidationAttempted;
                    printer.EsclProbeDebugText = wsdMeta.EsclProbeDebugText;
                    // The eSCL flag is replaced only when the probe actually tried validation.
                    // Otherwise the earlier value stays.
                    printer.SupportsEscl = wsdMeta.EsclValidationAttempted ? wsdMeta.SupportsEscl : printer.SupportsEscl;
                    // The base URI is kept only when the probe itself reports eSCL support, even
                    // if an earlier value left SupportsEscl true.
                    printer.EsclBaseUri = wsdMeta.SupportsEscl ? wsdMeta.EsclBaseUri : null;
                    if (!string.IsNullOrEmpty(wsdMeta.HardwareId) || wsdMeta.IsAvailable)
                    {
                        printer.SupportsScanner = true;
                    }

                    if (!string.IsNullOrEmpty(wsdMeta.HardwareId) && _reportScannerWsdAsync != null)
                    {
                        // Manufacturer and model from WSD take precedence and fall back to the
                        // printer's own values. A null UUID is sent as an empty string.
                        await _reportScannerWsdAsync(wsdMeta.Manufacturer ?? printer.Manufacturer, wsdMeta.Model ?? printer.Model, wsdMeta.HardwareId!, wsdMeta.DeviceUuid ?? string.Empty, printer.IP);
                    }
                }
                else
                {
                    printer.EsclValidationAttempted = wsdMeta.EsclValidationAttempted;
                    printer.EsclProbeDebugText = wsdMeta.EsclProbeDebugText;
                    // When the probe tried eSCL and WSD was unavailable, eSCL support is cleared.
                    // Without an attempt, the previous value stays.
                    printer.SupportsEscl = wsdMeta.EsclValidationAttempted ? false : printer.SupportsEscl;
                    printer.EsclBaseUri = null;
                }
            }

            // This final check runs whether or not the WSD probe ran.
            if (printer.IsScannerInstallBlockedByType)
            {
                printer.InstallScanner = false;
                printer.InstallNaps2 = false;
            }
            else if (printer.SupportsScanner
                     && string.IsNullOrWhiteSpace(printer.ScannerUuid)
                     && !printer.HasEsclProfileOnlyFallback())
            {
                // Example: SupportsScanner is true, ScannerUuid is blank and there is no eSCL
                // profile-only fallback. Both scanner flags are then turned off, so no scanner
                // install is offered without an identity.
                printer.InstallScanner = false;
                printer.SupportsScanner = false;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Any exception other than a cancellation from WaitAsync ends that printer's
            // enrichment here. Fields already set stay as they are.
            _enrichmentSemaphore.Release();
        }
    }

    /// <summary>
    /// Queries IPP for every listed printer at the same time, without the enrichment semaphore.
    /// Unlike the enrichment path, it does not call ApplyDefaultPrinterSettings.
    /// </summary>
    public async Task QuerySelectedPrinterIppCapabilitiesAsync(List<PrinterInfo> printers, CancellationToken cancellationToken = default)
    {
        await Task.WhenAll(printers.Select(async printer =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var caps = await _getPrinterCapabilitiesAsync(printer.IP);
                // The printer is marked as queried even when IPP is unavailable. In that case its
                // capability fields are left unchanged.
                printer.IppQueried = true;
                if (caps.IsAvailable)
                {
                    printer.SupportsColor = caps.SupportsColor;
                    printer.SupportsDuplex = caps.SupportsDuplex;
                    printer.SupportsManualFeed = caps.SupportsManualFeed;
                    printer.SupportsA3 = caps.SupportsA3;
                    printer.PrinterMethod = caps.PrinterMethod;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the whole WhenAll ends as canceled instead of being
                // treated as a per-printer failure.
                throw;
            }
            catch (Exception)
            {
                // Any other failure still marks the printer as queried, so the attempt is
                // recorded.
                printer.IppQueried = true;
            }
        }));
    }

    private Task<DbDriverSearchResult?> SearchDriverWithCacheAsync(string? manufacturer, string? model)
    {
        // Values are trimmed and joined with "|", and null becomes empty. For example, " HP " and
        // null give the key "HP|". The untrimmed values are what the search receives.
        var key = $"{manufacturer?.Trim()}|{model?.Trim()}";
        return _driverSearchCache.GetOrAdd(key, _ => _searchDriverAsync(manufacturer, model));
    }
}
