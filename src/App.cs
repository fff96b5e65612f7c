/*
 * Builds the process's single object graph in CreateDependencies and stores it in Dependencies,
 * then creates the main view model and window before the WPF application runs. The Startup handler
 * shows the window unless headless, tries a login with saved credentials, and only then awaits the
 * view model's initialization, so initialization sees whatever session that login produced. In
 * headless mode the handler shuts the application down once initialization completes, and Run
 * hands that exit code back from Main. The Exit handler calls the view model's Shutdown on every
 * exit path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using AlroDor.Core.Services;
using SYDATRA.Config;
using SYDATRA.Presentation;
using SYDATRA.Services;
using SYDATRA.Services.Abstractions;
using SYDATRA.ViewModels;
using SYDATRA.Views;

namespace SYDATRA;

/// <summary>
/// Program start: creates every service once, the main window model and its window, and runs
/// the start-up steps. "/unattended" installs without a window and "/spoolerfix" only resets the
/// spooler; both end the process with the run's UnattendedExitCode.
/// </summary>
public class App : Application
{
    /// <summary>The services of this run, for the windows that the view model opens.</summary>
    public static MainViewModelDependencies Dependencies { get; private set; } = null!;

    /// <summary>
    /// WPF windows require the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Leading slashes and dashes are stripped and case is ignored, so /unattended, -Unattended
        // and --UNATTENDED all match.
        bool HasSwitch(string name) => args.Any(a => string.Equals(a.TrimStart('/', '-'), name, StringComparison.OrdinalIgnoreCase));
        var unattended = HasSwitch("unattended");
        var spoolerFix = HasSwitch("spoolerfix");
        var headless = UnattendedPresentationPolicy.IsHeadlessMode(unattended, spoolerFix);

        var app = new App();
        // Assigned before the view model is built, so anything constructed afterwards can already
        // read it.
        Dependencies = CreateDependencies();
        var viewModel = new MainViewModel(Dependencies) { IsUnattendedMode = unattended, IsSpoolerFixMode = spoolerFix };
        // The window is created even when headless, but then it is never shown.
        app.MainWindow = new MainWindow(viewModel);
        app.Startup += async (_, _) =>
        {
            if (!headless)
            {
                app.MainWindow.Show();
            }

            // Awaited before InitializeAsync, so initialization starts only after the login
            // attempt has finished.
            await Dependencies.AuthService.TryLoginWithSavedCredentialsAsync();
            await viewModel.InitializeAsync();
            if (headless)
            {
                // The code passed here becomes Run's return value and so the process exit code.
                app.Shutdown((int)viewModel.UnattendedExitCode);
            }
        };
        // Runs on both the headless shutdown and a normal window close.
        app.Exit += (_, _) => viewModel.Shutdown();
        return app.Run();
    }

    private static MainViewModelDependencies CreateDependencies()
    {
        // One client serves every server-facing service: relative paths resolve against the API
        // base address, absolute driver URLs ignore it, and the 60-second timeout bounds every
        // request, driver package downloads included.
        var http = new HttpClient { BaseAddress = new Uri(ServerConfig.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        var powerShell = new PowerShellService();
        var windows = new WindowsPrinterService(powerShell);
        var receipts = new ManagedQueueReceiptStore();
        // The same receipt store instance goes to removal and to install, so both work on one
        // store.
        var removal = new PrinterRemovalService(powerShell, windows, receipts);
        var driverSearch = new DriverSearchService(http);
        var ipp = new IppPrinterService();
        var wsd = new WsdDiscoveryService();
        var snmpClient = new SnmpDeviceClient();
        var scanner = new SnmpPrinterScanner(snmpClient);
        var search = new PrinterSearchService();
        // Validation gets its own DeviceDiscoveryClient but shares snmpClient, driverSearch and
        // ipp with the rest of the graph.
        var validation = new PrinterValidationService(new ManualPrinterSearchService(snmpClient, new DeviceDiscoveryClient(), driverSearch, null, null, null), driverSearch, ipp);
        var configuration = new PrinterConfigurationService();
        var autoInstallConfig = new AutoInstallConfigService(configuration);
        var acquisition = new DriverAcquisitionService(http);
        var infSelection = new DriverInfSelectionService();
        var installService = new PrinterInstallService(powerShell, receipts);
        var preparation = new InstallPreparationService(validation, driverSearch, windows, autoInstallConfig);
        // Fax installs go through a list that holds only the default vendor implementation.
        var execution = new InstallExecutionService(installService, new IFaxVendorInstallService[] { new DefaultFaxVendorInstallService() });
        var scannerWorkflow = new ScannerWorkflowService(acquisition, infSelection, powerShell, ServerConfig.DriverDownloadBaseUrl);
        var errorReports = new ErrorReportService(http);
        var postProcess = new InstallPostProcessService(errorReports);
        // The coordinator shares acquisition and infSelection with scannerWorkflow, so both use
        // the same driver file session and package cache.
        var coordinator = new PrinterInstallCoordinator(preparation, execution, scannerWorkflow, postProcess, acquisition, infSelection, ServerConfig.DriverDownloadBaseUrl);
        var auth = new AuthenticationService(http, new CredentialsManager());
        var backup = new PrinterBackupService(http, auth, Environment.MachineName, Environment.MachineName);
        var collector = new InstalledBackupConfigCollector(windows, powerShell, scanner, Environment.MachineName);
        var backupSave = new BackupSaveWorkflowService(collector, new Naps2ProfileScannerCollector(), backup);
        var jsonMatch = new JsonMatchCodeService();
        var configLoad = new AutoInstallConfigLoadService(jsonMatch, collector);
        var semiAuto = new SemiAutoInstallPreparationService(validation, driverSearch);
        // Per-user data folder under local application data; only the notice cache file is placed
        // there.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYDATRA");

        // Every property takes the single instances built above, except
        // ScanWorkflowServiceFactory, which builds a new scan workflow with a fresh discovery
        // client and enrichment service on each call, passing the caller's apply through and
        // reusing search, scanner, driverSearch, ipp and wsd.
        return new MainViewModelDependencies
        {
            Scanner = scanner,
            InstallService = installService,
            CapabilitiesService = new PrinterCapabilitiesService(),
            PowerShellService = powerShell,
            SearchService = search,
            PrintTicketService = new PrintTicketService(),
            IppService = ipp,
            NoticeService = new NoticeService(http, Path.Combine(dataFolder, "notices.json")),
            AuthService = auth,
            BackupService = backup,
            WindowsPrinterService = windows,
            ErrorReportService = errorReports,
            DriverSearchService = driverSearch,
            ValidationService = validation,
            ScanWorkflowServiceFactory = apply => new ScanWorkflowService(search, scanner, new DeviceDiscoveryClient(), new PrinterEnrichmentService(driverSearch, ipp, wsd, apply)),
            DriverAcquisitionService = acquisition,
            DriverInfSelectionService = infSelection,
            AutoInstallConfigService = autoInstallConfig,
            PrinterConfigurationService = configuration,
            PrinterCollectionWorkflowService = new PrinterCollectionWorkflowService(),
            AutoInstallConfigLoadService = configLoad,
            AutoInstallWorkflowService = new AutoInstallWorkflowService(configLoad),
            SemiAutoInstallPreparationService = semiAuto,
            FullAutoInstallService = new FullAutoInstallService(semiAuto, coordinator),
            InstallPreparationService = preparation,
            PrinterInstallCoordinator = coordinator,
            CloudBackupWorkflowService = new CloudBackupWorkflowService(backup),
            BackupSaveWorkflowService = backupSave,
            ManualAddPrinterWorkflowService = new ManualAddPrinterWorkflowService(validation),
            ExportConfigWorkflowService = new ExportConfigWorkflowService(backupSave, jsonMatch, auth),
            DirectInstallWorkflowService = new DirectInstallWorkflowService(http, auth),
            CreateShortcutWorkflowService = new CreateShortcutWorkflowService(powerShell, http, auth, wsd, Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            DuplicatePrinterWorkflowService = new DuplicatePrinterWorkflowService(autoInstallConfig),
            PrinterItemEditWorkflowService = new PrinterItemEditWorkflowService(),
            InstalledPrinterWorkflowService = new InstalledPrinterWorkflowService(windows, removal),
            RemovalService = removal,
            DirectPrinterInstallService = new DirectPrinterInstallService(coordinator, windows, removal),
            InstallExecutionService = execution,
            ScannerWorkflowService = scannerWorkflow,
            InstallPostProcessService = postProcess
        };
    }
}
