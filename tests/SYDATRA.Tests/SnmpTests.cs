using System.Net;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using Lextm.SharpSnmpLib;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class SnmpTests
{
    private static readonly OctetString Public = new("public");
    /// <summary>
    /// Port 161 is the standard SNMP agent port.
    /// </summary>
    private static IPEndPoint At(string address) => new(IPAddress.Parse(address), 161);

    [Fact]
    public void Query_IdentifiesEachPrinter()
    {
        var client = new SnmpDeviceClient();

        var hp = client.Query(Hp);
        // The list holds a padded, an exact and an empty community, and the v2 query still
        // succeeds with it.
        var epson = client.Query(Epson, new[] { " public", "public", "" }, SnmpQueryVersion.V2);

        Assert.True(hp.IsReachable && hp.IsQuerySuccessful);
        Assert.Equal(("HP", "HP Color LaserJet Managed MFP E87640", "CNB1K2L3M4"), (hp.Manufacturer, hp.Model, hp.SerialNumber));
        Assert.Equal(("Epson", "EPSON WF-M5299 Series", "X4EX001234"), (epson.Manufacturer, epson.Model, epson.SerialNumber));
    }

    [Fact]
    public void Query_WrongCommunityOrSilentAddress_IsUnreachable()
    {
        var client = new SnmpDeviceClient();

        Assert.False(client.Query(Hp, new[] { "private" }, timeoutMilliseconds: 300).IsReachable);
        // Even with the walk fallback enabled, a silent address stays unreachable.
        Assert.False(client.Query(Silent, timeoutMilliseconds: 300, enableWalkFallback: true).IsReachable);
        // A host name gives an unreachable result rather than an exception.
        Assert.False(client.Query("printer.local").IsReachable);
    }

    [Fact]
    public void Query_WalkFallbackFindsModelAtAnotherIndex()
    {
        // sysDescr names no maker; the sysObjectID does (Brother, 2435); hrDeviceDescr is at index 3.
        using var host = StartCustom("""
            {"devices":[{"name":"walk-only","address":"127.0.0.31","snmp":{
              "1.3.6.1.2.1.1.1.0":{"OctetString":"Print Server"},
              "1.3.6.1.2.1.1.2.0":{"ObjectIdentifier":"1.3.6.1.4.1.2435.2.3.9.1"},
              "1.3.6.1.2.1.25.3.2.1.3.3":{"OctetString":"Brother HL-L2350DW series"},
              "1.3.6.1.2.1.43.5.1.1.17.1":{"OctetString":"0000000000"}}}]}
            """);
        var client = new SnmpDeviceClient();

        // Without the walk, the fixed OIDs miss the model at index 3, so identification fails.
        var withoutWalk = client.Query("127.0.0.31", timeoutMilliseconds: 500);
        var withWalk = client.Query("127.0.0.31", timeoutMilliseconds: 500, enableWalkFallback: true);

        Assert.False(withoutWalk.IsQuerySuccessful);
        Assert.True(withWalk.IsQuerySuccessful);
        Assert.Equal(("Brother", "Brother HL-L2350DW series"), (withWalk.Manufacturer, withWalk.Model));
        Assert.Null(withWalk.SerialNumber); // a placeholder serial is not reliable
    }

    [Fact]
    public void Gets_SingleBatchAndPerOid_WithVersionFallback()
    {
        var snmp = new SnmpCommunicationService();
        // The last OID is absent on the agent, so each call has one value it cannot return.
        var oids = new[] { "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.43.10.2.1.4.1.1", "1.3.6.1.2.1.1.4.0" };

        Assert.Equal("EPSON1A2B3C", snmp.GetSnmpValue(At(Epson), Public, "1.3.6.1.2.1.1.5.0"));
        // v1 fails the whole batch on the missing sysContact; the v2 batch fills the rest.
        Assert.All(snmp.GetSnmpValues(VersionCode.V1, At(Hp), Public, oids).Values, Assert.Null);
        // Without a version, the batch falls back to v2 after the whole v1 batch fails.
        var batch = snmp.GetSnmpValues(At(Hp), Public, oids);
        // Asking each OID on its own under v1 means a missing OID nulls only itself.
        var perOid = snmp.GetSnmpValuesIndividually(VersionCode.V1, At(Hp), Public, oids);

        foreach (var values in new[] { batch, perOid })
        {
            Assert.Equal("NPI8C1D2E", values["1.3.6.1.2.1.1.5.0"]);
            Assert.Equal("184230", values["1.3.6.1.2.1.43.10.2.1.4.1.1"]);
            Assert.Null(values["1.3.6.1.2.1.1.4.0"]);
        }
        // A wrong community with a 200 ms timeout returns null instead of throwing.
        Assert.Null(snmp.GetSnmpValue(At(Hp), new OctetString("private"), "1.3.6.1.2.1.1.5.0", 200));
    }

    [Fact]
    public void DiagnosticGet_ReportsWhyAValueIsMissing()
    {
        var snmp = new SnmpCommunicationService();

        // With fallback, the value is found and UsedVersion names v2.
        var found = snmp.TryGetSnmpValueDetailedWithFallback(At(Hp), Public, "1.3.6.1.2.1.1.5.0");
        var missingV2 = snmp.TryGetSnmpValueDetailed(VersionCode.V2, At(Hp), Public, "1.3.6.1.2.1.1.4.0");
        var missingBoth = snmp.TryGetSnmpValueDetailedWithFallback(At(Hp), Public, "1.3.6.1.2.1.1.4.0");
        var silent = snmp.TryGetSnmpValueDetailed(VersionCode.V2, At(Silent), Public, "1.3.6.1.2.1.1.5.0", 200);

        Assert.True(found.IsSuccess);
        Assert.Equal(VersionCode.V2, found.UsedVersion);
        Assert.Equal(SnmpGetDiagnosticStatus.NoSuchObject, missingV2.Status);
        Assert.Equal(SnmpGetDiagnosticStatus.Exception, missingBoth.Status); // v1 answers noSuchName
        // The combined message lists the v2 reason first.
        Assert.StartsWith("v2: NoSuchObject", missingBoth.ErrorMessage);
        // A silent agent is reported as Timeout, distinct from a missing object.
        Assert.Equal(SnmpGetDiagnosticStatus.Timeout, silent.Status);
    }

    [Theory]
    [InlineData(SnmpWalkExecutionMode.Default, 1)]
    [InlineData(SnmpWalkExecutionMode.GetNext, 2)]
    [InlineData(SnmpWalkExecutionMode.GetBulk, 3)]
    [InlineData(SnmpWalkExecutionMode.NextThenBulk, 50)]
    public async Task Walk_StaysInSubtreeInEveryMode(SnmpWalkExecutionMode mode, int maxRepetitions)
    {
        var snmp = new SnmpCommunicationService();
        // Each mode runs with a different bulk repetition count, so the walk must stop at the
        // subtree end however many rows come back per request.
        var options = new SnmpWalkOptions { ExecutionMode = mode, BulkMaxRepetitions = maxRepetitions };

        var levels = await snmp.WalkAsync(Hp, "public", "1.3.6.1.2.1.43.11.1.1.9", VersionCode.V2, 1000, options);
        var v1 = await snmp.WalkAsync(Epson, "public", "1.3.6.1.4.1.1248", VersionCode.V1, 1000, options);

        // A negative remaining level such as -3 is kept unchanged as text.
        Assert.Equal(new[] { "64", "35", "12", "-3" }, levels.Select(l => l.Value));
        Assert.Equal("1.3.6.1.2.1.43.11.1.1.9.1.4", levels[^1].OID);
        Assert.Equal(("1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1", "WF-M5299 Series"), v1.Single()); // ends at the end of the MIB
    }

    [Fact]
    public async Task Walk_ReportsProgressAndTimeouts()
    {
        var snmp = new SnmpCommunicationService();
        var counts = new List<int>();
        var diagnostics = new List<string>();

        // SyncProgress reports synchronously in call order, unlike Progress<T>, which posts its
        // callbacks.
        var all = await snmp.WalkWithProgressAsync(Hp, "public", "1.3.6.1.2.1", VersionCode.V2, new SyncProgress<int>(counts.Add));
        // Named arguments walk the default root at the silent address with a 200 ms timeout.
        var silent = await snmp.WalkAsync(Silent, timeout: 200, walkOptions: new SnmpWalkOptions { DiagnosticProgress = new SyncProgress<string>(diagnostics.Add) });

        Assert.Equal(17, all.Count);
        // The 17 values were reported at 10 and again at the end, 17.
        Assert.Equal(new[] { 10, 17 }, counts);
        Assert.Equal("CNB1K2L3M4", all.Single(v => v.OID == "1.3.6.1.2.1.43.5.1.1.17.1").Value);
        Assert.Empty(silent);
        // The timeout gives exactly one diagnostic and an empty result instead of an exception.
        Assert.StartsWith("SNMP WALK 타임아웃", Assert.Single(diagnostics));
    }

    [Fact]
    public async Task EnterpriseWalks_CoverTheMakersSubtrees()
    {
        var snmp = new SnmpCommunicationService();

        // The enterprise walk tags each value with the given manufacturer name.
        var enterprise = await snmp.WalkEnterpriseAsync(Hp, "Hewlett-Packard");
        var combined = await snmp.WalkWithEnterpriseAsync(Epson, "EPSON");

        Assert.Equal(3, enterprise.Count);
        Assert.All(enterprise, e => Assert.Equal("Enterprise-Hewlett-Packard", e.Manufacturer));
        // The combined walk returns standard values and enterprise values side by side, told apart
        // by Type.
        Assert.Equal(10, combined.Count(c => c.Type == "Standard"));
        Assert.Equal("WF-M5299 Series", combined.Single(c => c.Type == "Enterprise-EPSON").Value);
    }

    [Fact]
    public void ProfileSelection_FromSysObjectIdAndManufacturer()
    {
        var selector = new SnmpEnterpriseProfileSelector();

        // A leading dot is accepted, and an exact sysObjectID match ranks ahead of the broader
        // profile.
        var exact = selector.SelectCandidates(".1.3.6.1.4.1.29999.1");
        // An OID with no exact profile still matches by its enterprise number.
        var byNumber = selector.SelectCandidates("1.3.6.1.4.1.1602.4.1");
        // The manufacturer name is trimmed before matching, and an unknown maker gives no targets.
        var epson = selector.GetManufacturerFallbackTargets(" Epson ");

        Assert.Equal(new[] { "hp-officejetpro-8600-n911", "hp-enterprise29999" }, exact.Select(m => m.Profile.ProfileId));
        Assert.Equal(SnmpEnterpriseProfileMatchKind.SysObjectIdExact, exact[0].MatchKind);
        Assert.Equal(("canon-enterprise1602", SnmpEnterpriseProfileMatchKind.EnterpriseNumber), (byNumber.Single().Profile.ProfileId, byNumber.Single().MatchKind));
        Assert.Equal(new[] { 1248, 345 }, epson.Select(t => t.EnterpriseNumber));
        Assert.All(epson, t => Assert.Equal("1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1", t.ValidationOid));
        Assert.Empty(selector.GetManufacturerFallbackTargets("Acme"));
    }

    [Fact]
    public async Task TonerReader_ReadsIntegersAndTestsTheConnection()
    {
        var reader = new SnmpTonerReader();

        Assert.Equal(35, await reader.ReadIntValueAsync(Hp, "1.3.6.1.2.1.43.11.1.1.9.1.2"));
        Assert.Equal(184230, await reader.ReadIntValueAsync(Hp, "1.3.6.1.2.1.43.10.2.1.4.1.1"));
        // A text value yields null instead of a parse error.
        Assert.Null(await reader.ReadIntValueAsync(Hp, "1.3.6.1.2.1.1.5.0")); // text
        // A connection test succeeds only with an answering agent and the right community.
        Assert.True(await reader.TestConnectionAsync(Epson));
        Assert.False(await reader.TestConnectionAsync(Silent));
        Assert.False(await reader.TestConnectionAsync(Hp, "private"));
    }

    [Fact]
    public async Task CollectCounters_FromFormulaMappingsAndTonerCalculation()
    {
        // The formula picks function 1 for black and 2 for color. The toner mappings pair
        // remaining values with maximums, but yellow has no maximum.
        var printer = new Printer
        {
            IpAddress = Hp,
            CounterFormula = """{"blackItems":[{"oidFunctionId":1,"displayName":"흑백"}],"colorItems":[{"oidFunctionId":2,"displayName":"컬러"}]}""",
            TonerCalculation = new TonerCalculationInfo { CalculationMethod = "MaxAndRemaining" },
            OidMappings =
            [
                new() { OidFunctionId = 1, FunctionName = "MonoCount", Oid = "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.6.0", SnmpVersion = "v1" },
                new() { OidFunctionId = 2, FunctionName = "ColorCount", Oid = "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.7.0" },
                new() { OidFunctionId = 3, FunctionName = "BlackTonerRemaining", Oid = "1.3.6.1.2.1.43.11.1.1.9.1.1" },
                new() { OidFunctionId = 4, FunctionName = "BlackTonerLevelMax", Oid = "1.3.6.1.2.1.43.11.1.1.8.1.1" },
                new() { OidFunctionId = 5, FunctionName = "CyanTonerRemaining", Oid = "1.3.6.1.2.1.43.11.1.1.9.1.2" },
                new() { OidFunctionId = 6, FunctionName = "CyanTonerLevelMax", Oid = "1.3.6.1.2.1.43.11.1.1.8.1.2" },
                new() { OidFunctionId = 7, FunctionName = "MagentaTonerRemaining", Oid = "1.3.6.1.2.1.43.11.1.1.9.1.3" },
                new() { OidFunctionId = 8, FunctionName = "MagentaTonerLevelMax", Oid = "1.3.6.1.2.1.43.11.1.1.8.1.3" },
                new() { OidFunctionId = 9, FunctionName = "YellowTonerRemaining", Oid = "1.3.6.1.2.1.43.11.1.1.9.1.4" }
            ]
        };

        var data = await new CounterCollectionService().CollectCountersAsync(printer);

        Assert.True(data.IsSuccess);
        // The total equals black plus color: 121400 + 62830 = 184230.
        Assert.Equal((121400, 62830, 184230), (data.BlackPrintCount, data.ColorPrintCount, data.TotalPrintCount));
        // The levels come out equal to the raw remaining values walked earlier, including the
        // yellow -3.
        Assert.Equal((64, 35, 12, -3), (data.BlackTonerLevel, data.CyanTonerLevel, data.MagentaTonerLevel, data.YellowTonerLevel));
        Assert.Equal(2, data.OidVerificationData!.Count);
    }

    [Fact]
    public async Task CollectCounters_WithoutFormulaMappingsOrAnswer_Fails()
    {
        var service = new CounterCollectionService();

        var noMappings = await service.CollectCountersAsync(new Printer { IpAddress = Hp });
        // A mapping without a formula still fails, and the message names the missing
        // CounterFormula.
        var noFormula = await service.CollectCountersAsync(new Printer { IpAddress = Hp, OidMappings = [new() { Oid = "1.3.6.1.2.1.1.5.0" }] });
        var switchedOff = await service.CollectCountersAsync(new Printer
        {
            IpAddress = Silent,
            CounterFormula = """{"blackItems":[{"oidFunctionId":1}]}""",
            OidMappings = [new() { OidFunctionId = 1, Oid = "1.3.6.1.2.1.43.10.2.1.4.1.1" }]
        });

        Assert.Equal("OID 매핑이 구성되어 있지 않습니다.", noMappings.ErrorMessage);
        Assert.False(noFormula.IsSuccess);
        Assert.StartsWith("CounterFormula가 설정되지 않았습니다", noFormula.ErrorMessage);
        Assert.False(switchedOff.IsReachable || switchedOff.IsSuccess); // every read timed out
    }

    [Fact]
    public void BerValues_DecodeAsTheCodeReadsThem()
    {
        // The host serves one value per SNMP type, including negative and maximum-size numbers.
        using var host = StartCustom("""
            {"devices":[{"name":"values","address":"127.0.0.32","snmp":{
              "1.3.6.1.2.1.1.1.0":{"Integer":-2},
              "1.3.6.1.2.1.1.2.0":{"ObjectIdentifier":"1.3.6.1.4.1.300000.1.128"},
              "1.3.6.1.2.1.1.3.0":{"Counter32":4000000000},
              "1.3.6.1.2.1.1.4.0":{"Counter64":18446744073709551615},
              "1.3.6.1.2.1.1.5.0":{"Gauge32":128},
              "1.3.6.1.2.1.1.6.0":{"OctetString":"PRN001"},
              "1.3.6.1.2.1.1.7.0":{"IpAddress":"127.0.0.32"}}}]}
            """);
        var snmp = new SnmpCommunicationService();
        var values = snmp.GetSnmpValues(VersionCode.V2, At("127.0.0.32"), Public,
            Enumerable.Range(1, 7).Select(i => $"1.3.6.1.2.1.1.{i}.0"));

        // Each type decodes to its plain text: the Integer keeps its sign, and the Counter64
        // maximum is read without overflow.
        Assert.Equal(new[] { "-2", "1.3.6.1.4.1.300000.1.128", "4000000000", "18446744073709551615", "128", "PRN001", "127.0.0.32" }, values.Values);
        // The enterprise number is the part after 1.3.6.1.4.1 in a sysObjectID, here 300000.
        Assert.Equal(300000, PrinterOidConstants.ParseEnterpriseNumber(values["1.3.6.1.2.1.1.2.0"]));
    }

    [Fact]
    public async Task WalkValues_SixCharacterTextIsNotAMacAddress()
    {
        using var host = StartCustom("""
            {"devices":[{"name":"short","address":"127.0.0.33","snmp":{"1.3.6.1.2.1.43.5.1.1.17.1":{"OctetString":"PRN001"}}}]}
            """);

        // The walk covers the whole subtree at 1.3.6.1.2.1.43, which here holds one value.
        var walked = await new SnmpCommunicationService().WalkAsync("127.0.0.33", rootOid: "1.3.6.1.2.1.43");

        // Six bytes of text stay text rather than being formatted as a MAC address.
        Assert.Equal("PRN001", walked.Single().Value);
        // Formatting uses lowercase hex, and masking replaces the last three bytes with xx.
        Assert.Equal("aa:bb:cc:xx:xx:xx", SnmpCommunicationService.FormatMacAddress(new byte[] { 0xAA, 0xBB, 0xCC, 1, 2, 3 }, mask: true));
    }

    [Theory]
    [InlineData("HP ETHERNET MULTI-ENVIRONMENT,ROM none", "HP", "ETHERNET MULTI-ENVIRONMENT")]
    [InlineData("Canon iR-ADV C5535 /P", "Canon", "iR-ADV C5535 /P")]
    [InlineData("FUJI XEROX DocuCentre-VI C3371", "Fuji Xerox", "DocuCentre-VI C3371")]
    [InlineData("Linux 5.10 armv7l", null, null)]
    public void ParseDeviceInfo_FindsMakerAndModel(string sysDescr, string? manufacturer, string? model)
    {
        // A sysDescr with no known maker yields null for both maker and model.
        Assert.Equal((manufacturer, model), new PrinterModelParsingService().ParseDeviceInfo(sysDescr));
    }

    [Fact]
    public void IdentityRules_ManufacturerSourcesAndSerials()
    {
        var resolver = new PrinterIdentityResolver(null);

        // The HpDeviceDefinition string supplies maker and model. The "N/A" serial is rejected in
        // favour of the additional candidate.
        var fromDeviceId = resolver.Resolve(new PrinterIdentityInput { SysObjectId = "1.3.6.1.4.1.11.2.3.9.1", HpDeviceDefinition = "MFG:HP;MDL:LaserJet M404;", SerialNumber = "N/A", AdditionalSerialCandidates = ["PHBQ123456"] });
        // A maker name alone, with no real model, is not a successful identification.
        var onlyMaker = resolver.Resolve(new PrinterIdentityInput { VendorName = "Hewlett-Packard", ModelName = "HP" });

        Assert.Equal(("HP", "LaserJet M404", "PHBQ123456"), (fromDeviceId.Manufacturer, fromDeviceId.Model, fromDeviceId.SerialNumber));
        Assert.False(onlyMaker.IsSuccess);
        // Serial fallback candidates are chosen from the sysObjectID when no manufacturer is
        // given.
        Assert.Equal(new[] { "1.3.6.1.4.1.1602.1.2.1.4.0", "1.3.6.1.2.1.47.1.1.1.1.11.1" }, PrinterOidConstants.GetSerialNumberFallbackCandidates(null, "1.3.6.1.4.1.1602.4.1"));
        // An OID outside 1.3.6.1.4.1 has no enterprise number, so null comes back.
        Assert.Null(PrinterOidConstants.ParseEnterpriseNumber("1.3.6.1.2.1.1.2.0"));
        // A serial made only of dashes is not treated as reliable.
        Assert.Null(PrinterSerialNumberHelper.NormalizeReliableSerialNumber("--------"));
    }

    /// <summary>
    /// This IProgress calls its action directly on the reporting thread, so collected values keep
    /// their order and exist as soon as the awaited call returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
