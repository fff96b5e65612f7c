/*
 * End-to-end install tests that run PrinterInstallCoordinator and its parts over an InstallChain,
 * then read the result back from PrintSystemStandIn and the server fixture's recorded reports. The
 * main test installs three selections, repeats two of them to see how existing queue names are
 * numbered, and finally deletes one queue to check that its receipt is marked removed. The other
 * tests isolate option-to-queue expansion in InstallPreparationService, the INF choice order of
 * DriverInfSelectionService, and download failures in DriverAcquisitionService. The Devices
 * collection keeps these from running alongside other classes that use the same device fixture and
 * the global print-system state.
 */
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class InstallChainTests : IClassFixture<ServerStandInFixture>
{
    private const string HpModel = "HP Color LaserJet Managed MFP E87640";
    private readonly ServerStandInFixture _server;

    public InstallChainTests(ServerStandInFixture server) => _server = server;

    /// <summary>
    /// Two selections name models the catalog knows; the third has a model with no installable
    /// driver, so every run has exactly one failed item.
    /// </summary>
    private static List<PrinterInfo> Selected() =>
    [
        new(Hp) { Manufacturer = "HP", Model = HpModel },
        new(Epson) { Manufacturer = "EPSON", Model = "WF-M5299 Series" },
        new("127.0.0.23") { Manufacturer = "Canon", Model = "iR-ADV C3530", InstallMono = true }
    ];

    /// <summary>
    /// Configuration is applied with isAnyDefaultExist false, and the result callback records
    /// "ok/failed" counts so the test can check it fired exactly once.
    /// </summary>
    private static InstallWorkflowCallbacks Callbacks(InstallChain chain, List<string>? shown = null) => new()
    {
        ApplyPrinterConfiguration = (printer, db, config) => chain.Configuration.ApplyPrinterConfiguration(printer, db, config, false),
        ShowInstallationResult = (ok, failed, failures, _, _, _, _, _, _, _, _, _, _) => shown?.Add($"{ok}/{failed}")
    };

    [Fact]
    public async Task Install_LeavesDriversPortsQueuesScannerAndReceiptsAndReportsTheUnknownModel()
    {
        // PrintSystemStandIn keeps its state between tests, so it is cleared before installing.
        PrintSystemStandIn.Reset();
        var chain = new InstallChain(_server);
        var shown = new List<string>();

        var result = await chain.Coordinator.ExecuteAsync(Selected(), Callbacks(chain, shown));

        // The first model gets four queues (mono and colour, each simplex and duplex) and the
        // second only its two mono queues; the concatenation order is the expected install order.
        var hpQueues = new[] { "흑백", "흑백 양면", "컬러", "컬러 양면" }.Select(s => $"SYDATRA_{HpModel} {s}");
        var epsonQueues = new[] { "흑백", "흑백 양면" }.Select(s => $"SYDATRA_WF-M5299 Series {s}");
        Assert.Equal(hpQueues.Concat(epsonQueues), PrintSystemStandIn.Names("printers"));
        // Only the two resolved devices get managed ports; the failed third selection leaves no
        // port, queue or driver behind.
        Assert.Equal(new[] { "SYDATRA_127.0.0.21", "SYDATRA_127.0.0.22" }, PrintSystemStandIn.Names("ports"));
        Assert.Equal(new[] { "HP Color LaserJet Pro E87640 PCL-6 (V4)", "EPSON WF-M5299 Series" }, PrintSystemStandIn.Names("drivers"));
        var state = PrintSystemStandIn.State();
        // The colour duplex queue is stored with colour on, long-edge duplexing and A4 paper.
        var colourDuplex = state["printers"]!.AsArray().Single(p => (string)p!["Name"]! == $"SYDATRA_{HpModel} 컬러 양면")!;
        Assert.Equal((true, "TwoSidedLongEdge", "A4"), ((bool)colourDuplex["Configuration"]!["Color"]!, (string)colourDuplex["Configuration"]!["DuplexingMode"]!, (string)colourDuplex["Configuration"]!["PaperSize"]!));
        Assert.Equal("HP Color LaserJet Pro MFP E87640 Scan", (string)state["scanners"]![0]!["FriendlyName"]!);
        // Every created queue must have a receipt that passes verification, looked up by the id
        // derived from the queue name.
        Assert.All(PrintSystemStandIn.Names("printers"), name => Assert.True(chain.Receipts.TryLoadVerified(PrinterInstallService.QueueInstanceIdOf(name), out _)));

        // Six printer queues plus one scanner come from the first two selections; the third is the
        // only failed item.
        Assert.Equal((6, 1), (result.PrinterSuccessCount, result.ScannerSuccessCount));
        Assert.Equal("127.0.0.23 Canon iR-ADV C3530: 설치 가능한 드라이버가 없습니다.", Assert.Single(result.FailedItems));
        Assert.Equal(new[] { "6/1" }, shown);
        // The failure is also sent to the server as an error report that names the model.
        Assert.Contains(_server.Server.ErrorReports, report => report.ToJsonString().Contains("iR-ADV C3530"));

        // Installing the same two printers again does not replace anything: the existing names get
        // a " (2)" suffix, which doubles the queue count to twelve.
        var again = await chain.Coordinator.ExecuteAsync(Selected().Take(2).ToList(), Callbacks(chain));

        Assert.Equal(6, again.PrinterSuccessCount);
        Assert.Contains($"SYDATRA_{HpModel} 흑백 (2)", PrintSystemStandIn.Names("printers"));
        Assert.Equal(12, PrintSystemStandIn.Names("printers").Length);

        // Removal goes through the same receipt store, so a deleted queue's receipt is updated
        // rather than lost.
        var installed = new InstalledPrinterWorkflowService(chain.Windows, new PrinterRemovalService(chain.PowerShell, chain.Windows, chain.Receipts));
        var first = (await installed.LoadInstalledPrintersAsync())[0];
        Assert.True(await installed.DeleteInstalledPrintersAsync([first], deleteDriver: false));
        // With deleteDriver false only the queue goes, and its receipt then reads state Removed.
        Assert.True(chain.Receipts.TryLoadVerified(PrinterInstallService.QueueInstanceIdOf(first.PrinterName), out var receipt) && receipt.State == "Removed");
    }

    [Fact]
    public async Task InstallItems_FollowTheOptions()
    {
        PrintSystemStandIn.Reset();
        var chain = new InstallChain(_server);
        // This validation has no search service, so it does not probe the device and preparation
        // works from the configured PrinterInfo objects alone.
        var preparation = new InstallPreparationService(new PrinterValidationService(null, chain.Catalog), chain.Catalog, chain.Windows, chain.AutoInstallConfig);
        var epson = new PrinterInfo(Epson) { Manufacturer = "EPSON", Model = "WF-M5299 Series" };
        // The printer is first configured from a catalog result so its driver slots are filled
        // before the options below replace the defaults.
        chain.Configuration.ApplyPrinterConfiguration(epson, await chain.Catalog.SearchDriverAsync("EPSON", "WF-M5299 Series"), null, false);
        epson.PrinterName = "SYDATRA_Lobby";
        // IncludeIpInName puts the device address in parentheses after the custom name, as the
        // expected item names show.
        epson.IncludeIpInName = true;
        // A4 asks for mono duplex on the short edge and a mono rear-tray queue that is the
        // default, both on the compatibility package; A3 asks for mono simplex and colour simplex,
        // but only the mono A3 item is expected, on the standard package.
        epson.A4Options = new PaperSizeOptions { InstallMono = true, MonoDuplex = true, MonoRearTray = true, MonoDefault = DefaultOption.RearTray, UseMonoCompatibility = true, IsLongEdge = false };
        epson.A3Options = new PaperSizeOptions { InstallMono = true, MonoSimplex = true, InstallColor = true, ColorSimplex = true };
        var none = new PrinterInfo(Hp) { Manufacturer = "HP", Model = HpModel };
        chain.Configuration.ApplyPrinterConfiguration(none, await chain.Catalog.SearchDriverAsync("HP", HpModel), null, false);
        // Mono and colour are switched on at printer level, but the empty PaperSizeOptions selects
        // no queue, so this printer yields the "no options selected" failure and no items.
        none.InstallMono = none.InstallColor = true;
        none.A4Options = new PaperSizeOptions();

        var result = await preparation.PrepareAsync([epson, none], _ => Task.CompletedTask, (_, _, _) => { }, false);

        var items = result.AllInstallItems[epson];
        // The rear-tray item is the only default and uses ManualFeed; IsLongEdge false makes the
        // duplex item TwoSidedShortEdge.
        Assert.Equal(new[]
        {
            ("SYDATRA_Lobby (127.0.0.22) 흑백 양면", "TwoSidedShortEdge", (string?)null, "A4", false, "epson_wfm5298.zip"),
            ("SYDATRA_Lobby (127.0.0.22) 흑백 후면급지", "OneSided", "ManualFeed", "A4", true, "epson_wfm5298.zip"),
            ("SYDATRA_Lobby (127.0.0.22) A3 흑백", "OneSided", null, "A3", false, "epson_wfm5299.zip")
        }, items.Select(i => (i.PrinterName, i.DuplexMode, i.InputTray, i.PaperSize, i.IsDefault, i.Driver!.FileName)));
        Assert.Equal($"{Hp} HP {HpModel}: 설치할 프린터 옵션이 선택되지 않았습니다.", Assert.Single(result.FailedItems));
    }

    [Fact]
    public async Task InfChoice_ServerPathThenModelNameThenNothing()
    {
        // The temporary folder is laid out like a driver package: the printer INF under x64 and a
        // scanner INF at the root.
        var folder = Path.Combine(Path.GetTempPath(), $"inf-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(folder, "x64"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "TestData", "hp_printer.inf"), Path.Combine(folder, "x64", "hp.inf"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "TestData", "epson_scanner.inf"), Path.Combine(folder, "scan.inf"));
        var selection = new DriverInfSelectionService();

        // The server's relative INF path wins even though the model text is only a fragment, and
        // the name from the database is returned as the driver name.
        var byPath = await selection.FindDriverInfAsync(folder, "E87640", targetInfPath: "x64/hp.inf", systemNameFromDb: "HP Color LaserJet Managed MFP E87640 PCL-6");
        // Without a path hint the INF files are searched by model name, and the desired role
        // selects the fax entry.
        var byModel = await selection.FindDriverInfAsync(folder, "HP Color LaserJet Managed MFP E87640 Fax", desiredRole: DriverRole.Fax);
        var scanner = await selection.FindDriverInfAsync(folder, "EPSON WF-M5299 스캐너", targetInfFile: "scan.inf", desiredRole: DriverRole.Scanner);
        // No match returns a pair of empty strings, not null.
        var missing = await selection.FindDriverInfAsync(folder, "Unknown model");

        Assert.Equal((Path.Combine(folder, "x64", "hp.inf"), "HP Color LaserJet Managed MFP E87640 PCL-6"), byPath);
        Assert.Equal("HP Color LaserJet Managed MFP E87640 Fax", byModel.Item2);
        Assert.Equal((Path.Combine(folder, "scan.inf"), "EPSON WF-M5299 스캐너"), scanner);
        Assert.Equal((string.Empty, string.Empty), missing);
    }

    [Fact]
    public async Task DriverDownload_MissingPackageOrWrongDigestFails()
    {
        var chain = new InstallChain(_server);
        var printer = new PrinterInfo(Hp) { Manufacturer = "HP", StandardDriver = new DriverSearchResult { FileName = "missing.zip" } };
        // A file session is opened before the downloads and cleaned up after them.
        chain.Acquisition.BeginDriverFileSession();

        var missing = await chain.Acquisition.DownloadAndExtractDriverAsync(chain.DriverBaseUrl, printer);
        // The override names an existing package but gives an ArchiveSha256 it does not match, so
        // extraction stops with a verification failure.
        var tampered = await chain.Acquisition.DownloadAndExtractDriverAsync(chain.DriverBaseUrl, printer, driverOverride: new DriverSearchResult { FileName = "hp_clj_e87640_scan.zip", ArchiveSha256 = new string('0', 64) });
        // Asking for a scanner driver that this printer does not have fails as well.
        var none = await chain.Acquisition.DownloadAndExtractDriverAsync(chain.DriverBaseUrl, printer, isScanner: true);
        await chain.Acquisition.CleanupDriverFileSessionAsync();

        Assert.Equal("드라이버 다운로드 실패 (404): missing.zip", missing.ErrorMessage);
        Assert.StartsWith("드라이버 파일 검증 실패", tampered.ErrorMessage);
        Assert.False(none.Success || missing.Success || tampered.Success);
    }
}
