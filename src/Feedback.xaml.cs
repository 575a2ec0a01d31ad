using System.Windows;

namespace MelvoRio
{
    public partial class Feedback : Window
    {
        public Feedback()
        {
            InitializeComponent();
        }

        private void sendFeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as empty; nothing is sent and the window stays open.
            string text = feedbackText.Text.Trim();
            if (text == "")
            {
                MessageBox.Show((string)FindResource("feedbackEmpty"));
                return;
            }
            App.sendEmailMessage("Feedback", text);
            Close();
        }
    }
}
