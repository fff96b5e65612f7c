/*
 * Tests the auto-install path end to end. Each test resets the print-system state, writes a config
 * JSON into a fresh temp folder and runs AutoInstallWorkflowService on that folder, recording
 * which mode callback fires and with which config. The recorded printer lists then go to the
 * semi-auto or full-auto service. The checks cover validated addresses, options, installed queue
 * names and exit codes. A config's auth block is computed from the collector's snapshot of the
 * state at writing time, so changing that state before the run must make authentication fail.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, which the static PrintSystemStandIn state
/// reset at the start of each test relies on.
/// </summary>
[Collection("Devices")]
public class AutoInstallTests : IClassFixture<ServerStandInFixture>
{
    private const string HpModel = "HP Color LaserJet Managed MFP E87640";
    private readonly ServerStandInFixture _server;

    public AutoInstallTests(ServerStandInFixture server) => _server = server;

    /// <summary>The auto-install services wired as the program wires them, over the install chain.</summary>
    private sealed class Setup
    {
        /// <summary>
        /// The collector feeds both the auth block that WriteConfig writes and the load service
        /// inside the workflow, so one Setup serves both the writing and the checking in a test.
        /// </summary>
        public Setup(ServerStandInFixture server)
        {
            Chain = new InstallChain(server);
            Collector = new InstalledBackupConfigCollector(Chain.Windows, Chain.PowerShell, new SnmpPrinterScanner(new SnmpDeviceClient()), "PC-01");
            Workflow = new AutoInstallWorkflowService(new AutoInstallConfigLoadService(new JsonMatchCodeService(), Collector));
            SemiAuto = new SemiAutoInstallPreparationService(Chain.Validation, Chain.Catalog);
            FullAuto = new FullAutoInstallService(SemiAuto, Chain.Coordinator);
        }

        public InstallChain Chain { get; }
        public InstalledBackupConfigCollector Collector { get; }
        public AutoInstallWorkflowService Workflow { get; }
        public SemiAutoInstallPreparationService SemiAuto { get; }
        public FullAutoInstallService FullAuto { get; }

        public void Apply(PrinterInfo printer, DbDriverSearchResult? db, SimplePrinterConfig config) =>
            Chain.Configuration.ApplyPrinterConfiguration(printer, db, config, false);
    }

    /// <summary>A config of the two stand-in printers (and an address where no device answers), tied to this PC's state now.</summary>
    private static async Task<string> WriteConfig(Setup setup, AutoInstallMode mode, bool withSilent = false, bool withAuth = true)
    {
        // The first printer's name carries the port-style prefix, which the semi-auto test expects
        // to see stripped. The second printer gives no Ip, so its address can only come from its
        // port name through the extractor passed to the preparation.
        var printers = new List<SimplePrinterConfig>
        {
            new() { Ip = Hp, Manufacturer = "HP", Model = HpModel, Name = "SYDATRA_사무실", Common = new() { PortName = "SYDATRA_127.0.0.21" },
                    A4 = new() { Black = true, BlackSimplex = true, Color = true, ColorDuplex = true, IsLongEdge = true } },
            new() { Manufacturer = "EPSON", Model = "WF-M5299 Series", Common = new() { PortName = "SYDATRA_127.0.0.22" }, A4 = new() { Black = true, BlackDuplex = true } }
        };
        if (withSilent)
        {
            // Added only when asked, so that one configured printer sits where no device answers
            // and must end up as a mismatch rather than a validated printer.
            printers.Add(new() { Ip = Silent, Manufacturer = "HP", Model = HpModel, Common = new() { PortName = "SYDATRA_127.0.0.99" }, A4 = new() { Black = true, BlackSimplex = true } });
        }

        var config = new SimpleAutoInstallConfig
        {
            Mode = mode,
            Printers = printers,
            Auth = withAuth ? new JsonMatchCodeService().CreateAuthInfo(await setup.Collector.CollectAsync()) : null
        };
        // A GUID-named subfolder keeps each config apart, so the temp folder itself never holds a
        // config file.
        var folder = Path.Combine(Path.GetTempPath(), $"program-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, SimpleAutoInstallConfig.FileName), config.ToJson());
        return folder;
    }

    private static async Task<(AutoInstallWorkflowResult Result, List<SimpleAutoInstallConfig> SemiAuto, List<SimpleAutoInstallConfig> FullAuto, bool Reset)> Run(
        Setup setup, string folder, bool spoolerFix = false, bool unattended = false)
    {
        var semi = new List<SimpleAutoInstallConfig>();
        var full = new List<SimpleAutoInstallConfig>();
        var reset = false;
        // The first callback sets reset to true (the spooler reset path), and the second does
        // nothing. The last two collect the config handed to the semi-auto and full-auto paths, so
        // the counts show which path ran.
        var result = await setup.Workflow.ExecuteAsync(spoolerFix, unattended, folder,
            () => { reset = true; return Task.FromResult(true); },
            () => Task.CompletedTask,
            config => { semi.Add(config); return Task.CompletedTask; },
            config => { full.Add(config); return Task.CompletedTask; });
        return (result, semi, full, reset);
    }

    [Fact]
    public async Task SemiAuto_ValidatesBothPrintersAndAppliesTheirOptions()
    {
        PrintSystemStandIn.Reset();
        var setup = new Setup(_server);
        var folder = await WriteConfig(setup, AutoInstallMode.SemiAuto, withSilent: true);

        var (result, semiAuto, fullAuto, _) = await Run(setup, folder);
        // The semi-auto config is prepared the way the program would: addresses are pulled from
        // port names by ExtractIpAddress and options are applied through setup.Apply.
        // InstallChain.Quick is passed as the timing options.
        var prepared = await setup.SemiAuto.PrepareValidatedPrintersAsync(semiAuto.Single().Printers, SydatraManagedPortHelper.ExtractIpAddress, (_, _) => { }, setup.Apply, timingOptions: InstallChain.Quick);

        Assert.Equal((AutoInstallWorkflowAction.SemiAuto, 0), (result.Action, fullAuto.Count));
        Assert.Equal(new[] { Hp, Epson }, prepared.ValidatedPrinters.Select(p => p.IP));
        var hp = prepared.ValidatedPrinters[0];
        // The configured name had its prefix up to and including the underscore removed.
        Assert.Equal("사무실", hp.PrinterName);
        // The config set Color and ColorDuplex but not a colour simplex flag, so ColorSimplex must
        // stay false while ColorDuplex becomes true.
        Assert.True(hp.A4Options.InstallColor && hp.A4Options.ColorDuplex && !hp.A4Options.ColorSimplex && hp.StandardDriver != null);
        Assert.True(prepared.ValidatedPrinters[1].A4Options.MonoDuplex);
        // The printer at the Silent address does not answer, so it is the single mismatch instead
        // of a validated printer.
        Assert.Equal(Silent, Assert.Single(prepared.Mismatches).IpAddress);
    }

    [Fact]
    public async Task FullAuto_InstallsTheConfigsQueues()
    {
        PrintSystemStandIn.Reset();
        var setup = new Setup(_server);
        var folder = await WriteConfig(setup, AutoInstallMode.FullAuto);

        var (result, _, fullAuto, _) = await Run(setup, folder);
        var installed = await setup.FullAuto.ExecuteAsync(fullAuto.Single().Printers, (_, _) => { }, setup.Apply, (_, _) => { }, timingOptions: InstallChain.Quick);

        Assert.Equal(AutoInstallWorkflowAction.FullAuto, result.Action);
        // Two printers are prepared but three queues result: the first has BlackSimplex and
        // ColorDuplex, giving one mono and one colour duplex queue, and the second has
        // BlackDuplex, giving one queue (2 + 1 = 3).
        Assert.Equal((2, 3, UnattendedExitCode.Success), (installed.PreparedCount, installed.PrinterSuccessCount, installed.ExitCode));
        Assert.Equal(new[] { "SYDATRA_사무실 흑백", "SYDATRA_사무실 컬러 양면", "SYDATRA_EPSON WF-M5299 Series 흑백 양면" }, PrintSystemStandIn.Names("printers"));
    }

    [Fact]
    public async Task FullAuto_ConfigAskingForNaps2MarksItsPrintersThatScan()
    {
        PrintSystemStandIn.Reset();
        var setup = new Setup(_server);
        var configs = new List<SimplePrinterConfig>
        {
            new() { Ip = Hp, Manufacturer = "HP", Model = HpModel, Common = new() { InstallScanner = true }, A4 = new() { Black = true, BlackSimplex = true } },
            new() { Ip = Epson, Manufacturer = "EPSON", Model = "WF-M5299 Series", Common = new(), A4 = new() { Black = true, BlackSimplex = true } }
        };
        IReadOnlyList<PrinterInfo> prepared = [];

        // The prepared list is captured through the callback instead of the result, since the
        // scanner flag is only visible on the PrinterInfo objects.
        await setup.FullAuto.ExecuteAsync(configs, (_, _) => { }, setup.Apply, (_, _) => { }, printers => prepared = printers, InstallChain.Quick, installNaps2Requested: true);

        // With installNaps2Requested true, only the printer whose config sets InstallScanner gets
        // InstallNaps2.
        Assert.Equal(new[] { (Hp, true), (Epson, false) }, prepared.Select(p => (p.IP, p.InstallNaps2)));
    }

    [Fact]
    public async Task Refusal_ChangedPcMissingAuthOrBrokenFileInstallsNothing()
    {
        PrintSystemStandIn.Reset();
        var setup = new Setup(_server);
        // Written before the reset below, so its auth records the earlier state and no longer
        // matches once the state holds only the Other printer.
        var changed = await WriteConfig(setup, AutoInstallMode.FullAuto);
        PrintSystemStandIn.Reset("""{ "printers": [ { "Name": "Other", "DriverName": "D", "PortName": "P" } ], "ports": [ { "Name": "P", "PrinterHostAddress": "127.0.0.21" } ] }""");
        var withoutAuth = await WriteConfig(setup, AutoInstallMode.FullAuto, withAuth: false);
        var broken = Path.Combine(Path.GetTempPath(), $"program-{Guid.NewGuid():N}");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, SimpleAutoInstallConfig.FileName), "{ not json");

        // The changed-PC case runs unattended, so refusal is also checked on the path that would
        // otherwise install a config at once.
        var results = new[] { await Run(setup, changed, unattended: true), await Run(setup, withoutAuth), await Run(setup, broken) };

        Assert.All(results, run => Assert.Equal((AutoInstallWorkflowAction.None, 0, 0, UnattendedExitCode.ConfigurationOrAuthenticationError), (run.Result.Action, run.SemiAuto.Count, run.FullAuto.Count, run.Result.ExitCode)));
        Assert.Equal("자동 설치 인증 실패: 프린터 구성 지문이 일치하지 않습니다.", results[0].Result.ErrorMessage);
        Assert.Equal("자동 설치 인증 실패: auth 정보가 없습니다.", results[1].Result.ErrorMessage);
        Assert.StartsWith("설정 파일 형식이 올바르지 않습니다", results[2].Result.ErrorMessage);
        // The print system still holds only the printer set up by the reset, which shows no
        // refusal installed anything.
        Assert.Equal(new[] { "Other" }, PrintSystemStandIn.Names("printers"));
    }

    [Fact]
    public async Task ModeDecision_SpoolerFixUnattendedAndNoConfig()
    {
        PrintSystemStandIn.Reset();
        var setup = new Setup(_server);
        var semiAutoFolder = await WriteConfig(setup, AutoInstallMode.SemiAuto);
        // The temp root itself holds no config file, because WriteConfig always writes into its
        // own subfolder.
        var empty = Path.GetTempPath();

        // A spooler fix wins over the semi-auto config in the folder: the reset callback fires and
        // neither config callback does.
        var spooler = await Run(setup, semiAutoFolder, spoolerFix: true);
        var unattended = await Run(setup, semiAutoFolder, unattended: true);
        var nothing = await Run(setup, empty);
        var nothingUnattended = await Run(setup, empty, unattended: true);

        Assert.Equal((AutoInstallWorkflowAction.SpoolerReset, true, 0), (spooler.Result.Action, spooler.Reset, spooler.FullAuto.Count + spooler.SemiAuto.Count));
        Assert.Equal((AutoInstallWorkflowAction.FullAuto, 1), (unattended.Result.Action, unattended.FullAuto.Count)); // unattended installs a semi-auto config at once
        // With no config and someone at the screen, the workflow does nothing and reports success
        // without an error. The same missing config run unattended is a configuration error.
        Assert.Equal((AutoInstallWorkflowAction.None, UnattendedExitCode.Success, null), (nothing.Result.Action, nothing.Result.ExitCode, nothing.Result.ErrorMessage));
        Assert.Equal(UnattendedExitCode.ConfigurationOrAuthenticationError, nothingUnattended.Result.ExitCode);
    }

    [Fact]
    public void UniqueName_NextFreeNumberIgnoringCase()
    {
        var service = new AutoInstallConfigService(new PrinterConfigurationService());

        Assert.Equal("A", service.ResolveUniquePrinterName("A", ["B"]));
        // "a" takes "A" once case is ignored, and "A (2)" is taken too, so the next free number is
        // 3.
        Assert.Equal("A (3)", service.ResolveUniquePrinterName("A", ["a", "A (2)"]));
    }
}
