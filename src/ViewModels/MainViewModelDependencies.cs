using System;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Services;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.ViewModels
{
    /// <summary>
    /// The services the main window model is built with; the program's start creates each once.
    /// </summary>
    public class MainViewModelDependencies
    {
        public SnmpPrinterScanner Scanner { get; init; } = null!;
        public PrinterInstallService InstallService { get; init; } = null!;
        public PrinterCapabilitiesService CapabilitiesService { get; init; } = null!;
        public PowerShellService PowerShellService { get; init; } = null!;
        public PrinterSearchService SearchService { get; init; } = null!;
        public PrintTicketService PrintTicketService { get; init; } = null!;
        public IppPrinterService IppService { get; init; } = null!;
        public INoticeService NoticeService { get; init; } = null!;
        public AuthenticationService AuthService { get; init; } = null!;
        public PrinterBackupService BackupService { get; init; } = null!;
        public WindowsPrinterService WindowsPrinterService { get; init; } = null!;
        public ErrorReportService ErrorReportService { get; init; } = null!;
        public DriverSearchService DriverSearchService { get; init; } = null!;
        public PrinterValidationService ValidationService { get; init; } = null!;
        public Func<Action<PrinterInfo, DbDriverSearchResult?>, IScanWorkflowService> ScanWorkflowServiceFactory { get; init; } = null!;
        public IDriverAcquisitionService DriverAcquisitionService { get; init; } = null!;
        public IDriverInfSelectionService DriverInfSelectionService { get; init; } = null!;
        public IAutoInstallConfigService AutoInstallConfigService { get; init; } = null!;
        public IPrinterConfigurationService PrinterConfigurationService { get; init; } = null!;
        public IPrinterCollectionWorkflowService PrinterCollectionWorkflowService { get; init; } = null!;
        public IAutoInstallConfigLoadService AutoInstallConfigLoadService { get; init; } = null!;
        public IAutoInstallWorkflowService AutoInstallWorkflowService { get; init; } = null!;
        public ISemiAutoInstallPreparationService SemiAutoInstallPreparationService { get; init; } = null!;
        public IFullAutoInstallService FullAutoInstallService { get; init; } = null!;
        public IInstallPreparationService InstallPreparationService { get; init; } = null!;
        public IPrinterInstallCoordinator PrinterInstallCoordinator { get; init; } = null!;
        public ICloudBackupWorkflowService CloudBackupWorkflowService { get; init; } = null!;
        public IBackupSaveWorkflowService BackupSaveWorkflowService { get; init; } = null!;
        public IManualAddPrinterWorkflowService ManualAddPrinterWorkflowService { get; init; } = null!;
        public IExportConfigWorkflowService ExportConfigWorkflowService { get; init; } = null!;
        public IDirectInstallWorkflowService DirectInstallWorkflowService { get; init; } = null!;
        public ICreateShortcutWorkflowService CreateShortcutWorkflowService { get; init; } = null!;
        public IDuplicatePrinterWorkflowService DuplicatePrinterWorkflowService { get; init; } = null!;
        public IPrinterItemEditWorkflowService PrinterItemEditWorkflowService { get; init; } = null!;
        public IInstalledPrinterWorkflowService InstalledPrinterWorkflowService { get; init; } = null!;
        public PrinterRemovalService RemovalService { get; init; } = null!;
        public IDirectPrinterInstallService DirectPrinterInstallService { get; init; } = null!;
        public IInstallExecutionService InstallExecutionService { get; init; } = null!;
        public IScannerWorkflowService ScannerWorkflowService { get; init; } = null!;
        public IInstallPostProcessService InstallPostProcessService { get; init; } = null!;
    }
}
