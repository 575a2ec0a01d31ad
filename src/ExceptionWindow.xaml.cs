using System.Windows;

namespace MelvoRio
{
    /// <summary>
    /// Shows App.errorMessage, which App sets before it creates this window.
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        public ExceptionWindow()
        {
            InitializeComponent();
            errorText.Text = App.errorMessage;
        }

        private void sendReportButton_Click(object sender, RoutedEventArgs e)
        {
            App.sendEmailMessage("Error report", App.errorMessage);
            Close();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
