using System.Windows;
using SYDATRA.ViewModels;

namespace SYDATRA.Views
{
    /// <summary>
    /// Domain and prefix choice and URL creation over DirectInstallViewModel; closes with true
    /// when the user installs the printers under the assigned names.
    /// </summary>
    public partial class DirectInstallWindow : Window
    {
        public DirectInstallWindow(DirectInstallViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = viewModel;
            Loaded += async (_, _) => await viewModel.LoadDomainsAsync();
        }

        public DirectInstallViewModel ViewModel { get; }

        private void OnInstall(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
