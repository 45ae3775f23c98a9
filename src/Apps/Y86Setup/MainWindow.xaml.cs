/*
 * Handles the main window's menu: it opens the firmware update, diagnostics, help and about
 * windows, and loads or saves device config files through ConfigRepository. Loading first checks
 * that the file parses with a fresh Y86000Model. It then copies each differing device-bound
 * setting into the shared SetupVM model, marks it out of sync and raises the pending-change
 * indicators. Both file dialogs start in AppSettings.SavedConfigsFolder and write that setting
 * back when the user picks another folder.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CytaRix.Apps.Y86Setup.Views;
using CytaRix.Apps.Y86Setup.Helpers;
using System;

namespace CytaRix.Apps.Y86Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public bool DiagnosticsEnabled { get; set; }

        /// <summary>
        /// DataContext is set before InitializeComponent so the XAML bindings resolve against the
        /// shared SetupVM as soon as they are created.
        /// </summary>
        public MainWindow()
        {
            DataContext = ((App)Application.Current).SetupVM;
            InitializeComponent();
        }

        private void Firmware_Click(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).FirmwareVM.OpenFirmwareUpdate(((App)Application.Current).SetupVM);
        }

        private async void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            await ((App)Application.Current).DiagnosticsVM.OpenDiagnosticsAsync();
        }

        private async void LoadConfig_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog()
            {
                InitialDirectory = ((App)Application.Current).AppSettings.SavedConfigsFolder,
                Title = "Load Device Config (settings)",
                DefaultExt = ".cfg",
                Filter = "Contoso Config Files (*.cfg)|*.cfg",
                Multiselect = false
            };
            
            if (openFileDialog.ShowDialog() == true)
            {
                // The chosen file's folder becomes the new default and is saved before the file is
                // read, even if the file later turns out unusable.
                if (openFileDialog.InitialDirectory != System.IO.Path.GetDirectoryName(openFileDialog.FileName))
                {
                    ((App)Application.Current).AppSettings.SavedConfigsFolder =
                        System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    await ((App)Application.Current).WriteAppSettingsAsync();
                }
                
                string configFileContent = await ConfigRepository.LoadConfigAsync(openFileDialog.FileName);

                if (configFileContent.Length > 0)
                {
                    bool needsChanging = false;
                    Devices.Y86000Model srcModel = new Devices.Y86000Model();
                    // srcModel serves only as a check that the file parses as a device report; the
                    // values themselves are read from the raw lines below.
                    if (srcModel.ParseDeviceReport(configFileContent))
                    {
                        // compare each of our type settings with the source settings
                        var sm = ((App)Application.Current).SetupVM;
                        // Lines are split at carriage returns and matched by their leading command
                        // text with StartsWith.
                        string[] cfgLines = configFileContent.Split('\r');
                        foreach (var existingSetting in sm.Y86000.ModelDict)
                        {
                            if (existingSetting.Value.DeviceBound)
                            {
                                // SingleOrDefault throws if two lines start with the same command
                                // text.
                                var newCfgLine = cfgLines.Where(w => w.StartsWith(existingSetting.Value.SetCmd))
                                    .SingleOrDefault();
                                // sampleCount is the second space-separated token on the SET12
                                // line, or the current sample count when the file has no such
                                // line; it is only used when clamping SET10.
                                var sampleCount = int.Parse(cfgLines
                                    .Where(w => w.StartsWith("SET12"))
                                    .SingleOrDefault()
                                    ?.Split(' ')[1] ?? sm.Y86000.SampleCount.DeviceValue);
                                // The file line with its spaces removed is compared to
                                // DeviceCommand, so "SET10 0050" is compared as "SET100050";
                                // settings that already match, or that the file has no line
                                // for, are left alone.
                                if (newCfgLine != null && existingSetting.Value.DeviceCommand != newCfgLine.Replace(" ", ""))
                                {
                                    if (existingSetting.Value.SetCmd == "SET10")
                                    {
                                        // make sure it's valid
                                        int minInterval = Devices.Y86000Model.GetMinimumOutputInterval(sampleCount);
                                        int req = int.Parse(newCfgLine.Split(' ')[1]);
                                        // The requested value is raised to at least the minimum
                                        // output interval and padded to four digits: with a
                                        // minimum of 50 and a request of 20 the stored value is
                                        // "0050".
                                        existingSetting.Value.DeviceValue = $"{Math.Max(minInterval, req):0000}";
                                    }
                                    else
                                    {
                                        existingSetting.Value.DeviceValue = newCfgLine.Split(' ')[1];
                                    }

                                    existingSetting.Value.DeviceInSync = false;
                                    needsChanging = true;
                                }
                            }
                        }

                        // The indicators and CanApplyAndRun are raised only when at least one
                        // setting differed; a file matching the current settings changes nothing
                        // visible.
                        if (needsChanging)
                        {
                            sm.DeviceChangePendingIndicator = Visibility.Visible;
                            sm.ConfigLoadedIndicator = Visibility.Visible;
                            sm.CanApplyAndRun = true;
                        }
                    }
                }
            }

        }

        private async void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // The default file name carries the current month, day and time to the second, so
            // repeated saves in one folder get distinct names.
            var saveFileDialog = new SaveFileDialog()
            {
                InitialDirectory = ((App)Application.Current).AppSettings.SavedConfigsFolder,
                Title = "Save Device Config (settings)",
                FileName = $"86Setup-settings-{DateTime.Now:MMMdd-HHmmss}",
                DefaultExt = ".cfg",
                Filter = "Contoso Config Files (*.cfg)|*.cfg",
                AddExtension = true
            };
            
            if (saveFileDialog.ShowDialog() == true)
            {
                if (saveFileDialog.InitialDirectory != System.IO.Path.GetDirectoryName(saveFileDialog.FileName))
                {
                    ((App)Application.Current).AppSettings.SavedConfigsFolder =
                        System.IO.Path.GetDirectoryName(saveFileDialog.FileName);
                    await ((App)Application.Current).WriteAppSettingsAsync();
                }
                await ConfigRepository.SaveConfigAsync(((App)Application.Current).SetupVM.Y86000, saveFileDialog.FileName);
            }
            
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // An existing Help window is found by its title, so only one is opened;
            // SingleOrDefault throws if two open windows share that title.
            Window hlpWindow = Application.Current.Windows.Cast<Window>().SingleOrDefault(w => w.Title == "Help");
            if (hlpWindow != null)
            {
                hlpWindow.Activate();
                // Setting WindowState to Normal also brings back a minimized window.
                hlpWindow.WindowState = WindowState.Normal;
            }
            else
            {
                new HelpWindow().Show();
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow().ShowDialog();
        }
    }

    // Config Model
    public class AppSettingsModel
    {
        public string DevicePortName { get; set; }
        /// <summary>
        /// SavedConfigsFolder is the starting folder for both config dialogs and is replaced
        /// whenever the user loads or saves in another folder.
        /// </summary>
        public string SavedConfigsFolder { get; set; }
    }
}
