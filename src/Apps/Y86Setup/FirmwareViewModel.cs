/*
 * Runs a firmware update and holds the state for the firmware window. OpenFirmwareUpdate reads
 * the firmware file the user picks, stops the device's output and sets DeviceMgr86 to answer the
 * device's next cold start as a bootloader. When DeviceMgr86 raises StartFirmwareLoad the upload
 * runs on its FirmwareBackgroundWorker, whose progress and result the window shows.
 */
using CytaRix.Apps.Y86Setup.Views;
using CytaRix.Devices;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;

namespace CytaRix.Apps.Y86Setup
{
    public class FirmwareViewModel : INotifyPropertyChanged
    {
        #region Fields

        private string _StatusText;
        private int _UploadProgress;
        /// <summary>
        /// The text of the chosen firmware file, handed to the worker when the upload starts.
        /// </summary>
        private string firmwareText;
        /// <summary>
        /// The manager whose events are subscribed, so each handler is added once.
        /// </summary>
        private DeviceMgr86 subscribedMgr;

        #endregion

        #region Properties

        #region VM Properties

        public string StatusText
        {
            get => _StatusText;
            set
            {
                _StatusText = value;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// Percent of the firmware's lines sent.
        /// </summary>
        public int UploadProgress
        {
            get => _UploadProgress;
            set
            {
                _UploadProgress = value;
                RaisePropertyChanged(nameof(UploadProgress));
            }
        }

        #endregion
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        #region Event Handlers

        /// <summary>
        /// Cancelling the file dialog changes nothing. Otherwise the main window's feed is turned
        /// off, the device's output stopped, and the link dropped to Disconnected at the start
        /// rate, where the device's cold-start banner is recognised.
        /// </summary>
        public async void OpenFirmwareUpdate(SetupViewModel setupVM)
        {
            var openFileDialog = new OpenFileDialog()
            {
                Title = "Select Firmware File",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            firmwareText = await File.ReadAllTextAsync(openFileDialog.FileName);

            DeviceMgr86 dvcMgr = setupVM.DvcMgr;
            if (subscribedMgr != dvcMgr)
            {
                dvcMgr.StartFirmwareLoad += OnStartFirmwareLoad;
                dvcMgr.FirmwareBackgroundWorker.ProgressChanged += OnUploadProgressChanged;
                dvcMgr.FirmwareBackgroundWorker.RunWorkerCompleted += OnUploadCompleted;
                subscribedMgr = dvcMgr;
            }

            setupVM.MainWindowRunSubscribed = false;
            dvcMgr.PublishRecvdData = false;
            await dvcMgr.ExitRunAsync();

            dvcMgr.TimeoutServiced = true;
            dvcMgr.AcquireBootloader = true;
            dvcMgr.PortMode = PortMode.Disconnected;

            UploadProgress = 0;
            StatusText = "Switch the 86000 off and on to start the firmware update.";

            new FirmwareWindow().Show();
        }

        /// <summary>
        /// Raised on a pool thread once the device's bootloader has answered.
        /// </summary>
        private void OnStartFirmwareLoad()
        {
            StatusText = "Uploading firmware...";
            subscribedMgr.FirmwareBackgroundWorker.RunWorkerAsync(firmwareText);
        }

        private void OnUploadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UploadProgress = e.ProgressPercentage;
        }

        private void OnUploadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                StatusText = e.Error.Message;
                return;
            }

            UploadProgress = 100;
            StatusText = "Firmware update complete.";
        }

        #endregion
    }
}
