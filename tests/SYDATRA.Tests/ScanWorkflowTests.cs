using System.Collections.ObjectModel;
using System.Windows;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class ScanWorkflowTests : IClassFixture<ServerStandInFixture>
{
    /// <summary>
    /// ResolveTargetAddresses expands this last-part range to .21, .22 and .23, as the theory below
    /// shows, so a full scan should report exactly two printers.
    /// </summary>
    private const string Range = "127.0.0.21-23"; // HP, Epson and a silent address
    private readonly ServerStandInFixture _server;

    public ScanWorkflowTests(ServerStandInFixture server) => _server = server;

    /// <summary>The scan workflow as the program's factory builds it, applying the driver configuration.</summary>
    private ScanWorkflowService Workflow() => new(
        new PrinterSearchService(),
        new SnmpPrinterScanner(new SnmpDeviceClient()),
        new DeviceDiscoveryClient(),
        new PrinterEnrichmentService(new DriverSearchService(_server.CreateClient()), new IppPrinterService(), new WsdDiscoveryService(),
            (printer, db) => new PrinterConfigurationService().ApplyPrinterConfiguration(printer, db, null, false)));

    /// <summary>
    /// A timeout of "1" second keeps the probe of the silent address short. The callback locks the
    /// collection itself, so printers reported from several probes never change the
    /// ObservableCollection at the same time, and AddOrUpdatePrinter merges a rescanned device into
    /// its existing row.
    /// </summary>
    private static ScanWorkflowContext Context(ObservableCollection<PrinterInfo> printers, string target = Range, CancellationToken token = default) => new()
    {
        TargetText = target,
        TimeoutSecondsText = "1",
        CancellationToken = token,
        PrinterFound = printer => { lock (printers) new PrinterCollectionWorkflowService().AddOrUpdatePrinter(printers, printer); }
    };

    [Fact]
    public async Task DetailedScan_FindsBothStandInPrintersWithTheirDrivers()
    {
        var printers = new ObservableCollection<PrinterInfo>();

        // The result carries only counts and flags; the printers themselves arrive through the
        // context's PrinterFound callback.
        var result = await Workflow().ScanAndEnrichAsync(Context(printers));

        // Two are found and the scan is not cancelled, because the silent third address adds
        // nothing.
        Assert.Equal((2, false), (result.FoundCount, result.Cancelled));
        var hp = printers.Single(p => p.IP == Hp);
        var epson = printers.Single(p => p.IP == Epson);
        Assert.Equal(("HP", "HP Color LaserJet Managed MFP E87640"), (hp.Manufacturer, hp.Model));
        Assert.True(hp.SupportsColor && hp.SupportsDuplex && hp.SupportsScanner);
        Assert.Equal("HP Color LaserJet Pro E87640 PCL-6 (V4)", hp.StandardDriver?.InfDriverName);
        // This printer reports no color, yet a driver is still matched for it.
        Assert.False(epson.SupportsColor);
        Assert.NotNull(epson.StandardDriver);
    }

    [Fact]
    public async Task FastScan_TwiceKeepsOneRowPerDevice()
    {
        var printers = new ObservableCollection<PrinterInfo>();
        // The same workflow instance runs both scans, so anything it keeps between calls is
        // exercised too.
        var workflow = Workflow();

        await workflow.FastScanAndEnrichAsync(Context(printers));
        // Selecting a row before the rescan shows whether the merge keeps user state on the
        // existing row instead of replacing that row.
        printers[0].IsSelected = true;
        var second = await workflow.FastScanAndEnrichAsync(Context(printers));

        Assert.Equal(2, second.FoundCount);
        // Order sorts the addresses, so the check does not depend on which probe answers first.
        Assert.Equal(new[] { Hp, Epson }, printers.Select(p => p.IP).Order());
        // Exactly one selected row means the second scan updated the existing rows rather than
        // adding fresh, unselected ones.
        Assert.Single(printers, p => p.IsSelected);
        Assert.All(printers, p => Assert.NotNull(p.StandardDriver));
    }

    [Fact]
    public async Task Scan_CancelledOrGivenABadTarget()
    {
        // The token fires after 100 ms, long before a three-address scan with a one-second timeout
        // can finish. The workflow reports that through Cancelled instead of throwing.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var cancelled = await Workflow().ScanAndEnrichAsync(Context(new(), token: cts.Token));
        // The last part 300 is outside 0 to 255, so resolution fails before any probe, and the
        // error comes back in ErrorMessage.
        var refused = await Workflow().FastScanAndEnrichAsync(Context(new(), "127.0.0.300"));

        Assert.True(cancelled.Cancelled);
        Assert.StartsWith("IP 주소 형식이 올바르지 않습니다", refused.ErrorMessage);
    }

    /// <summary>
    /// Surrounding spaces are trimmed, and a range applies only to the last part. A reversed range,
    /// a three-part address and a host name resolve to nothing.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.21", new[] { "127.0.0.21" })]
    [InlineData(" 127.0.0.21-23 ", new[] { "127.0.0.21", "127.0.0.22", "127.0.0.23" })]
    [InlineData("127.0.0.21-20", new string[0])]
    [InlineData("127.0.0", new string[0])]
    [InlineData("printer.local", new string[0])]
    public void TargetText_SingleAddressOrRangeOfTheLastPart(string target, string[] expected)
    {
        var (addresses, error) = new PrinterSearchService().ResolveTargetAddresses(target);

        Assert.Equal(expected, addresses);
        // An error is returned exactly when no address resolves, and never alongside addresses.
        Assert.Equal(expected.Length == 0, error != null);
    }

    [Fact]
    public void Collection_OneDefaultAndTheChangedPrinterWins()
    {
        var collection = new PrinterCollectionWorkflowService();
        // The first row starts as the default, and the manual printer has the same address as the
        // second row.
        var printers = new ObservableCollection<PrinterInfo> { new(Hp) { IsDefaultPrinter = true }, new(Epson) };
        var manual = new PrinterInfo(Epson) { Model = "manual" };

        // Adding a printer whose address is already listed still leaves two rows. The row at that
        // address comes out selected.
        collection.AddExplicitPrinter(printers, manual);
        manual.IsDefaultPrinter = true;
        // The changed printer is now default, so every other row loses its default flag.
        collection.EnsureSingleDefaultPrinter(printers, manual);

        Assert.Equal(new[] { (Hp, false, false), (Epson, true, true) }, printers.Select(p => (p.IP, p.IsDefaultPrinter, p.IsSelected)));
        collection.EnsureSingleDefaultPrinter(printers, printers[0]); // not default: the existing default stays
        Assert.True(manual.IsDefaultPrinter);
    }

    [Fact]
    public void Rescan_TheSameDeviceKeepsTheDefault()
    {
        var collection = new PrinterCollectionWorkflowService();
        var printers = new ObservableCollection<PrinterInfo>();

        // Each pass asks HasOtherDefaultPrinter before configuring, so the configuration marks a
        // printer default only when no other row already holds the default.
        foreach (var ip in new[] { Hp, Epson, Hp, Epson }) // a scan, then a rescan, as the window applies each found printer
        {
            var printer = new PrinterInfo(ip) { IppQueried = true };
            new PrinterConfigurationService().ApplyPrinterConfiguration(printer, null, null, collection.HasOtherDefaultPrinter(printers, printer));
            collection.AddOrUpdatePrinter(printers, printer);
        }

        // On the rescan, the first device's own row must not count as another default; otherwise
        // it would lose the default to itself.
        Assert.Equal(new[] { (Hp, true), (Epson, false) }, printers.Select(p => (p.IP, p.IsDefaultPrinter)));
    }

    [Fact]
    public void Duplicate_GivesDistinctNamesAndOwnOptions()
    {
        // Duplicate naming and option copying go through the auto-install configuration service
        // built on PrinterConfigurationService.
        var duplicate = new DuplicatePrinterWorkflowService(new AutoInstallConfigService(new PrinterConfigurationService()));
        var source = new PrinterInfo(Hp) { Model = "E87640", IsSelected = true, IsDefaultPrinter = true };
        var printers = new List<PrinterInfo> { source };

        // The suffix number depends on the names already in the list, so adding the first copy
        // turns the next suffix from (2) into (3).
        var first = duplicate.Execute(source, printers).DuplicatedPrinter!;
        printers.Add(first);
        var second = duplicate.Execute(source, printers).DuplicatedPrinter!;
        // Changing the copy's options and then checking the source shows that the two do not share
        // one A4 options object.
        first.A4Options.InstallColor = true;

        Assert.Equal(("E87640 (2)", "E87640 (3)"), (first.PrinterName, second.PrinterName));
        // A copy never inherits selection or the default flag from its source.
        Assert.False(first.IsSelected || first.IsDefaultPrinter || source.A4Options.InstallColor);
        // A null source yields InvalidInput instead of an exception.
        Assert.Equal(DuplicatePrinterWorkflowStatus.InvalidInput, duplicate.Execute(null!, printers).Status);
    }

    [Fact]
    public async Task A3Option_RefusedWhereTheCatalogSaysNoA3AndAskedWhereUnknown()
    {
        var edit = new PrinterItemEditWorkflowService();
        var epson = new PrinterInfo(Epson) { Manufacturer = "Epson", Model = "WF-M5299" };
        // Configuring from the catalog answer gives this printer the catalog's A3 information.
        new PrinterConfigurationService().ApplyPrinterConfiguration(epson, await new DriverSearchService(_server.CreateClient()).SearchDriverAsync("Epson", "WF-M5299"), null, false);
        // This printer has no catalog entry, so the user must be asked. Its mono A4 option is set
        // so the test can see it carried over to A3.
        var unknown = new PrinterInfo(Silent) { Model = "X" };
        unknown.A4Options.InstallMono = true;
        var asked = 0;

        // The callback throws, so a BlockedByDb result proves the refusal happens without ever
        // asking the user.
        Assert.Equal(AddA3OptionWorkflowStatus.BlockedByDb, edit.AddA3Option(epson, (_, _, _, _) => throw new InvalidOperationException()).Status);
        // The first answer is No, which cancels; the second, Yes, succeeds, and asked ends at 2.
        Assert.Equal(AddA3OptionWorkflowStatus.Cancelled, edit.AddA3Option(unknown, (_, _, _, _) => { asked++; return MessageBoxResult.No; }).Status);
        Assert.Equal(AddA3OptionWorkflowStatus.Success, edit.AddA3Option(unknown, (_, _, _, _) => { asked++; return MessageBoxResult.Yes; }).Status);
        Assert.True(unknown.ForceShowA3Options && unknown.A3Options.InstallMono && asked == 2);
        // Removing the option clears both the forced display and the copied A3 setting.
        Assert.True(edit.RemoveA3Option(unknown));
        Assert.False(unknown.ForceShowA3Options || unknown.A3Options.InstallMono);
    }
}

