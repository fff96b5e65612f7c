/*
 * Wires the main window's commands and runs the workflows behind them: scans, installs, listing
 * and deleting installed queues, spooler reset, shortcuts and NAPS2 profiles, config import and
 * export, direct install, automatic install, and cloud backup or restore. Most long commands run
 * inside RunExclusiveOperationAsync, which enters the shared guard, sets IsBusy, shows the
 * progress panel and always ends in SetReadyState. Their CanExecute checks CanStartOperation, and
 * RaiseLongRunningCommandCanExecuteChanged refreshes them when the selection or the auto-install
 * state changes. Callbacks that service code may invoke off the UI thread reach the window state
 * through OnUi.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Presentation;
using SYDATRA.Services;
using SYDATRA.Views;

namespace SYDATRA.ViewModels
{
    /// <summary>
    /// The window's commands and the workflows behind them; each long command takes the
    /// exclusive guard, shows its progress and ends in SetReadyState.
    /// </summary>
    public partial class MainViewModel
    {
        /// <summary>
        /// Frozen so that these shared static brushes are immutable and usable from any thread;
        /// BeginSimpleOverallProgress restores them at the start of each operation.
        /// </summary>
        private static readonly Brush DefaultOverallProgressBrush = Frozen(Color.FromRgb(0x6A, 0x5A, 0x8C));
        private static readonly Brush DefaultCurrentProgressBrush = Frozen(Color.FromRgb(0x4E, 0x9A, 0x6A));
        /// <summary>A backup save's steps: its last stage is the number of stages.</summary>
        private const int BackupSaveStageCount = (int)BackupSaveProgressStage.SaveToServer;
        private int _overallTotalSteps;
        private bool _isProgressPanelVisible;
        private FullAutoInstallResult? _lastFullAutoInstallResult;

        /// <summary>Set by the program's start: run without a window and install at once.</summary>
        public bool IsUnattendedMode { get; init; }

        /// <summary>Set by the program's start: only reset the spooler.</summary>
        public bool IsSpoolerFixMode { get; init; }

        /// <summary>What a headless run ends the process with.</summary>
        public UnattendedExitCode UnattendedExitCode { get; private set; }

        public bool IsLoggedIn => _authService.IsLoggedIn;

        public string LoggedUserName => _authService.LoggedUserName;

        public bool IsProgressPanelVisible
        {
            get => _isProgressPanelVisible;
            set => SetProperty(ref _isProgressPanelVisible, value);
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Built anew on each read. A command that is not a RelayCommand, or is not yet created,
        /// comes through as null and is skipped. SelectAllCommand and DeselectAllCommand are left
        /// out because they have no CanExecute to refresh.
        /// </summary>
        private IEnumerable<RelayCommand?> LongRunningCommands => new[]
        {
            ScanCommand, FastScanCommand, InstallCommand, ListInstalledPrintersCommand, TogglePrinterModeCommand,
            DeleteSelectedPrintersCommand, CreateShortcutCommand, InstallNaps2Command, ResetSpoolerCommand, ManualAddCommand,
            CloudBackupCommand, ExportConfigCommand, DirectInstallCommand, DuplicatePrinterCommand, RemovePrinterCommand,
            AddA3OptionCommand, RemoveA3OptionCommand, ClearOptionsCommand, OpenTestPrinterWindowCommand, LoadDebugJsonCommand
        }.Select(command => command as RelayCommand);

        private void RaiseLongRunningCommandCanExecuteChanged()
        {
            foreach (var command in LongRunningCommands)
            {
                command?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True only while no exclusive operation (IsBusy), scan or automatic install is running;
        /// most commands' CanExecute includes it.
        /// </summary>
        private bool CanStartOperation => !IsBusy && !IsScanning && !_isAutoInstalling;

        private void InitializeCommands()
        {
            // While a scan runs, IsBusy is also true, so the scanning branch is checked first: the
            // detailed scan button stays enabled as a stop button until a stop is requested. The
            // fast scan has no such branch, so any scan disables it.
            ScanCommand = new RelayCommand(_ => _ = ScanAsync(detailed: true), _ => IsScanning ? !IsStopping : !IsBusy);
            FastScanCommand = new RelayCommand(_ => _ = ScanAsync(detailed: false), _ => CanStartOperation);
            // Install is unavailable while the list shows installed queues; delete, a few lines
            // below, is available only then.
            InstallCommand = new RelayCommand(_ => _ = InstallSelectedAsync(), _ => CanStartOperation && CurrentMode != ListMode.Installed && IsAnyPrinterSelected);
            ListInstalledPrintersCommand = new RelayCommand(_ => _ = LoadInstalledPrintersAsync(), _ => CanStartOperation);
            TogglePrinterModeCommand = new RelayCommand(_ => _ = TogglePrinterModeAsync(), _ => CanStartOperation);
            DeleteSelectedPrintersCommand = new RelayCommand(_ => _ = DeleteSelectedPrintersAsync(), _ => CanStartOperation && CurrentMode == ListMode.Installed && IsAnyPrinterSelected);
            CreateShortcutCommand = new RelayCommand(_ => _ = RunShortcutWorkflowAsync("바로가기 생성", progress => _createShortcutWorkflowService.ExecuteAsync(progress)), _ => CanStartOperation);
            InstallNaps2Command = new RelayCommand(_ => _ = InstallNaps2Async(), _ => CanStartOperation);
            SelectAllCommand = new RelayCommand(_ => SetAllSelected(true));
            DeselectAllCommand = new RelayCommand(_ => SetAllSelected(false));
            ResetSpoolerCommand = new RelayCommand(_ => _ = ResetSpoolerAsync(), _ => CanStartOperation);
            ManualAddCommand = new RelayCommand(_ => _ = ManualAddAsync(), _ => CanStartOperation);
            CloudBackupCommand = new RelayCommand(_ => _ = HandleCloudBackupAsync(), _ => CanStartOperation);
            ExportConfigCommand = new RelayCommand(_ => _ = ExportConfigAsync(), _ => CanStartOperation && IsAnyPrinterSelected);
            DirectInstallCommand = new RelayCommand(_ => _ = DirectInstallAsync(), _ => CanStartOperation && IsAnyPrinterSelected);
            // The item commands receive the row's PrinterInfo as their parameter, and CanExecute
            // rejects any other parameter to match the cast in each execute delegate. These
            // commands run synchronously and outside the exclusive guard.
            DuplicatePrinterCommand = new RelayCommand(p => DuplicatePrinter((PrinterInfo)p!), p => p is PrinterInfo && CanStartOperation);
            RemovePrinterCommand = new RelayCommand(p => _printerItemEditWorkflowService.RemovePrinter(Printers, (PrinterInfo)p!), p => p is PrinterInfo && CanStartOperation);
            AddA3OptionCommand = new RelayCommand(p => AddA3Option((PrinterInfo)p!), p => p is PrinterInfo && CanStartOperation);
            RemoveA3OptionCommand = new RelayCommand(p => _printerItemEditWorkflowService.RemoveA3Option((PrinterInfo)p!), p => p is PrinterInfo && CanStartOperation);
            ClearOptionsCommand = new RelayCommand(p => _printerItemEditWorkflowService.ClearOptions((PrinterInfo)p!), p => p is PrinterInfo && CanStartOperation);
            // Opened modally with the main window as owner, so the main window is blocked until
            // this one closes.
            OpenTestPrinterWindowCommand = new RelayCommand(_ => new TestPrinterWindow(_printTicketService, _windowsPrinterService) { Owner = Application.Current.MainWindow }.ShowDialog(), _ => CanStartOperation);
            LoadDebugJsonCommand = new RelayCommand(_ => _ = LoadDebugJsonAsync(), _ => CanStartOperation);
        }

        /// <summary>
        /// The driver result and saved config onto a printer; another listed default printer keeps
        /// this one from becoming the default. Scans call it off the UI thread, so the list is read
        /// on the UI thread.
        /// </summary>
        private void ApplyPrinterConfiguration(PrinterInfo printer, DbDriverSearchResult? dbResult, SimplePrinterConfig config)
        {
            var isAnyDefaultExist = false;
            // Dispatcher.Invoke blocks the calling thread until the check has run on the UI
            // thread, so the flag is set before the next line reads it.
            OnUi(() => isAnyDefaultExist = _printerCollectionWorkflowService.HasOtherDefaultPrinter(Printers, printer));
            _printerConfigurationService.ApplyPrinterConfiguration(printer, dbResult, config, isAnyDefaultExist);
        }

        private void OnPrinterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PrinterInfo.IsSelected))
            {
                return;
            }

            // Every selection change applies the single-default rule and re-evaluates the commands
            // that depend on IsAnyPrinterSelected; select-all therefore does this once per
            // printer.
            _printerCollectionWorkflowService.EnsureSingleDefaultPrinter(Printers, sender as PrinterInfo);
            OnPropertyChanged(nameof(IsAnyPrinterSelected));
            RaiseLongRunningCommandCanExecuteChanged();
        }

        /// <summary>
        /// An empty scan target becomes this PC's own subnet range.
        /// </summary>
        private void InitializeNetworkInfo()
        {
            if (string.IsNullOrWhiteSpace(TargetIpAddress))
            {
                TargetIpAddress = _searchService.GetLocalSubnetRangeText() ?? string.Empty;
            }
        }

        /// <summary>
        /// Synchronous: the caller waits for the UI thread, and a call made on the UI thread runs
        /// the action directly.
        /// </summary>
        private static void OnUi(Action action) => Application.Current.Dispatcher.Invoke(action);

        // ---- exclusive guard and progress ----

        private bool TryBeginExclusiveUiOperation(string operationName)
        {
            // IsScanning is passed so the guard can tell a running scan from another operation and
            // show the matching message. On entry, any pending panel hide from the previous
            // operation is cancelled.
            switch (_exclusiveOperationGuard.TryEnter(operationName, IsScanning))
            {
                case ExclusiveOperationEnterResult.Entered:
                    _pendingProgressHideCts?.Cancel();
                    IsBusy = true;
                    return true;
                case ExclusiveOperationEnterResult.Scanning:
                    StatusMessage = "검색 중에는 다른 작업을 실행할 수 없습니다.";
                    return false;
                default:
                    StatusMessage = $"다른 작업({_exclusiveOperationGuard.CurrentOperationName})이 진행 중입니다.";
                    return false;
            }
        }

        private void EndExclusiveUiOperation()
        {
            _exclusiveOperationGuard.Exit();
        }

        /// <summary>
        /// A long command's frame: nothing runs while another operation holds the guard; the work
        /// runs with the simple progress display and ends in SetReadyState whatever happens.
        /// </summary>
        private async Task RunExclusiveOperationAsync(string operationName, Func<Task> work)
        {
            // A refused start returns before the try, so SetReadyState is not called and the
            // running operation's IsBusy and progress are left alone.
            if (!TryBeginExclusiveUiOperation(operationName))
            {
                return;
            }

            try
            {
                BeginSimpleOverallProgress(operationName);
                await work();
            }
            finally
            {
                // The guard is released before the ready state, so commands re-enabled when IsBusy
                // goes false can enter it at once.
                EndExclusiveUiOperation();
                SetReadyState();
            }
        }

        private void ShowOverallProgress(OperationProgressPresentation presentation)
        {
            _overallTotalSteps = presentation.TotalSteps;
            OverallProgressValue = presentation.Percent;
            OverallStatusMessage = presentation.DisplayMessage;
        }

        private void BeginSimpleOverallProgress(string operationName)
        {
            _pendingProgressHideCts?.Cancel();
            IsProgressPanelVisible = true;
            OverallProgressBrush = DefaultOverallProgressBrush;
            CurrentProgressBrush = DefaultCurrentProgressBrush;
            ProgressValue = 0;
            StatusMessage = $"{operationName} 중...";
            // A single overall step; workflows that report their own steps replace it through
            // UpdateOverallProgress.
            ShowOverallProgress(_overallProgressPresenter.Begin(1, operationName));
        }

        private void UpdateProgress(int percent, string message)
        {
            // Out-of-range reports are pinned to the bar's range: 130 shows 100 and -5 shows 0.
            ProgressValue = Math.Clamp(percent, 0, 100);
            DetailStatusMessage = message;
        }

        private void CompleteOverallProgress(string message)
        {
            ProgressValue = 100;
            ShowOverallProgress(_overallProgressPresenter.Complete(message));
        }

        private void UpdateOverallProgress(int percent, string message, int currentStep, int totalSteps)
        {
            ShowOverallProgress(_overallProgressPresenter.Present(percent, message, currentStep, totalSteps));
        }

        /// <summary>
        /// Ends any operation's busy state; the progress panel hides after a short delay unless a
        /// new operation starts first.
        /// </summary>
        private void SetReadyState()
        {
            IsBusy = false;
            DetailStatusMessage = string.Empty;
            _pendingProgressHideCts?.Cancel();
            // Each call replaces the source and cancels the previous delay, so only the latest
            // hide can fire, and starting an operation cancels it as well. OnlyOnRanToCompletion
            // skips the hide when the delay was cancelled. The continuation runs on the caller's
            // synchronization context, which is the UI thread when this is called from the UI.
            var hide = _pendingProgressHideCts = new CancellationTokenSource();
            _ = Task.Delay(ProgressPanelHideDelayMilliseconds, hide.Token).ContinueWith(
                _ => IsProgressPanelVisible = false,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowMessage(string message, string title, MessageBoxImage icon)
        {
            if (UnattendedPresentationPolicy.ShouldShowAlert(message, IsUnattendedMode))
            {
                MessageBoxService.Show(message, title, MessageBoxButton.OK, icon, null);
            }
        }

        // ---- scans ----

        /// <summary>
        /// A second press of the detailed scan while it runs stops it; what was found stays.
        /// </summary>
        private async Task ScanAsync(bool detailed)
        {
            // IsStopping turns ScanCommand's CanExecute false so further presses are ignored. The
            // cancelled token makes the scan service return a result marked cancelled, which the
            // running call then shows.
            if (IsScanning)
            {
                IsStopping = true;
                StatusMessage = "검색 중지 중...";
                _scanCts?.Cancel();
                return;
            }

            var name = detailed ? "상세검색" : "빠른검색";
            await RunExclusiveOperationAsync(name, async () =>
            {
                // A new token is created for each scan. IsScanning is set only after the guard was
                // entered, so the guard's own scanning check saw false; the finally resets both
                // flags even when the scan throws.
                _scanCts = new CancellationTokenSource();
                IsScanning = true;
                try
                {
                    await RunScanAsync(name, detailed, _scanCts.Token);
                }
                finally
                {
                    IsScanning = false;
                    IsStopping = false;
                }
            });
        }

        private async Task RunScanAsync(string name, bool detailed, CancellationToken cancellationToken)
        {
            // Scanning from the installed view first drops the installed queues, so discovered
            // printers are never mixed with them.
            LeaveInstalledMode();

            var context = new ScanWorkflowContext
            {
                TargetText = TargetIpAddress,
                TimeoutSecondsText = SnmpSearchTimeoutSeconds,
                CancellationToken = cancellationToken,
                ProgressReporter = (percent, message) => OnUi(() => UpdateProgress(percent, message)),
                PrinterFound = printer => OnUi(() => _printerCollectionWorkflowService.AddOrUpdatePrinter(Printers, printer))
            };
            var result = detailed
                ? await _scanWorkflowService.ScanAndEnrichAsync(context)
                : await _scanWorkflowService.FastScanAndEnrichAsync(context);
            // An invalid target ends here with a warning; the overall progress is not completed
            // and no findings are reported.
            if (result.ErrorMessage != null)
            {
                StatusMessage = result.ErrorMessage;
                ShowMessage(result.ErrorMessage, "검색", MessageBoxImage.Warning);
                return;
            }

            // A stopped scan still completes the progress bar and reports findings for the
            // printers found before the stop.
            CompleteOverallProgress(result.Cancelled ? $"{name} 중지" : $"{name} 완료");
            StatusMessage = result.Cancelled
                ? $"검색이 중지되었습니다. 프린터 {result.FoundCount}대 발견"
                : $"검색 완료: 프린터 {result.FoundCount}대 발견";
            await ReportScanFindingsAsync();
        }

        /// <summary>
        /// Models the driver server does not know are offered for a support request once per
        /// model; a scanner's eSCL state is reported to the catalog when it is new or changed.
        /// </summary>
        private async Task ReportScanFindingsAsync()
        {
            // The loop walks a copy, so Printers can change during the awaits below without
            // breaking the enumeration.
            foreach (var printer in Printers.ToList())
            {
                var key = $"{printer.Manufacturer}|{printer.Model}";
                // The short-circuit order matters. The key enters the prompted set only for a
                // finished lookup that found neither a standard nor a compatibility driver, and
                // because Add returns false for a known key, the question is asked at most once
                // per manufacturer and model. The key is added even in unattended mode, where no
                // question is asked.
                if (printer.SupportCheckCompleted && !printer.DriverLookupFailed && printer.StandardDriver == null
                    && printer.CompatibilityDriver == null && _unsupportedPrinterReportPromptedKeys.Add(key)
                    && !IsUnattendedMode
                    && MessageBoxService.Show($"{printer.Manufacturer} {printer.Model} 모델은 드라이버 서버에 등록되어 있지 않습니다.\n지원 요청을 보내시겠습니까?",
                        "미지원 모델", MessageBoxButton.YesNo, MessageBoxImage.Question, null) == MessageBoxResult.Yes)
                {
                    await _errorReportService.SendInstallErrorsAsync(new[]
                    {
                        new InstallErrorReportInfo { PrinterIp = printer.IP, Manufacturer = printer.Manufacturer, Model = printer.Model, Message = "미지원 모델 지원 요청" }
                    });
                }

                // Reported when no state has been sent for this key yet or the state differs from
                // the last one sent. Example: true is reported, true again is skipped, and a later
                // false is reported.
                if (printer.EsclValidationAttempted
                    && (!_reportedEsclSupportStates.TryGetValue(key, out var reported) || reported != printer.SupportsEscl))
                {
                    _reportedEsclSupportStates[key] = printer.SupportsEscl;
                    await _driverSearchService.ReportScannerWsdAsync(printer.Manufacturer, printer.Model, printer.ScannerHardwareId ?? string.Empty, printer.ScannerUuid ?? string.Empty, printer.IP);
                }
            }
        }

        private async Task ManualAddAsync()
        {
            // The target box must hold a single address here; the check runs before the guard, so
            // bad input only shows a message.
            if (!IPAddress.TryParse(TargetIpAddress?.Trim(), out var address))
            {
                ShowMessage("추가할 프린터의 IP 주소를 검색 대상 칸에 입력하세요.", "수동 추가", MessageBoxImage.Information);
                return;
            }

            await RunExclusiveOperationAsync("수동 추가", async () =>
            {
                UpdateProgress(0, $"{address} 확인 중...");
                // The workflow calls back with the printer it built and its driver search result,
                // which are then applied through ApplyPrinterConfiguration.
                var result = await _manualAddPrinterWorkflowService.ExecuteAsync(address, (printer, dbResult) => ApplyPrinterConfiguration(printer, dbResult, null!));
                if (result.Status == ManualAddPrinterWorkflowStatus.Success && result.PrinterInfo != null)
                {
                    _printerCollectionWorkflowService.AddExplicitPrinter(Printers, result.PrinterInfo);
                    CompleteOverallProgress("수동 추가 완료");
                    StatusMessage = $"{result.PrinterInfo.Model} ({address}) 추가됨";
                    return;
                }

                // Any status other than success with a printer, including success without one,
                // ends as a failure.
                CompleteOverallProgress("수동 추가 실패");
                StatusMessage = result.ErrorMessage ?? "프린터를 찾을 수 없습니다.";
                ShowMessage(StatusMessage, "수동 추가", MessageBoxImage.Warning);
            });
        }

        // ---- list editing ----

        private void SetAllSelected(bool selected)
        {
            foreach (var printer in Printers)
            {
                printer.IsSelected = selected;
            }
        }

        private void DuplicatePrinter(PrinterInfo printer)
        {
            // The service decides whether a copy can be made and supplies the status message in
            // either case.
            var result = _duplicatePrinterWorkflowService.Execute(printer, Printers);
            if (result.Status == DuplicatePrinterWorkflowStatus.Success && result.DuplicatedPrinter != null)
            {
                // The copy is inserted directly below its source row.
                Printers.Insert(Printers.IndexOf(printer) + 1, result.DuplicatedPrinter);
            }

            StatusMessage = result.Message;
        }

        private void AddA3Option(PrinterInfo printer)
        {
            // The service can ask the user through the passed message box delegate. Only a
            // BlockedByDb outcome also raises a warning alert; every other outcome just updates
            // the status line.
            var result = _printerItemEditWorkflowService.AddA3Option(printer,
                (message, title, buttons, icon) => MessageBoxService.Show(message, title, buttons, icon, null));
            StatusMessage = result.Message;
            if (result.Status == AddA3OptionWorkflowStatus.BlockedByDb)
            {
                ShowMessage(result.Message, "A3 옵션", MessageBoxImage.Warning);
            }
        }

        // ---- install ----

        /// <summary>
        /// The toolbar's install options, when one of mono or colour is chosen there, replace the
        /// selected printers' A4 choices.
        /// </summary>
        private void ApplyToolbarInstallOptions(IEnumerable<PrinterInfo> printers)
        {
            if (!InstallBlackWhite && !InstallColor)
            {
                return;
            }

            foreach (var printer in printers)
            {
                // A colour choice applies only to printers that support colour. Example: with
                // colour and duplex chosen, a mono-only printer gets ColorSimplex, ColorDuplex and
                // ColorRearTray false and ColorDefault None. MonoSimplex is always on, and duplex
                // or rear tray needs both the toolbar choice and the printer's support.
                var color = InstallColor && printer.SupportsColor;
                printer.InstallMono = InstallBlackWhite;
                printer.InstallColor = color;
                printer.A4Options = new PaperSizeOptions
                {
                    InstallMono = InstallBlackWhite,
                    MonoSimplex = true,
                    MonoDuplex = InstallDuplex && printer.SupportsDuplex,
                    MonoRearTray = InstallRearTray && printer.SupportsManualFeed,
                    MonoDefault = DefaultOption.Simplex,
                    InstallColor = color,
                    ColorSimplex = color,
                    ColorDuplex = color && InstallDuplex && printer.SupportsDuplex,
                    ColorRearTray = color && InstallRearTray && printer.SupportsManualFeed,
                    ColorDefault = color ? DefaultOption.Simplex : DefaultOption.None,
                    IsLongEdge = IsDuplexLongEdge
                };
            }
        }

        /// <summary>
        /// A null percent keeps the current progress value while the message changes.
        /// </summary>
        private InstallWorkflowCallbacks CreateInstallCallbacks() => new()
        {
            ProgressReporter = (percent, message) => OnUi(() => UpdateProgress(percent ?? ProgressValue, message)),
            CurrentDeviceReporter = printer => OnUi(() => StatusMessage = $"{printer.IP} {printer.Model} 설치 중..."),
            ApplyPrinterConfiguration = ApplyPrinterConfiguration,
            QueryIppCapabilitiesAsync = printers => _scanWorkflowService.QuerySelectedPrinterIppCapabilitiesAsync(printers),
            ShowInstallationResult = ShowInstallationResult,
            BackupPrintersAsync = BackupAfterInstallAsync,
            IsUnattendedMode = IsUnattendedMode,
            RequestContext = _installRequestContext
        };

        private Task InstallSelectedAsync()
        {
            return RunExclusiveOperationAsync("프린터 설치", async () =>
            {
                try
                {
                    // The selection is copied before the install, and the toolbar options
                    // overwrite those printers' A4 choices first, so the coordinator sees the
                    // overwritten choices.
                    var selected = Printers.Where(p => p.IsSelected).ToList();
                    ApplyToolbarInstallOptions(selected);
                    var result = await _printerInstallCoordinator.ExecuteAsync(selected, CreateInstallCallbacks());
                    await FinishInstallAsync(result, selected);
                }
                catch (Exception ex)
                {
                    // Any exception from the install or its follow-up ends as this message; the
                    // outer frame still restores the ready state.
                    StatusMessage = "설치 오류";
                    ShowMessage($"설치 중 오류 발생: {ex.Message}", "오류", MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// The counts of the install, then NAPS2 profiles for the printers that asked for them
        /// (or for all scanners when the loaded config asked for NAPS2).
        /// </summary>
        private async Task FinishInstallAsync(InstallWorkflowResult result, List<PrinterInfo> printers)
        {
            if (result.ErrorMessage != null)
            {
                StatusMessage = result.ErrorMessage;
                ShowMessage(result.ErrorMessage, "설치", MessageBoxImage.Warning);
                return;
            }

            _lastInstallSuccessCount = result.PrinterSuccessCount;
            _lastInstallFailCount = result.FailedItems.Count;
            // The NAPS2 list also takes printers that install a scanner when the config loaded by
            // LoadSemiAutoConfigAsync asked for NAPS2.
            await SetUpNaps2ProfilesAsync(printers.Where(p => p.InstallNaps2 || (_loadedConfigInstallNaps2Requested && p.InstallScanner)).ToList());
            CompleteOverallProgress("프린터 설치 완료");
            StatusMessage = $"설치 완료: 성공 {_lastInstallSuccessCount}개, 실패 {_lastInstallFailCount}개";
        }

        private void ShowInstallationResult(
            int printerSuccessCount, int printerFailureCount, List<string> printerFailedItems,
            int scannerSuccessCount, int scannerFailureCount, List<string> scannerFailedItems,
            int faxSuccessCount, int faxFailureCount, List<string> faxFailedItems,
            int datProfileSuccessCount, int datProfileFailureCount, List<string> datProfileDetails,
            DriverExecutablePostProcessResult executablePostProcessResult)
        {
            var message = _installationResultPresenter.BuildResultMessage(
                printerSuccessCount, printerFailureCount, printerFailedItems,
                scannerSuccessCount, scannerFailureCount, scannerFailedItems,
                faxSuccessCount, faxFailureCount, faxFailedItems);
            // The box is shown through OnUi so it opens on the UI thread whatever thread reports
            // the result; any printer, scanner or fax failure turns the icon into a warning.
            OnUi(() => ShowMessage(message, "설치 결과", printerFailureCount + scannerFailureCount + faxFailureCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information));
        }

        /// <summary>
        /// The backup an install asks for (its request context): saved under the selected site
        /// and department when logged in.
        /// </summary>
        private async Task BackupAfterInstallAsync(bool silent)
        {
            // Without a login nothing is saved and nothing is shown, whether the call is silent or
            // not.
            if (!IsLoggedIn)
            {
                return;
            }

            // The IDs are null when no site or department is selected, and the names then fall
            // back to empty text.
            var result = await _backupSaveWorkflowService.ExecuteAsync(SelectedSite?.Id, SelectedDepartment?.Id, SelectedSite?.Name ?? string.Empty, SelectedDepartment?.Name ?? string.Empty);
            // A silent backup leaves the status line as the install set it.
            if (!silent)
            {
                OnUi(() => StatusMessage = result.Message);
            }
        }

        // ---- installed printers, delete mode, spooler ----

        private async Task TogglePrinterModeAsync()
        {
            if (CurrentMode == ListMode.Installed)
            {
                LeaveInstalledMode();
                StatusMessage = "프린터 설치 모드";
                return;
            }

            // Loading the installed queues switches the list into installed mode.
            await LoadInstalledPrintersAsync();
        }

        private Task LoadInstalledPrintersAsync()
        {
            return RunExclusiveOperationAsync("설치된 프린터 조회", async () =>
            {
                var installed = await _installedPrinterWorkflowService.LoadInstalledPrintersAsync();
                ShowInstalledPrinters(installed);
                CompleteOverallProgress("설치된 프린터 조회 완료");
                StatusMessage = $"설치된 프린터 {installed.Count}개";
            });
        }

        /// <summary>
        /// The list shows the installed queues (installed mode).
        /// </summary>
        private void ShowInstalledPrinters(IEnumerable<PrinterInfo> installed)
        {
            Printers.Clear();
            foreach (var printer in installed)
            {
                Printers.Add(printer);
            }

            CurrentMode = ListMode.Installed;
        }

        /// <summary>
        /// The installed queues leave the list when it goes back to discovery.
        /// </summary>
        private void LeaveInstalledMode()
        {
            // Only the installed view is cleared; a discovery list is left as it is.
            if (CurrentMode == ListMode.Installed)
            {
                Printers.Clear();
                CurrentMode = ListMode.Discovery;
            }
        }

        private async Task DeleteSelectedPrintersAsync()
        {
            // Asked before the guard: Yes also removes drivers that become unused, No removes only
            // the printers, and Cancel or a closed box stops here.
            var answer = MessageBoxService.Show("선택한 프린터를 삭제합니다.\n사용하지 않게 되는 드라이버도 함께 삭제하시겠습니까?",
                "프린터 삭제", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, null);
            if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.None)
            {
                return;
            }

            await RunExclusiveOperationAsync("프린터 삭제", async () =>
            {
                var selected = Printers.Where(p => p.IsSelected).ToList();
                _lastToolbarTargetCount = selected.Count;
                var deleted = await _installedPrinterWorkflowService.DeleteInstalledPrintersAsync(selected, answer == MessageBoxResult.Yes,
                    (percent, message) => OnUi(() => UpdateProgress(percent, message)));
                var remaining = await _installedPrinterWorkflowService.LoadInstalledPrintersAsync();
                // The counts come from the reloaded list rather than the returned flag: a selected
                // printer whose name is still installed counts as a failure. Example: 5 selected
                // with 1 still listed gives 4 successes and 1 failure. The flag only decides
                // whether the warning appears.
                _lastToolbarFailureCount = selected.Count(p => remaining.Any(r => r.PrinterName == p.PrinterName));
                _lastToolbarSuccessCount = _lastToolbarTargetCount - _lastToolbarFailureCount;
                ShowInstalledPrinters(remaining);

                CompleteOverallProgress("프린터 삭제 완료");
                StatusMessage = $"삭제: 성공 {_lastToolbarSuccessCount}개, 실패 {_lastToolbarFailureCount}개";
                if (!deleted)
                {
                    ShowMessage("일부 프린터를 삭제하지 못했습니다.", "프린터 삭제", MessageBoxImage.Warning);
                }
            });
        }

        private Task ResetSpoolerAsync()
        {
            return RunExclusiveOperationAsync("스풀러 초기화", async () =>
            {
                var reset = await _powerShellService.ResetSpoolerAsync();
                CompleteOverallProgress(reset ? "스풀러 초기화 완료" : "스풀러 초기화 실패");
                StatusMessage = reset ? "인쇄 스풀러를 초기화했습니다." : "인쇄 스풀러를 초기화하지 못했습니다.";
            });
        }

        // ---- shortcut and NAPS2 ----

        private Task RunShortcutWorkflowAsync(string name, Func<Action<int, string>, Task<CreateShortcutWorkflowResult>> run)
        {
            return RunExclusiveOperationAsync(name, async () =>
            {
                var result = await run((percent, message) => OnUi(() => UpdateProgress(percent, message)));
                if (result.Status == CreateShortcutWorkflowStatus.Unauthorized)
                {
                    // An unauthorized result opens the login window and then ends as a failure,
                    // like any other non-success.
                    ShowLoginWindow();
                }

                CompleteOverallProgress(result.Status == CreateShortcutWorkflowStatus.Success ? $"{name} 완료" : $"{name} 실패");
                StatusMessage = result.Message;
                ShowMessage(result.Message, name, result.Status == CreateShortcutWorkflowStatus.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// NAPS2 profiles for the selected printers, or the program alone when none is selected.
        /// </summary>
        private Task InstallNaps2Async()
        {
            // The selection is read before the guard is entered.
            var selected = Printers.Where(p => p.IsSelected).ToList();
            return RunShortcutWorkflowAsync("NAPS2 설치", async progress =>
            {
                if (selected.Count == 0)
                {
                    // Without a selection only the program is installed, and the remembered NAPS2
                    // and toolbar counts stay as they were.
                    return await _createShortcutWorkflowService.ExecuteNaps2ProgramInstallAsync(progress);
                }

                var result = await _createShortcutWorkflowService.ExecuteNaps2InstallForPrintersAsync(selected, progress);
                RememberNaps2Result(result);
                _lastToolbarTargetCount = result.TargetPrinterCount;
                _lastToolbarSuccessCount = result.SuccessCount;
                _lastToolbarFailureCount = result.FailureCount;
                return result;
            });
        }

        /// <summary>
        /// After an install: the NAPS2 profiles of the installed printers that asked for them.
        /// </summary>
        private async Task SetUpNaps2ProfilesAsync(List<PrinterInfo> naps2Printers)
        {
            if (naps2Printers.Count > 0)
            {
                RememberNaps2Result(await _createShortcutWorkflowService.ExecuteNaps2InstallForPrintersAsync(naps2Printers, (percent, message) => OnUi(() => UpdateProgress(percent, message))));
            }
        }

        private void RememberNaps2Result(CreateShortcutWorkflowResult result)
        {
            _lastNaps2TargetPrinterCount = result.TargetPrinterCount;
            _lastNaps2SuccessCount = result.SuccessCount;
            _lastNaps2FailureCount = result.FailureCount;
            // The details are replaced, not appended, so they describe only the latest NAPS2 run.
            _lastNaps2Details.Clear();
            _lastNaps2Details.AddRange(result.Details);
        }

        // ---- auto-install, config files ----

        private async Task CheckAndRunAutoInstallAsync()
        {
            // This flag disables the long commands through CanStartOperation, but it is not the
            // exclusive guard, so handlers run from here, such as LoadSemiAutoConfigAsync, can
            // still enter the guard.
            _isAutoInstalling = true;
            RaiseLongRunningCommandCanExecuteChanged();
            try
            {
                // The service picks the path from the two mode flags and calls back into the
                // delegates passed here: spooler reset, the unattended presentation, the
                // semi-automatic config load, or the full automatic install.
                var result = await _autoInstallWorkflowService.ExecuteAsync(
                    IsSpoolerFixMode,
                    IsUnattendedMode,
                    AppContext.BaseDirectory,
                    _powerShellService.ResetSpoolerAsync,
                    () =>
                    {
                        IsAutomatedInstallPresentationVisible = true;
                        AutomatedInstallModeDisplay = "무인 자동 설치";
                        return Task.CompletedTask;
                    },
                    LoadSemiAutoConfigAsync,
                    RunFullAutoInstallAsync);
                // A full automatic install that recorded its own result supplies the exit code;
                // every other path uses the service's code.
                UnattendedExitCode = result.Action == AutoInstallWorkflowAction.FullAuto && _lastFullAutoInstallResult != null
                    ? _lastFullAutoInstallResult.ExitCode
                    : result.ExitCode;
                if (result.ErrorMessage != null)
                {
                    StatusMessage = result.ErrorMessage;
                    ShowMessage(result.ErrorMessage, "자동 설치", MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception always ends an unattended run with InternalError.
                UnattendedExitCode = UnattendedExitCode.InternalError;
                ShowMessage($"자동 설치 중 오류 발생: {ex.Message}", "오류", MessageBoxImage.Error);
            }
            finally
            {
                _isAutoInstalling = false;
                IsAutomatedInstallPresentationVisible = false;
                RaiseLongRunningCommandCanExecuteChanged();
            }
        }

        /// <summary>
        /// The config's printers, checked against the devices, fill the list for the user to
        /// install; the ones that do not match are listed in a message.
        /// </summary>
        private Task LoadSemiAutoConfigAsync(SimpleAutoInstallConfig config)
        {
            return RunExclusiveOperationAsync("설정 불러오기", async () =>
            {
                // Stored before preparation, so a later install from this list knows the config
                // asked for NAPS2.
                _loadedConfigInstallNaps2Requested = config.InstallNaps2;
                var result = await _semiAutoInstallPreparationService.PrepareValidatedPrintersAsync(
                    config.Printers,
                    SydatraManagedPortHelper.ExtractIpAddress,
                    (ip, message) => OnUi(() => DetailStatusMessage = $"{ip}: {message}"),
                    ApplyPrinterConfiguration,
                    installNaps2Requested: config.InstallNaps2);
                // The installed view is left only after preparation, just before the validated
                // printers are added.
                LeaveInstalledMode();

                foreach (var printer in result.ValidatedPrinters)
                {
                    // Validated printers arrive already selected, so the install command can use
                    // them at once.
                    printer.IsSelected = true;
                    _printerCollectionWorkflowService.AddOrUpdatePrinter(Printers, printer, forceSilent: true);
                }

                CompleteOverallProgress("설정 불러오기 완료");
                StatusMessage = $"설정에서 프린터 {result.ValidatedPrinters.Count}대를 불러왔습니다.";
                if (result.HasMismatches)
                {
                    ShowMessage(result.GetMismatchSummary(), "설정 불러오기", MessageBoxImage.Warning);
                }
            });
        }

        private async Task RunFullAutoInstallAsync(SimpleAutoInstallConfig config)
        {
            await RunConfigInstallAsync("자동 설치", config.Printers, config.InstallNaps2);
        }

        /// <summary>
        /// Installs configs at once (full auto-install, cloud restore) through the install chain,
        /// then, when the config asked for NAPS2, the NAPS2 profiles of its printers that scan.
        /// </summary>
        private async Task RunConfigInstallAsync(string name, List<SimplePrinterConfig> configs, bool installNaps2Requested = false)
        {
            // Filled by the callback with the printers the service prepared; if the callback is
            // never called, the list stays empty and no NAPS2 profiles are set up.
            IReadOnlyList<PrinterInfo> prepared = Array.Empty<PrinterInfo>();
            IsAutomatedInstallPresentationVisible = true;
            AutomatedInstallModeDisplay = name;
            // This path shows the panel itself rather than through BeginSimpleOverallProgress,
            // cancelling any pending hide first, and it does not call SetReadyState.
            _pendingProgressHideCts?.Cancel();
            IsProgressPanelVisible = true;
            var result = await _fullAutoInstallService.ExecuteAsync(
                configs,
                (percent, message) => OnUi(() => UpdateProgress(percent ?? ProgressValue, message)),
                ApplyPrinterConfiguration,
                (current, total) => OnUi(() =>
                {
                    AutomatedInstallTargetDisplay = $"{current}/{total}";
                    // Each printer's start shows the share already done. Example: printer 3 of 4
                    // gives (3 - 1) * 100 / 4 = 50 percent, and a total of 0 gives 0.
                    UpdateOverallProgress(total == 0 ? 0 : (current - 1) * 100 / total, name, current, total);
                }),
                printers => prepared = printers,
                installNaps2Requested: installNaps2Requested);
            // Profiles are set up before the result is stored, so they run even when some printers
            // failed.
            await SetUpNaps2ProfilesAsync(prepared.Where(p => p.InstallNaps2).ToList());
            // Read by CheckAndRunAutoInstallAsync to choose the unattended exit code.
            _lastFullAutoInstallResult = result;
            _lastInstallSuccessCount = result.PrinterSuccessCount;
            _lastInstallFailCount = result.Failures.Count;
            CompleteOverallProgress($"{name} 완료");
            StatusMessage = $"{name}: 성공 {result.PrinterSuccessCount}개, 실패 {result.Failures.Count}개";
            if (result.Failures.Count > 0)
            {
                ShowMessage(string.Join("\n", result.Failures), name, MessageBoxImage.Warning);
            }
        }

        private async Task LoadDebugJsonAsync()
        {
            // The file is chosen before any guard is entered; LoadSemiAutoConfigAsync then enters
            // the guard itself.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "자동 설치 설정 (*.json)|*.json", Title = "설정 파일 열기" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var result = await _autoInstallConfigLoadService.LoadFileAsync(dialog.FileName);
            if (result.Config == null)
            {
                StatusMessage = result.ErrorMessage ?? "설정 파일을 불러오지 못했습니다.";
                ShowMessage(StatusMessage, "설정 불러오기", MessageBoxImage.Warning);
                return;
            }

            await LoadSemiAutoConfigAsync(result.Config);
        }

        private async Task ExportConfigAsync()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "자동 설치 설정 (*.json)|*.json", FileName = SimpleAutoInstallConfig.FileName, Title = "설정 내보내기" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await RunExclusiveOperationAsync("설정 내보내기", async () =>
            {
                // Each backup stage maps to Stage * 100 / BackupSaveStageCount, so the last stage
                // shows 100; for example, with four stages, stage 2 shows 50 percent. Only the
                // detail bar moves here.
                var preview = await _backupSaveWorkflowService.GetPreviewAsync(progress => OnUi(() => UpdateProgress((int)progress.Stage * 100 / BackupSaveStageCount, progress.Message)));
                // Only the selected printers are exported, together with the backup preview.
                var result = await _exportConfigWorkflowService.ExecuteAsync(Printers.Where(p => p.IsSelected).ToList(), dialog.FileName, preview);
                CompleteOverallProgress(result.Status == ExportConfigWorkflowStatus.Success ? "설정 내보내기 완료" : "설정 내보내기 실패");
                StatusMessage = result.Message;
                ShowMessage(result.Message, "설정 내보내기", result.Status == ExportConfigWorkflowStatus.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            });
        }

        // ---- direct install ----

        /// <summary>
        /// The direct-install window creates the URL for the selected printers; the printers are
        /// then installed here under the queue names the server assigned.
        /// </summary>
        private async Task DirectInstallAsync()
        {
            var selected = Printers.Where(p => p.IsSelected).ToList();
            var window = new DirectInstallWindow(new DirectInstallViewModel(_directInstallWorkflowService, selected)) { Owner = Application.Current.MainWindow };
            // Nothing is installed unless the dialog returned true and the server gave one queue
            // name per selected printer, because names are paired with printers by index below.
            if (window.ShowDialog() != true || window.ViewModel.CreatedQueueNames.Count != selected.Count)
            {
                return;
            }

            await RunExclusiveOperationAsync("바로설치", async () =>
            {
                var results = new List<InstallWorkflowResult>();
                // The printers are installed one after another inside the coordinator's direct
                // frame. Each config is built from its printer and renamed to the server's queue
                // name, and every result the service reports is collected for the totals.
                await _printerInstallCoordinator.ExecuteDirectAsync(async () =>
                {
                    for (int i = 0; i < selected.Count; i++)
                    {
                        var config = ExportConfigWorkflowService.ToConfig(selected[i]);
                        config.Name = window.ViewModel.CreatedQueueNames[i];
                        await _directPrinterInstallService.ExecuteAsync(config, selected[i], false, DriverBaseUrl, new DirectInstallCallbacks
                        {
                            ProgressReporter = (percent, message) => OnUi(() => UpdateProgress(percent ?? ProgressValue, message)),
                            ApplyPrinterConfiguration = ApplyPrinterConfiguration,
                            ResultReporter = results.Add
                        });
                    }
                });
                CompleteOverallProgress("바로설치 완료");
                // The totals sum the successes and the failed items of every collected result.
                StatusMessage = $"바로설치: 성공 {results.Sum(r => r.PrinterSuccessCount)}개, 실패 {results.Sum(r => r.FailedItems.Count)}개";
            });
        }

        // ---- cloud backup ----

        /// <summary>
        /// Restores this PC name's backup of the selected site and department (or the one found
        /// at start) through the install chain.
        /// </summary>
        private async Task HandleCloudRestoreAsync(PrinterBackupResponse initialBackup)
        {
            UpdateProgress(0, "복원할 백업 확인 중...");
            // The backup found at start is passed along with this PC's name and the current site
            // and department, and the service picks the backup to restore.
            var target = await _cloudBackupWorkflowService.ResolveRestoreTargetBackupAsync(initialBackup, _backupService.PcName, SelectedSite?.Id, SelectedDepartment?.Id);
            // No backup, or a backup without printers, ends as a cancelled restore with an
            // information message.
            if (target == null || target.Printers.Count == 0)
            {
                CompleteOverallProgress("클라우드 복원 취소");
                StatusMessage = "복원할 백업이 없습니다.";
                ShowMessage(StatusMessage, "클라우드 복원", MessageBoxImage.Information);
                return;
            }

            // The restore passes no NAPS2 request, so installNaps2Requested keeps its default of
            // false.
            await RunConfigInstallAsync("클라우드 복원", target.Printers);
        }

        /// <summary>
        /// Saves this PC's printers under the selected site and department, after asking when that
        /// moves the saved backup to another location.
        /// </summary>
        private async Task HandleCloudBackupSaveAsync(PrinterBackupResponse initialBackup)
        {
            var siteName = SelectedSite?.Name ?? string.Empty;
            var departmentName = SelectedDepartment?.Name ?? string.Empty;
            // The question is asked only when the location changed; any answer other than Yes
            // cancels before anything is saved.
            if (_cloudBackupWorkflowService.IsBackupLocationChanged(initialBackup, SelectedSite?.Id, SelectedDepartment?.Id, siteName, departmentName)
                && MessageBoxService.Show(_cloudBackupWorkflowService.BuildBackupLocationChangeMessage(initialBackup, siteName, departmentName),
                    "백업 위치 변경", MessageBoxButton.YesNo, MessageBoxImage.Question, null) != MessageBoxResult.Yes)
            {
                CompleteOverallProgress("클라우드 백업 취소");
                StatusMessage = "작업 취소됨";
                return;
            }

            // Here each stage also drives the overall step counter (stage k of
            // BackupSaveStageCount), unlike the export preview, which moves only the detail bar.
            var result = await _backupSaveWorkflowService.ExecuteAsync(SelectedSite?.Id, SelectedDepartment?.Id, siteName, departmentName,
                progressCallback: progress => OnUi(() => UpdateOverallProgress((int)progress.Stage * 100 / BackupSaveStageCount, progress.Message, (int)progress.Stage, BackupSaveStageCount)));
            CompleteOverallProgress(result.Status == BackupSaveWorkflowStatus.Success ? "클라우드 백업 완료" : "클라우드 백업 실패");
            StatusMessage = result.Message;
            ShowMessage(result.Message, "클라우드 백업", result.Status == BackupSaveWorkflowStatus.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}
