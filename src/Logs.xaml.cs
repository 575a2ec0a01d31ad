using System.Windows;

namespace MelvoRio
{
    public partial class Logs : Window
    {
        public Logs()
        {
            InitializeComponent();
            // The main window's locator, so one LogsViewModel serves every opening.
            DataContext = Application.Current.MainWindow.DataContext;
        }
    }
}
