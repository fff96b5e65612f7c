using System;
using System.Collections.Generic;

namespace SYDATRA.Models
{
    // Requests, results and callbacks the service interfaces name; each workflow fills its own,
    // and those still empty have no reader yet.

    public class AddA3OptionWorkflowResult
    {
        public AddA3OptionWorkflowStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Whether a config file was found, and then either the loaded config or why it was refused
    /// (unreadable, or its auth record does not match this PC).
    /// </summary>
    public class AutoInstallConfigLoadResult
    {
        public bool Found { get; set; }
        public SimpleAutoInstallConfig? Config { get; set; }
        public bool Refused { get; set; }
        public string? ErrorMessage { get; set; }
        public bool Loaded => Config != null;
    }

    /// <summary>
    /// Which step the auto-install ran, the message of a refused or failed one, and the exit code
    /// an unattended run ends with.
    /// </summary>
    public class AutoInstallWorkflowResult
    {
        public AutoInstallWorkflowAction Action { get; set; }
        public string? ErrorMessage { get; set; }
        public UnattendedExitCode ExitCode { get; set; }
    }

    public class BackupSaveProgress
    {
        public BackupSaveProgressStage Stage { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class BackupSaveWorkflowResult
    {
        public BackupSaveWorkflowStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
        public PrinterBackupResponse? SavedBackup { get; set; }
    }

    /// <summary>
    /// What a backup or export of this PC would hold: its collected printers and scanners and
    /// the scanner addresses of its NAPS2 profiles.
    /// </summary>
    public class BackupSourcePreviewResult
    {
        public InstalledBackupCollectionResult Collection { get; set; } = new();
        public List<string> Naps2ProfileIpAddresses { get; set; } = new();
    }

    /// <summary>
    /// How a shortcut or NAPS2 run ended; the counts and details are those of the printers a
    /// NAPS2 profile run was given.
    /// </summary>
    public class CreateShortcutWorkflowResult
    {
        public CreateShortcutWorkflowStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
        public int TargetPrinterCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public List<string> Details { get; } = new();
    }

    /// <summary>
    /// What the caller of a direct install gives: progress (null percent for steps without one),
    /// the configuration callback and where the result goes.
    /// </summary>
    public class DirectInstallCallbacks
    {
        public Action<int?, string> ProgressReporter { get; set; } = (_, _) => { };
        public Action<AlroDor.Core.Models.PrinterInfo, AlroDor.Core.Models.DbDriverSearchResult?, SimplePrinterConfig> ApplyPrinterConfiguration { get; set; } = (_, _, _) => { };
        public Action<InstallWorkflowResult>? ResultReporter { get; set; }
    }

    /// <summary>
    /// A driver package downloaded and extracted for one printer, or why it was not.
    /// </summary>
    public class DriverDownloadResult
    {
        public bool Success { get; set; }
        public string ExtractFolder { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// What the driver executable pass changed; nothing runs it yet, so installs hand on an empty
    /// one.
    /// </summary>
    public class DriverExecutablePostProcessResult { }
    public class DriverExecutableStateRequest { }
    public class DuplicatePrinterWorkflowResult
    {
        public DuplicatePrinterWorkflowStatus Status { get; set; }
        public AlroDor.Core.Models.PrinterInfo? DuplicatedPrinter { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class ExportConfigWorkflowResult
    {
        public ExportConfigWorkflowStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
        public int PrinterCount { get; set; }
    }

    public class FullAutoInstallResult
    {
        public int PreparedCount { get; set; }
        public int PrinterSuccessCount { get; set; }
        public int ScannerSuccessCount { get; set; }
        public List<string> Failures { get; } = new();
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Success when nothing failed, PartialSuccess when some queues were made, otherwise the
        /// class of the failure.
        /// </summary>
        public UnattendedExitCode ExitCode =>
            ErrorMessage != null ? UnattendedExitCode.InternalError
            : Failures.Count == 0 ? UnattendedExitCode.Success
            : PrinterSuccessCount > 0 ? UnattendedExitCode.PartialSuccess
            : UnattendedExitCode.NetworkOrArtifactError;
    }

    /// <summary>
    /// One failed install, as sent to the server's error reports.
    /// </summary>
    public class InstallErrorReportInfo
    {
        public string PrinterIp { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string QueueName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    public class InstallExecutionResult
    {
        public int PrinterSuccessCount { get; set; }
        public List<string> PrinterFailedItems { get; } = new();
        public int FaxSuccessCount { get; set; }
        public List<string> FaxFailedItems { get; } = new();
        public List<InstalledPrinterQueueInfo> SuccessfulPrinterQueues { get; } = new();
        public List<InstallErrorReportInfo> ErrorReports { get; } = new();
    }

    public class InstallJournal { }
    /// <summary>
    /// The printers with a fax queue to install; the items carry their INF and driver name, or
    /// the reason preflight failed.
    /// </summary>
    public class InstallPreflightResult
    {
        public List<AlroDor.Core.Models.PrinterInfo> FaxPrinters { get; } = new();
    }

    /// <summary>
    /// The install items of each prepared printer, and the printers refused with their reasons.
    /// </summary>
    public class InstallPreparationResult
    {
        public Dictionary<AlroDor.Core.Models.PrinterInfo, List<PrinterInstallItem>> AllInstallItems { get; } = new();
        public List<string> FailedItems { get; } = new();
        public List<InstallErrorReportInfo> ErrorReports { get; } = new();
    }

    public class InstallPromptPlan { }
    /// <summary>
    /// Why an install runs: BackupAfterInstall saves the PC's printers to the server once the
    /// install succeeded.
    /// </summary>
    public class InstallRequestContext
    {
        public bool BackupAfterInstall { get; set; }
    }

    /// <summary>
    /// What the window gives an install: progress (null percent for steps without one), the
    /// device being installed, the configuration, IPP and result callbacks, and how it runs.
    /// </summary>
    public class InstallWorkflowCallbacks
    {
        public Action<int?, string> ProgressReporter { get; set; } = (_, _) => { };
        public Action<AlroDor.Core.Models.PrinterInfo>? CurrentDeviceReporter { get; set; }
        public Action<AlroDor.Core.Models.PrinterInfo, AlroDor.Core.Models.DbDriverSearchResult?, SimplePrinterConfig> ApplyPrinterConfiguration { get; set; } = (_, _, _) => { };
        public Func<List<AlroDor.Core.Models.PrinterInfo>, System.Threading.Tasks.Task>? QueryIppCapabilitiesAsync { get; set; }
        public Action<int, int, List<string>, int, int, List<string>, int, int, List<string>, int, int, List<string>, DriverExecutablePostProcessResult>? ShowInstallationResult { get; set; }
        public Func<bool, System.Threading.Tasks.Task>? BackupPrintersAsync { get; set; }
        public bool IsUnattendedMode { get; set; }
        public bool SkipConfiguredPrinterValidation { get; set; }
        public InstallRequestContext RequestContext { get; set; } = new();
    }

    public class InstallWorkflowResult
    {
        public int PrinterSuccessCount { get; set; }
        public int ScannerSuccessCount { get; set; }
        public List<string> FailedItems { get; } = new();
        /// <summary>Set when the install did not run at all.</summary>
        public string? ErrorMessage { get; set; }
    }

    public class InstalledBackupCollectionProgress
    {
        public InstalledBackupCollectionStage Stage { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// A queue an install created.
    /// </summary>
    public class InstalledPrinterQueueInfo
    {
        public string QueueName { get; set; } = string.Empty;
        public string PortName { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
    }

    /// <summary>
    /// The server's notices, newest first; IsFromCache when they are the last ones saved on disk
    /// because the server did not answer.
    /// </summary>
    public class NoticeContainer
    {
        public List<NoticeInfo> Notices { get; set; } = new();
        public bool IsFromCache { get; set; }
    }

    /// <summary>
    /// One PC's printer backup on the server: where it is filed (site, department), when it was
    /// saved, and the printers, scanners and NAPS2 profiles it holds.
    /// </summary>
    public class PrinterBackupResponse
    {
        public string? BackupId { get; set; }
        public string? PcName { get; set; }
        public string? DeviceId { get; set; }
        public int? SiteId { get; set; }
        public string? SiteName { get; set; }
        public int? DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public DateTime? SavedAt { get; set; }
        public List<SimplePrinterConfig> Printers { get; set; } = new();
        public PrinterBackupSnapshot? Snapshot { get; set; }
        public List<string> Naps2ProfileIpAddresses { get; set; } = new();
    }

    /// <summary>A site of the logged-in user's company.</summary>
    public class SiteItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>A department of a site.</summary>
    public class DepartmentItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// One queue to install for a printer: its name, port, driver (standard or compatibility, or
    /// the fax driver) and print configuration. Preflight fills InfPath and DriverName, or
    /// FailureReason.
    /// </summary>
    public class PrinterInstallItem
    {
        public string PrinterName { get; set; } = string.Empty;
        public string PortName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public AlroDor.Core.Models.DriverRole Role { get; set; }
        public AlroDor.Core.Models.DriverSearchResult? Driver { get; set; }
        public bool UseCompatibility { get; set; }
        public bool IsColor { get; set; }
        /// <summary>OneSided, TwoSidedLongEdge or TwoSidedShortEdge.</summary>
        public string DuplexMode { get; set; } = "OneSided";
        /// <summary>The input bin to print from; null keeps the driver's.</summary>
        public string? InputTray { get; set; }
        public string PaperSize { get; set; } = "A4";
        public bool IsDefault { get; set; }
        public string? InfPath { get; set; }
        public string? DriverName { get; set; }
        public string? FailureReason { get; set; }
    }

    /// <summary>
    /// Exit code and output of a process run.
    /// </summary>
    public class ProcessResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; } = string.Empty;
        public string StandardError { get; set; } = string.Empty;
        public bool TimedOut { get; set; }
        public bool Success => ExitCode == 0 && !TimedOut;
    }
    /// <summary>
    /// What the window gives a scan: the target text and timeout box as typed, its cancellation,
    /// a progress callback (percent, message) and where found printers go.
    /// </summary>
    public class ScanWorkflowContext
    {
        public string? TargetText { get; set; }
        public string? TimeoutSecondsText { get; set; }
        public System.Threading.CancellationToken CancellationToken { get; set; }
        public System.Action<int, string>? ProgressReporter { get; set; }
        public System.Action<AlroDor.Core.Models.PrinterInfo>? PrinterFound { get; set; }
    }

    /// <summary>
    /// How a scan ended: printers found, whether it was cancelled, or why it did not start.
    /// </summary>
    public class ScanWorkflowResult
    {
        public int FoundCount { get; set; }
        public bool Cancelled { get; set; }
        public string? ErrorMessage { get; set; }
    }
    public class ScannerWorkflowResult
    {
        public int SuccessCount { get; set; }
        public List<string> FailedItems { get; } = new();
        /// <summary>eSCL-only scanners, set up as NAPS2 profiles rather than Windows devices.</summary>
        public int Naps2ProfileCount { get; set; }
    }

    /// <summary>
    /// The auto-install config file: its mode, the printers to install, whether NAPS2 profiles go
    /// with them, and the auth record that ties it to one PC's setup.
    /// </summary>
    public class SimpleAutoInstallConfig
    {
        public AutoInstallMode Mode { get; set; }
        public bool InstallNaps2 { get; set; }
        public List<SimplePrinterConfig> Printers { get; set; } = new();
        public AutoInstallAuthInfo? Auth { get; set; }

        /// <summary>The config's file name in the program folder.</summary>
        public const string FileName = "SYDATRA_AutoInstall.json";

        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);

        /// <summary>Throws JsonException for text that is not such a config.</summary>
        public static SimpleAutoInstallConfig FromJson(string json) =>
            System.Text.Json.JsonSerializer.Deserialize<SimpleAutoInstallConfig>(json, JsonOptions)
            ?? throw new System.Text.Json.JsonException("빈 설정 파일입니다.");
    }
}
