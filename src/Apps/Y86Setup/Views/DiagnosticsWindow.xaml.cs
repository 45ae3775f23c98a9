/*
 * Shows a diagnostics session from the shared DiagnosticsVM: the device report, the captured run
 * and path lines, and the report, analog test and close buttons. It refuses to close while the
 * capture runs, and once closed hands the serial feed back to the main window.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace CytaRix.Apps.Y86Setup.Views
{
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>
        /// False while the capture is still running; the diagnostics view model sets it when the
        /// capture ends.
        /// </summary>
        public bool IsSafeToClose { get; set; }

        public DiagnosticsWindow()
        {
            DataContext = ((App)Application.Current).DiagnosticsVM;
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = !IsSafeToClose;
            base.OnClosing(e);
        }

        protected override async void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            await ((App)Application.Current).DiagnosticsVM.CloseDiagnosticsAsync();
        }
    }
}
