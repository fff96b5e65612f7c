/*
 * Holds the state and commands of the main printer-installer window as a WPF view model. The
 * constructor copies every service from one dependencies bundle, builds the window title from the
 * assembly version, creates the commands, and hooks the printer list so each added item's changes
 * are watched. InitializeAsync runs a single startup sequence: network setup, notices, sites when
 * logged in, the notice refresh timer, then the auto-install check. Status and progress setters
 * raise change events for the display strings and command states derived from them. The cloud
 * backup flow holds an exclusive UI guard, ensures a login, loads the current device's backup, and
 * sends the dialog's choice to restore or save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SYDATRA.Models;
using SYDATRA.Services;
using SYDATRA.Services.Abstractions;
using SYDATRA.Views;
using SYDATRA.Config;
using SYDATRA.Presentation;
using System.Windows.Media;
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private readonly SnmpPrinterScanner _scanner;
        private readonly PrinterInstallService _installService;
        private readonly PrinterCapabilitiesService _capabilitiesService;
        private readonly PowerShellService _powerShellService;
        private readonly PrinterSearchService _searchService;
        private readonly PrintTicketService _printTicketService;
        private readonly IppPrinterService _ippService;
        private readonly IScanWorkflowService _scanWorkflowService;
        private readonly IDriverAcquisitionService _driverAcquisitionService;
        private readonly IDriverInfSelectionService _driverInfSelectionService;
        private readonly IAutoInstallConfigService _autoInstallConfigService;
        private readonly IPrinterConfigurationService _printerConfigurationService;
        private readonly IPrinterCollectionWorkflowService _printerCollectionWorkflowService;
        private readonly IAutoInstallConfigLoadService _autoInstallConfigLoadService;
        private readonly IAutoInstallWorkflowService _autoInstallWorkflowService;
        private readonly ISemiAutoInstallPreparationService _semiAutoInstallPreparationService;
        private readonly IFullAutoInstallService _fullAutoInstallService;
        private readonly IPrinterInstallCoordinator _printerInstallCoordinator;
        private readonly IDirectPrinterInstallService _directPrinterInstallService;
        private readonly ICloudBackupWorkflowService _cloudBackupWorkflowService;
        private readonly IBackupSaveWorkflowService _backupSaveWorkflowService;
        private readonly IManualAddPrinterWorkflowService _manualAddPrinterWorkflowService;
        private readonly IExportConfigWorkflowService _exportConfigWorkflowService;
        private readonly IDirectInstallWorkflowService _directInstallWorkflowService;
        private readonly ICreateShortcutWorkflowService _createShortcutWorkflowService;
        private readonly IDuplicatePrinterWorkflowService _duplicatePrinterWorkflowService;
        private readonly IPrinterItemEditWorkflowService _printerItemEditWorkflowService;
        private readonly IInstalledPrinterWorkflowService _installedPrinterWorkflowService;
        private readonly PrinterRemovalService _removalService;
        private readonly IInstallPreparationService _installPreparationService;
        private readonly IInstallExecutionService _installExecutionService;
        private readonly IScannerWorkflowService _scannerWorkflowService;
        private readonly IInstallPostProcessService _installPostProcessService;
        private readonly NoticeCoordinator _noticeCoordinator;
        private readonly AuthenticationService _authService;
        private readonly PrinterBackupService _backupService;
        private readonly WindowsPrinterService _windowsPrinterService;
        private readonly ErrorReportService _errorReportService;
        private readonly DriverSearchService _driverSearchService;
        private readonly PrinterValidationService _validationService;
        private bool _loadedConfigInstallNaps2Requested;
        private int _lastInstallSuccessCount;
        private int _lastInstallFailCount;

        /// <summary>
        /// Remembers keys for which a report prompt was already shown. Keys compare
        /// case-insensitively, so "ABC" and "abc" count as the same entry.
        /// </summary>
        private readonly HashSet<string> _unsupportedPrinterReportPromptedKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores one reported flag per key, also compared case-insensitively, so a repeated key
        /// overwrites its earlier state instead of adding another.
        /// </summary>
        private readonly Dictionary<string, bool> _reportedEsclSupportStates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced as a whole rather than mutated here, so readers holding the old instance keep
        /// seeing its values.
        /// </summary>
        private InstallRequestContext _installRequestContext = new InstallRequestContext();
        private bool _isAutomatedInstallPresentationVisible;
        /// <summary>
        /// Starts with the placeholder mode label until an automated install sets a real one.
        /// </summary>
        private string _automatedInstallModeDisplay = "자동 설치 준비";
        private string _automatedInstallTargetDisplay = string.Empty;
        private bool _isBusy;
        private int _progressValue;
        private int _overallProgressValue;
        private bool _isScanning;
        private bool _isStopping;
        /// <summary>
        /// Null until a scan creates it, which is why Shutdown cancels it through a null check.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// Waits one second (1000 ms) before hiding the progress panel, so a finished state stays
        /// visible briefly.
        /// </summary>
        private const int ProgressPanelHideDelayMilliseconds = 1000;
        /// <summary>
        /// Lets a pending delayed hide be cancelled when a new operation starts before the delay
        /// ends.
        /// </summary>
        private CancellationTokenSource _pendingProgressHideCts;
        private ObservableCollection<PrinterInfo> _printers = new();
        private System.Windows.Media.Brush _overallProgressBrush = DefaultOverallProgressBrush;
        private System.Windows.Media.Brush _currentProgressBrush = DefaultCurrentProgressBrush;
        private string _overallStatusMessage = string.Empty;
        private string _statusMessage = string.Empty;
        private string _detailStatusMessage = string.Empty;
        private bool _installBlackWhite;
        private bool _installColor;
        private bool _installDuplex;
        private bool _installRearTray;
        /// <summary>
        /// Defaults to long-edge duplex, so enabling duplex without touching this option binds the
        /// long edge.
        /// </summary>
        private bool _isDuplexLongEdge = true;
        private NoticeInfo _noticeInfo = new NoticeInfo();
        private ObservableCollection<SiteItem> _sites = new ObservableCollection<SiteItem>();
        private SiteItem _selectedSite;
        private ObservableCollection<DepartmentItem> _departments = new ObservableCollection<DepartmentItem>();
        private DepartmentItem _selectedDepartment;
        /// <summary>
        /// Lock object that guards only the creation of _initializationTask in InitializeAsync.
        /// </summary>
        private readonly object _initializationSync = new();
        private Task _initializationTask;
        private string _windowTitle = "SYDATRA - 프린터 설치 관리자";
        /// <summary>
        /// Each presenter and the guard are created once per view model and live as long as it
        /// does.
        /// </summary>
        private readonly OperationProgressPresenter _overallProgressPresenter = new();
        private readonly InstallationResultPresenter _installationResultPresenter = new();
        /// <summary>
        /// Used by the exclusive UI operation helpers so that only one long operation runs at a
        /// time.
        /// </summary>
        private readonly ExclusiveOperationGuard _exclusiveOperationGuard = new();
        /// <summary>
        /// Evaluated on each access, so it always reflects the current ServerConfig value.
        /// </summary>
        private static string DriverBaseUrl => ServerConfig.DriverDownloadBaseUrl;
        private string _targetIpAddress = string.Empty;
        /// <summary>
        /// Kept as text because it binds to an input box; "3" is the default number of seconds.
        /// </summary>
        private string _snmpSearchTimeoutSeconds = "3";
        private ListMode _currentMode;

        /// <summary>
        /// Totals from the most recent NAPS2 run, reset and filled by that flow for its summary.
        /// </summary>
        private int _lastNaps2TargetPrinterCount;
        private int _lastNaps2SuccessCount;
        private int _lastNaps2FailureCount;
        private readonly List<string> _lastNaps2Details = new();
        /// <summary>
        /// Totals from the most recent toolbar action, kept separately from the install and NAPS2
        /// counts.
        /// </summary>
        private int _lastToolbarTargetCount;
        private int _lastToolbarSuccessCount;
        private int _lastToolbarFailureCount;

        public bool IsAutomatedInstallPresentationVisible
        {
            get => _isAutomatedInstallPresentationVisible;
            set => SetProperty(ref _isAutomatedInstallPresentationVisible, value);
        }

        public string AutomatedInstallModeDisplay
        {
            get => _automatedInstallModeDisplay;
            set => SetProperty(ref _automatedInstallModeDisplay, value);
        }

        public string AutomatedInstallTargetDisplay
        {
            get => _automatedInstallTargetDisplay;
            set => SetProperty(ref _automatedInstallTargetDisplay, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Refreshes the long-running commands only on a real change, since SetProperty returns
            // false when the value is unchanged.
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    RaiseLongRunningCommandCanExecuteChanged();
                }
            }
        }

        private bool _isAutoInstalling;

        public ObservableCollection<PrinterInfo> Printers
        {
            get => _printers;
            set => SetProperty(ref _printers, value);
        }

        public int ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public System.Windows.Media.Brush OverallProgressBrush
        {
            get => _overallProgressBrush;
            set => SetProperty(ref _overallProgressBrush, value);
        }

        public System.Windows.Media.Brush CurrentProgressBrush
        {
            get => _currentProgressBrush;
            set => SetProperty(ref _currentProgressBrush, value);
        }

        public int OverallProgressValue
        {
            get => _overallProgressValue;
            set => SetProperty(ref _overallProgressValue, value);
        }

        public string OverallStatusMessage
        {
            get => _overallStatusMessage;
            set
            {
                // OverallStatusDisplayMessage is computed from this field, so it gets its own
                // change event whenever the raw message changes.
                if (SetProperty(ref _overallStatusMessage, value))
                {
                    OnPropertyChanged(nameof(OverallStatusDisplayMessage));
                }
            }
        }

        /// <summary>
        /// Adds the overall-task prefix unless it is already there. Blank or null gives just the
        /// prefix with a colon, a message already starting with the prefix is returned as is, and
        /// "X" becomes prefix + " : X", so the prefix never appears twice.
        /// </summary>
        public string OverallStatusDisplayMessage
        {
            get
            {
                var message = _overallStatusMessage ?? string.Empty;

                if (string.IsNullOrWhiteSpace(message))
                {
                    return "전체 작업 :";
                }

                if (message.StartsWith("전체 작업", StringComparison.Ordinal))
                {
                    return message;
                }

                return $"전체 작업 : {message}";
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                // Only the current-status line depends on the main message; the detail line reads
                // only the detail field.
                if (SetProperty(ref _statusMessage, value))
                {
                    OnPropertyChanged(nameof(CurrentStatusDisplayMessage));
                }
            }
        }

        public string DetailStatusMessage
        {
            get => _detailStatusMessage;
            set
            {
                // Both display strings read the detail field, so both are raised; the current line
                // can switch between detail and main text.
                if (SetProperty(ref _detailStatusMessage, value))
                {
                    OnPropertyChanged(nameof(DetailStatusDisplayMessage));
                    OnPropertyChanged(nameof(CurrentStatusDisplayMessage));
                }
            }
        }

        /// <summary>
        /// Empty when there is no detail, so the bound detail line shows nothing instead of a bare
        /// prefix.
        /// </summary>
        public string DetailStatusDisplayMessage
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_detailStatusMessage))
                {
                    return $"세부 작업 : {_detailStatusMessage}";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// The detail message wins over the main one. With StatusMessage "A" and
        /// DetailStatusMessage "B" the result is prefix + "B"; when the detail is blank or
        /// whitespace it falls back to prefix + "A", and to the bare prefix when both are empty.
        /// </summary>
        public string CurrentStatusDisplayMessage
        {
            get
            {
                var mainMessage = _statusMessage ?? string.Empty;
                var detailMessage = _detailStatusMessage ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(detailMessage))
                {
                    return $"현재 작업 : {detailMessage}";
                }

                return $"현재 작업 : {mainMessage}";
            }
        }

        public bool IsScanning
        {
            get => _isScanning;
            set
            {
                // The button label is derived from IsScanning, so it is raised together with the
                // command-state refresh.
                if (SetProperty(ref _isScanning, value))
                {
                    OnPropertyChanged(nameof(ScanButtonContent));
                    RaiseLongRunningCommandCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The same button acts as start and stop: while scanning its label offers stopping,
        /// otherwise the detailed search.
        /// </summary>
        public string ScanButtonContent => IsScanning ? "검색 중지" : "상세검색";

        public bool IsStopping
        {
            get => _isStopping;
            set
            {
                // Only the scan command depends on this flag, so only its CanExecute is
                // re-queried.
                if (SetProperty(ref _isStopping, value))
                {
                    (ScanCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Computed on every read with no setter, so change notification must be raised explicitly,
        /// as the Printers collection handler does.
        /// </summary>
        public bool IsAnyPrinterSelected => Printers.Any(p => p.IsSelected);

        public bool InstallBlackWhite
        {
            get => _installBlackWhite;
            set => SetProperty(ref _installBlackWhite, value);
        }

        public bool InstallColor
        {
            get => _installColor;
            set => SetProperty(ref _installColor, value);
        }

        public bool InstallDuplex
        {
            get => _installDuplex;
            set
            {
                // IsDuplexOptionsVisible mirrors this flag, so the duplex sub-options appear and
                // disappear with it.
                if (SetProperty(ref _installDuplex, value))
                {
                    OnPropertyChanged(nameof(IsDuplexOptionsVisible));
                }
            }
        }

        public bool InstallRearTray
        {
            get => _installRearTray;
            set => SetProperty(ref _installRearTray, value);
        }

        public bool IsDuplexLongEdge
        {
            get => _isDuplexLongEdge;
            set => SetProperty(ref _isDuplexLongEdge, value);
        }

        public bool IsDuplexOptionsVisible => InstallDuplex;

        public NoticeInfo NoticeInfo
        {
            get => _noticeInfo;
            set => SetProperty(ref _noticeInfo, value);
        }

        public ObservableCollection<SiteItem> Sites
        {
            get => _sites;
            set => SetProperty(ref _sites, value);
        }

        /// <summary>
        /// Changing the site starts a department reload without awaiting it. Setting the same site
        /// again does not reload, because SetProperty returns false when the value is unchanged.
        /// Quick successive changes can start overlapping reloads; only the one for the site still
        /// selected fills Departments.
        /// </summary>
        public SiteItem SelectedSite
        {
            get => _selectedSite;
            set
            {
                if (SetProperty(ref _selectedSite, value))
                {
                    _ = LoadDepartmentsAsync();
                }
            }
        }

        public ObservableCollection<DepartmentItem> Departments
        {
            get => _departments;
            set => SetProperty(ref _departments, value);
        }

        public DepartmentItem SelectedDepartment
        {
            get => _selectedDepartment;
            set => SetProperty(ref _selectedDepartment, value);
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        public ICommand ScanCommand { get; private set; }
        public ICommand FastScanCommand { get; private set; }
        public ICommand InstallCommand { get; private set; }
        public ICommand ListInstalledPrintersCommand { get; private set; }
        public ICommand TogglePrinterModeCommand { get; private set; }
        public ICommand DeleteSelectedPrintersCommand { get; private set; }
        public ICommand CreateShortcutCommand { get; private set; }
        public ICommand InstallNaps2Command { get; private set; }
        public ICommand SelectAllCommand { get; private set; }
        public ICommand DeselectAllCommand { get; private set; }
        public ICommand ResetSpoolerCommand { get; private set; }
        public ICommand ManualAddCommand { get; private set; }
        public ICommand CloudBackupCommand { get; private set; }
        public ICommand ExportConfigCommand { get; private set; }
        public ICommand DirectInstallCommand { get; private set; }
        public ICommand DuplicatePrinterCommand { get; private set; }
        public ICommand RemovePrinterCommand { get; private set; }
        public ICommand AddA3OptionCommand { get; private set; }
        public ICommand RemoveA3OptionCommand { get; private set; }
        public ICommand ClearOptionsCommand { get; private set; }
        public ICommand OpenTestPrinterWindowCommand { get; private set; }
        public ICommand LoadDebugJsonCommand { get; private set; }

        public string TargetIpAddress
        {
            get => _targetIpAddress;
            set => SetProperty(ref _targetIpAddress, value);
        }

        public string SnmpSearchTimeoutSeconds
        {
            get => _snmpSearchTimeoutSeconds;
            set => SetProperty(ref _snmpSearchTimeoutSeconds, value);
        }

        public ListMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // The toggle's text, tooltip and colours all derive from the mode, and install and
                // delete availability depend on it, so all of them are refreshed on a mode change.
                if (SetProperty(ref _currentMode, value))
                {
                    OnPropertyChanged(nameof(PrinterModeToggleText));
                    OnPropertyChanged(nameof(PrinterModeToggleToolTip));
                    OnPropertyChanged(nameof(PrinterModeToggleBackground));
                    OnPropertyChanged(nameof(PrinterModeToggleBorderBrush));
                    OnPropertyChanged(nameof(PrinterModeToggleForeground));
                    (InstallCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (DeleteSelectedPrintersCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The label names the mode the list is currently in: delete mode when showing installed
        /// devices, install mode otherwise.
        /// </summary>
        public string PrinterModeToggleText =>
            CurrentMode == ListMode.Installed
                ? "장치 삭제 모드"
                : "프린터 설치 모드";

        public string PrinterModeToggleToolTip =>
            CurrentMode == ListMode.Installed
                ? "클릭하면 프린터 설치 모드로 돌아갑니다."
                : "클릭하면 설치된 프린터/팩스/스캐너를 조회하고 삭제 모드로 전환합니다.";

        /// <summary>
        /// Builds a new brush on every read; the two modes use different fixed colours so the
        /// current mode is visible at a glance.
        /// </summary>
        public System.Windows.Media.Brush PrinterModeToggleBackground =>
            CurrentMode == ListMode.Installed
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xB4, 0x5F, 0x4E))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x6A, 0x5A, 0x8C));

        public System.Windows.Media.Brush PrinterModeToggleBorderBrush =>
            CurrentMode == ListMode.Installed
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x99, 0x4C, 0x3E))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x55, 0x46, 0x77));

        public System.Windows.Media.Brush PrinterModeToggleForeground =>
            System.Windows.Media.Brushes.White;

        /// <summary>
        /// Requires a fully populated dependencies object; each service field is read from it once
        /// and kept for the view model's lifetime.
        /// </summary>
        public MainViewModel(MainViewModelDependencies dependencies)
        {
            _scanner = dependencies.Scanner;
            _installService = dependencies.InstallService;
            _capabilitiesService = dependencies.CapabilitiesService;
            _powerShellService = dependencies.PowerShellService;
            _searchService = dependencies.SearchService;
            _printTicketService = dependencies.PrintTicketService;
            _ippService = dependencies.IppService;
            // The coordinator receives a callback, so notices it loads or refreshes reach the UI
            // through the NoticeInfo property and its change event.
            _noticeCoordinator = new NoticeCoordinator(dependencies.NoticeService, notice => NoticeInfo = notice);
            _authService = dependencies.AuthService;
            _backupService = dependencies.BackupService;
            _windowsPrinterService = dependencies.WindowsPrinterService;
            _errorReportService = dependencies.ErrorReportService;
            _driverSearchService = dependencies.DriverSearchService;
            _validationService = dependencies.ValidationService;
            // The factory gets a callback that applies a database result to a printer, with null
            // as the third ApplyPrinterConfiguration argument for scans.
            _scanWorkflowService = dependencies.ScanWorkflowServiceFactory(
                (printer, dbResult) => ApplyPrinterConfiguration(printer, dbResult, null));
            _driverAcquisitionService = dependencies.DriverAcquisitionService;
            _driverInfSelectionService = dependencies.DriverInfSelectionService;
            _autoInstallConfigService = dependencies.AutoInstallConfigService;
            _printerConfigurationService = dependencies.PrinterConfigurationService;
            _printerCollectionWorkflowService = dependencies.PrinterCollectionWorkflowService;
            _autoInstallConfigLoadService = dependencies.AutoInstallConfigLoadService;
            _autoInstallWorkflowService = dependencies.AutoInstallWorkflowService;
            _semiAutoInstallPreparationService = dependencies.SemiAutoInstallPreparationService;
            _fullAutoInstallService = dependencies.FullAutoInstallService;
            _installPreparationService = dependencies.InstallPreparationService;
            _printerInstallCoordinator = dependencies.PrinterInstallCoordinator;
            _cloudBackupWorkflowService = dependencies.CloudBackupWorkflowService;
            _backupSaveWorkflowService = dependencies.BackupSaveWorkflowService;
            _manualAddPrinterWorkflowService = dependencies.ManualAddPrinterWorkflowService;
            _exportConfigWorkflowService = dependencies.ExportConfigWorkflowService;
            _directInstallWorkflowService = dependencies.DirectInstallWorkflowService;
            _createShortcutWorkflowService = dependencies.CreateShortcutWorkflowService;
            _duplicatePrinterWorkflowService = dependencies.DuplicatePrinterWorkflowService;
            _printerItemEditWorkflowService = dependencies.PrinterItemEditWorkflowService;
            _installedPrinterWorkflowService = dependencies.InstalledPrinterWorkflowService;
            _removalService = dependencies.RemovalService;
            _directPrinterInstallService = dependencies.DirectPrinterInstallService;
            _installExecutionService = dependencies.InstallExecutionService;
            _scannerWorkflowService = dependencies.ScannerWorkflowService;
            _installPostProcessService = dependencies.InstallPostProcessService;

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionText = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "1.4.5";
            WindowTitle = $"SYDATRA v{versionText} - 프린터 설치 관리자";

            // Commands are created before the collection handler is attached, so the CanExecute
            // refreshes in that handler find existing commands.
            InitializeCommands();

            // Subscribes to each added printer and unsubscribes from each removed one, so
            // selection changes on items in the list reach OnPrinterPropertyChanged. The handler
            // is attached to the collection present at construction.
            Printers.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (PrinterInfo item in e.NewItems)
                    {
                        item.PropertyChanged += OnPrinterPropertyChanged;
                    }
                }

                if (e.OldItems != null)
                {
                    foreach (PrinterInfo item in e.OldItems)
                    {
                        item.PropertyChanged -= OnPrinterPropertyChanged;
                    }
                }

                // After any change to the list, selection state and the install and delete
                // commands are re-evaluated, since adding or removing items can change both.
                OnPropertyChanged(nameof(IsAnyPrinterSelected));
                (InstallCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (DeleteSelectedPrintersCommand as RelayCommand)?.RaiseCanExecuteChanged();
            };
        }

        /// <summary>
        /// Starts initialization at most once: the first call creates the task, and every later or
        /// concurrent call gets that same task. Only the first caller's progress reporter is used,
        /// and if the task fails, later calls get the same failed task.
        /// </summary>
        public Task InitializeAsync(IProgress<string> progress = null)
        {
            lock (_initializationSync)
            {
                if (_initializationTask == null)
                {
                    _initializationTask = InitializeCoreAsync(progress);
                }

                return _initializationTask;
            }
        }

        /// <summary>
        /// Steps run strictly in order, each awaited before the next, and the auto-install check
        /// comes last, after notices and sites are loaded.
        /// </summary>
        private async Task InitializeCoreAsync(IProgress<string> progress)
        {
            progress?.Report("네트워크 환경 구성 중...");
            // Runs on a thread-pool thread so the UI thread stays responsive while network
            // information is gathered.
            await Task.Run(() => InitializeNetworkInfo());

            progress?.Report("최신 공지사항 확인 중...");
            await _noticeCoordinator.LoadAsync();

            // Sites are loaded only for a logged-in user; otherwise the lists stay empty until a
            // later login loads them.
            if (IsLoggedIn)
            {
                progress?.Report("사용자 프로필 및 장소 정보 로드 중...");
                await LoadSitesAsync();
            }

            // The refresh timer starts only after the first notice load has finished, so the
            // initial load and the first refresh cannot overlap.
            _noticeCoordinator.StartRefreshTimer();
            progress?.Report("준비 완료");

            // Runs after the "ready" report, so startup progress reads complete before any
            // automatic install begins.
            await CheckAndRunAutoInstallAsync();
        }

        /// <summary>
        /// Stops notice refreshing and cancels a running scan; with no scan in progress _scanCts is
        /// null and nothing is cancelled.
        /// </summary>
        public void Shutdown()
        {
            _noticeCoordinator.Stop();
            _scanCts?.Cancel();
        }

        /// <summary>
        /// IsLoggedIn and LoggedUserName are not backed by fields set here, so they are raised by
        /// hand after a successful login. The site load is started without waiting for it.
        /// </summary>
        private void ShowLoginWindow()
        {
            var loginWindow = new LoginWindow();
            if (loginWindow.ShowDialog() == true)
            {
                OnPropertyChanged(nameof(IsLoggedIn));
                OnPropertyChanged(nameof(LoggedUserName));
                _ = LoadSitesAsync();
            }
        }

        /// <summary>
        /// Does nothing when not logged in. After the fetch, the list is rebuilt on the UI thread,
        /// and selecting the first site starts the department load through the SelectedSite setter.
        /// </summary>
        public async Task LoadSitesAsync()
        {
            if (!IsLoggedIn)
            {
                return;
            }

            var sitesList = await _backupService.GetSitesAsync();

            // Invoke runs the update on the dispatcher thread; when the continuation is already on
            // that thread it runs inline.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Sites.Clear();
                foreach (var site in sitesList)
                {
                    Sites.Add(site);
                }

                // With an empty result Sites ends up empty and SelectedSite keeps whatever value
                // it had before.
                if (Sites.Count > 0)
                {
                    SelectedSite = Sites[0];
                }
            });
        }

        /// <summary>
        /// With no site selected it only clears the departments. Otherwise it fetches departments
        /// for the captured site and, when results arrive, replaces the list and selects the first
        /// entry.
        /// </summary>
        public async Task LoadDepartmentsAsync()
        {
            if (SelectedSite == null)
            {
                Application.Current.Dispatcher.Invoke(() => Departments.Clear());
                return;
            }

            // The site is captured before the await, so the later check can tell whether the
            // selection changed while the fetch was running.
            var site = SelectedSite;
            var deptList = await _backupService.GetDepartmentsAsync(site.Id);
            // A site chosen meanwhile has its own fetch; this older answer is dropped.
            if (!ReferenceEquals(site, SelectedSite))
            {
                return;
            }

            // Departments is bound to the UI, so it is cleared and refilled on the dispatcher
            // thread; an empty result leaves SelectedDepartment unchanged.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Departments.Clear();
                foreach (var department in deptList)
                {
                    Departments.Add(department);
                }

                if (Departments.Count > 0)
                {
                    SelectedDepartment = Departments[0];
                }
            });
        }

        /// <summary>
        /// Runs the whole cloud backup interaction under the exclusive UI guard: login check,
        /// loading the current device's backup, the choice dialog, then restore or save. Any cancel
        /// path completes the overall progress with a cancel status.
        /// </summary>
        private async Task HandleCloudBackupAsync()
        {
            // Returning here, before the try block, means EndExclusiveUiOperation is not called
            // for a guard that was never taken.
            if (!TryBeginExclusiveUiOperation("클라우드 백업"))
            {
                return;
            }

            try
            {
                BeginSimpleOverallProgress("클라우드 백업");
                UpdateProgress(0, "로그인 상태 확인 중...");

                if (!await EnsureCloudBackupLoginAsync())
                {
                    CompleteOverallProgress("클라우드 백업 취소");
                    StatusMessage = "작업 취소됨";
                    return;
                }

                UpdateProgress(0, "저장된 데이터 확인 중...");
                // The backup is loaded before the dialog opens so the dialog can show it, and the
                // same object is passed on to restore or save.
                var initialBackup = await _backupService.GetBackupForCurrentDeviceAsync();

                var dialogViewModel = ShowCloudBackupDialog(initialBackup);
                if (dialogViewModel == null)
                {
                    CompleteOverallProgress("클라우드 백업 취소");
                    StatusMessage = "작업 취소됨";
                    return;
                }

                // Restore and save receive the backup loaded above; anything other than those two,
                // including an unknown value, is treated as cancel.
                switch (dialogViewModel.SelectedAction)
                {
                    case BackupActionType.Restore:
                        await HandleCloudRestoreAsync(initialBackup);
                        return;
                    case BackupActionType.Backup:
                        await HandleCloudBackupSaveAsync(initialBackup);
                        return;
                    case BackupActionType.Cancel:
                    default:
                        CompleteOverallProgress("클라우드 백업 취소");
                        StatusMessage = "작업 취소됨";
                        return;
                }
            }
            catch (Exception ex)
            {
                // Resets the overall bar to 0 of the current total steps so the error state does
                // not show stale progress, then reports the exception message.
                UpdateOverallProgress(0, "클라우드 백업 오류", 0, _overallTotalSteps);
                StatusMessage = "클라우드 백업 오류";
                MessageBoxService.Show($"클라우드 백업 처리 중 오류 발생: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error, null);
            }
            finally
            {
                // Runs after every path once the guard was taken, including cancels, a finished
                // restore or save, and errors, so the guard is always released and the UI returns
                // to ready.
                EndExclusiveUiOperation();
                SetReadyState();
            }
        }

        /// <summary>
        /// Completes synchronously despite returning a Task: the login dialog is modal. It does not
        /// reload sites after login, unlike ShowLoginWindow.
        /// </summary>
        private Task<bool> EnsureCloudBackupLoginAsync()
        {
            if (IsLoggedIn)
            {
                return Task.FromResult(true);
            }

            var loginWindow = new LoginWindow();
            if (loginWindow.ShowDialog() != true)
            {
                return Task.FromResult(false);
            }

            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(LoggedUserName));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns null when the dialog is closed without confirmation; otherwise it returns the
        /// dialog's view model with the action recorded during the dialog.
        /// </summary>
        private CloudBackupDialogViewModel ShowCloudBackupDialog(PrinterBackupResponse initialBackup)
        {
            // Owning the window by the main window keeps the modal dialog tied to it rather than
            // free-floating.
            var window = new CloudBackupWindow
            {
                Owner = Application.Current.MainWindow,
                DataContext = new CloudBackupDialogViewModel(LoggedUserName, initialBackup)
            };

            // The view model is read before ShowDialog, so the object returned is the one created
            // for this window.
            var dialogViewModel = window.DataContext as CloudBackupDialogViewModel;
            if (window.ShowDialog() != true || dialogViewModel == null)
            {
                return null;
            }

            return dialogViewModel;
        }
    }
}
