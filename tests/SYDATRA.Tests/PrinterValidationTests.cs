/*
 * Covers the path from a device on the network to a configured PrinterInfo.
 * PrinterValidationService checks a device against a saved SimplePrinterConfig and the catalog,
 * and ManualAddPrinterWorkflowService wraps that validation together with configuration for a
 * single address. PrinterConfigurationService maps a catalog result and saved config onto the
 * printer's options, and PrinterEnrichmentService fills capabilities from the catalog or falls
 * back to IPP. Catalog and Validation build fresh services on each call, so tests share only the
 * device fixture and the server fixture, which also records scanner reports.
 */
using System.Net;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class PrinterValidationTests : IClassFixture<ServerStandInFixture>
{
    private readonly ServerStandInFixture _server;

    public PrinterValidationTests(ServerStandInFixture server) => _server = server;

    private static readonly PrinterSearchTimingOptions Quick = new() { SnmpTimeoutMilliseconds = 300, TotalTimeout = TimeSpan.FromSeconds(20) };

    private DriverSearchService Catalog() => new(_server.CreateClient());

    /// <summary>
    /// ManualPrinterSearchService gets only the catalog and the timing; the nulls leave its other
    /// collaborators out.
    /// </summary>
    private PrinterValidationService Validation(PrinterSearchTimingOptions? timing = null) => new(
        new ManualPrinterSearchService(null, null, Catalog(), null, timing ?? Quick, null),
        Catalog());

    private static SimplePrinterConfig Config(string manufacturer, string model) => new() { Manufacturer = manufacturer, Model = model };

    [Fact]
    public async Task ValidateDevice_FoundAndMatchingItsConfig()
    {
        var config = Config("HP", "Color LaserJet Managed MFP E87640");

        var result = await Validation().ValidatePrinterDeviceAsync(new PrinterInfo(Hp), config);

        Assert.True(result.Success);
        // The validated printer takes its maker and model from what the device reports and carries
        // the serial number it returned.
        Assert.Equal(("HP", "HP Color LaserJet Managed MFP E87640", "CNB1K2L3M4"), (result.ValidatedPrinter!.Manufacturer, result.ValidatedPrinter.Model, result.ValidatedPrinter.SerialNumber));
        // The same config instance is attached, not a copy.
        Assert.Same(config, result.ValidatedPrinter.AutoInstallConfig);
        Assert.Equal("검증 완료", result.ValidatedPrinter.StatusMessage);
        Assert.Equal(101, result.DriverSearchResult!.Value.StandardDriver!.Value.DriverId);
    }

    [Fact]
    public async Task ValidateDevice_FailuresSayWhy()
    {
        var validation = Validation();
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // ActualInfo joins the device's maker and model with one space; ExpectedInfo does the same
        // with the config's values, keeping the trailing space after "hp ", which is why it shows
        // two spaces.
        var mismatch = await validation.ValidatePrinterDeviceAsync(new PrinterInfo(Hp), Config("hp ", "LaserJet M404"));
        var nothing = await validation.ValidatePrinterDeviceAsync(new PrinterInfo(Silent), null);
        // A text that is not an IP address is reported as a malformed address rather than as a
        // missing device.
        var malformed = await validation.ValidatePrinterDeviceAsync(new PrinterInfo("printer-3f"), null);
        // A token cancelled before the call comes back as a timeout result, not as a thrown
        // exception.
        var cancel = await validation.ValidatePrinterDeviceAsync(new PrinterInfo(Epson), null, cancellationToken: cancelled.Token);

        Assert.Equal(("모델 불일치", "HP HP Color LaserJet Managed MFP E87640", "hp  LaserJet M404"), (mismatch.Reason, mismatch.ActualInfo, mismatch.ExpectedInfo));
        Assert.Equal("장치를 찾을 수 없음", nothing.Reason);
        Assert.Equal("잘못된 IP 주소 형식", malformed.Reason);
        Assert.Equal("검증 시간 초과", cancel.Reason);
        Assert.False(mismatch.Success || nothing.Success || malformed.Success || cancel.Success);
    }

    [Fact]
    public async Task ValidateDevice_WithoutASearchServiceSkipsTheDevice()
    {
        // Without any search service, validation succeeds without probing the device, returns no
        // catalog result and sets a status message starting with DEBUG.
        var skipped = await new PrinterValidationService().ValidatePrinterDeviceAsync(new PrinterInfo(Silent), null);
        // skipDeviceValidation gives success even for a device that would otherwise not be found.
        var callerSkipped = await Validation().ValidatePrinterDeviceAsync(new PrinterInfo(Silent), null, skipDeviceValidation: true);

        Assert.True(skipped.Success && callerSkipped.Success);
        Assert.Null(skipped.DriverSearchResult);
        Assert.StartsWith("DEBUG", skipped.ValidatedPrinter!.StatusMessage);
    }

    [Fact]
    public async Task ManualAdd_AppliesTheDriverConfiguration()
    {
        var configuration = new PrinterConfigurationService();
        var workflow = new ManualAddPrinterWorkflowService(Validation());

        var added = await workflow.ExecuteAsync(IPAddress.Parse(Epson), (printer, db) => configuration.ApplyPrinterConfiguration(printer, db, null, false));
        // The device does not answer, so the status is ValidationFailed and the validation reason
        // becomes ErrorMessage.
        var failed = await workflow.ExecuteAsync(IPAddress.Parse(Silent), (_, _) => throw new InvalidOperationException());
        // A zero total timeout ends the search at once, which gives Timeout status.
        var timedOut = await new ManualAddPrinterWorkflowService(Validation(new PrinterSearchTimingOptions { TotalTimeout = TimeSpan.Zero }))
            .ExecuteAsync(IPAddress.Parse(Hp), (_, _) => { });
        // A null address is reported as Error status instead of being thrown to the caller.
        var error = await workflow.ExecuteAsync(null!, (_, _) => { });

        Assert.Equal(ManualAddPrinterWorkflowStatus.Success, added.Status);
        var printer = added.PrinterInfo!;
        // The catalog's compatibility match lands in CompatibilityDriver with its flag set; the
        // mono model gets only an A4 mono queue and becomes the default because no other default
        // exists.
        Assert.Equal((201, 202, true), (printer.StandardDriver!.DriverId, printer.CompatibilityDriver!.DriverId, printer.CompatibilityDriver.IsCompatibility));
        Assert.Equal((false, true, 0), (printer.SupportsColor, printer.SupportsDuplex, printer.PrinterMethod));
        Assert.True(printer.IsDefaultPrinter && printer.A4Options.InstallMono && !printer.A4Options.InstallColor);
        Assert.True(printer.IsScannerInstallBlockedByType); // "흑백 잉크젯 프린터" is no 복합기
        Assert.Equal((ManualAddPrinterWorkflowStatus.ValidationFailed, "장치를 찾을 수 없음"), (failed.Status, failed.ErrorMessage));
        Assert.Equal(ManualAddPrinterWorkflowStatus.Timeout, timedOut.Status);
        Assert.Equal(ManualAddPrinterWorkflowStatus.Error, error.Status);
    }

    [Fact]
    public async Task Configuration_DriverResultThenSavedConfig()
    {
        var db = await Catalog().SearchDriverAsync("HP", "Color LaserJet Managed MFP E87640");
        var printer = new PrinterInfo(Hp) { PortName = "SYDATRA_127.0.0.21" };
        var config = new SimplePrinterConfig
        {
            Name = "sydatra_ 3층 복합기",
            SourceBackupId = "b-1",
            Common = new SimplePrinterCommonConfig { IncludeIpInName = true, InstallScanner = true, InstallFax = true, PortName = "" },
            A4 = new SimplePaperConfig { Black = true, BlackDuplex = true, BlackRearTray = true, Color = true, ColorIsDefault = true, ColorDefault = "Duplex", ColorHighQuality = true },
            A3 = new SimplePaperConfig { Color = true, ColorSimplex = true, BlackIsDefault = true, BlackDefault = "nonsense" }
        };

        new PrinterConfigurationService().ApplyPrinterConfiguration(printer, db, config, isAnyDefaultExist: false);

        Assert.Equal(("3층 복합기", "SYDATRA_127.0.0.21", "b-1"), (printer.PrinterName, printer.PortName, printer.BackupId));
        // These capabilities come from the catalog result; the config does not set them.
        Assert.True(printer.SupportsColor && printer.SupportsDuplex && printer.SupportsA3 && printer.SupportsManualFeed);
        Assert.True(printer.SupportsEscl && printer.CanInstallFax && printer.SupportsFax && printer.InstallScanner && printer.Naps2Profile);
        Assert.Equal(103, printer.FaxDriver!.DriverId);
        Assert.True(printer.A4Options.MonoDuplex && printer.A4Options.MonoRearTray && printer.A4Options.InstallColor && printer.A4Options.ColorHighQuality);
        // Only the colour side of A4 is marked default, so the mono default stays None.
        Assert.Equal((DefaultOption.Duplex, DefaultOption.None), (printer.A4Options.ColorDefault, printer.A4Options.MonoDefault));
        Assert.Equal((DefaultOption.Simplex, true), (printer.A3Options.MonoDefault, printer.ForceShowA3Options));
        // Neither flag is switched off in the config, so both stay on with isAnyDefaultExist
        // false.
        Assert.True(printer.IsDefaultPrinter && printer.MonitoringProgramInstallRequested); // not disabled in the config
        Assert.Equal(2, printer.DriverInstallProfiles.Count);
    }

    [Fact]
    public async Task Configuration_MonoPrinterKeepsColourOptionsOff()
    {
        // With no catalog result, the printer's own capability flags decide, and the config's
        // colour, duplex and rear-tray requests are dropped.
        var printer = new PrinterInfo(Epson) { IppQueried = true };
        var config = new SimplePrinterConfig { A4 = new SimplePaperConfig { Black = true, Color = true, ColorDuplex = true, BlackRearTray = true } };

        new PrinterConfigurationService().ApplyPrinterConfiguration(printer, null, config, false);
        var noConfig = new PrinterInfo(Epson) { IppQueried = true };
        new PrinterConfigurationService().ApplyPrinterConfiguration(noConfig, null, null, false);
        var anotherIsDefault = new PrinterInfo(Epson) { IppQueried = true };
        new PrinterConfigurationService().ApplyPrinterConfiguration(anotherIsDefault, null, null, isAnyDefaultExist: true);

        Assert.True(printer.A4Options.InstallMono);
        // A config that marks no default leaves IsDefaultPrinter off, even with isAnyDefaultExist
        // false.
        Assert.False(printer.A4Options.InstallColor || printer.A4Options.ColorDuplex || printer.A4Options.MonoRearTray || printer.IsDefaultPrinter);
        // Without any config the printer becomes default unless another default already exists.
        Assert.True(noConfig.IsDefaultPrinter);
        Assert.False(anotherIsDefault.IsDefaultPrinter);
    }

    [Fact]
    public async Task Enrichment_DatabaseMatchWithScannerReport()
    {
        // The printer comes from a manual search, so it carries what the device reported, scanner
        // details included.
        var printer = (await new ManualPrinterSearchService(null, null, Catalog(), null, Quick, null).ExecuteAsync(IPAddress.Parse(Hp), CancellationToken.None, false)).PrinterInfo!;
        var configuration = new PrinterConfigurationService();
        // The delegate is how a catalog match gets applied to each enriched printer.
        var enrichment = new PrinterEnrichmentService(Catalog(), new IppPrinterService(), new WsdDiscoveryService(),
            (p, db) => configuration.ApplyPrinterConfiguration(p, db, null, false));

        await enrichment.EnrichPrintersInfoAsync([printer], CancellationToken.None);

        Assert.Equal(101, printer.StandardDriver!.DriverId);
        Assert.True(printer.SupportCheckCompleted && printer.IppQueried);
        Assert.True(printer.SupportsScanner && printer.InstallScanner && printer.SupportsEscl);
        // Scanner hardware id, UUID and eSCL base URI are all filled in from the device's answers.
        Assert.Equal(("VEN_0103&DEV_069D", "3f1a6c2e-8b44-4d7e-9a51-0c2b7e640001", "http://127.0.0.21:80/eSCL"), (printer.ScannerHardwareId, printer.ScannerUuid, printer.EsclBaseUri));
        // Enrichment also posts a scanner report to the server, found here by the printer's IP.
        var report = Assert.Single(_server.Server.ScannerReports, r => (string?)r["ip"] == Hp);
        Assert.Equal(("HP", "VEN_0103&DEV_069D"), ((string?)report["manufacturer"], (string?)report["hardwareId"]));
    }

    [Fact]
    public async Task Enrichment_NoMatchOrNoServer_AsksIpp()
    {
        var unknown = new PrinterInfo(Epson) { Manufacturer = "EPSON", Model = "WF-M9999" };
        var serverDown = new PrinterInfo(Hp) { Manufacturer = "HP", Model = "Color LaserJet Managed MFP E87640" };
        var applied = new List<PrinterInfo>();
        // Nothing listens on port 1 of the loopback address, so every catalog call from this
        // service fails.
        var down = new DriverSearchService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });

        await new PrinterEnrichmentService(Catalog(), new IppPrinterService(), new WsdDiscoveryService(), (p, _) => applied.Add(p))
            .EnrichPrinterInfoAsync(unknown, CancellationToken.None);
        await new PrinterEnrichmentService(down, new IppPrinterService(), new WsdDiscoveryService(), (p, _) => applied.Add(p))
            .EnrichPrinterInfoAsync(serverDown, CancellationToken.None);

        // The delegate runs only on a catalog match, and neither printer has one.
        Assert.Empty(applied);
        // IPP answers fill the capabilities instead: duplex on, colour off, printer method 0, and
        // mono installation switched on.
        Assert.True(unknown.IppQueried && unknown.SupportCheckCompleted && unknown.SupportsDuplex && unknown.InstallMono);
        Assert.Equal((false, 0), (unknown.SupportsColor, unknown.PrinterMethod));
        // A failed lookup is treated like no match, and IPP still supplies colour and A3.
        Assert.True(serverDown.IppQueried && serverDown.SupportsColor && serverDown.SupportsA3);
    }

    [Fact]
    public async Task SemiAutoValidation_SplitsMatchesFromMismatches()
    {
        var printers = new List<PrinterInfo>
        {
            new(Epson) { AutoInstallConfig = Config("Epson", "WF-M5299 Series") },
            new(Hp) { AutoInstallConfig = Config("Canon", "iR-ADV C5535") },
            new(Hp)
        };

        // A device matching its config goes to ValidatedPrinters with the device-reported model, a
        // differing config becomes a mismatch, and a printer without a config appears in neither
        // list.
        var result = await Validation().ValidateSemiAutoPrintersAsync(printers);
        var list = await Validation().ValidatePrintersAsync([new PrinterInfo(Hp) { Manufacturer = "HP", Model = "X" }, new PrinterInfo(Epson)]);

        Assert.Equal("EPSON WF-M5299 Series", Assert.Single(result.ValidatedPrinters).Model);
        var mismatch = Assert.Single(result.Mismatches);
        Assert.Equal((Hp, "Canon iR-ADV C5535", "HP HP Color LaserJet Managed MFP E87640"), (mismatch.IpAddress, mismatch.ExpectedInfo, mismatch.ActualInfo));
        Assert.Contains("정보 불일치", result.GetMismatchSummary());
        Assert.Single(list.ValidPrinters);
        // Each error is a bullet with the printer's address, and the lines are joined with a
        // newline.
        Assert.Equal("• 127.0.0.21: 흑백 또는 컬러 중 최소 하나는 선택해야 합니다.\n• 127.0.0.22: 제조사 또는 모델 정보가 없습니다.", list.GetErrorSummary());
    }

    [Fact]
    public async Task QueryIppCapabilities_FillsOnlyUnqueriedPrinters()
    {
        // One printer has maker and model but is not yet queried, so IPP is asked; another is
        // already marked IppQueried and must be left untouched.
        var hp = new PrinterInfo(Hp) { Manufacturer = "HP", Model = "E87640" };
        var done = new PrinterInfo(Epson) { IppQueried = true };
        var described = new PrinterInfo(Silent) { Manufacturer = "Epson", Model = "WF-M5299" };

        await Validation().QueryIppCapabilitiesAsync([hp, done, described]);

        Assert.True(hp.IppQueried && hp.SupportsColor && hp.SupportsDuplex && hp.SupportsManualFeed);
        Assert.False(done.SupportsDuplex);
        Assert.True(described.IppQueried && described.SupportsDuplex); // the catalog's values, no IPP asked
    }
}
