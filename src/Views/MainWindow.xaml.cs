using System.Windows;
using SYDATRA.ViewModels;

namespace SYDATRA.Views
{
    /// <summary>
    /// The main window over MainViewModel; closing it stops the notice refresh and any scan.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Closed += (_, _) => viewModel.Shutdown();
        }
    }
}