/// <summary>
/// Runs alone: its test caps the thread pool, as a PC with few cores has it.
/// </summary>
[CollectionDefinition("Capped thread pool", DisableParallelization = true)]
public sealed class CappedThreadPoolCollection
{
}

/// <summary>
/// With DisableParallelization, no other test runs while the pool limits are changed.
/// </summary>
[Collection("Capped thread pool")]
public class ScanWorkflowRangeTests : IClassFixture<ServerStandInFixture>
{
    private readonly ServerStandInFixture _server;

    public ScanWorkflowRangeTests(ServerStandInFixture server) => _server = server;

    [Fact]
    public async Task DetailedScan_OfMoreSilentSnmpAddressesThanPoolThreadsFindsTheWsdPrinter()
    {
        // None answers SNMP on "public"; 127.0.0.72 answers WSD. The pool gets fewer threads than probes.
        var poolThreads = Math.Max(8, Environment.ProcessorCount);
        // This builds one silent device more than the pool has threads, each only on community
        // "private". For example, with 8 threads it makes nine devices, .73 to .81, and the range
        // .72-.81 covers them plus the discovery printer.
        var silent = Enumerable.Range(73, poolThreads + 1).Select(last => $$$"""{"name":"p{{{last}}}","address":"127.0.0.{{{last}}}","community":"private"}""");
        // The triple-dollar raw string leaves JSON braces literal and interpolates only inside
        // triple braces. The custom host is disposed at the end of the test.
        using var host = StartCustom($$$"""
            {"devices":[{"name":"D330","address":"127.0.0.72","community":"private","wsd":{"uuid":"0f8e1d2c-0000-4000-8000-000000000072","manufacturer":"Sindoh","model":"D330"}},{{{string.Join(",", silent)}}}]}
            """);
        var printers = new List<PrinterInfo>();
        var stalled = false;
        // The configuration callback does nothing, so only the identity that discovery supplies is
        // checked.
        var workflow = new ScanWorkflowService(new PrinterSearchService(), new SnmpPrinterScanner(new SnmpDeviceClient()), new DeviceDiscoveryClient(),
            new PrinterEnrichmentService(new DriverSearchService(_server.CreateClient()), new IppPrinterService(), new WsdDiscoveryService(), (_, _) => { }));
        // The current limits are saved here so that the finally block can restore them.
        ThreadPool.GetMinThreads(out var minWorkers, out var ports);
        ThreadPool.GetMaxThreads(out var maxWorkers, out var maxPorts);
        // SetMaxThreads returns false below the processor count or below the current minimum.
        // Math.Max keeps poolThreads at or above the processor count, and the assertion makes sure
        // both caps really applied.
        Assert.True(ThreadPool.SetMinThreads(Environment.ProcessorCount, ports) && ThreadPool.SetMaxThreads(poolThreads, maxPorts));
        try
        {
            var scan = workflow.ScanAndEnrichAsync(new ScanWorkflowContext { TargetText = $"127.0.0.72-{73 + poolThreads}", TimeoutSecondsText = "1", PrinterFound = p => { lock (printers) printers.Add(p); } });
            // Probes that block pool threads stall the capped pool: the cap is lifted then, and the test fails.
            new Thread(() => stalled = !SpinWait.SpinUntil(() => scan.IsCompleted, TimeSpan.FromSeconds(30)) && ThreadPool.SetMaxThreads(maxWorkers, maxPorts)).Start();
            // The watcher runs on its own thread rather than the pool, so a starved pool cannot
            // block it. Because of the &&, it lifts the cap and sets stalled only after the
            // 30-second wait runs out.
            await scan;
        }
        finally
        {
            // The maximum is restored before the minimum, so the saved minimum is never set above
            // the capped maximum.
            ThreadPool.SetMaxThreads(maxWorkers, maxPorts);
            ThreadPool.SetMinThreads(minWorkers, ports);
        }

        Assert.False(stalled);
        // Only the discovery printer is reported; every silent SNMP address is dropped.
        Assert.Equal(("Sindoh", "D330"), (printers.Single().Manufacturer, printers.Single().Model));
    }
}
