/*
 * Checks the workflow that creates a scan shortcut folder under a desktop path, and the install of
 * scanner profiles for scanned and hand-added printers. xUnit builds a new class instance per
 * test, so each test gets its own desktop folder under the temp path. The workflow and the test
 * share one HTTP client and one AuthenticationService, so logging in through _auth also authorizes
 * the workflow's profile installs. PrintSystemStandIn.Reset clears the recorded state first, so
 * State() holds only that test's shortcuts.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class ShortcutTests : IClassFixture<ServerStandInFixture>
{
    private readonly ServerStandInFixture _server;
    /// <summary>
    /// The fresh GUID in the folder name keeps files from different tests apart.
    /// </summary>
    private readonly string _desktop = Path.Combine(Path.GetTempPath(), $"desktop-{Guid.NewGuid():N}");
    private readonly AuthenticationService _auth;
    private readonly CreateShortcutWorkflowService _workflow;

    public ShortcutTests(ServerStandInFixture server)
    {
        _server = server;
        var http = server.CreateClient();
        _auth = new AuthenticationService(http, new CredentialsManager());
        // The desktop path is passed in, so everything the workflow writes lands under _desktop.
        _workflow = new CreateShortcutWorkflowService(new PowerShellService(), http, _auth, new WsdDiscoveryService(), _desktop);
    }

    /// <summary>
    /// This is the folder the workflow creates on the given desktop; the scan app and its profiles
    /// live under it.
    /// </summary>
    private string Folder => Path.Combine(_desktop, "프린터 및 스캔");

    [Fact]
    public async Task Shortcut_FolderAndScanLinkToNaps2()
    {
        PrintSystemStandIn.Reset();

        var result = await _workflow.ExecuteAsync();

        Assert.Equal(CreateShortcutWorkflowStatus.Success, result.Status);
        var shortcut = PrintSystemStandIn.State()["shortcuts"]![0]!;
        Assert.Equal((Path.Combine(Folder, "스캔.lnk"), Path.Combine(Folder, "Naps2", "NAPS2.Portable.exe")), ((string)shortcut["Path"]!, (string)shortcut["TargetPath"]!));
        Assert.True(File.Exists(Path.Combine(Folder, "스캔.lnk")));
    }

    [Fact]
    public async Task Naps2ForPrinters_OneProfilePerScannerKeptOnceAndReadBack()
    {
        PrintSystemStandIn.Reset();
        var catalog = new DriverSearchService(_server.CreateClient());
        var enrichment = new PrinterEnrichmentService(catalog, new IppPrinterService(), new WsdDiscoveryService(),
            (printer, db) => new PrinterConfigurationService().ApplyPrinterConfiguration(printer, db, null, false));
        var hp = new PrinterInfo(Hp) { Manufacturer = "HP", Model = "HP Color LaserJet Managed MFP E87640" };
        var epson = new PrinterInfo(Epson) { Manufacturer = "EPSON", Model = "WF-M5299 Series" };
        // Enrichment runs first, as it would after a scan, so both printers carry the catalog data
        // that the install reads.
        await enrichment.EnrichPrintersInfoAsync([hp, epson], default);

        // Before any login, the install is refused as Unauthorized.
        var refused = await _workflow.ExecuteNaps2InstallForPrintersAsync([hp, epson]);
        await _auth.LoginAsync("20261214", "sydatra-1234", remember: false);
        Directory.CreateDirectory(Path.Combine(Folder, "Naps2", "data"));
        // An existing profiles file already holds a profile for another address, which the install
        // must keep.
        File.WriteAllText(Path.Combine(Folder, "Naps2", "data", "profiles.xml"),
            "<ArrayOfScanProfile><ScanProfile><DisplayName>Other</DisplayName><Device><ID>escl-ip:127.0.0.50</ID></Device></ScanProfile></ArrayOfScanProfile>");
        // The second printer fails because it does not support eSCL scanning, so one of the two
        // succeeds.
        var first = await _workflow.ExecuteNaps2InstallForPrintersAsync([hp, epson]);
        var second = await _workflow.ExecuteNaps2InstallForPrinterAsync(hp);
        // The collector reads the profiles file through the File.ReadAllText delegate it is given.
        var collected = await new Naps2ProfileScannerCollector(_desktop, File.ReadAllText).CollectProfileIpAddressesAsync();

        Assert.Equal(CreateShortcutWorkflowStatus.Unauthorized, refused.Status);
        Assert.Equal((2, 1, 1), (first.TargetPrinterCount, first.SuccessCount, first.FailureCount));
        Assert.Contains("127.0.0.22 WF-M5299 Series: eSCL 스캔을 지원하지 않는 장치입니다.", first.Details);
        Assert.Equal((CreateShortcutWorkflowStatus.Success, 1), (second.Status, second.SuccessCount));
        // Both the foreign profile and the new one are present, each once.
        Assert.Equal(new[] { "127.0.0.21", "127.0.0.50" }, collected.Order());
        Assert.Single(Naps2ProfileScannerCollector.ParseProfileSnapshot(Path.Combine(Folder, "Naps2", "data", "profiles.xml")).MatchTexts, t => t == "HP Color LaserJet Managed MFP E87640 (127.0.0.21)");
    }

    [Fact]
    public async Task Naps2ForAPrinterAddedByHand_ProbesItsEsclBaseFirst()
    {
        PrintSystemStandIn.Reset();
        await _auth.LoginAsync("20261214", "sydatra-1234", remember: false);
        // The printer is added by hand through the install chain's validation with quick timings,
        // so it gets its eSCL base URI from probing rather than from a scan.
        var added = (await new ManualAddPrinterWorkflowService(new InstallChain(_server).Validation).ExecuteAsync(System.Net.IPAddress.Parse(Hp),
            (printer, db) => new PrinterConfigurationService().ApplyPrinterConfiguration(printer, db, null, false), timingOptions: InstallChain.Quick)).PrinterInfo!;

        var result = await _workflow.ExecuteNaps2InstallForPrinterAsync(added);

        Assert.Equal((CreateShortcutWorkflowStatus.Success, 1), (result.Status, result.SuccessCount));
        // The written profile connects through the probed base URI.
        Assert.Contains($"<ConnectionUri>{added.EsclBaseUri}</ConnectionUri>", File.ReadAllText(Path.Combine(Folder, "Naps2", "data", "profiles.xml")));
        Assert.StartsWith("http://127.0.0.21", added.EsclBaseUri);
    }
}
