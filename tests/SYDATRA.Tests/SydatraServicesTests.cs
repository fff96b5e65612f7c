/*
 * Exercises the SYDATRA service layer through its public entry points: PC fingerprint auth codes
 * and port names, queue receipts that refuse hand edits, one-shot legacy fax tokens, saved
 * credentials, NAPS2 profile discovery, the fax vendor hook, the print ticket dump parser and
 * report, and the direct install UI rules. Each test builds its own inputs, mostly in temp folders
 * named with a fresh GUID so runs cannot see each other's files. PcState supplies one baseline PC
 * whose three parameters let a test change a single fingerprint input at a time.
 */
using SYDATRA.Models;
using SYDATRA.Services;
using SYDATRA.ViewModels;

namespace SYDATRA.Tests;

[Collection("Devices")] // the saved login file is shared with the login tests
public class SydatraServicesTests
{
    /// <summary>
    /// Builds the baseline installed state: a printer on a SYDATRA_ port with no Ip, a printer with
    /// an Ip and a legacy port, and one scanner in the snapshot. Two calls with default arguments
    /// give equal fingerprints, so passing a different deviceId, printerModel or scannerName
    /// changes exactly one of the device, printer or scanner parts. The first printer's missing Ip
    /// is what the port name test relies on.
    /// </summary>
    private static InstalledBackupCollectionResult PcState(string deviceId = "PC-01", string printerModel = "E87640", string scannerName = "HP Scan") => new()
    {
        Printers =
        [
            new SimplePrinterConfig { Manufacturer = "HP", Model = printerModel, Name = "SYDATRA_Office", Common = new SimplePrinterCommonConfig { PortName = "SYDATRA_127.0.0.21" } },
            new SimplePrinterConfig { Ip = "127.0.0.22", Manufacturer = "Epson", Model = "WF-M5299", Name = "Lobby", LegacyPortName = "IP_127.0.0.22" }
        ],
        Snapshot = new PrinterBackupSnapshot { DeviceId = deviceId, Scanners = [new PrinterBackupSnapshotScanner { Name = scannerName, DeviceInstanceId = "SWD\\1", PortHint = "127.0.0.21" }] }
    };

    [Fact]
    public void AuthCodes_MatchTheSamePcAndRefuseChanges()
    {
        var service = new JsonMatchCodeService();
        // The login id is kept as given while the domain is trimmed; this eight-digit id passes
        // IsValidLoginUserId, unlike the seven-digit one further down.
        var auth = service.CreateAuthInfo(PcState(), "20261214", " domain.example ");

        Assert.Equal(("20261214", "domain.example", "PC-01"), (auth.LoginUserId, auth.DirectInstallDomain, auth.DeviceId));
        // For this input the combined fingerprint is 64 characters long.
        Assert.Equal(64, auth.CombinedFingerprint!.Length);
        Assert.True(service.ValidateAuth(auth, PcState(" pc-01 ")).IsMatch); // case and spaces do not count
        // Each mismatch case changes one input of PcState, and MismatchReason names which of the
        // device id, printer fingerprint or scanner fingerprint differs.
        Assert.Equal("장치 식별값이 일치하지 않습니다.", service.ValidateAuth(auth, PcState("PC-02")).MismatchReason);
        Assert.Equal("프린터 구성 지문이 일치하지 않습니다.", service.ValidateAuth(auth, PcState(printerModel: "M404")).MismatchReason);
        Assert.Equal("스캐너 구성 지문이 일치하지 않습니다.", service.ValidateAuth(auth, PcState(scannerName: "Other")).MismatchReason);
        // A null auth is reported as having no auth metadata instead of throwing.
        Assert.False(service.ValidateAuth(null!, PcState()).HasAuthMetadata);
    }

    [Fact]
    public void AuthCodes_PortNameStandsInForAMissingIp()
    {
        // withIp is given the same address that the managed port name carries, so equal printer
        // fingerprints show the address is taken from the port when Ip is missing.
        var service = new JsonMatchCodeService();
        var withIp = PcState();
        withIp.Printers[0].Ip = "127.0.0.21";

        Assert.Equal(service.CreateAuthInfo(withIp).PrinterFingerprint, service.CreateAuthInfo(PcState()).PrinterFingerprint);
        // A seven-digit id fails validation and is stored as an empty login id rather than
        // throwing.
        Assert.Equal(string.Empty, service.CreateAuthInfo(PcState(), "1234567", "").LoginUserId);
        // Surrounding spaces are ignored, but any non-digit character makes the id invalid.
        Assert.True(JsonMatchCodeService.IsValidLoginUserId(" 12345678 "));
        Assert.False(JsonMatchCodeService.IsValidLoginUserId("12345678a"));
        // Only the SYDATRA_ prefix marks a managed port; an IP_ port is not managed.
        Assert.True(SydatraManagedPortHelper.IsManagedPrinterPort("SYDATRA_127.0.0.21"));
        Assert.False(SydatraManagedPortHelper.IsManagedPrinterPort("IP_127.0.0.22"));
        // The address is read out of an IP_ port name even with a trailing _1 suffix, and a port
        // name holding no address gives an empty string.
        Assert.Equal("127.0.0.22", SydatraManagedPortHelper.ExtractIpAddress("IP_127.0.0.22_1"));
        Assert.Equal(string.Empty, SydatraManagedPortHelper.ExtractIpAddress("USB001"));
    }

