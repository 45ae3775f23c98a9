/*
 * Runs a diagnostics session on the device and holds the state for the diagnostics window.
 * OpenDiagnosticsAsync takes the serial feed away from the main window, leaves run mode, fetches
 * the device report and starts a diagnostic capture. OnNewLineData, subscribed once in the
 * constructor, then reassembles incoming chunks into lines and steps captureState from user-run
 * lines to path lines to a final stage that enables the report, close and analog test buttons. The
 * analog test commands step the output between levels, and CloseDiagnosticsAsync hands the feed
 * back to the main window.
 */
using CommunityToolkit.Mvvm.Input;
using CytaRix.Devices;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CytaRix.Apps.Y86Setup.Views;

namespace CytaRix.Apps.Y86Setup
{
    public class DiagnosticsViewModel : INotifyPropertyChanged
    {
        #region Fields

        #region Constants

        /// <summary>
        /// Number of matching lines collected in each capture phase before moving on.
        /// </summary>
        private const int runCaptureCount = 7;

        #endregion

        /// <summary>
        /// Gates OnNewLineData; while false, incoming data is dropped without being buffered.
        /// </summary>
        bool diagListening = false;
        private string _RptContent;
        /// <summary>
        /// Holds received text that has not yet formed a complete carriage-return-terminated line;
        /// it persists across events.
        /// </summary>
        private string lineBffr;
        /// <summary>
        /// Capture phase: 0 collects user-run lines, 1 collects path lines, 2 finishes the capture
        /// and 3 means done.
        /// </summary>
        int captureState;
        string userRunCapture;
        string diagRunCapture;

        /// <summary>
        /// True only when the device's AnalogOutput value is "1" or "3"; copied into the three
        /// CanRunAnalogTest flags once capture finishes.
        /// </summary>
        bool analogTestAvailable = false;
        private bool _CanRunAnalogTestLow = false;
        private bool _CanRunAnalogTestMid = false;
        private bool _CanRunAnalogTestHigh = false;

        private string _DiagRunView;
        #endregion

        #region Properties

        public SetupViewModel AppVM { get; set; }
        string PrevOutputMode { get; set; }
        string PrevSampleCount { get; set; }
        string PrevOutputInterval { get; set; }
        DiagnosticsWindow DiagnosticsWindow { get; set; }
        DiagnosticsStartWindow StartingWindow { get; set; }

        public AsyncRelayCommand AnalogTestLowCommand { get; private set; }
        public AsyncRelayCommand AnalogTestMidCommand { get; private set; }
        public AsyncRelayCommand AnalogTestHighCommand { get; private set; }
        public AsyncRelayCommand AnalogTestStopCommand { get; private set; }
        public AsyncRelayCommand CreateReportCommand { get; private set; }
        public RelayCommand CloseWindowCommand { get; private set; }
        
