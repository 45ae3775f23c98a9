/*
 * Builds the application's shared state at startup: it loads the JSON settings file from a
 * per-user local app data folder, replaces a file that deserializes to null with defaults, checks
 * the saved serial port against the ports present and creates the view models. It also routes the
 * Enter key to focus movement for every element and, on an unhandled exception, appends the
 * details to a timestamped log file after any flight recorder contents.
 */
using Newtonsoft.Json;
using CytaRix.Apps.Y86Setup.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


namespace CytaRix.Apps.Y86Setup
{
    public partial class App : Application
    {
        /// <summary>
        /// MFG_NAME and APP_NAME are the two folder levels under local app data that hold the
        /// settings file and the Logs folder.
        /// </summary>
        public readonly string MFG_NAME = "Northwind";
        public readonly string APP_NAME = "86Setup";

        public readonly string certificateOU = "CytaRixCompany"; // since this is not a CytaRix support build.

        public string AppSettingsFolder { get; set; }

        public AppSettingsModel AppSettings { get; set; }

        public SetupViewModel SetupVM { get; set; }
        public DiagnosticsViewModel DiagnosticsVM { get; set; }
        public FirmwareViewModel FirmwareVM { get; set; }

        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += AppExceptionHandler;

            AppSettings = new AppSettingsModel();

            AppSettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MFG_NAME, APP_NAME);

            Directory.CreateDirectory(AppSettingsFolder);

            var appSettingsFile = Path.Combine(AppSettingsFolder, "appsettings.json");
            if (File.Exists(appSettingsFile))
            {
                var tempString = System.IO.File.ReadAllText(appSettingsFile);
                AppSettings = JsonConvert.DeserializeObject<AppSettingsModel>(tempString);
            }

            // Reached only when the file held JSON null or empty text, which DeserializeObject
            // turns into null; a missing file keeps the object built above and writes nothing.
            if (AppSettings == null)
            {
                AppSettings = new AppSettingsModel();
                AppSettings.DevicePortName = "--";
                AppSettings.SavedConfigsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                // Wait blocks the constructor until the write attempts finish.
                WriteAppSettingsAsync().Wait();
            }

            // force this to a valid com device.
            AppSettings.DevicePortName = SerialPortHelper.ValidatePort(AppSettings.DevicePortName!);           

            // SetupVM is created first because DiagnosticsVM is constructed from it.
            SetupVM = new SetupViewModel();
            DiagnosticsVM = new DiagnosticsViewModel(SetupVM);
            FirmwareVM = new FirmwareViewModel();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //Make the current app instance focus element moveable by keyboard key when KeyDown event is fired.
            //https://docs.microsoft.com/en-us/archive/blogs/dancre/wpf-keydown-key-q-key-is-pressed-event-why
            EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewKeyDownEvent, new KeyEventHandler(Grid_PreviewKeyDown));

            base.OnStartup(e);
        }

        // Control focusable elemetn by keyboard Return key.
        void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //Use Return key to focus on next focusable UI element.
            UIElement uiRoot = e.OriginalSource as UIElement;

            //Use Enter key to move to the next textbox instead of clicking a button on UI.
            if (e.Key == Key.Enter)
            {
                e.Handled = true; //Stops the default behaviour of the keyboard event once we handle this code manually.
                uiRoot?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Tries the write twice; a second failure is swallowed, so callers never learn that the
        /// file was not saved.
        /// </summary>
        internal async Task WriteAppSettingsAsync()
        {
            string appSettingsJson = JsonConvert.SerializeObject(AppSettings);

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    await File.WriteAllTextAsync(Path.Combine(AppSettingsFolder, "appsettings.json"), appSettingsJson);
                    break;
                }
                catch (Exception)
                {
                    continue;   // try a second time.
                }
            };
            return;
        }

        /// <summary>
        /// Throws on a false condition in every build, since nothing makes the call conditional.
        /// </summary>
        internal static void Assert(bool b, string msg = "")
        {
            if (!b)
                throw new AssertException(msg);
        }

        // Try to write out as much detail as possible for remote users. 
        internal static void AppExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            StringBuilder sb;
            if (FlightRecorder.IsOpen)
            {
                sb = FlightRecorder.BlackBox;
                sb.AppendLine("\rException Section");
            } 
            else
            {
                sb = new StringBuilder();
            }
            Exception ex = args.ExceptionObject as Exception;
            sb.AppendLine(ex.GetType().FullName);
            sb.AppendLine($"\r{ex.Message}\r\rCallStack");
            sb.AppendLine(Convert.ToString(ex.StackTrace));
            sb.AppendLine();

            var tempDir = ((App)App.Current).AppSettingsFolder + @"\Logs";
            var logDir = Directory.CreateDirectory(tempDir);
            var fname = "86SetupCR-" +  DateTime.UtcNow.ToString("s").Replace("-", "").Replace(":", "");
            File.AppendAllText($"{logDir}\\{fname}.txt", sb.ToString());
        }
    }
    public class AssertException : Exception
    {
        public AssertException() { }
        public AssertException(string message) : base(message) { }
    }
}