    [Fact]
    public async Task QueueReceipts_SaveLoadRefuseEditsAndMarkRemoved()
    {
        // A fresh folder per run keeps receipts from earlier runs out of reach.
        var folder = Path.Combine(Path.GetTempPath(), $"receipts-{Guid.NewGuid():N}");
        var store = new ManagedQueueReceiptStore(folder);

        // SaveAsync returns the path of the written file, which the test edits by hand below.
        var path = await store.SaveAsync(new ManagedQueueReceipt { QueueInstanceId = "queue-1", State = "Installed", UpdatedAtUtc = DateTime.UtcNow });
        Assert.True(store.TryLoadVerified("queue-1", out var loaded));
        Assert.Equal("Installed", loaded.State);

        // MarkRemovedAsync rewrites the receipt with State Removed, and the rewritten file still
        // passes verification.
        Assert.True(await store.MarkRemovedAsync("queue-1"));
        Assert.True(store.TryLoadVerified("queue-1", out var removed));
        Assert.Equal("Removed", removed.State);

        // Changing Removed back to Installed in the file text makes verification fail, and a
        // receipt that fails verification cannot be marked removed either.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Removed", "Installed"));
        Assert.False(store.TryLoadVerified("queue-1", out _));
        Assert.False(await store.MarkRemovedAsync("queue-1"));
        // A missing receipt loads as false, and a receipt with no QueueInstanceId is refused on
        // save with ArgumentException.
        Assert.False(store.TryLoadVerified("missing", out _));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new ManagedQueueReceipt()));
    }

    [Fact]
    public void LegacyFaxTokens_AcceptOnceForTheSameQueue()
    {
        var metadata = new InstalledDeviceDeletionMetadata { DeviceType = InstalledDeviceDeletionType.LegacyFax, Name = "Fax", PortName = "SHRFAX:", DriverName = "HP Fax" };
        // Two tokens are issued for the same metadata; the second is only ever paired with a queue
        // whose port differs.
        var token = LegacyFaxApprovalTokenService.Issue(metadata);
        var changedToken = LegacyFaxApprovalTokenService.Issue(metadata);

        var queue = new InstalledPrinterInfo { Name = "Fax", PortName = "SHRFAX:", DriverName = "HP Fax", LegacyApprovalToken = token };
        // The first check on a matching queue consumes the token, so repeating it with the same
        // token fails.
        Assert.True(LegacyFaxApprovalTokenService.ValidateAndConsume(queue));
        Assert.False(LegacyFaxApprovalTokenService.ValidateAndConsume(queue));
        // A token is refused when the queue's port no longer matches the metadata it was issued
        // for.
        Assert.False(LegacyFaxApprovalTokenService.ValidateAndConsume(new InstalledPrinterInfo { Name = "Fax", PortName = "COM1:", DriverName = "HP Fax", LegacyApprovalToken = changedToken }));
        // Issuing for any device type other than LegacyFax throws ArgumentException.
        Assert.Throws<ArgumentException>(() => LegacyFaxApprovalTokenService.Issue(new InstalledDeviceDeletionMetadata { DeviceType = InstalledDeviceDeletionType.Printer }));
    }

    [Fact]
    public void Credentials_SaveLoadClear()
    {
        var manager = new CredentialsManager();
        // The test reads and overwrites this file directly to check what actually sits on disk.
        var file = Path.Combine(AppContext.BaseDirectory, "encrypted.dat");

        // The password includes a | character to show it survives the round trip unchanged.
        manager.SaveCredentials("user@example.com", "p|ss");
        // The password never appears as plain text in the saved file.
        Assert.DoesNotContain("p|ss", File.ReadAllText(file));
        Assert.Equal(("user@example.com", "p|ss"), manager.LoadCredentials());

        // Three arbitrary bytes cannot be read back, and loading returns a null pair instead of
        // throwing.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Equal((null, null), manager.LoadCredentials());

        // Clearing deletes the file, after which loading again gives the null pair.
        manager.ClearCredentials();
        Assert.False(File.Exists(file));
        Assert.Equal((null, null), manager.LoadCredentials());
    }

    [Fact]
    public async Task Naps2Profiles_FromTheShortcutAndTheDefaultFolder()
    {
        // The temp root holds a Desktop folder and a Tools folder; the collector gets the desktop
        // path and a resolver that always returns Tools\NAPS2.exe.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"naps2-{Guid.NewGuid():N}")).FullName;
        var desktop = Directory.CreateDirectory(Path.Combine(root, "Desktop")).FullName;
        var scanFolder = Directory.CreateDirectory(Path.Combine(desktop, "프린터 및 스캔")).FullName;
        var collector = new Naps2ProfileScannerCollector(desktop, _ => Path.Combine(root, "Tools", "NAPS2.exe"));
        // With no shortcut and no NAPS2 files yet, the collector reports NAPS2 as not installed.
        Assert.False(await collector.HasInstalledNaps2Async());

        // The .lnk holds plain text; the test relies on the resolver above for the NAPS2 path it
        // leads to.
        File.WriteAllText(Path.Combine(scanFolder, "스캔.lnk"), "shortcut");
        // One install sits at the resolved Tools path and a portable copy sits in a Naps2 folder
        // under the scan folder, each with its own data\profiles.xml.
        WriteNaps2(Path.Combine(root, "Tools"), "NAPS2.exe", """
            <ScanProfile><DisplayName>(스캐너) HP E87640</DisplayName><Device><ID>escl-ip:127.0.0.21</ID><Name>HP Scan</Name></Device></ScanProfile>
            """);
        WriteNaps2(Path.Combine(scanFolder, "Naps2"), "NAPS2.Portable.exe", """
            <ScanProfile><DisplayName>Lobby 127.0.0.22</DisplayName><Device><ConnectionUri>http://127.0.0.23:80/eSCL</ConnectionUri></Device></ScanProfile>
            """);

        var snapshot = await collector.CollectProfilesAsync();

        Assert.True(await collector.HasInstalledNaps2Async());
        Assert.Equal(new[] { "127.0.0.21", "127.0.0.23" }, snapshot.IpAddresses.Order());
        // Match texts hold the display name without its leading parenthesised label, plus the
        // device name.
        Assert.Contains("HP E87640", snapshot.MatchTexts);
        Assert.Contains("HP Scan", snapshot.MatchTexts);
        // A missing profiles file yields no addresses rather than throwing.
        Assert.Empty(Naps2ProfileScannerCollector.ParseProfileIpAddresses(Path.Combine(root, "missing.xml")));

        // Lays out one NAPS2 folder: the exe file and data\profiles.xml with the given profiles
        // wrapped in an ArrayOfScanProfile root.
        static void WriteNaps2(string folder, string exe, string profiles)
        {
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, exe), "exe");
            File.WriteAllText(Path.Combine(folder, "data", "profiles.xml"), $"<ArrayOfScanProfile>{profiles}</ArrayOfScanProfile>");
        }
    }

    [Fact]
    public async Task FaxVendorHook_HandlesAllButEpson()
    {
        var service = new DefaultFaxVendorInstallService();

        // CanHandle ignores case and surrounding spaces, refuses only Epson, and accepts a null
        // vendor.
        Assert.False(service.CanHandle(" epson "));
        Assert.True(service.CanHandle("HP"));
        Assert.True(service.CanHandle(null!));
        // Even an empty context reports vendor install evidence as found.
        Assert.True((await service.InstallOrRepairAsync(new FaxVendorInstallContext())).VendorInstallEvidenceFound);
    }

    [Fact]
    public void PrintTicketDump_ParsesEachPrinterAndFormatsTheReport()
    {
        // Reads the sample dump from TestData beside the test binaries.
        var printers = PrintTicketFileParser.ParseFile(Path.Combine(AppContext.BaseDirectory, "TestData", "printticket_dump.log"));

        // Printers come back in file order, one per printer header.
        Assert.Equal(new[] { "HP Color LaserJet E87640", "EPSON WF-M5299 Series" }, printers.Select(p => p.PrinterName));
        var hp = printers[0];
        Assert.Equal(("Color", "TwoSidedLongEdge", "Tray2"), (hp.CurrentColorMode, hp.CurrentDuplexMode, hp.CurrentInputBin));
        Assert.Equal(new[] { "OneSided", "TwoSidedLongEdge" }, hp.AvailableDuplexModes); // heading right after a list
        // An input bin entry keeps its DisplayName attribute as part of the text.
        Assert.Equal(new[] { "AutoSelect", "ManualFeed", "Tray2 (DisplayName=\"용지함 2\")" }, hp.AvailableInputBins);
        // Support flags follow the listed options: ManualFeed sets manual feed support for HP, and
        // RearFeed sets rear tray support for Epson.
        Assert.True(hp.SupportsColor && hp.SupportsMonochrome && hp.SupportsDuplex && hp.SupportsManualFeed);
        Assert.False(hp.SupportsRearTray);
        var epson = printers[1];
        Assert.True(epson.SupportsRearTray);
        Assert.Equal(new[] { "AutoSelect", "RearFeed (DisplayName=\"후면 급지\")" }, epson.AvailableInputBins); // capabilities after the list
        Assert.Equal(new[] { "ISOA4" }, epson.AvailablePageSizes);
        Assert.False(epson.SupportsManualFeed || epson.SupportsColor);
        Assert.Equal(new[] { "Portrait", "Landscape" }, hp.AvailableOrientations);
        Assert.Empty(epson.AvailableOrientations); // a header closes the previous printer's list

        // The second argument is appended as the report's last line.
        var report = PrintTicketFileParser.FormatResults(printers, "원본");

        Assert.Contains("현재 용지함: Tray2", report);
        Assert.Contains("Color (컬러)", report);
        // A rear feed bin is shown with its display name and a rear tray tag.
        Assert.Contains("RearFeed - 후면 급지 [후면트레이]", report);
        Assert.Contains("양면: O | 수동급지: X | 후면트레이: O", report);
        Assert.Contains("후면 트레이 지원: 1대", report);
        // One rear tray verdict line is written per printer, in file order.
        Assert.Equal(new[] { "감지 안됨", "감지됨" }, System.Text.RegularExpressions.Regex.Matches(report, ">> 후면 트레이 (감지됨|감지 안됨)").Select(m => m.Groups[1].Value)); // HP feeds by hand only
        Assert.EndsWith("원본" + Environment.NewLine, report);
        // A missing dump path throws FileNotFoundException rather than returning an empty list.
        Assert.Throws<FileNotFoundException>(() => PrintTicketFileParser.ParseFile("missing.log"));
    }

    [Fact]
    public void DirectInstallRules_PrefixesDomainsAndMessages()
    {
        // The four prefixes cover one unassigned, one assigned to the current member, one assigned
        // to another member, and one inactive.
        var prefixes = new[]
        {
            new DirectInstallPrefixResponse { EffectivePrefixId = 1, Prefix = "hq", IsActive = true, SequenceWidth = 3 },
            new DirectInstallPrefixResponse { EffectivePrefixId = 2, Prefix = "AB", IsActive = true, AssignedToMemberId = 9, IsAssignedToCurrentMember = true },
            new DirectInstallPrefixResponse { EffectivePrefixId = 3, Prefix = "X", IsActive = true, AssignedToMemberId = 8, IsAssignedToCurrentMember = false },
            new DirectInstallPrefixResponse { EffectivePrefixId = 4, Prefix = "Old", IsActive = false }
        };
        var domains = new[]
        {
            new DirectInstallDomainResponse { DomainId = 1, DomainName = " " },
            new DirectInstallDomainResponse { DomainId = 2, DomainName = "본사", CanManagePrefixes = true, PrefixPolicy = "optional" }
        };

        // With the third argument true, an empty no-prefix entry comes first and AB precedes hq; X
        // belongs to another member and Old is inactive, so both are dropped. With the second
        // argument true, only the prefix assigned to the current member remains.
        Assert.Equal(new[] { "", "AB", "hq" }, DirectInstallUiPolicy.GetSelectablePrefixes(prefixes, false, true).Select(p => p.Prefix));
        Assert.Equal(new[] { "AB" }, DirectInstallUiPolicy.GetSelectablePrefixes(prefixes, true, false).Select(p => p.Prefix));
        // A domain whose PrefixPolicy is optional allows choosing no prefix.
        Assert.True(DirectInstallUiPolicy.CanSelectNoPrefix(domains[1]));
        // Asked for domain 1, whose name is blank, the refresh picks domain 2 instead.
        Assert.Equal(2, DirectInstallUiPolicy.SelectDomainAfterRefresh(domains, 1)!.DomainId);
        // A known error code maps to its own message, while an unknown code with a blank Message
        // falls back to the given text.
        Assert.StartsWith("구독 기간이 만료", DirectInstallUiPolicy.BuildStatusMessage(new DirectInstallResponse { ErrorCode = "subscriptionexpired" }, "x"));
        Assert.Equal("fallback", DirectInstallUiPolicy.BuildStatusMessage(new DirectInstallCreateResponse { ErrorCode = "Other", Message = " " }, "fallback"));
    }
}
