/*
 * Combines a WSD metadata query and an IPP capabilities query against one network address into a
 * single printer discovery snapshot. The public constructor creates both protocol services itself,
 * and the internal one accepts supplied instances. The queries run one after the other, WSD first,
 * and both use the same cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using AlroDor.Core.Models;
using SYDATRA.Services;
using SYDATRA.ViewModels;

namespace AlroDor.Core.Services;

public sealed class DeviceDiscoveryClient : IDeviceDiscoveryClient
{
    private readonly WsdDiscoveryService _wsdDiscovery;
    private readonly IppPrinterService _ippPrinter;

    public DeviceDiscoveryClient()
        : this(new WsdDiscoveryService(), new IppPrinterService())
    {
    }

    internal DeviceDiscoveryClient(WsdDiscoveryService wsdDiscovery, IppPrinterService ippPrinter)
    {
        _wsdDiscovery = wsdDiscovery;
        _ippPrinter = ippPrinter;
    }

    /// <summary>
    /// Neither call is wrapped in a handler, so an exception or cancellation from either one
    /// reaches the caller and no snapshot is built.
    /// </summary>
    public async Task<PrinterDiscoverySnapshot> QueryAsync(string networkAddress, CancellationToken cancellationToken = default)
    {
        // Manufacturer and model in the snapshot come from this WSD result alone, whatever IPP
        // reports.
        var wsd = await _wsdDiscovery.GetMetadataAsync(networkAddress, false, null, null, cancellationToken, false).ConfigureAwait(false);
        // This starts only after the WSD call finishes, so a query takes as long as both protocol
        // calls added together.
        var ipp = await _ippPrinter.GetPrinterCapabilitiesAsync(networkAddress, cancellationToken).ConfigureAwait(false);

        // The device is reachable and the query successful if either protocol answered.
        // Capability flags stay null without an IPP answer, so unknown differs from unsupported.
        // Only Inkjet and Laser get a type string.
        return new PrinterDiscoverySnapshot(
            networkAddress,
            wsd.Manufacturer,
            wsd.Model,
            null,
            wsd.IsAvailable || ipp.IsAvailable,
            wsd.IsAvailable || ipp.IsAvailable,
            true,
            ipp.IsAvailable ? ipp.SupportsColor : null,
            ipp.IsAvailable ? ipp.SupportsDuplex : null,
            ipp.IsAvailable ? ipp.SupportsManualFeed : null,
            ipp.IsAvailable ? ipp.SupportsA3 : null,
            ipp.PrinterMethod == PrinterMethodType.Inkjet ? "Inkjet" : ipp.PrinterMethod == PrinterMethodType.Laser ? "Laser" : null);
    }
}
