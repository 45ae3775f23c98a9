/*
 * The main window's view model. It holds the shared Y86000Model and the DeviceMgr86 built on it,
 * opens the saved serial port and lets the user choose another. Each time the device is acquired
 * it stops the device's output, reads its settings and starts the user's run again, and it shows
 * the run output while the main window owns the feed. Edits to the model raise the pending
 * indicator, and Apply and Run sends the changed settings, saves them on the device and runs again.
 */
using CommunityToolkit.Mvvm.Input;
using CytaRix.Apps.Y86Setup.Helpers;
using CytaRix.Devices;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CytaRix.Apps.Y86Setup
{
    public class SetupViewModel : INotifyPropertyChanged
    {
        #region Fields

        private string _MainWindowRunViewport = "";
        private Visibility _DeviceChangePendingIndicator = Visibility.Collapsed;
        private Visibility _ConfigLoadedIndicator = Visibility.Collapsed;
        private bool _CanApplyAndRun = false;

        /// <summary>
        /// 1 while an acquisition is being handled; events that arrive meanwhile are ignored.
        /// </summary>
        private int acquireHandling = 0;

        #endregion

        #region Properties

        public Y86000Model Y86000 { get; private set; }
        public DeviceMgr86 DvcMgr { get; private set; }

        /// <summary>
        /// While true, published run output is appended to MainWindowRunViewport.
        /// </summary>
        public bool MainWindowRunSubscribed { get; set; }

        public AsyncRelayCommand ApplyAndRunCommand { get; private set; }
        public RelayCommand PollCommand { get; private set; }

        /// <summary>
        /// The serial ports present when the program started.
        /// </summary>
        public string[] PortNames { get; private set; }

        #region VM Properties

        /// <summary>
        /// The chosen port is stored in the app's settings and saved; the link to the old device is
        /// dropped, as the constructor does, before the port is opened.
        /// </summary>
        public string DevicePortName
        {
            get => ((App)Application.Current).AppSettings.DevicePortName;
            set
            {
                // The list clears its selection to null while the saved name is not among its ports.
                if (value == null)
                    return;

                ((App)Application.Current).AppSettings.DevicePortName = value;
                RaisePropertyChanged(nameof(DevicePortName));
                _ = ((App)Application.Current).WriteAppSettingsAsync();
                DvcMgr.SetDevicePort(value);
                DvcMgr.Start(value);
            }
        }

        public string MainWindowRunViewport
        {
            get => _MainWindowRunViewport;
            set
            {
                _MainWindowRunViewport = value;
                RaisePropertyChanged(nameof(MainWindowRunViewport));
            }
        }

        public Visibility DeviceChangePendingIndicator
        {
            get => _DeviceChangePendingIndicator;
            set
            {
                _DeviceChangePendingIndicator = value;
                RaisePropertyChanged(nameof(DeviceChangePendingIndicator));
            }
        }

        public Visibility ConfigLoadedIndicator
        {
            get => _ConfigLoadedIndicator;
            set
            {
                _ConfigLoadedIndicator = value;
                RaisePropertyChanged(nameof(ConfigLoadedIndicator));
            }
        }

        /// <summary>
        /// Enables ApplyAndRunCommand, whose CanExecute reads it.
        /// </summary>
        public bool CanApplyAndRun
        {
            get => _CanApplyAndRun;
            set
            {
                _CanApplyAndRun = value;
                RaisePropertyChanged(nameof(CanApplyAndRun));
                Application.Current.Dispatcher.Invoke(() => { ApplyAndRunCommand?.NotifyCanExecuteChanged(); });
            }
        }

        #endregion
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// App has loaded AppSettings before this runs; a port name of "--" opens nothing.
        /// </summary>
        public SetupViewModel()
        {
            PortNames = SerialPort.GetPortNames();

            Y86000 = new Y86000Model();
            Y86000.ModelChange += OnModelChange;

            DvcMgr = new DeviceMgr86(Y86000);
            DvcMgr.AcquireStateEvent += OnAcquireStateChanged;
            DvcMgr.DeviceDataPublishEvent += OnDeviceDataPublish;

            ApplyAndRunCommand = new AsyncRelayCommand(async () => { await OnApplyAndRunAsync(); }, () => { return CanApplyAndRun; });
            PollCommand = new RelayCommand(() => { OnPoll(); });

            DvcMgr.SetDevicePort(DevicePortName);
            DvcMgr.Start(DevicePortName);
        }

        #region Event Handlers

        /// <summary>
        /// Times the start of the run, since EnterRunModeAsync logs the elapsed time.
        /// </summary>
        public async Task StartUserRun()
        {
            DiagTimer.StartStopwatch(true);
            await DvcMgr.EnterRunModeAsync();
            DiagTimer.StopStopwatch();
        }

        /// <summary>
        /// A bootloader acquisition belongs to the firmware update. Any other one leaves the port
        /// Uninitialized: the device is brought to Command mode and read, and where that worked
        /// its run is started and the main window's feed turned on.
        /// </summary>
        private async void OnAcquireStateChanged()
        {
            if (!DvcMgr.DeviceAcquired || DvcMgr.PortMode == PortMode.Bootloader)
                return;

            if (Interlocked.Exchange(ref acquireHandling, 1) == 1)
                return;

            try
            {
                await DvcMgr.ExitRunAsync();
                await DvcMgr.FetchDeviceModelAsync();

                if (DvcMgr.PortMode == PortMode.Command)
                {
                    await StartUserRun();
                    MainWindowRunSubscribed = true;
                    DvcMgr.PublishRecvdData = true;
                }
            }
            finally
            {
                acquireHandling = 0;
            }
        }

        private void OnDeviceDataPublish(string data)
        {
            if (MainWindowRunSubscribed)
                MainWindowRunViewport += data;
        }

        /// <summary>
        /// A polled device prints nothing until it is asked by its address.
        /// </summary>
        private void OnPoll()
        {
            if (DvcMgr.PortMode == PortMode.Polled)
                DvcMgr.PollDevice(Y86000.SensorAddress.DeviceValue[0]);
        }

        private void OnModelChange(object sender)
        {
            CanApplyAndRun = Y86000.GetChangedSettings().Count > 0;
            DeviceChangePendingIndicator = CanApplyAndRun ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Sends every changed setting and then the save command; only when all were taken is the
        /// model marked in sync. The run restarts where the device is in Command mode.
        /// </summary>
        private async Task OnApplyAndRunAsync()
        {
            MainWindowRunSubscribed = false;
            DvcMgr.PublishRecvdData = false;

            await DvcMgr.ExitRunAsync();

            var commands = Y86000.GetChangedSettings().Select(s => s.DeviceCommand).ToList();
            commands.Add(DeviceMgr86.dSaveDeviceSettings.TrimEnd('\r'));

            if (await DvcMgr.SendDeviceCommandsAsync(commands))
            {
                Y86000.SetModelInSync();
                DeviceChangePendingIndicator = Visibility.Collapsed;
                ConfigLoadedIndicator = Visibility.Collapsed;
                CanApplyAndRun = false;
            }

            if (DvcMgr.PortMode == PortMode.Command)
                await StartUserRun();

            MainWindowRunSubscribed = true;
            DvcMgr.PublishRecvdData = true;
        }

        #endregion
    }
}
