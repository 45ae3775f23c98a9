/*
 * Shows the program's name and version and the connected device's firmware version.
 */
using System.Reflection;
using System.Windows;

namespace CytaRix.Apps.Y86Setup.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            DataContext = ((App)Application.Current).SetupVM;
            InitializeComponent();
            AppVersionText.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version}";
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
