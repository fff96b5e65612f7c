using System.Windows;

namespace SYDATRA.Views
{
    /// <summary>
    /// Logs in through the program's one AuthenticationService, so the main window sees the
    /// session; closes with true once logged in.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            if (Application.Current.MainWindow?.IsVisible == true)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            var response = await App.Dependencies.AuthService.LoginAsync(UserIdBox.Text.Trim(), PasswordBox.Password, RememberBox.IsChecked == true);
            if (response.Success)
            {
                DialogResult = true;
                return;
            }

            MessageText.Text = response.Message;
        }
    }
}
