using System.Windows;

namespace MelvoRio
{
    public partial class Help : Window
    {
        public Help()
        {
            // The code-behind adds nothing beyond the XAML.
            InitializeComponent();
        }
    }
}
