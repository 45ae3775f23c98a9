/*
 * Shows the firmware update's status and progress from the shared FirmwareVM.
 */
using System.Windows;

namespace CytaRix.Apps.Y86Setup.Views
{
    public partial class FirmwareWindow : Window
    {
        public FirmwareWindow()
        {
            DataContext = ((App)Application.Current).FirmwareVM;
            InitializeComponent();
        }
    }
}
