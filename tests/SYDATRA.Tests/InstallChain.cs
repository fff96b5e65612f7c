/*
 * Builds one object graph per test. A single HttpClient from the server fixture backs the catalog,
 * driver acquisition and error reports, and one PowerShellService is shared by the print-system
 * wrapper, the install service and the scanner workflow. The properties expose every piece, so a
 * test can drive PrinterInstallCoordinator and then inspect, or reuse directly, the same services
 * it was built from.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Services;

namespace SYDATRA.Tests;

/// <summary>
/// The install chain wired as the program's start wires it, against the server stand-in (driver
/// packages, error reports) and the print-system stand-in, with receipts in a folder of its own.
/// </summary>
internal sealed class InstallChain
{
    public InstallChain(ServerStandInFixture server)
    {
        var http = server.CreateClient();
        PowerShell = new PowerShellService();
        Windows = new WindowsPrinterService(PowerShell);
        Catalog = new DriverSearchService(http);
        // Configuration and InfSelection are set by property initializers, which run before this
        // constructor body, so they are not null when read here.
        AutoInstallConfig = new AutoInstallConfigService(Configuration);
        // The validation search is given only the catalog and the short Quick timing; the null
        // arguments leave its other collaborators out.
        Validation = new PrinterValidationService(new ManualPrinterSearchService(null, null, Catalog, null, Quick, null), Catalog);
        // Relative Uri resolution replaces the last path segment of the base address unless that
        // address ends in a slash, so the result is the drivers path on the fixture server.
        DriverBaseUrl = new Uri(server.Server.BaseAddress, "drivers").ToString();
        Acquisition = new DriverAcquisitionService(http);
        Receipts = new ManagedQueueReceiptStore(ReceiptFolder);
        Coordinator = new PrinterInstallCoordinator(
            new InstallPreparationService(Validation, Catalog, Windows, AutoInstallConfig),
            new InstallExecutionService(new PrinterInstallService(PowerShell, Receipts), [new DefaultFaxVendorInstallService()]),
            new ScannerWorkflowService(Acquisition, InfSelection, PowerShell, DriverBaseUrl),
            new InstallPostProcessService(new ErrorReportService(http)),
            Acquisition,
            InfSelection,
            DriverBaseUrl);
    }

    /// <summary>
    /// A 300 ms SNMP timeout and a 20 s overall limit keep searches for unanswering devices short.
    /// </summary>
    public static readonly PrinterSearchTimingOptions Quick = new() { SnmpTimeoutMilliseconds = 300, TotalTimeout = TimeSpan.FromSeconds(20) };

    public PowerShellService PowerShell { get; }
    public PrinterValidationService Validation { get; }
    public WindowsPrinterService Windows { get; }
    public DriverSearchService Catalog { get; }
    public PrinterConfigurationService Configuration { get; } = new();
    public AutoInstallConfigService AutoInstallConfig { get; }
    public DriverAcquisitionService Acquisition { get; }
    public DriverInfSelectionService InfSelection { get; } = new();
    public string DriverBaseUrl { get; }
    /// <summary>
    /// A new GUID folder per chain keeps one test's receipts out of another test's verification.
    /// </summary>
    public string ReceiptFolder { get; } = Path.Combine(Path.GetTempPath(), $"receipts-{Guid.NewGuid():N}");
    public ManagedQueueReceiptStore Receipts { get; }
    public PrinterInstallCoordinator Coordinator { get; }
}
