/*
 * Drives the installed-printer list, deletion and spooler reset through PowerShellService and
 * WindowsPrinterService. PrintSystemStandIn is seeded from JSON with queues, ports, drivers and
 * spooler state, and is read back afterwards to see what remains. ThreeQueues has two managed
 * queues on SYDATRA_ ports that share one driver, plus an unmanaged queue on a system port. The
 * Devices collection matters because this print-system state is global, and each test resets it
 * before use.
 */
using SYDATRA.Services;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class PrintSystemTests
{
    private const string ThreeQueues = """
        {
          "printers": [
            { "Name": "HP 컬러", "DriverName": "HP Universal", "PortName": "SYDATRA_127.0.0.21", "Default": true, "Shared": false },
            { "Name": "Epson 흑백", "DriverName": "HP Universal", "PortName": "SYDATRA_127.0.0.22", "Default": false, "Shared": true },
            { "Name": "PDF", "DriverName": "Microsoft Print To PDF", "PortName": "PORTPROMPT:", "Default": false, "Shared": false }
          ],
          "ports": [
            { "Name": "SYDATRA_127.0.0.21", "PrinterHostAddress": "127.0.0.21" },
            { "Name": "SYDATRA_127.0.0.22", "PrinterHostAddress": "127.0.0.22" },
            { "Name": "PORTPROMPT:", "PrinterHostAddress": "" }
          ],
          "drivers": [ { "Name": "HP Universal" }, { "Name": "Microsoft Print To PDF" } ]
        }
        """;

    /// <summary>
    /// Each workflow gets its own receipt folder, so removal bookkeeping from one test cannot leak
    /// into another.
    /// </summary>
    private static InstalledPrinterWorkflowService Workflow()
    {
        var powerShell = new PowerShellService();
        var windows = new WindowsPrinterService(powerShell);
        return new InstalledPrinterWorkflowService(windows, new PrinterRemovalService(powerShell, windows, new ManagedQueueReceiptStore(Path.Combine(Path.GetTempPath(), $"receipts-{Guid.NewGuid():N}"))));
    }

    [Fact]
    public async Task InstalledList_ShowsEveryQueueWithItsAddress()
    {
        PrintSystemStandIn.Reset(ThreeQueues);

        var rows = await Workflow().LoadInstalledPrintersAsync();

        // The IP comes from the port's PrinterHostAddress; the unmanaged port has none, which
        // gives an empty string.
        Assert.Equal(new[] { ("HP 컬러", "127.0.0.21", true), ("Epson 흑백", "127.0.0.22", false), ("PDF", "", false) },
            rows.Select(r => (r.PrinterName, r.IP, r.IsDefaultPrinter)));
        Assert.Equal("HP Universal", rows[0].Model);
    }

    [Fact]
    public async Task Delete_RemovesQueuesWithTheirPortsAndTheUnusedDriver()
    {
        PrintSystemStandIn.Reset(ThreeQueues);
        var workflow = Workflow();
        var rows = await workflow.LoadInstalledPrintersAsync();
        var progress = new List<int>();

        // Deleting both queues that use the shared driver frees it for removal along with their
        // managed ports, and the last progress report is 100.
        Assert.True(await workflow.DeleteInstalledPrintersAsync(rows.Take(2), deleteDriver: true, (percent, _) => progress.Add(percent)));

        Assert.Equal(new[] { "PDF" }, PrintSystemStandIn.Names("printers"));
        Assert.Equal(new[] { "PORTPROMPT:" }, PrintSystemStandIn.Names("ports"));
        Assert.Equal(new[] { "Microsoft Print To PDF" }, PrintSystemStandIn.Names("drivers"));
        Assert.Equal(100, progress[^1]);
        // The earlier rows name queues that no longer exist, so this call reports false.
        Assert.False(await workflow.DeleteInstalledPrintersAsync(rows.Take(1), deleteDriver: false)); // already gone
    }

    [Fact]
    public async Task Removal_KeepsASharedPortAUsedDriverAndUnmanagedPorts()
    {
        // The replacement moves the second queue onto the first queue's port, so both managed
        // queues now share one port.
        PrintSystemStandIn.Reset(ThreeQueues.Replace("SYDATRA_127.0.0.22\", \"Default\"", "SYDATRA_127.0.0.21\", \"Default\""));
        var workflow = Workflow();
        var rows = await workflow.LoadInstalledPrintersAsync();

        Assert.True(await workflow.DeleteInstalledPrintersAsync([rows[0], rows[2]], deleteDriver: true));

        Assert.Equal(new[] { "Epson 흑백" }, PrintSystemStandIn.Names("printers"));
        // Port .21 stays because the surviving queue still uses it, port .22 belonged to no
        // deleted queue, and PORTPROMPT: is not a SYDATRA_ port. The PDF driver goes once its only
        // queue is removed, while the shared driver stays.
        Assert.Equal(new[] { "SYDATRA_127.0.0.21", "SYDATRA_127.0.0.22", "PORTPROMPT:" }, PrintSystemStandIn.Names("ports"));
        Assert.Equal(new[] { "HP Universal" }, PrintSystemStandIn.Names("drivers"));
    }

    [Fact]
    public async Task SpoolerReset_RestartsTheSpoolerAndClearsItsJobs()
    {
        PrintSystemStandIn.Reset("""{ "spooler": { "Status": "Running", "Restarts": 0 }, "spoolJobs": [ "00012.SPL" ] }""");

        Assert.True(await new PowerShellService().ResetSpoolerAsync());

        var state = PrintSystemStandIn.State();
        // After the reset the spooler is running again, its restart count has gone from 0 to 1,
        // and the queued spool file is gone.
        Assert.Equal(("Running", 1, 0), ((string)state["spooler"]!["Status"]!, (int)state["spooler"]!["Restarts"]!, state["spoolJobs"]!.AsArray().Count));
    }
}
