/*
 * Tells the user that diagnostic data is being collected; the diagnostics view model closes it
 * when the capture ends.
 */
using System.Windows;

namespace CytaRix.Apps.Y86Setup.Views
{
    public partial class DiagnosticsStartWindow : Window
    {
        public DiagnosticsStartWindow()
        {
            InitializeComponent();
        }
    }
}
