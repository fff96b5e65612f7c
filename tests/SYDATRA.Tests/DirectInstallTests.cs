using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services;
using SYDATRA.ViewModels;
using static SYDATRA.Tests.DeviceStandInFixture;

namespace SYDATRA.Tests;

[Collection("Devices")]
public class DirectInstallTests : IClassFixture<ServerStandInFixture>
{
    private readonly ServerStandInFixture _server;

    public DirectInstallTests(ServerStandInFixture server) => _server = server;

    private async Task<DirectInstallWorkflowService> LoggedIn()
    {
        var http = _server.CreateClient();
        var auth = new AuthenticationService(http, new CredentialsManager());
        await auth.LoginAsync("20261214", "sydatra-1234", remember: false);
        return new DirectInstallWorkflowService(http, auth);
    }

    [Fact]
    public async Task Urls_BehindTheSubscriptionNumberedPerPrefix()
    {
        var service = await LoggedIn();
        // The UI policy filters the domains before the first one is used.
        var domains = DirectInstallUiPolicy.GetSelectableDomains((await service.GetDomainsAsync()).Domains);
        var prefixes = (await service.GetPrefixesAsync(domains[0].DomainId)).Prefixes;
        // Whether the empty no-prefix option is offered depends on the domain, and the inactive
        // OLD- prefix is left out.
        var selectable = DirectInstallUiPolicy.GetSelectablePrefixes(prefixes, domains[0].IsPrefixAssignmentScoped, DirectInstallUiPolicy.CanSelectNoPrefix(domains[0]));
        var hq = selectable.Single(p => p.Prefix == "HQ-");
        var printer = new PrinterInfo(Hp) { Manufacturer = "HP", Model = "E87640" };

        // The subscription is still off, so this call fails and returns no URL.
        var unpaid = await service.CreateInstallUrlAsync([printer], domains[0], hq);
        // The flag lives on the server fixture that the whole class shares, which is why it is
        // switched back off below.
        _server.Server.DirectInstall.SubscriptionActive = true;
        var first = await service.CreateInstallUrlAsync([printer], domains[0], hq);
        // A second call for the same prefix gets the next number: HQ-001, then HQ-002.
        var second = await service.CreateInstallUrlAsync([printer], domains[0], hq);
        // The inactive prefix is taken from the unfiltered list to reach the permission error.
        var inactive = await service.CreateInstallUrlAsync([printer], domains[0], prefixes.Single(p => p.Prefix == "OLD-"));
        _server.Server.DirectInstall.SubscriptionActive = false;

        Assert.Equal(new[] { "print.example", "branch.example" }, domains.Select(d => d.DomainName));
        Assert.Equal(new[] { string.Empty, "HQ-" }, selectable.Select(p => p.Prefix)); // the no-prefix option first
        Assert.Equal("구독 기간이 만료되어 바로설치 URL을 생성할 수 없습니다. 구독 상태를 확인해 주세요.", DirectInstallUiPolicy.BuildStatusMessage(unpaid, "실패"));
        Assert.Null(unpaid.Url);
        Assert.Equal(("HQ-001", "HQ-002"), (Assert.Single(first.QueueNames), Assert.Single(second.QueueNames)));
        Assert.StartsWith(_server.Server.BaseAddress + "direct/", first.Url);
        Assert.Equal("바로설치 권한이 없습니다. 관리자에게 권한 또는 접두사 배정을 확인해 주세요.", DirectInstallUiPolicy.BuildStatusMessage(inactive, "실패"));
        // A fresh service that never logged in gets the Unauthorized error code.
        Assert.Equal("Unauthorized", (await new DirectInstallWorkflowService(_server.CreateClient(), new AuthenticationService(_server.CreateClient(), new CredentialsManager())).GetDomainsAsync()).ErrorCode);
    }

    [Fact]
    public async Task DirectPrinterInstall_ReplacesTheQueueOfTheSameName()
    {
        // A queue already holds the target name, on a different driver and port.
        PrintSystemStandIn.Reset("""
            {
              "printers": [ { "Name": "SYDATRA_HQ-001 흑백", "DriverName": "Old", "PortName": "OLD_PORT" } ],
              "ports": [ { "Name": "OLD_PORT", "PrinterHostAddress": "127.0.0.21" } ],
              "drivers": [ { "Name": "Old" } ]
            }
            """);
        var chain = new InstallChain(_server);
        var direct = new DirectPrinterInstallService(chain.Coordinator, chain.Windows, new PrinterRemovalService(chain.PowerShell, chain.Windows, chain.Receipts));
        var config = new SimplePrinterConfig { Ip = Hp, Name = "HQ-001", Manufacturer = "HP", Model = "HP Color LaserJet Managed MFP E87640", Common = new() { PortName = "SYDATRA_127.0.0.21" }, A4 = new() { Black = true, BlackSimplex = true } };
        InstallWorkflowResult? result = null;

        // The install runs inside the coordinator's direct execution, and its result arrives only
        // through the ResultReporter callback.
        await chain.Coordinator.ExecuteDirectAsync(() => direct.ExecuteAsync(config, new PrinterInfo(Hp) { Manufacturer = "HP", Model = config.Model }, false, chain.DriverBaseUrl, new DirectInstallCallbacks
        {
            ApplyPrinterConfiguration = (p, db, c) => chain.Configuration.ApplyPrinterConfiguration(p, db, c, false),
            ResultReporter = r => result = r
        }));

        // A single queue is left, so the old one was replaced rather than kept beside the new one;
        // it now uses the new driver and the managed port.
        var queue = Assert.Single(PrintSystemStandIn.State()["printers"]!.AsArray())!;
        Assert.Equal(("SYDATRA_HQ-001 흑백", "HP Color LaserJet Pro E87640 PCL-6 (V4)", "SYDATRA_127.0.0.21"), ((string)queue["Name"]!, (string)queue["DriverName"]!, (string)queue["PortName"]!));
        Assert.Equal((1, 0), (result!.PrinterSuccessCount, result.FailedItems.Count));
    }
}
