using SYDATRA.Models;

namespace SYDATRA.ViewModels
{
    /// <summary>
    /// The cloud backup dialog: who is logged in, this PC's saved backup (if any), and the action
    /// the user chose.
    /// </summary>
    public class CloudBackupDialogViewModel : ViewModelBase
    {
        public CloudBackupDialogViewModel(string loggedUserName, PrinterBackupResponse? backup)
        {
            LoggedUserName = loggedUserName;
            Backup = backup;
        }

        public string LoggedUserName { get; }
        public PrinterBackupResponse? Backup { get; }
        public bool HasBackup => Backup != null;

        public string BackupSummary => Backup == null
            ? "이 PC의 저장된 백업이 없습니다."
            : $"{Backup.PcName} · {Backup.SiteName} / {Backup.DepartmentName} · 프린터 {Backup.Printers.Count}대 · {Backup.SavedAt:yyyy-MM-dd HH:mm}";

        public BackupActionType SelectedAction { get; set; } = BackupActionType.Cancel;
    }
}
