namespace SYDATRA.Models
{
    // Requests, results and callbacks the service interfaces name. Nothing reads a member of them
    // yet; each workflow that gets written fills its own.

    public class AddA3OptionWorkflowResult
    {
        public AddA3OptionWorkflowStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class AutoInstallConfigLoadResult { }
    public class AutoInstallWorkflowResult { }
    public class BackupSaveProgress { }
    public class BackupSaveWorkflowResult { }
    public class BackupSourcePreviewResult { }
    public class CreateShortcutWorkflowResult { }
    public class DirectInstallCallbacks { }
    public class DriverDownloadResult { }
    public class DriverExecutablePostProcessResult { }
    public class DriverExecutableStateRequest { }
    public class DuplicatePrinterWorkflowResult
    {
        public DuplicatePrinterWorkflowStatus Status { get; set; }
        public AlroDor.Core.Models.PrinterInfo? DuplicatedPrinter { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class ExportConfigWorkflowResult { }
    public class FullAutoInstallResult { }
    public class InstallErrorReportInfo { }
    public class InstallExecutionResult { }
    public class InstallJournal { }
    public class InstallPreflightResult { }
    public class InstallPreparationResult { }
    public class InstallPromptPlan { }
    public class InstallRequestContext { }
    public class InstallWorkflowCallbacks { }
    public class InstallWorkflowResult { }
    public class InstalledBackupCollectionProgress { }
    public class InstalledPrinterQueueInfo { }
    public class NoticeContainer { }
    public class PrinterBackupResponse { }
    public class PrinterInstallItem { }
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
    public class ScannerWorkflowResult { }
    public class SimpleAutoInstallConfig { }
}
