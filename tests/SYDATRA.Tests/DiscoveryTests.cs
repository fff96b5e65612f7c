using System.Diagnostics;
using AlroDor.Core.Services;
using SYDATRA.Services;
using SYDATRA.ViewModels;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class DiscoveryTests
{
    [Fact]
    public async Task Ipp_ColourDuplexA3Laser()
    {
        var caps = await new IppPrinterService().GetPrinterCapabilitiesAsync(Hp);

        Assert.True(caps.IsAvailable);
        Assert.Equal("HP Color LaserJet Managed MFP E87640", caps.ModelName);
        Assert.True(caps.SupportsColor && caps.SupportsDuplex && caps.SupportsManualFeed && caps.SupportsA3 && caps.SupportsA4 && caps.SupportsHighQuality);
        Assert.Equal(PrinterMethodType.Laser, caps.PrinterMethod);
        // Trays are expected in the order the device lists them.
        Assert.Equal(new[] { "auto", "tray-1", "by-pass-tray" }, caps.SupportedTrays);
    }

    [Fact]
    public async Task Ipp_MonoInkjet()
    {
        var caps = await new IppPrinterService().GetPrinterCapabilitiesAsync(Epson);

        Assert.True(caps.IsAvailable);
        Assert.False(caps.SupportsColor || caps.SupportsManualFeed || caps.SupportsA3 || caps.SupportsHighQuality);
        Assert.True(caps.SupportsDuplex);
        Assert.Equal(PrinterMethodType.Inkjet, caps.PrinterMethod);
        // The inkjet device reports three media sizes, and A3 is not among them.
        Assert.Equal(3, caps.SupportedMediaSizes.Count);
    }

    [Fact]
    public async Task Wsd_ScannerWithEscl()
    {
        // Passing false lets the eSCL probe run, which is why a base URI is expected.
        var meta = await new WsdDiscoveryService().GetMetadataAsync(Hp, false, null, null);

        Assert.True(meta.IsAvailable);
        Assert.Equal(("HP", "HP Color LaserJet Managed MFP E87640"), (meta.Manufacturer, meta.Model));
        Assert.Equal("3f1a6c2e-8b44-4d7e-9a51-0c2b7e640001", meta.DeviceUuid);
        Assert.Equal(("VEN_0103&DEV_069D", "CNB1K2L3M4"), (meta.HardwareId, meta.ScannerSerial));
        Assert.True(meta.EsclValidationAttempted && meta.HasScannerPageResponse && meta.SupportsEscl);
        Assert.Equal("http://127.0.0.21:80/eSCL", meta.EsclBaseUri);
    }

    [Fact]
    public async Task Wsd_NoScanner_AndSkippedEsclProbe()
    {
        var service = new WsdDiscoveryService();

        var epson = await service.GetMetadataAsync(Epson, false, "Epson", "ignored");
        // Passing true skips the eSCL probe, but the hardware id is still read.
        var skipped = await service.GetMetadataAsync(Hp, true, null, null);

        Assert.True(epson.IsAvailable);
        Assert.Equal(("EPSON", "WF-M5299 Series"), (epson.Manufacturer, epson.Model)); // the device's own words win
        Assert.Null(epson.HardwareId);
        Assert.Null(epson.ScannerSerial);
        Assert.True(epson.EsclValidationAttempted);
        Assert.False(epson.HasScannerPageResponse || epson.SupportsEscl);
        // The eSCL probe got a 404, and that status is kept in the debug text.
        Assert.Contains("404", epson.EsclProbeDebugText);
        Assert.False(skipped.EsclValidationAttempted || skipped.SupportsEscl);
        Assert.Equal("VEN_0103&DEV_069D", skipped.HardwareId);
    }

    [Fact]
    public async Task Wsd_MissingMetadataFieldsTakeTheCallersHints()
    {
        // This custom device has only a UUID in its WSD data, and disposing it at the end of the
        // test stops it.
        using var host = StartCustom("""
            {"devices":[{"name":"bare","address":"127.0.0.34","wsd":{"uuid":"0f8e1d2c-0000-4000-8000-000000000034"}}]}
            """);

        // The device reports no manufacturer or model, so the caller's hints fill them.
        var meta = await new WsdDiscoveryService().GetMetadataAsync("127.0.0.34", true, "Sindoh", "D330");

        Assert.True(meta.IsAvailable);
        Assert.Equal(("Sindoh", "D330", "0f8e1d2c-0000-4000-8000-000000000034"), (meta.Manufacturer, meta.Model, meta.DeviceUuid));
        Assert.Null(meta.HardwareId);
    }

    [Fact]
    public async Task QueryAsync_CombinesWsdAndIpp()
    {
        var snapshot = await new DeviceDiscoveryClient().QueryAsync(Hp);
        var inkjet = await new DeviceDiscoveryClient().QueryAsync(Epson);

        // WasCapabilitiesQueryAttempted shows that the IPP part ran as well as WSD.
        Assert.True(snapshot.IsReachable && snapshot.IsQuerySuccessful && snapshot.WasCapabilitiesQueryAttempted);
        Assert.Equal(("HP", "HP Color LaserJet Managed MFP E87640"), (snapshot.Manufacturer, snapshot.Model));
        Assert.Equal((true, true, true, true, "Laser"), (snapshot.SupportsColor, snapshot.SupportsDuplex, snapshot.SupportsManualFeed, snapshot.SupportsA3, snapshot.PrinterTechnology));
        // PrinterTechnology carries the IPP method as text.
        Assert.Equal((false, "Inkjet"), (inkjet.SupportsColor, inkjet.PrinterTechnology));
    }

    [Fact]
    public async Task NothingListening_IsNotAvailableWithinTheBudget()
    {
        var watch = Stopwatch.StartNew();
        // Both queries hit an address with no listener and together must finish within ten
        // seconds.
        var snapshot = await new DeviceDiscoveryClient().QueryAsync(Silent);
        var caps = await new IppPrinterService().GetPrinterCapabilitiesAsync(Silent);

        Assert.False(snapshot.IsReachable);
        // Capabilities that could not be queried stay null in the snapshot rather than false.
        Assert.Null(snapshot.SupportsColor);
        Assert.Null(snapshot.PrinterTechnology);
        Assert.False(caps.IsAvailable);
        Assert.Equal(PrinterMethodType.Unknown, caps.PrinterMethod);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"took {watch.Elapsed}");
    }

    [Fact]
    public async Task CallerCancellation_StopsBothQueries()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before either call starts.
        cts.Cancel();

        // IPP returns an unavailable result on cancellation, while WSD below lets the
        // OperationCanceledException through.
        var caps = await new IppPrinterService().GetPrinterCapabilitiesAsync(Hp, cts.Token);

        Assert.False(caps.IsAvailable);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new WsdDiscoveryService().GetMetadataAsync(Hp, false, null, null, cts.Token));
    }
}
