using System.Windows;

namespace MelvoRio
{
    /// <summary>
    /// Licence key form. An accepted key is stored and the program restarts to apply it.
    /// </summary>
    public partial class Auth : Window
    {
        public Auth()
        {
            InitializeComponent();
        }

        private void activateButton_Click(object sender, RoutedEventArgs e)
        {
            string key = authKey.Text.Trim();
            if (key == "")
            {
                MessageBox.Show((string)FindResource("authEmptyKey"));
                return;
            }

            if (!LicenceServer.check(key))
            {
                App.Logs.add("ERROR", "Auth", "Licence key refused");
                MessageBox.Show((string)FindResource("authRefused"));
                return;
            }

            App.Logs.add("INFO", "Auth", "Licence key accepted, restarting");
            MelvoRio.Properties.Settings.Default.password = key;
            // The main window's Closing handler skips the close prompt for this restart.
            MelvoRio.Properties.Settings.Default.restartAfterAuth = true;
            MainWindow.saveSettings();
            Application.Current.MainWindow.Close();
            App.Restart();
        }
    }
}
