using System.Windows;
using SYDATRA.ViewModels;

namespace SYDATRA.Views
{
    /// <summary>
    /// Restore, back up or cancel, over CloudBackupDialogViewModel; the choice is its
    /// SelectedAction.
    /// </summary>
    public partial class CloudBackupWindow : Window
    {
        public CloudBackupWindow()
        {
            InitializeComponent();
        }

        private void OnRestore(object sender, RoutedEventArgs e) => Choose(BackupActionType.Restore);

        private void OnBackup(object sender, RoutedEventArgs e) => Choose(BackupActionType.Backup);

        private void Choose(BackupActionType action)
        {
            ((CloudBackupDialogViewModel)DataContext).SelectedAction = action;
            DialogResult = true;
        }
    }
}
