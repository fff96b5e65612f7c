/*
 * Exercises DriverSearchService against an HttpClient from the shared ServerStandInFixture. It
 * checks how one catalog lookup fills the standard, scanner, compatibility and fax driver slots
 * and the install profiles. The same search call is then driven into its other outcomes: null for
 * a model the catalog lacks, a result flagged DriverLookupFailed for an HTTP error or a refused
 * connection, and an OperationCanceledException when the caller's token is already cancelled. Each
 * test builds its own service, so only the fixture's server is shared between them.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.Tests;

public class DriverSearchServiceTests : IClassFixture<ServerStandInFixture>
{
    private readonly ServerStandInFixture _server;

    public DriverSearchServiceTests(ServerStandInFixture server) => _server = server;

    [Fact]
    public async Task ListedModel_FillsDriverSlotsProfilesAndFax()
    {
        var service = new DriverSearchService(_server.CreateClient());

        var result = await service.SearchDriverAsync("HP", "Color LaserJet Managed MFP E87640");

        Assert.NotNull(result);
        var found = result.Value;
        Assert.False(found.DriverLookupFailed);
        Assert.Equal(2, found.PrinterTypeId);
        Assert.True(found.SupportsEscl);
        Assert.Equal(101, found.StandardDriver!.Value.DriverId);
        Assert.Equal(1, found.StandardDriver.Value.Capabilities!.PrinterMethod);
        Assert.Equal(102, found.ScannerDriver!.Value.DriverId);
        // A model without a compatibility match leaves that slot null; the standard driver is not
        // copied into it.
        Assert.Null(found.CompatibilityDriver);
        Assert.Equal(DriverRole.Fax, found.FaxDriver!.Value.DriverRole);
        Assert.True(found.FaxDriver.Value.Capabilities!.SupportsFax);
        Assert.Equal(2, found.DriverInstallProfiles.Count);
        Assert.Equal("hp_clj_e87640_pcl6.zip", found.DriverInstallProfiles[0].Driver!.FileName);
        // The second profile has no driver package and is marked unsupported, but it is still
        // listed, so the count stays two.
        Assert.Null(found.DriverInstallProfiles[1].Driver);
        Assert.False(found.DriverInstallProfiles[1].IsSupported);
    }

    [Fact]
    public async Task CompatibilityMatch_GoesToCompatibilitySlot()
    {
        var service = new DriverSearchService(_server.CreateClient());

        var result = await service.SearchDriverAsync("Epson", "WF-M5299");

        Assert.Equal(202, result!.Value.CompatibilityDriver!.Value.DriverId);
        Assert.Equal(201, result.Value.StandardDriver!.Value.DriverId);
        Assert.Empty(result.Value.DriverInstallProfiles);
    }

    [Fact]
    public async Task UnknownModel_ReturnsNull()
    {
        var service = new DriverSearchService(_server.CreateClient());

        Assert.Null(await service.SearchDriverAsync("HP", "No Such Model 9000"));
    }

    [Fact]
    public async Task HttpErrorOrUnreachableServer_ReturnsLookupFailure()
    {
        // Empty maker and model draw an HTTP error from the server, which must come back as a
        // result flagged DriverLookupFailed rather than null.
        var badRequest = await new DriverSearchService(_server.CreateClient()).SearchDriverAsync("", "");
        // Nothing listens on port 1 of the loopback address, so the connection is refused and the
        // service must turn that into a failure result that carries a message.
        var closed = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") };
        var unreachable = await new DriverSearchService(closed).SearchDriverAsync("HP", "E87640");

        Assert.True(badRequest!.Value.DriverLookupFailed);
        Assert.True(unreachable!.Value.DriverLookupFailed);
        Assert.False(string.IsNullOrEmpty(unreachable.Value.DriverLookupFailureMessage));
    }

    [Fact]
    public async Task CancelledByCaller_Throws()
    {
        var service = new DriverSearchService(_server.CreateClient());
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        // Caller cancellation is the one outcome that propagates as an exception instead of
        // becoming a failure result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.SearchDriverAsync("HP", "E87640", cts.Token));
    }
}
