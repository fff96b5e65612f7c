using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class BackupTests : IClassFixture<ServerStandInFixture>
{
    /// <summary>
    /// Two queues sit on SYDATRA_ ports that carry a host address, and one local queue sits on a
    /// port whose host address is empty. Only the first two count as network printers below, and
    /// the first is the Windows default.
    /// </summary>
    private const string TwoNetworkQueuesAndALocalOne = """
        {
          "printers": [
            { "Name": "SYDATRA_사무실 흑백", "DriverName": "HP Color LaserJet Pro E87640 PCL-6 (V4)", "PortName": "SYDATRA_127.0.0.21", "Default": true },
            { "Name": "SYDATRA_로비 흑백 양면", "DriverName": "EPSON WF-M5299 Series", "PortName": "SYDATRA_127.0.0.22" },
            { "Name": "PDF", "DriverName": "Microsoft Print To PDF", "PortName": "PORTPROMPT:" }
          ],
          "ports": [
            { "Name": "SYDATRA_127.0.0.21", "PrinterHostAddress": "127.0.0.21" },
            { "Name": "SYDATRA_127.0.0.22", "PrinterHostAddress": "127.0.0.22" },
            { "Name": "PORTPROMPT:", "PrinterHostAddress": "" }
          ]
        }
        """;

    private readonly ServerStandInFixture _server;

    public BackupTests(ServerStandInFixture server) => _server = server;

    /// <summary>The login and backup services as the program wires them, for a PC of its own.</summary>
    private sealed class Setup
    {
        public Setup(ServerStandInFixture server)
        {
            var http = server.CreateClient();
            Chain = new InstallChain(server);
            Auth = new AuthenticationService(http, new CredentialsManager());
            // Each Setup gets a new device id, and the collector and the backup service share it.
            // Reading the backup for the current device therefore sees only what this test saved
            // on the shared server.
            var deviceId = $"PC-{Guid.NewGuid():N}";
            Backup = new PrinterBackupService(http, Auth, deviceId, "사무실-PC");
            var collector = new InstalledBackupConfigCollector(Chain.Windows, Chain.PowerShell, new SnmpPrinterScanner(new SnmpDeviceClient()), deviceId);
            // Each Setup gets its own temporary desktop folder for the scanner-profile collector.
            var desktop = Path.Combine(Path.GetTempPath(), $"desktop-{Guid.NewGuid():N}");
            BackupSave = new BackupSaveWorkflowService(collector, new Naps2ProfileScannerCollector(desktop, _ => null!), Backup);
            CloudBackup = new CloudBackupWorkflowService(Backup);
            // Export collects through the same BackupSave workflow, and the loader uses the same
            // collector, so an exported file can be checked against this PC.
            Export = new ExportConfigWorkflowService(BackupSave, new JsonMatchCodeService(), Auth);
            Loader = new AutoInstallConfigLoadService(new JsonMatchCodeService(), collector);
        }

        public InstallChain Chain { get; }
        public AuthenticationService Auth { get; }
        public PrinterBackupService Backup { get; }
        public BackupSaveWorkflowService BackupSave { get; }
        public CloudBackupWorkflowService CloudBackup { get; }
        public ExportConfigWorkflowService Export { get; }
        public AutoInstallConfigLoadService Loader { get; }
    }

    [Fact]
    public async Task Login_SitesAndDepartments()
    {
        var setup = new Setup(_server);

        // The wrong password is tried first, so the site lookup right after it runs with no
        // session and must come back empty rather than throw.
        var wrong = await setup.Auth.LoginAsync("20261214", "wrong", remember: false);
        var sitesBefore = await setup.Backup.GetSitesAsync();
        var login = await setup.Auth.LoginAsync("20261214", "sydatra-1234", remember: false);
        var sites = await setup.Backup.GetSitesAsync();
        // sites[1] is the second site in the order the server returns them, the one whose two
        // departments are asserted below.
        var departments = await setup.Backup.GetDepartmentsAsync(sites[1].Id);

        Assert.Equal((false, "아이디 또는 비밀번호가 올바르지 않습니다."), (wrong.Success, wrong.Message));
        Assert.Empty(sitesBefore); // refused without a session
        Assert.True(login.Success && setup.Auth.IsLoggedIn);
        Assert.Equal("김지원", setup.Auth.LoggedUserName);
        Assert.Equal(new[] { "본사", "부산지점" }, sites.Select(s => s.Name));
        Assert.Equal(new[] { "영업팀", "고객지원팀" }, departments.Select(d => d.Name));
        // A loopback port with no server makes the connection fail, and LoginAsync reports that as
        // a message instead of throwing.
        var unreachable = await new AuthenticationService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }, new CredentialsManager()).LoginAsync("20261214", "x", false);
        Assert.StartsWith("서버에 연결할 수 없습니다", unreachable.Message);
    }

    [Fact]
    public async Task SaveThenRestore_TwoNetworkPrintersUnderTheChosenLocation()
    {
        var setup = new Setup(_server);
        await setup.Auth.LoginAsync("20261214", "sydatra-1234", remember: false);
        PrintSystemStandIn.Reset(TwoNetworkQueuesAndALocalOne);

        // Site id 2 and department id 22 are saved together with their display names. The
        // read-back below checks the site by id and the department by name.
        var saved = await setup.BackupSave.ExecuteAsync(2, 22, "부산지점", "고객지원팀");
        var backup = (await setup.Backup.GetBackupForCurrentDeviceAsync())!;

        Assert.Equal(BackupSaveWorkflowStatus.Success, saved.Status);
        Assert.Equal(("사무실-PC", 2, "고객지원팀"), (backup.PcName, backup.SiteId, backup.DepartmentName));
        // Trailing option words are cut from queue names, and the local queue is left out. The
        // first model expected is not that queue's driver name, while the second model equals its
        // driver name.
        Assert.Equal(new[] { ("SYDATRA_사무실", HpModel: "HP Color LaserJet Managed MFP E87640"), ("SYDATRA_로비", "EPSON WF-M5299 Series") },
            backup.Printers.Select(p => (p.Name!, p.Model!)));
        // The duplex word in the second queue's name turns BlackDuplex on and leaves BlackSimplex
        // off.
        Assert.True(backup.Printers[1].A4!.BlackDuplex && !backup.Printers[1].A4!.BlackSimplex);

        PrintSystemStandIn.Reset();
        // The PC name, site and department are the same as at save time, and the restore below
        // installs target.Printers.
        var target = await setup.CloudBackup.ResolveRestoreTargetBackupAsync(backup, "사무실-PC", 2, 22);
        // Only the configuration callback does work here; the other two callbacks ignore their
        // arguments.
        var restored = await new FullAutoInstallService(new SemiAutoInstallPreparationService(setup.Chain.Validation, setup.Chain.Catalog), setup.Chain.Coordinator)
            .ExecuteAsync(target.Printers, (_, _) => { }, (p, db, c) => setup.Chain.Configuration.ApplyPrinterConfiguration(p, db, c, false), (_, _) => { }, timingOptions: InstallChain.Quick);

        Assert.Equal(2, restored.PrinterSuccessCount);
        // The restore recreates each queue under its full name with the option suffix, not under
        // the shortened printer name stored in the backup.
        Assert.Equal(new[] { "SYDATRA_사무실 흑백", "SYDATRA_로비 흑백 양면" }, PrintSystemStandIn.Names("printers"));
    }

    [Fact]
    public async Task Restore_RebuildsEachQueueByItsNameSuffixWithTheWindowsDefault()
    {
        // This test never logs in: the preview collects from the print system without a session.
        var setup = new Setup(_server);
        // Three option queues of one device share one port, and the middle one is the Windows
        // default.
        PrintSystemStandIn.Reset("""
            {
              "printers": [
                { "Name": "SYDATRA_3층 컬러복합기 흑백", "DriverName": "HP Color LaserJet Pro E87640 PCL-6 (V4)", "PortName": "SYDATRA_127.0.0.21" },
                { "Name": "SYDATRA_3층 컬러복합기 흑백 양면", "DriverName": "HP Color LaserJet Pro E87640 PCL-6 (V4)", "PortName": "SYDATRA_127.0.0.21", "Default": true },
                { "Name": "SYDATRA_3층 컬러복합기 A3 컬러", "DriverName": "HP Color LaserJet Pro E87640 PCL-6 (V4)", "PortName": "SYDATRA_127.0.0.21" }
              ],
              "ports": [ { "Name": "SYDATRA_127.0.0.21", "PrinterHostAddress": "127.0.0.21" } ]
            }
            """);
        var collected = (await setup.BackupSave.GetPreviewAsync()).Collection.Printers;

        PrintSystemStandIn.Reset();
        await new FullAutoInstallService(new SemiAutoInstallPreparationService(setup.Chain.Validation, setup.Chain.Catalog), setup.Chain.Coordinator)
            .ExecuteAsync(collected, (_, _) => { }, (p, db, c) => setup.Chain.Configuration.ApplyPrinterConfiguration(p, db, c, false), (_, _) => { }, timingOptions: InstallChain.Quick);

        // Each queue comes back under its own suffix, and the default flag lands on the same queue
        // as before.
        Assert.Equal(new[] { ("SYDATRA_3층 컬러복합기 흑백", false), ("SYDATRA_3층 컬러복합기 흑백 양면", true), ("SYDATRA_3층 컬러복합기 A3 컬러", false) },
            PrintSystemStandIn.State()["printers"]!.AsArray().Select(p => ((string)p!["Name"]!, (bool)p["Default"]!)));
    }

    [Fact]
    public async Task Save_StatusesWithoutNetworkPrintersOrASession()
    {
        var setup = new Setup(_server);
        PrintSystemStandIn.Reset(TwoNetworkQueuesAndALocalOne);
        // The snapshot does contain network printers, so the SaveFailed status here comes from the
        // missing session.
        var notLoggedIn = await setup.BackupSave.ExecuteAsync(1, 11, "본사", "총무팀");
        // Only the local queue remains, so the logged-in save that follows has nothing to back up.
        PrintSystemStandIn.Reset("""{ "printers": [ { "Name": "PDF", "DriverName": "Microsoft Print To PDF", "PortName": "PORTPROMPT:" } ], "ports": [ { "Name": "PORTPROMPT:", "PrinterHostAddress": "" } ] }""");
        await setup.Auth.LoginAsync("20261214", "sydatra-1234", remember: false);

        var noNetwork = await setup.BackupSave.ExecuteAsync(1, 11, "본사", "총무팀");

        Assert.Equal(BackupSaveWorkflowStatus.SaveFailed, notLoggedIn.Status);
        Assert.Equal(BackupSaveWorkflowStatus.NoNetworkPrinters, noNetwork.Status);
        // Neither attempt stored a backup for this device id.
        Assert.Null(await setup.Backup.GetBackupForCurrentDeviceAsync());
    }

    [Fact]
    public async Task Export_WritesAConfigTheLoaderAcceptsOnThisPc()
    {
        var setup = new Setup(_server);
        PrintSystemStandIn.Reset(TwoNetworkQueuesAndALocalOne);
        var path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.json");
        var installedRows = await new InstalledPrinterWorkflowService(setup.Chain.Windows, null!).LoadInstalledPrintersAsync();

        var exported = await setup.Export.ExecuteAsync(installedRows.Take(2), path);
        // An empty selection is rejected. The loader still reads two printers from the same path
        // afterwards, so the rejected export leaves the earlier file in place.
        var invalid = await setup.Export.ExecuteAsync([], path);
        var loaded = await setup.Loader.LoadFileAsync(path);

        Assert.Equal((ExportConfigWorkflowStatus.Success, 2), (exported.Status, exported.PrinterCount));
        Assert.Equal(ExportConfigWorkflowStatus.InvalidInput, invalid.Status);
        Assert.Equal((AutoInstallMode.SemiAuto, 2), (loaded.Config!.Mode, loaded.Config.Printers.Count));
    }

    [Fact]
    public async Task Export_OfAnAddedPrinterThatAnswersNoPublicSnmpValidatesBackOnThisPc()
    {
        using var device = StartCustom("""
            {"devices":[{"name":"WF-M5299","address":"127.0.0.45","community":"private","wsd":{"uuid":"0f8e1d2c-0000-4000-8000-000000000045","manufacturer":"EPSON","model":"WF-M5299 Series"}}]}
            """);
        var setup = new Setup(_server);
        PrintSystemStandIn.Reset("""{ "printers": [ { "Name": "SYDATRA_3층 흑백", "DriverName": "EPSON WF-M5299 PS3", "PortName": "SYDATRA_127.0.0.45" } ], "ports": [ { "Name": "SYDATRA_127.0.0.45", "PrinterHostAddress": "127.0.0.45" } ] }""");
        // The manual add starts from the address alone, and its PrinterInfo is what gets exported.
        var added = (await new ManualAddPrinterWorkflowService(setup.Chain.Validation).ExecuteAsync(System.Net.IPAddress.Parse("127.0.0.45"), (_, _) => { }, timingOptions: InstallChain.Quick)).PrinterInfo!;
        var path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.json");

        await setup.Export.ExecuteAsync([added], path);
        var loaded = await setup.Loader.LoadFileAsync(path);
        // Preparation validates the loaded printers again, taking each address from its managed
        // port name through the helper.
        var prepared = await new SemiAutoInstallPreparationService(setup.Chain.Validation, setup.Chain.Catalog).PrepareValidatedPrintersAsync(loaded.Config!.Printers,
            SydatraManagedPortHelper.ExtractIpAddress, (_, _) => { }, (p, db, c) => setup.Chain.Configuration.ApplyPrinterConfiguration(p, db, c, false), timingOptions: InstallChain.Quick);

        Assert.Empty(prepared.Mismatches);
        // The expected name is the seeded queue name without its SYDATRA_ prefix and option word,
        // and the mono word turns on InstallMono.
        Assert.Equal(("3층", true), (prepared.ValidatedPrinters.Single().PrinterName, prepared.ValidatedPrinters[0].A4Options.InstallMono));
    }

    [Fact]
    public void LocationChange_IdsFirstThenNames()
    {
        var service = new CloudBackupWorkflowService(null!);
        var saved = new PrinterBackupResponse { SiteId = 1, SiteName = "본사", DepartmentId = 11, DepartmentName = "총무팀" };

        // Matching ids decide the result, so the differing names are ignored.
        Assert.False(service.IsBackupLocationChanged(saved, 1, 11, "다른 이름", "다른 이름"));
        Assert.True(service.IsBackupLocationChanged(saved, 1, 12, "본사", "총무팀"));
        // A saved backup without ids is compared by name, and here the department name differs.
        Assert.True(service.IsBackupLocationChanged(new PrinterBackupResponse { SiteName = "본사", DepartmentName = "총무팀" }, 1, 11, "본사", "개발팀"));
        // A missing saved backup counts as no change.
        Assert.False(service.IsBackupLocationChanged(null!, 1, 11, "본사", "총무팀"));
        // The message quotes the saved location as 'site / department'.
        Assert.Contains("'본사 / 총무팀'", service.BuildBackupLocationChangeMessage(saved, "부산지점", "영업팀"));
    }
}
