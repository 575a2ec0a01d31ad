using System.Reflection;
using System.Windows;

namespace MelvoRio
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            versionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
