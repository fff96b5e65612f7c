namespace SYDATRA.Models
{
    // Requests, results and callbacks the service interfaces name. Nothing reads a member of them
    // yet; each workflow that gets written fills its own.

    public class AddA3OptionWorkflowResult { }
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
    public class DuplicatePrinterWorkflowResult { }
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
    public class ScanWorkflowContext { }
    public class ScanWorkflowResult { }
    public class ScannerWorkflowResult { }
    public class SimpleAutoInstallConfig { }
}