        #region VM Properties
        public string RptContent
        {
            get => _RptContent;
            set
            {
                _RptContent = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RptContent)));
            }
        }

        public string DiagRunView
        {
            get => _DiagRunView;
            set
            {
                _DiagRunView = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DiagRunView"));
            }
        }

        /// <summary>
        /// Called from the constructor before the commands exist, hence the null-conditional;
        /// Dispatcher.Invoke lets the flag change from any thread while the command re-queries its
        /// CanExecute lambda, which reads this property.
        /// </summary>
        public bool CanRunAnalogTestLow
        {
            get => _CanRunAnalogTestLow;
            set
            {
                _CanRunAnalogTestLow = value; 
                RaisePropertyChanged(nameof(CanRunAnalogTestLow));
                Application.Current.Dispatcher.Invoke(() => { AnalogTestLowCommand?.NotifyCanExecuteChanged(); });
            }
        }

        public bool CanRunAnalogTestMid
        {
            get => _CanRunAnalogTestMid;
            set
            {
                _CanRunAnalogTestMid = value;
                RaisePropertyChanged(nameof(CanRunAnalogTestMid));
                Application.Current.Dispatcher.Invoke(() => { AnalogTestMidCommand?.NotifyCanExecuteChanged(); });
            }
        }

        public bool CanRunAnalogTestHigh
        {
            get => _CanRunAnalogTestHigh;
            set
            {
                _CanRunAnalogTestHigh = value;
                RaisePropertyChanged(nameof(CanRunAnalogTestHigh));
                Application.Current.Dispatcher.Invoke(() => { AnalogTestHighCommand?.NotifyCanExecuteChanged(); });
            }
        }

        private bool _ButtonsEnabled;
        /// <summary>
        /// Raises no PropertyChanged and only re-queries the report and
        /// close commands, whose CanExecute reads it. It must not be set before the constructor
        /// creates those commands.
        /// </summary>
        public bool ButtonsEnabled
        {
            get => _ButtonsEnabled;
            set
            {
                _ButtonsEnabled = value;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CloseWindowCommand.NotifyCanExecuteChanged();
                    CreateReportCommand.NotifyCanExecuteChanged();
                });
            }
        }

        private Visibility _AnalogTestStopVisibility;

        public Visibility AnalogTestStopVisibility
        {
            get => _AnalogTestStopVisibility;
            set
            {
                _AnalogTestStopVisibility = value;
                RaisePropertyChanged(nameof(AnalogTestStopVisibility));
            }
        }

        /// <summary>
        /// Counts lines taken in the current capture phase; reset to zero at each phase change.
        /// </summary>
        int signalLinesCaptured = 0;
        #endregion 
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Leaves AppVM and all commands null, and subscribes nothing to device data.
        /// </summary>
        public DiagnosticsViewModel()
        {

        }

        /// <summary>
        /// The CanRun flags are set before the commands are built, so their setters skip
        /// notification. The handler is subscribed once for the object's lifetime and relies on
        /// diagListening to ignore data outside a session.
        /// </summary>
        public DiagnosticsViewModel(SetupViewModel appVM)
        {
            AppVM = appVM;

            analogTestAvailable = false;

            CanRunAnalogTestLow = false;
            CanRunAnalogTestMid = false;
            CanRunAnalogTestHigh = false;
            AnalogTestLowCommand = new AsyncRelayCommand(async () => { await OnSetAnalogTestLowAsync(); }, () => { return CanRunAnalogTestLow; });
            AnalogTestMidCommand = new AsyncRelayCommand(async () => { await OnSetAnalogTestMidAsync(); }, () => { return CanRunAnalogTestMid; });
            AnalogTestHighCommand = new AsyncRelayCommand(async () => { await OnSetAnalogTestHighAsync(); }, () => { return CanRunAnalogTestHigh; });
            AnalogTestStopCommand = new AsyncRelayCommand(async () => { await OnStopAnalogTestAsync(); });
            AnalogTestStopVisibility = Visibility.Hidden;

            CreateReportCommand = new AsyncRelayCommand(async () => { await OnCreateReport(); }, () => { return ButtonsEnabled; });
            CloseWindowCommand = new RelayCommand(() => { DiagnosticsWindow.Close();  }, () => { return ButtonsEnabled; });


            AppVM.DvcMgr.DeviceDataPublishEvent += OnNewLineData;
        }
        
        #region Event Handlers

        /// <summary>
        /// The main window's feed is switched off and ExitRunAsync completes before
        /// FetchDeviceRptAsync runs, and the windows are shown before StartDiagnosticCaptureAsync
        /// starts the data that OnNewLineData consumes.
        /// </summary>
        public async Task OpenDiagnosticsAsync()
        {
            //get lock on serial data publishing before running
            AnalogTestStopVisibility = Visibility.Hidden;
            // A finished session left these on; the new capture starts with them off.
            ButtonsEnabled = false;
            CanRunAnalogTestLow = false;
            CanRunAnalogTestMid = false;
            CanRunAnalogTestHigh = false;
            AppVM.MainWindowRunViewport = "";
            AppVM.MainWindowRunSubscribed = false;
            AppVM.DvcMgr.PublishRecvdData = false;

            await AppVM.DvcMgr.ExitRunAsync();

            RptContent = await AppVM.DvcMgr.FetchDeviceRptAsync();

            await Task.Delay(200);
            DiagRunView = "";
            diagListening = true;

            //show window
            DiagnosticsWindow = new DiagnosticsWindow { IsSafeToClose = false };
            DiagnosticsWindow.Show();


            // Owned by the diagnostics window, so it stays above it; OnNewLineData closes it when
            // capture ends.
            StartingWindow = new DiagnosticsStartWindow { Owner = DiagnosticsWindow };
            StartingWindow.Show();
            // Setup available options
            analogTestAvailable = AppVM.Y86000.AnalogOutput.DeviceValue == "1" || AppVM.Y86000.AnalogOutput.DeviceValue == "3";
            PrevSampleCount = AppVM.Y86000.SampleCount.DeviceValue;
            PrevOutputInterval = AppVM.Y86000.OutputInterval.DeviceValue;

            //app vm moves to diag state
            await AppVM.DvcMgr.StartDiagnosticCaptureAsync();

            // The capture state and buffers are reset here, so every session begins at phase 0
            // with empty captures.
            captureState = 0;
            signalLinesCaptured = 0;
            userRunCapture = "";
            diagRunCapture = "";

            diagListening = true;
        }

        /// <summary>
        /// Reverses OpenDiagnosticsAsync: a user run is restarted only if the port is in Command
        /// mode, then the main window's feed is turned back on.
        /// </summary>
        public async Task CloseDiagnosticsAsync()
        {
            AnalogTestStopVisibility = Visibility.Hidden;
            if (AppVM.DvcMgr.PortMode == PortMode.Command)
            {
                await AppVM.StartUserRun();
            }
            AppVM.MainWindowRunSubscribed = true;
            AppVM.DvcMgr.PublishRecvdData = true;
        }

        /// <summary>
        /// An async void handler for DeviceDataPublishEvent, so an exception thrown here is raised
        /// on the synchronization context rather than passed back to the publisher.
        /// </summary>
        private async void OnNewLineData(string newData)
        {
            //diagnostic mode 
            //	user mode capture
            //	request sdi settings mode 
            //	capture signal (already in diag mode, automatic)
            if (diagListening)
            {
                //potentiall large array
                //build until full lines exists
                lineBffr += newData;

                // Only the first complete line is handled per call; any further complete lines
                // stay in lineBffr until the next chunk arrives.
                if (lineBffr.Contains("\r")) //means we have a full line
                {
                    // Worked case: with lineBffr "1 2 3 4\r5 6", the first part is 7 characters,
                    // lineLength is 8, lineToProcess is "1 2 3 4\r" and lineBffr keeps "5 6".
                    var lineLength = lineBffr.Split('\r')[0].Length + 1;   //include \r to avoid extra blank line ine display;
                    var lineToProcess = lineBffr.Substring(0, lineLength);

                    lineBffr = lineBffr.Substring(lineLength, lineBffr.Length - lineLength);

                    // The field count identifies the line kind: 4 fields in phase 0, 13 in phase
                    // 1; lines of any other length are skipped. The trailing '\r' stays on the
                    // last field.
                    var dataParts = lineToProcess.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (captureState == 0 && dataParts.Length == 4)
                    {
                        signalLinesCaptured++;
                        userRunCapture += lineToProcess;

                        //check for end of lines capture
                        if (signalLinesCaptured >= runCaptureCount)
                        {
                            //dont add this partial line to user capture
                            DiagRunView += "User Run Output\r-----------------------------\r";
                            DiagRunView += userRunCapture;
                            // Switches the device to the Diagnostics run format for phase 1, which
                            // expects 13-field lines.
                            AppVM.DvcMgr.ChangeRunFormat(RunFormat.Diagnostics);
                            captureState++;
                            signalLinesCaptured = 0;

                            //clean out unprocessed partials
                            lineBffr = "";
                        }
                    }
                    else if (captureState == 1 && dataParts.Length == 13)
                    {
                        signalLinesCaptured++;

                        // Keeps fields 7 to 12, the last six of the thirteen; because field 12
                        // still ends in '\r', each kept line brings its own line break.
                        var diagLine = $"{dataParts[7]} {dataParts[8]} {dataParts[9]} {dataParts[10]} {dataParts[11]} {dataParts[12]}";

                        diagRunCapture += diagLine;

                        //check for end of lines capture
                        if (signalLinesCaptured >= runCaptureCount)
                        {
                            DiagRunView += "\rPath Information\r-----------------------------\r";
                            DiagRunView += diagRunCapture;
                            captureState++;
                            signalLinesCaptured = 0;
                        }
                    }

                    // Checked in the same call that finished phase 1, so the wrap-up runs right
                    // after the seventh path line.
                    if (captureState == 2)
                    {
                        // Moving to 3 and clearing diagListening first keeps this block from
                        // running twice and stops further lines being processed.
                        captureState = 3;
                        diagListening = false;
                        AppVM.DvcMgr.ChangeRunFormat(RunFormat.User);
                        await AppVM.DvcMgr.StopDiagnosticsCaptureAsync();
                        ButtonsEnabled = true;
                        CanRunAnalogTestLow = analogTestAvailable;
                        CanRunAnalogTestMid = analogTestAvailable;
                        CanRunAnalogTestHigh = analogTestAvailable;

                        //break out of listen mode and move to final stage of diagnostic app (add buttons, enable close diag button, etc.)
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Hide comes before ShowDialog because WPF does not allow ShowDialog
                            // on a window that is already visible; the diagnostics window
                            // reappears as modal with IsSafeToClose set.
                            StartingWindow.Close();
                            DiagnosticsWindow.Hide();
                            DiagnosticsWindow.IsSafeToClose = true;
                            // ShowDialog blocks inside Dispatcher.Invoke until the window closes,
                            // so this handler does not return until then.
                            DiagnosticsWindow.ShowDialog();
                        });
                    }
                }
            }

        }

        /// <summary>
        /// The report is built only if the user confirms the dialog. It holds the time, the
        /// firmware version, the model's RptBanner and RptContent, and the two captured blocks in
        /// capture order.
        /// </summary>
        public async Task OnCreateReport()
        {
            // 1500 is only the initial StringBuilder capacity; the builder grows past it.
            StringBuilder rptBldr = new StringBuilder("Contoso 86000 Diagnostic Report\r\r", 1500); 

            var saveFileDialog = new SaveFileDialog()
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Title = "Save 86000 Diagnostics Report",
                FileName = $"86Setup-diag-{DateTime.Now:MMMdd-HHmmss}",
                DefaultExt = ".txt",
                Filter = "Contoso 86000 Diagnostics Report (*.txt)|*.txt",
                AddExtension = true
            };
            
            if (saveFileDialog.ShowDialog() == true)
            {
                // "f" gives the long date with short time in the current culture.
                rptBldr.Append(DateTime.Now.ToString("f"));
                rptBldr.Append($"\rFirmware Version: {AppVM.Y86000.FirmwareVersion}\r\r");
                rptBldr.Append(AppVM.Y86000.RptBanner);
                rptBldr.Append(AppVM.Y86000.RptContent);
                rptBldr.Append("\r\rUser Run Output\r");
                rptBldr.Append(userRunCapture);
                rptBldr.Append("\r\rPath Information\r");
                rptBldr.Append(diagRunCapture);
            
                await File.WriteAllTextAsync(saveFileDialog.FileName, rptBldr.ToString());
            }
            
        }

        /// <summary>
        /// Each level command disables its own button and enables the other two, so the same level
        /// cannot be requested twice in a row; the stop button appears once any level is set.
        /// </summary>
        private async Task OnSetAnalogTestLowAsync()
        {
            await AppVM.DvcMgr.SetAnalogTestAsync(AnalogTestOut.Low);
            CanRunAnalogTestLow = false;
            CanRunAnalogTestMid = true;
            CanRunAnalogTestHigh = true;
            AnalogTestStopVisibility = Visibility.Visible;
        }

        private async Task OnSetAnalogTestMidAsync()
        {
            await AppVM.DvcMgr.SetAnalogTestAsync(AnalogTestOut.Mid);
            CanRunAnalogTestLow = true;
            CanRunAnalogTestMid = false;
            CanRunAnalogTestHigh = true;
            AnalogTestStopVisibility = Visibility.Visible;
        }

        private async Task OnSetAnalogTestHighAsync()
        {
            await AppVM.DvcMgr.SetAnalogTestAsync(AnalogTestOut.High);
            CanRunAnalogTestLow = true;
            CanRunAnalogTestMid = true;
            CanRunAnalogTestHigh = false;
            AnalogTestStopVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The buttons are reset before the device calls, so all three levels are offered again
        /// while the run-mode calls below are still pending.
        /// </summary>
        private async Task OnStopAnalogTestAsync()
        {
            CanRunAnalogTestLow = true;
            CanRunAnalogTestMid = true;
            CanRunAnalogTestHigh = true;
            AnalogTestStopVisibility = Visibility.Hidden;
            //exit dev mode
            await AppVM.DvcMgr.EnterRunModeAsync();
            
            //wait some to let things settle..
            await Task.Delay(500);

            //get dev device out of run mode so we don't see the run output
            await AppVM.DvcMgr.ExitRunAsync();
        }
        #endregion
    }
}
