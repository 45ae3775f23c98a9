/*
 * Drives the serial link to an 86000 device, from finding it through to uploading firmware.
 * SetDevicePort must run before Start, because Start and most members use DevicePort. Start opens
 * the port and launches RxPumpAsync. RxPumpAsync filters incoming bytes into the shared sbRecvBffr
 * and raises DeviceNewDataEvent. OnDeviceNewData and the periodic OnRecvIdleTimeout read that
 * buffer and PortMode to detect the device, hunt through baudRates, and move between Disconnected,
 * Command, Running, Polled and RMYT. IsCmdReadyAsync, SendDeviceCommandAsync and ExitRunAsync all
 * clear and poll the same buffer, so only one exchange can be in flight at a time, and
 * ActionPending tracks it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.ComponentModel;
using CytaRix.Apps.Y86Setup;
using Helpers = CytaRix.Apps.Y86Setup.Helpers;

namespace CytaRix.Devices
{
    /// <summary>
    /// Responsible for COM port setup/parms and communications services to/from the 86000.
    /// </summary>
    public class DeviceMgr86
	{
        /// <summary>
        /// DeviceMgr86 Constructor.
        /// </summary>
        /// <param name="device">An instance of the device model.</param>
        public DeviceMgr86(Y86000Model device)
		{
            // The idle timer first fires after RecvTimeoutInitialMs (7500 ms) and then every
            // DefaultRecvTimeoutMs (6000 ms). Each firing calls OnRecvIdleTimeout on a thread-pool
            // thread, which returns at once while DevicePort is still null. ResetIdleTimer pushes
            // the next firing back whenever bytes arrive.
            recvIdleTimer = new Timer(OnRecvIdleTimeout,
                false, RecvTimeoutInitialMs, DefaultRecvTimeoutMs);

            recvIdleStopwatch = new Stopwatch();

            // FirmwareDoWork runs on the worker's own thread and reports percent progress per
            // block. Cancellation is off, so a started upload runs until every line is sent or a
            // block times out.
            FirmwareBackgroundWorker = new BackgroundWorker();
            FirmwareBackgroundWorker.DoWork += FirmwareDoWork;
            FirmwareBackgroundWorker.WorkerReportsProgress = true;
            FirmwareBackgroundWorker.WorkerSupportsCancellation = false;

            Y86000 = device;

            // _DeviceAcquired already starts false, so this assignment through the setter raises
            // no AcquireStateEvent during construction.
            AcquireBootloader = false;
            DeviceAcquired = false;
            TimeoutServiced = false;
            ActionPending = "";
            // The backing field is written directly because the PortMode setter's Disconnected
            // branch uses DevicePort, which does not exist yet.
            _PortMode = PortMode.Disconnected;
            _DeviceAcquired = false;
        }
        /// <summary>
        /// Possible baud rates against which to check for a device.
        /// </summary>
        int[] baudRates = { 9600, 38400, 4800, 1200, 19200};
        /// <summary>
        /// Also bounds how long AcquireDeviceFromColdStartAsync waits for a prompt after the
        /// cold-start banner.
        /// </summary>
        private const int RecvTimeoutInitialMs = 7500;
        private const int DefaultRecvTimeoutMs = 6000;
        /// <summary>
        /// Index into baudRates during autobaud. The DeviceBaud setter re-derives it with
        /// Array.IndexOf, which gives -1 for a rate that is not in the list.
        /// </summary>
        private int baudIndx;
        private Stopwatch? autobaudElapsed = null;
        /// <summary>
        /// Number of milliseconds to wait after some activity with the 86000
        /// </summary>
        private const int MinCmdReadyWaitMs = 120;

        /// <summary>
        /// Minimum bytes sbRecvBffr must contain to check for a valid checksum
        /// and validate that the bffr contains output from device.
        /// </summary>
        private const int RunModeMinLineLengthValidityCheck = 30;

        /// <summary>
        /// Maximum number of milliseconds between run mode data output lines
        /// from from the device.
        /// </summary>
        private const int RunModeOutputIntervalMax = 10050;
        /// <summary>
        /// Marks an outstanding poll. In Polled mode, if the idle timer expires while this marker
        /// is still pending, OnRecvIdleTimeout treats the device as lost.
        /// </summary>
        private const string UserPoll = "UserPoll";
        /// <summary>
        /// Held in ActionPending while IsCmdReadyAsync waits for a prompt, so other code can see
        /// that a probe is in progress.
        /// </summary>
        private const string CmdRdyProbe = "CmdRdyProbe";
        /// <summary>
        /// The rate the port returns to whenever the device is unknown. OnDeviceNewData only
        /// recognises the cold-start "***" banner at this rate.
        /// </summary>
        private const int StartBaud = 38400;
        /// <summary>
        /// Tested with string.Contains, so a two-digit OutputMode value such as "09" matches and
        /// "02" does not.
        /// </summary>
        private const string DisconnectedModes = "01,03,08,09,11,16,24";
        /// <summary>
        /// Switches the device to the factory profile. StartDiagnosticCaptureAsync expects the '#'
        /// prompt in reply.
        /// </summary>
        public const string dSetFactoryProfile = "CAL9949686\r";
        /// <summary>
        /// Returns the device to the user profile. It is sent when diagnostics stop and after
        /// autobaud finds the device in factory mode.
        /// </summary>
        public const string dSetUserProfile = "CAL9900000\r";
        /// <summary>
        /// These single letters are sent bare, with no end-of-line, by ChangeRunFormat.
        /// </summary>
        public const string dSetDiagnosticRun = "D";
        public const string dSetUserRun = "E";
        public const string dResetDiagOutput = "SET0221\r";
        /// <summary>
        /// EnterRunModeAsync sends this repeatedly until run-mode output starts to arrive.
        /// </summary>
        public const string dSetRunMode = "XX\r";
        /// <summary>
        /// Saves non-factory settings to EEPROM on the 86000.
        /// </summary>
        public const string dSaveDeviceSettings = "SET77\r";
        /// <summary>
        /// '&gt;' is the user prompt and '#' the factory prompt. IsCmdReadyAsync maps them to
        /// CommandMode.User and CommandMode.Factory.
        /// </summary>
        public const string dCommandPromptUser = ">";
        public const string dCommandPromptFactory = "#";
        /// <summary>
        /// Used as a regex character class in SendDeviceCommandAsync and as a character set in
        /// TestForPrompt, so each character counts as a prompt on its own.
        /// </summary>
        public const string dCommandPrompts = ">#";

        public const string dRunEol = "\r";

        /// <summary>
        /// Escape character from the 86000.
        /// </summary>
        public const char dEscapeChar = '\x1b';

        /// <summary>
        /// ESC character as a string.
        /// </summary>
        public readonly string dEscapeStr = dEscapeChar.ToString();
        /// <summary>
        /// The application's shared model. FetchDeviceModelAsync copies values into it rather than
        /// replacing it, so existing bindings keep working.
        /// </summary>
        private readonly Y86000Model Y86000;
        private readonly Timer recvIdleTimer;
        private readonly Stopwatch recvIdleStopwatch;

        /// <summary>
        /// The read loop started by Start; each Start call assigns a new task here.
        /// </summary>
        private Task deviceRxPump;
        /// <summary>
        /// Belongs to the read loop started last. Start cancels it before it closes that loop's
        /// port, and gives each new loop a new one, which RxPumpAsync checks after every read.
        /// </summary>
        private CancellationTokenSource RxPumpCancellation = new CancellationTokenSource();
        /// <summary>
        /// Indicates the current state of the device as defined in PortMode.cs
        /// </summary>
        private PortMode _PortMode;
        /// <summary>
        /// Set by IsCmdReadyAsync from whichever prompt character ended the device's reply.
        /// </summary>
        public CommandMode CommandMode { get; set; }
        /// <summary>
        /// Captures what we think the current baud setting of the 86000 is.
        /// </summary>
        private int _DeviceBaud;
        /// <summary>
        /// Created once by SetDevicePort and null until then. Most members dereference it without a
        /// check.
        /// </summary>
        public SerialPort DevicePort { get; private set; }
        private bool _DeviceAcquired;
        /// <summary>
        /// When true, a cold start writes "RMYF" and waits for '*'. On success OnDeviceNewData
        /// clears this flag and raises StartFirmwareLoad.
        /// </summary>
        public bool AcquireBootloader { get; set; }
        /// <summary>
        /// Service object for submission of firmware to the 86000.
        /// </summary>
        public BackgroundWorker FirmwareBackgroundWorker { get; set; }
        /// <summary>
        /// Holds accumulating response from the model.
        /// </summary>
        private readonly StringBuilder sbRecvBffr = new StringBuilder(64 * 1024);
        private delegate void DeviceNewDataEventHandler();

        private event DeviceNewDataEventHandler DeviceNewDataEvent;
        /// <summary>
        /// Carries either a whole run-mode buffer or the text "RMYT", and only while
        /// PublishRecvdData is true.
        /// </summary>
        public event DeviceDataPublishEventHandler DeviceDataPublishEvent;
        /// <summary>
        /// Matches the checksum suffix that ends a run-mode line, for example "...*3F\r": an
        /// asterisk, two hex digits and a carriage return.
        /// </summary>
        private readonly Regex validChecksumRegex = new Regex(@"\*[a-fA-F0-9]{2}\r");
        /// <summary>
        /// RxPumpAsync turns bytes 0xAB and 0xCD into 'Y' and '#'. A frame starting AB CD therefore
        /// appears as "Y#", which FindRmytPreamble looks for.
        /// </summary>
        private const string rmytPrefix = "Y#";

        #region Public Variables and Objects

        /// <summary>
        /// Indicates the current ascii string to be sent to the 86000.
        /// </summary>
        public string ActionPending
        {
            // Empty means idle. Otherwise it holds a marker such as UserPoll or CmdRdyProbe, or
            // the command being sent with CR shown as '~' and LF as '^'.
            get;
            private set;
        }
        /// <summary>
        /// Lets OnRecvIdleTimeout try a command-mode autobaud only once while Disconnected. Only
        /// entering Running or Command sets it back to false.
        /// </summary>
        public bool TimeoutServiced
        {
            get;
            set;
        }
        /// <summary>
        /// Indicates what mode the 86000 is in (or is attempting to get into) as defined in PortMode.cs
        /// </summary>
        public PortMode PortMode
        {
            get => _PortMode;

            set
            {
                // Assigning the current mode again is a no-op, so the side effects below run only
                // on a real change.
                if (_PortMode == value)
                    return;

                // special case.  set value to disconnected.
                if (value == PortMode.Reacquire)
                {
                    _PortMode = PortMode.Disconnected;
                    return;
                }

                _PortMode = value;

                switch (value)
                {
                    // Full reset: the baud falls back to StartBaud and the report text is dropped.
                    // DeviceAcquired turns false, which raises AcquireStateEvent if it was true.
                    case PortMode.Disconnected:
                        DeviceBaud = 0;
                        DevicePort.BaudRate = StartBaud;
                        ResetIdleTimer(DefaultRecvTimeoutMs);
                        ActionPending = "";
                        Y86000.RptContent = "";
                        DeviceAcquired = false;
                        break;

                    // The device is still considered acquired, but the port goes back to StartBaud
                    // because the device emits nothing in this mode.
                    case PortMode.DisconnectedRun:
                        DeviceBaud = 0;
                        DevicePort.BaudRate = StartBaud;
                        break;

                    // Autobaud starts at baudRates[0], 9600. The buffer is cleared so
                    // OnDeviceNewData judges only bytes received at the new rate.
                    case PortMode.AutobaudRun:
                        baudIndx = 0;
                        DevicePort.BaudRate = baudRates[baudIndx];
                        ResetIdleTimer(DefaultRecvTimeoutMs);
                        lock (sbRecvBffr) sbRecvBffr.Clear();
                        break;

                    // AutoBaudDeviceInCmdMode overwrites this rate straight away with each
                    // candidate in turn.
                    case PortMode.AutobaudCmd:
                        DevicePort.BaudRate = StartBaud;
                        break;

                    // Entering either working mode re-arms the idle watchdog, allows a fresh
                    // Disconnected timeout retry, and marks the device acquired.
                    case PortMode.Running:
                    case PortMode.Command:
                        ResetIdleTimer(DefaultRecvTimeoutMs);
                        TimeoutServiced = false;
                        DeviceAcquired = true;
                        ActionPending = "";
                        break;
                }
            }
        }

        /// <summary>
        /// 0 means the rate is unknown. For example, setting 19200 moves the open port to 19200 and
        /// sets baudIndx to 4, while setting 115200 gives baudIndx -1.
        /// </summary>
        public int DeviceBaud
        {
            get => _DeviceBaud;

            set
            {
                _DeviceBaud = value;

                // SetDevicePort sets this to 0 before the port exists, so only the field is
                // recorded.
                if (DevicePort == null)
                {
                    return;
                }

                baudIndx = 0;

                if (value == 0)
                {
                    DevicePort.BaudRate = StartBaud;
                    return;
                }

                DevicePort.BaudRate = value;
                baudIndx = Array.IndexOf(baudRates, value);

            }
        }
        /// <summary>
        /// Becoming true writes _PortMode directly as Bootloader or Uninitialized, without going
        /// through the PortMode setter. Every real change raises AcquireStateEvent.
        /// </summary>
        public bool DeviceAcquired
        {
            get
            {
                return _DeviceAcquired;
            }
            private set
            {
                if (_DeviceAcquired != value)
                {
                    if (value == true)
                    {
                        _PortMode = (AcquireBootloader == true ? PortMode.Bootloader : PortMode.Uninitialized);
                    }

                    _DeviceAcquired = value;
                    AcquireStateEvent?.Invoke();
                }
            }
        }
        public event AcquireStateChangedHandler AcquireStateEvent;

        private bool _PublishRecvData;
        /// <summary>
        /// Either assignment empties the buffer, so the first published line starts clean.
        /// </summary>
        public bool PublishRecvdData
        {
            get => _PublishRecvData;
            set
            {
                lock (sbRecvBffr) sbRecvBffr.Clear();
                _PublishRecvData = value;
            }
        }


        #endregion


        /// <summary>
        /// Prepares the MgrDevice object to receive data from the specified port.
        /// </summary>
        /// <param name="portName">The port the device is connected to.</param>
        public void SetDevicePort(string portName)
        {
            // Only the first call creates the port; later calls ignore portName, and Start changes
            // the name instead. DiscardNull drops 0x00 bytes before RxPumpAsync sees them.
            if (DevicePort == null)
            {
                DeviceBaud = 0;

                DevicePort = new SerialPort(portName)
                {
                    StopBits = StopBits.One,
                    Parity = Parity.None,
                    DataBits = 8,
                    DiscardNull = true
                };
            }

            PortMode = PortMode.Disconnected;

        }

        /// <summary>
        /// Raised by OnDeviceNewData after a bootloader cold start answers with '*'.
        /// </summary>
        public event StartFirmwareLoadHandler StartFirmwareLoad;

        /// <summary>
        /// Tries to (re)open the port with the assigned port name.
        /// </summary>
        public void Start(string portName)
        {
            // "--" is the no-port placeholder. The failure path below writes it back so the port
            // reads as unassigned.
            if (portName == "--")
                return;

            // Reopening the same open port does nothing. Switching to a different name stops the
            // old port's read loop and closes the port, because PortName cannot change while the
            // port is open.
            if (DevicePort.PortName == portName && DevicePort.IsOpen)
                return;
            else if (DevicePort.PortName != portName && DevicePort.IsOpen)
            {
                RxPumpCancellation.Cancel();
                DevicePort.Close();
            }

            DevicePort.PortName = portName;

            try
            {
                if (!DevicePort.IsOpen)
                {
                    DevicePort.Open();
                    DeviceBaud = 0;
                }
                // Subscribed once, however often the port is changed.
                DeviceNewDataEvent -= OnDeviceNewData;
                DeviceNewDataEvent += OnDeviceNewData;
                RxPumpCancellation = new CancellationTokenSource();
                CancellationToken cancel = RxPumpCancellation.Token;
                deviceRxPump = Task.Run(() => RxPumpAsync(cancel));
            }
            catch (Exception ex)
            {
                // If Open throws, the name goes back to the placeholder and the last loop's
                // cancellation is requested; the next port that opens gets a loop of its own.
                DevicePort.PortName = "--";
                RxPumpCancellation.Cancel();
            }
        }

        /// <summary>
        /// Sends five ESC characters and a CR up to nine times, 100 ms apart, and does not clear
        /// the buffer between tries. Success is the device's "CMD ERR" reply followed by either
        /// prompt. It then sends a CR, waits 200 ms and switches to Command. If nothing answers
        /// after about 900 ms it returns false and PortMode is left unchanged.
        /// </summary>
        public async Task<bool> ExitRunAsync()
        {
            ResetIdleTimer(DefaultRecvTimeoutMs);
            lock (sbRecvBffr) sbRecvBffr.Clear();

            for (int i = 1; i < 10; i++)
            {
                try
                {
                    DevicePort.Write($"{dEscapeStr}{dEscapeStr}{dEscapeStr}{dEscapeStr}{dEscapeStr}{dRunEol}");
                    await Task.Delay(100);

                    // Both variants are checked because the device may be in the user ('>') or
                    // factory ('#') profile.
                    if (RecvBffrText().Contains("CMD ERR\r>") || RecvBffrText().Contains("CMD ERR\r#"))
                    {
                        SendDevice(dRunEol);

                        await Task.Delay(200);

                        lock (sbRecvBffr) sbRecvBffr.Clear();
                        PortMode = PortMode.Command;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Only probes from Command, Disconnected or AutobaudCmd; any other mode returns false
        /// without writing. The timeout is raised to at least 120 ms, so the idle timer's call with
        /// 0 still waits 120 ms.
        /// </summary>
        public async  Task<bool> IsCmdReadyAsync(int timeoutMillis = 800)
        {
            App.Assert(DevicePort != null && DevicePort.IsOpen, "DevicePort ready for cmd.");

            if (PortMode == PortMode.Command || PortMode == PortMode.Disconnected || PortMode == PortMode.AutobaudCmd)
            {
                timeoutMillis = Math.Max(MinCmdReadyWaitMs, timeoutMillis);

                for (int i = 0; i < 1; i++)
                {
                    Stopwatch retryInterval = Stopwatch.StartNew();

                    try
                    {
                        ActionPending = CmdRdyProbe;

                        lock (sbRecvBffr) sbRecvBffr.Clear();
                        // A bare CR asks the device to print its prompt again. TestForPrompt
                        // accepts only a prompt that is the last character in the buffer.
                        DevicePort.Write(dRunEol);

                        await Task.Delay(20);
                    }
                    catch (Exception ex)
                    {
                        // A write failure means the port is unusable, so the link is dropped
                        // rather than retried.
                        PortMode = PortMode.Disconnected;
                        return false;
                    }

                    do
                    {
                        char? eot = TestForPrompt(sbRecvBffr, dCommandPrompts);

                        if (eot != null)
                        {
                            // The matched character also tells which profile is active, e.g. a
                            // reply ending in '#' means Factory.
                            CommandMode = (eot == '>' ? CommandMode.User : CommandMode.Factory);

                            await Helpers.FlightRecorder.AddMilestone(
                                $"IsCmdReadyAsync() success, times={retryInterval.ElapsedMilliseconds}/{timeoutMillis} ms");

                            ActionPending = "";
                            return true;
                        }
                    } while (retryInterval.ElapsedMilliseconds < timeoutMillis);

                    await Helpers.FlightRecorder.AddMilestone(
                        $"IsCmdReadyAsync() FAILED@{DeviceBaud}/{DevicePort.BaudRate}, times={retryInterval.ElapsedMilliseconds}/{timeoutMillis} ms");
                }
            }

            await Helpers.FlightRecorder.AddMilestone($"IsCmdReadyAsync() FALSE.");
            return false;
        }

        /// <summary>
        /// Sends bare string to device.
        /// </summary>
        /// <param name="toSend"></param>
        private void SendDevice(string toSend)
        {
            // Writes nothing while the port is closed. A failed write drops the link to
            // Disconnected so the idle logic can rediscover the device.
            if (!DevicePort.IsOpen)
                return;

            try
            {
                DevicePort.Write(toSend);
            }
            catch (Exception ex)
            {
                PortMode = PortMode.Disconnected;
            }
        }


        /// <summary>
        /// Sends a presumptively valid 860000 command.
        /// </summary>
        /// <param name="toSend"></param>
        /// <param name="responseEOT"></param>
        /// <param name="timeoutMillis"></param>
        private async Task<CommandResult> SendDeviceCommandAsync(string toSend,
            string responseEOT = dCommandPrompts, int timeoutMillis = DefaultRecvTimeoutMs,
            int sendPacingMS = 0)
        {
            // Commands are accepted only in Command or AutobaudCmd. In any other mode it returns
            // BadGateway at once without touching ActionPending.
            if (!DevicePort.IsOpen || (PortMode != PortMode.Command && PortMode != PortMode.AutobaudCmd))
                return new CommandResult(System.Net.HttpStatusCode.BadGateway);

            App.Assert(string.IsNullOrEmpty(ActionPending), "Re-entering SendDeviceCommand()");

            ActionPending = toSend.Replace('\r', '~').Replace('\n','^');

            // this block is here in case 86SetupNG sends something to the device
            // that is not currently part of the 86000 command set.  set a default
            // timeout at something reasonable and retry once on timeout.
            // in the retry, dump the receive buffer and start listening again.
            for (int tries = 0; tries < 2; tries++)
            {
                // An empty toSend sends nothing and only waits for a prompt.
                if (toSend.Length > 0)
                {
                    lock (sbRecvBffr) sbRecvBffr.Clear();

                    // With pacing, bytes go out one at a time with a delay after each. For example
                    // "SET77\r" at 5 ms pacing takes at least 30 ms.
                    if (sendPacingMS > 0)
                    {
                        byte[] bytesToSend = Encoding.ASCII.GetBytes(toSend);

                        for (int i = 0; i < toSend.Length; i++)
                        {
                            try
                            {
                                DevicePort.Write(bytesToSend, i, 1);
                            }
                            catch (Exception ex)
                            {
                                // This break leaves only the byte loop, so the method still goes
                                // on to wait for a prompt.
                                break;
                            }

                            await Task.Delay(sendPacingMS);
                        }
                    }
                    else
                    {
                        try
                        {
                            DevicePort.Write(toSend);
                        }
                        catch (Exception ex)
                        {
                            // This break leaves the outer loop and reaches the Disconnected /
                            // InternalServerError ending.
                            break;
                        }
                    }
                }

                Stopwatch timeoutChk = Stopwatch.StartNew();
                // For the default ">#" this builds "[>#]{1}", which matches the first '>' or '#'
                // anywhere in the buffer.
                Regex eotRegex = new Regex('[' + responseEOT + "]{1}");

                do
                {
                    try
                    {
                        string response = RecvBffrText();
                        Match eotMatch = eotRegex.Match(response);

                        if (eotMatch.Success)
                        {
                            // The buffer is not cleared on this path, so the error text stays
                            // visible to the next reader; the exchange itself is over.
                            if (response.Contains("CMD ERR"))
                            {
                                ActionPending = "";
                                return new CommandResult(System.Net.HttpStatusCode.BadRequest) {
                                    Response = "CMD ERR"
                                };
                            }

                            lock (sbRecvBffr) sbRecvBffr.Clear();
                            ActionPending = "";

                            // The response is cut just after the first prompt. For example, a
                            // buffer holding "OK\r>xyz" returns "OK\r>" and the clear above drops
                            // "xyz".
                            return new CommandResult(System.Net.HttpStatusCode.OK) {
                                Response = response.Substring(0, eotMatch.Index + eotMatch.Length)
                            };
                        }
                    }

                    catch (Exception ex)
                    {
                    }

                    await Task.Delay(10);
                } while (timeoutChk.ElapsedMilliseconds < timeoutMillis);
            }

            PortMode = PortMode.Disconnected;
            return new CommandResult(System.Net.HttpStatusCode.InternalServerError);
        }

        public async Task<bool> SendDeviceCommandsAsync(List<string> commands)
        {
            foreach (string cmd in commands)
            {
                // Each command gets a CR. The first failure stops the list, and later commands are
                // not sent.
                string commandToSend = cmd + "\r";
                CommandResult result = await SendDeviceCommandAsync(commandToSend);

                if (!result.IsSuccess)
                    return false;

                await Task.Delay(10);
            }

            return true;
        }

        public async Task<string> FetchDeviceRptAsync()
        {
            // Tries RPTV twice and accepts only a reply containing "VDC\r>", which the full report
            // ends with. Any other outcome after both tries returns "".
            for (int retries = 0; retries < 2; retries++)
            {
                CommandResult result
                    = await SendDeviceCommandAsync("RPTV\r");

                if (result.IsSuccess)
                {
                    if (result.Response.Contains("VDC\r>"))
                        return result.Response;
                    if (result.Response == "bootloader")
                        return "bootloader";
                }
            }

            return "";
        }

        public async Task FetchDeviceModelAsync()
        {
            string deviceRpt = await FetchDeviceRptAsync();

            if (deviceRpt == "bootloader" || string.IsNullOrEmpty(deviceRpt))
            {
                PortMode = PortMode.Disconnected;
                return;
            }

            try
            {
                Y86000Model newModel = new Y86000Model();

                // Parsing happens in a fresh model, so the shared model changes only after the
                // whole report has parsed.
                if (deviceRpt.Length > RunModeMinLineLengthValidityCheck && newModel.ParseDeviceReport(deviceRpt))
                {
                    // Reads the two characters after "SET02 ". For example, a report containing
                    // "SET02 22" gives "22", which is in the excluded list, so the link drops to
                    // Disconnected.
                    int outputFormatIndx = deviceRpt.IndexOf("SET02 ") + "SET02 ".Length;
                    string outputFormat = deviceRpt.Substring(outputFormatIndx, 2);

                    if ("21,22,23".Contains(outputFormat))
                    {
                        PortMode = PortMode.Disconnected;
                        return;
                    }

                    Y86000.SyncingOutputModeUI = true;

                    foreach (KeyValuePair<string, IDeviceSetting> setting in Y86000.ModelDict)
                    {
                        // Settings are paired by Name. Single throws when a name is missing from
                        // the parsed model or appears twice, and the catch below then drops to
                        // Disconnected.
                        setting.Value.DeviceValue
                            = newModel.ModelDict.Values.Single(w => w.Name == setting.Value.Name).DeviceValue;

                        // Aborting here leaves the settings copied earlier in the loop with their
                        // new values.
                        if (setting.Value.DeviceValue == null)
                            throw new Exception();

                        setting.Value.DeviceInSync = true;
                    }

                    Y86000.ModelLoaded = true;
                    Y86000.DeviceChangePending = false;
                    Y86000.RptBanner = newModel.RptBanner;
                    Y86000.RptContent = newModel.RptContent;
                    Y86000.FirmwareVersion = newModel.FirmwareVersion;
                    Y86000.SyncingOutputModeUI = false;

                    return;
                }

                Console.WriteLine("Unable to parse 86000 settings.");
            }
            catch (Exception ex)
            {
                PortMode = PortMode.Disconnected;
            }
        }

        public bool PollDevice(char pollChar)
        {
            // Builds the three-byte poll 'M', pollChar, '!'; for example 'A' sends "MA!".
            byte[] pollCommand = { (byte)'M', (byte)pollChar, (byte)'!' };

            try
            {
                DevicePort.Write(pollCommand, 0, 3);

                // Gives the reply one second. In Polled mode the idle timeout treats an unanswered
                // UserPoll as a lost device.
                ResetIdleTimer(1000);
                ActionPending = UserPoll;
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> EnterRunModeAsync()
        {
            if (!Helpers.FlightRecorder.IsOpen)
            {
                await Helpers.FlightRecorder.OpenReport(((App)System.Windows.Application.Current).AppSettingsFolder, "AppStart", false);
            }

            await Helpers.FlightRecorder.AddMilestone($"Entered StartRunMode()");
            await Helpers.FlightRecorder.AddMilestone($"Starting 86000 run mode. PortMode={PortMode} DeviceBaud={DevicePort.BaudRate}, UserBaud={Y86000.BaudRate.UserValue}");


            bool performEchoVerify;

            // Modes that emit nothing skip the output check, and so does polled format "3". Format
            // "1" (RMYT) and all other formats are verified by watching for output.
            if (IsConfiguredRunModeDisconnected())
            {
                await Helpers.FlightRecorder.AddMilestone("StartRunMode() run mode is disconnected.");
                PortMode = PortMode.DisconnectedRun;
                performEchoVerify = false;
            }
            else if (Y86000.OutputFormat.DeviceValue == "3")
            {
                await Helpers.FlightRecorder.AddMilestone("StartRunMode() run mode is polled.");
                PortMode = PortMode.Polled;
                performEchoVerify = false;
            }
            else if (Y86000.OutputFormat.DeviceValue == "1")
            {
                await Helpers.FlightRecorder.AddMilestone("StartRunMode() run mode is RMYT.");
                performEchoVerify = true;
            }
            else
            {
                await Helpers.FlightRecorder.AddMilestone("StartRunMode() run mode is normal (" + Y86000.OutputFormat.UserValue + ").");
                performEchoVerify = true;
            }

            // send EOT to get into run mode.
            SendDevice(dRunEol);
            await Task.Delay(250);

            int startTries = 0;

            // Sends the run command every 500 ms until at least two characters come back, and
            // asserts after 20 tries. When no verification is needed it is sent only once.
            do
            {
                lock (sbRecvBffr) sbRecvBffr.Clear();
                SendDevice(dSetRunMode);
                ResetIdleTimer(DefaultRecvTimeoutMs);

                await Task.Delay(500);

                App.Assert((++startTries < 20), "Unable to put 86000 in run mode.");
            } while (performEchoVerify && sbRecvBffr.Length < 2);

            // Int32.MaxValue effectively stops the idle watchdog, since a polled device is silent
            // until asked.
            if (PortMode == PortMode.Polled)
                ResetIdleTimer(Int32.MaxValue);

            await Helpers.FlightRecorder.AddMilestone($"Start 86000 run mode took {startTries} attempts.");

            if (!IsConfiguredRunModeDisconnected())
            {
                // Once in run mode the device talks at the user's configured rate. The port
                // follows it, and bytes received at the old rate are discarded.
                DevicePort.BaudRate = int.Parse(Y86000.BaudRate.UserValue);
                DevicePort.DiscardInBuffer();
                lock (sbRecvBffr) sbRecvBffr.Clear();
            }
            else
            {
                DeviceBaud = 0;
                DevicePort.BaudRate = StartBaud;
            }

            //
            // we are done with just exit runmode and SET02 with a P.
            //
            if (performEchoVerify == false)
                return true;

            await Helpers.FlightRecorder.AddMilestone($"Verifying at DeviceBaud={DevicePort.BaudRate}...");

            // The interval is already in ms: 1.3 intervals, but never less than the idle timeout,
            // so two lines can arrive at short intervals. For example, UserValue 250 gives 6000
            // and UserValue 9999 gives 12998.
            int verifyTimeout = Math.Max((int)(Y86000.OutputInterval.UserValue * 1.3), DefaultRecvTimeoutMs);
            int verifyBaud = int.Parse(Y86000.BaudRate.UserValue);

            // Three passes, each first waiting OutputInterval.UserValue ms and then polling every
            // 200 ms. Success is either 30 or more characters containing a checksum suffix
            // (Running), or a shorter buffer containing "Y#" (RMYT).
            for (int verifyTries = 0; verifyTries < 3; verifyTries++)
            {
                await Task.Delay(Y86000.OutputInterval.UserValue);
                ResetIdleTimer(DefaultRecvTimeoutMs);

                await Helpers.FlightRecorder.AddMilestone($"StartRunMode() Verify Pass={verifyTries} BffrLen={sbRecvBffr.Length} Bffr=\"{RecvBffrText()}\"");

                Stopwatch verifyElapsed = Stopwatch.StartNew();

                while (verifyElapsed.ElapsedMilliseconds < verifyTimeout)
                {
                    if (sbRecvBffr.Length >= RunModeMinLineLengthValidityCheck)
                    {
                        if (validChecksumRegex.Match(RecvBffrText()).Success)
                        {
                            PortMode = PortMode.Running;

                            await Helpers.FlightRecorder.AddMilestone($"StartRunMode(), mode is {PortMode}  Elapsed={Helpers.DiagTimer.GetElapsed().TotalMilliseconds}MS");

                            // After success the watchdog allows two output intervals before
                            // calling the device lost.
                            ResetIdleTimer(Y86000.OutputInterval.UserValue * 2);
                            return true;
                        }
                    }
                    else if (FindRmytPreamble() >= 0)
                    {
                        PortMode = PortMode.RMYT;

                        await Helpers.FlightRecorder.AddMilestone($"StartRunMode(), mode is {PortMode}  Elapsed={Helpers.DiagTimer.GetElapsed().TotalMilliseconds}MS");
                        ResetIdleTimer(Y86000.OutputInterval.UserValue * 2);
                        return true;
                    }

                    await Task.Delay(200);
                }

                // Starts the next pass with an empty buffer at the same user rate.
                DevicePort.BaudRate = verifyBaud;
                DevicePort.DiscardInBuffer();
                lock (sbRecvBffr) sbRecvBffr.Clear();
            }

            App.Assert(false, "EnterRunModeAsync() failed to verify run mode!");
            return false;
        }

        /// <summary>
        /// Puts the device in user or factory output  mode.
        /// </summary>
        /// <param name="runFormat">Must be RunFormat.User or RunFormat.Diagnostics</param>
        public void ChangeRunFormat(RunFormat runFormat)
        {
            // Sends the single letter with no end-of-line and waits for no reply.
            SendDevice(runFormat == RunFormat.User ? dSetUserRun : dSetDiagnosticRun);
        }

        /// <summary>
        /// In Running mode the timeout is at least two output intervals and at least 500 ms. For
        /// example, an interval of 4000 with the default 6000 gives 8000. The period equals the due
        /// time, so the timer keeps firing until it is reset.
        /// </summary>
        public void ResetIdleTimer(int timeout = DefaultRecvTimeoutMs)
        {
            if (PortMode == PortMode.Running)
            {
                timeout = Math.Max(Y86000.OutputInterval.UserValue * 2, timeout);
                timeout = Math.Max(timeout, 500);
            }

            recvIdleStopwatch.Restart();
            recvIdleTimer.Change(timeout, timeout);
        }

        public async Task StartDiagnosticCaptureAsync()
        {
            if (!await IsCmdReadyAsync())
            {
                PortMode = PortMode.Disconnected;
            }

            // The factory profile is confirmed only by a reply ending in '#'. Any other reply
            // stops the capture before any setting changes.
            CommandResult result = await SendDeviceCommandAsync(dSetFactoryProfile, "#", DefaultRecvTimeoutMs);

            //
            // on any failure, take no further actions.
            //
            if (!result.Response.EndsWith("#"))
            {
                return;
            }

            // OutputMode values "04", "05" and "07" keep their mode. For the others, the command
            // chosen depends on AnalogOutput.DeviceValue.
            if (!"04,05,07".Contains(Y86000.OutputMode.DeviceValue))
            {
                switch (Y86000.AnalogOutput.DeviceValue)
                {
                    case "1":
                        await SendDeviceCommandAsync("SET0105\r");
                        break;

                    case "3":
                        await SendDeviceCommandAsync("SET0107\r");
                        break;

                    default:
                        // polled mode overrides enabled in factory mode
                        await SendDeviceCommandAsync("SET0104\r");
                        break;
                }
            }

            // it is not necessary to send SET02 when output format is already User-defined on the 86000.
            if (Y86000.OutputFormat.DeviceValue != "2")
                await SendDeviceCommandAsync("SET022\r");

            await SendDeviceCommandAsync("SET12020\r");       // one sample per seconds
            await SendDeviceCommandAsync("SET100200\r");      // one second output interval

            // Publishing is switched on only after run mode has started, and switching it on
            // clears the buffer of any startup chatter.
            await EnterRunModeAsync();
            PublishRecvdData = true;
        }

        public async Task StopDiagnosticsCaptureAsync()
        {
            // Publishing stops first so no more lines are sent to subscribers while the device
            // leaves run mode.
            PublishRecvdData = false;

            await ExitRunAsync();
            await SendDeviceCommandAsync(dSetUserProfile);

            // Restores the user's stored values from DeviceValue; for example, OutputMode "01"
            // sends "SET0101\r".
            await SendDeviceCommandAsync("SET01" + Y86000.OutputMode.DeviceValue + dRunEol);
            await SendDeviceCommandAsync("SET02" + Y86000.OutputFormat.DeviceValue + dRunEol);
            await SendDeviceCommandAsync("SET12" + Y86000.SampleCount.DeviceValue + dRunEol);
            await SendDeviceCommandAsync("SET10" + Y86000.OutputInterval.DeviceValue + dRunEol);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="analogTestOut"></param>
        public async Task SetAnalogTestAsync(AnalogTestOut analogTestOut)
        {
            // Settings can only be sent from command mode, so a running device is stopped first.
            if (PortMode == PortMode.Running)
            {
                await ExitRunAsync();
            }

            string command;

            if (analogTestOut == AnalogTestOut.Low)
            {
                command = "SET160" + dRunEol;
            }
            else if (analogTestOut == AnalogTestOut.Mid)
            {
                command = "SET161" + dRunEol;
            }
            else if (analogTestOut == AnalogTestOut.High)
            {
                command = "SET162" + dRunEol;
            }
            else
            {
                return;
            }

            // Waits only 1000 ms and only for the user prompt '>'.
            await SendDeviceCommandAsync(command, ">", 1000);
        }

        /// <summary>
        /// Tries each rate in baudRates order (9600, 38400, 4800, 1200, 19200) by running
        /// ExitRunAsync, which takes up to about a second per rate. Being in AutobaudCmd makes
        /// OnRecvIdleTimeout leave this search alone. If every rate fails, the link goes to
        /// Disconnected.
        /// </summary>
        private async Task<bool> AutoBaudDeviceInCmdMode()
        {
            PortMode = PortMode.AutobaudCmd;

            baudIndx = 0;

            do
            {
                lock (sbRecvBffr) sbRecvBffr.Clear();
                DevicePort.BaudRate = baudRates[baudIndx];
                await Task.Delay(10);

                if (await ExitRunAsync() == true)
                {
                    // Only the recorded profile flag changes here; no command is sent to the
                    // device.
                    if (CommandMode == CommandMode.Factory)
                        CommandMode = CommandMode.User;

                    // Records the rate that answered, so later code knows the device's baud.
                    DeviceBaud = DevicePort.BaudRate;
                    PortMode = PortMode.Command;
                    return true;
                }

                ++baudIndx;
            } while (baudIndx < baudRates.Length);

            PortMode = PortMode.Disconnected;
            return false;
        }

        private async Task RxPumpAsync(CancellationToken cancel)
        {
            // Reads in chunks of up to 4096 bytes until the port closes or this loop's
            // cancellation is seen.
            byte[] lclBuffer = new byte[4096];

            while (DevicePort.IsOpen)
            {
                int recvCnt = 0;

                try
                {
                    recvCnt = await DevicePort.BaseStream.ReadAsync(
                        lclBuffer, cancel);
                }
                catch (Exception ex)
                {
                    // Read errors are ignored unless cancellation was requested, so a transient
                    // fault just leads to the next read.
                    if (cancel.IsCancellationRequested)
                        break; // port closed or switched
                }

                if (recvCnt > 0)
                {
                    // Any arriving byte counts as activity and pushes the watchdog back to the
                    // default timeout.
                    ResetIdleTimer(DefaultRecvTimeoutMs);

                    // catch device commands that are superset of | or < 128. The buffer is
                    // locked, as everywhere it is read or cleared, because the timer, the
                    // firmware worker and the handlers use it at the same time.
                    lock (sbRecvBffr)
                    {
                        for (int i = 0; i < recvCnt; i++)
                        {
                            // Bytes below 127 are kept as characters, 0xAB and 0xCD become 'Y' and
                            // '#', and anything else becomes '!'. For example AB CD 41 FF becomes
                            // "Y#A!".
                            if (lclBuffer[i] < 127)
                                sbRecvBffr.Append((char)lclBuffer[i]);
                            else if (lclBuffer[i] == 0xab)
                                sbRecvBffr.Append(rmytPrefix[0]);
                            else if (lclBuffer[i] == 0xcd)
                                sbRecvBffr.Append(rmytPrefix[1]);
                            else
                                sbRecvBffr.Append('!');
                        }
                    }

                    Array.Clear(lclBuffer);

                    // OnDeviceNewData is async void, so this call returns at its first await and
                    // the pump keeps reading while the handler runs.
                    DeviceNewDataEvent?.Invoke();
                }

                if (cancel.IsCancellationRequested)
                    break;
            }
        }

        private async void OnDeviceNewData()
        {
            // At StartBaud, a buffer ending in "***" is the cold-start banner. TestFor clears the
            // buffer on a match, so the acquire exchange starts from empty.
            if (DevicePort.BaudRate == StartBaud && TestFor(sbRecvBffr, "***"))
            {
                DeviceBaud = StartBaud;

                if (await AcquireDeviceFromColdStartAsync())
                {
                    DeviceAcquired = true;

                    if (AcquireBootloader)
                    {
                        AcquireBootloader = false;
                        StartFirmwareLoad?.Invoke();
                    }
                }
                else
                {
                    PortMode = PortMode.Disconnected;
                }

                return;
            }

            switch (PortMode)
            {
                case PortMode.Disconnected:

                    // More than 30 characters that contain a checksum suffix mean the device is
                    // running at this rate. Such a buffer is stopped and probed with up to 10050
                    // ms allowed. A long buffer with no checksum starts the autobaud search
                    // instead.
                    if (sbRecvBffr.Length > RunModeMinLineLengthValidityCheck)
                    {
                        if (validChecksumRegex.Match(RecvBffrText()).Success)
                        {
                            await ExitRunAsync();

                            if (await IsCmdReadyAsync(RunModeOutputIntervalMax))
                            {
                                DeviceBaud = DevicePort.BaudRate;
                                PortMode = PortMode.Command;
                            }
                            else
                            {
                                PortMode = PortMode.Disconnected;
                            }
                        }
                        else
                            PortMode = PortMode.AutobaudRun;

                    }
                    else if (FindRmytPreamble() >= 0)
                    {
                        await ExitRunAsync();

                        if (await IsCmdReadyAsync(RunModeOutputIntervalMax))
                        {
                            DeviceBaud = DevicePort.BaudRate;
                            PortMode = PortMode.Command;
                        }
                    }
                    break;
            }

            //
            // in autobuad, bail on the first baud rate at which we detect a checksum.
            // this could make for a race with the user if the device is really in run mode,
            // but there isn't a good way to do this other than to look for $INFO first.
            // could expand this by checking for a high percentage of \r and \n in the buffer.
            //
            if (PortMode == PortMode.AutobaudRun)
            {
                if (autobaudElapsed == null)
                    autobaudElapsed = Stopwatch.StartNew();

                Match checksumMatch = validChecksumRegex.Match(RecvBffrText());

                //
                // we are done with autobaud and should bail out.
                //
                if (checksumMatch.Success || FindRmytPreamble() >= 0)
                {
                    // The rate that produced valid output is kept as the device's baud before
                    // leaving run mode.
                    DeviceBaud = DevicePort.BaudRate;

                    if (!await ExitRunAsync())
                    {
                        PortMode = PortMode.Disconnected;
                        return;
                    }

                    // Autobaud always leaves the device in the user profile, so later commands see
                    // the '>' prompt.
                    if (CommandMode == CommandMode.Factory)
                    {
                        await SendDeviceCommandAsync(dSetUserProfile, ">", DefaultRecvTimeoutMs);
                    }

                    autobaudElapsed = null;
                    DeviceAcquired = true;
                }
                //
                // otherwise, full buffer with no checksum.  move on to next sample rate.
                //
                else if (sbRecvBffr.Length > RunModeMinLineLengthValidityCheck)
                {
                    // Moves to the next candidate, e.g. from 38400 (index 1) to 4800. After 19200
                    // there are none left and the search gives up.
                    if (++baudIndx < baudRates.Length)
                    {
                        DevicePort.BaudRate = baudRates[baudIndx];
                        DevicePort.DiscardInBuffer();
                        lock (sbRecvBffr) sbRecvBffr.Clear();
                    }
                    //
                    // found no device at all
                    //
                    else
                    {
                        PortMode = PortMode.Disconnected;
                        autobaudElapsed = null;
                        DeviceAcquired = false;
                    }
                }
                return;
            }

            if (PortMode == PortMode.Running || PortMode == PortMode.Polled || PortMode == PortMode.RMYT)
            {
                if (PublishRecvdData == true)
                {
                    // Each published chunk also disables the polled watchdog, because the poll has
                    // been answered.
                    if (PortMode == PortMode.Polled)
                        ResetIdleTimer(int.MaxValue);

                    string dataline = "";

                    // Running and Polled publish the buffer exactly as received. RMYT publishes
                    // only the marker text "RMYT" once the preamble is present.
                    if (PortMode == PortMode.Running || PortMode == PortMode.Polled)
                    {
                        dataline = RecvBffrText();
                    }
                    else if (FindRmytPreamble() >= 0)
                    {
                        dataline = "RMYT";
                        lock (sbRecvBffr) sbRecvBffr.Remove(0, 2);
                    }

                    if (!string.IsNullOrEmpty(dataline))
                    {
                        DeviceDataPublishEvent?.Invoke(dataline);
                        // The buffer and ActionPending are cleared only after a publish, so
                        // partial data builds up until a publish happens.
                        lock (sbRecvBffr) sbRecvBffr.Clear();
                        ActionPending = "";
                    }
                }

            }
        }

        /// <summary>
        /// Runs on a timer thread. Bootloader and AutobaudCmd are left alone, so neither a firmware
        /// upload nor a command-mode baud search is disturbed.
        /// </summary>
        private async void OnRecvIdleTimeout(object? state)
        {
            recvIdleStopwatch.Restart();

            if (DevicePort == null || !DevicePort.IsOpen || PortMode == PortMode.Bootloader)
                return;

            if (PortMode == PortMode.AutobaudCmd)
                return;

            // a run mode timeout or an unanswered poll means the device is lost;
            // go to disconnected so it can be reacquired.
            if (PortMode == PortMode.Polled && ActionPending == UserPoll)
            {
                this.PortMode = PortMode.Disconnected;
            }
            else if (PortMode == PortMode.Running || PortMode == PortMode.RMYT)
            {
                this.PortMode = PortMode.Disconnected;
            }
            // If the device is in command mode, we want to keep checking for its presence while it's connected
            // so we can switch to run mode and back without a link disruption.
            else if (PortMode == PortMode.Command)
            {
                // Command mode is probed only when no exchange is pending, so the probe never
                // interleaves with a running command. If the probe fails, a full command-mode baud
                // search runs before giving up.
                if (String.IsNullOrEmpty(ActionPending))
                {
                    if (!await IsCmdReadyAsync(0))
                    {
                        if (await AutoBaudDeviceInCmdMode())
                            return;

                        this.PortMode = PortMode.Disconnected;
                    }
                }
            }
            else if (PortMode == PortMode.Disconnected && TimeoutServiced == false)
            {
                // Set before the search, so a timer firing while it runs does not start a second
                // one.
                TimeoutServiced = true;

                if (await AutoBaudDeviceInCmdMode())
                {
                    DeviceAcquired = true;
                    return;
                }

                DeviceAcquired = false;
            }
        }

        /// <summary>
        /// Both paths poll every 4 ms for up to RecvTimeoutInitialMs (7500 ms). The bootloader path
        /// writes "RMYF" once and waits for '*'. The normal path repeats five ESC characters on
        /// each poll until '&gt;' ends the buffer.
        /// </summary>
        private async Task<bool> AcquireDeviceFromColdStartAsync()
        {
            Stopwatch timeoutChk = Stopwatch.StartNew();

            lock (sbRecvBffr) sbRecvBffr.Clear();

            if (AcquireBootloader == true)
            {
                DevicePort.Write("RMYF");

                do
                {
                    await Task.Delay(4);

                    char? eot = TestForPrompt(sbRecvBffr, "*");

                    if (eot == '*')
                        return true;
                }
                while (timeoutChk.ElapsedMilliseconds < RecvTimeoutInitialMs);
            }
            else
            {
                do
                {
                    DevicePort.Write($"{dEscapeStr}{dEscapeStr}{dEscapeStr}{dEscapeStr}{dEscapeStr}");
                    await Task.Delay(4);

                    char? eot = TestForPrompt(sbRecvBffr, ">");

                    if (eot == '>')
                        return true;
                }
                while (timeoutChk.ElapsedMilliseconds < RecvTimeoutInitialMs);
            }

            return false;
        }

        public void FirmwareDoWork(object? sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            string[] commandsToSend = e.Argument.ToString().Replace("\r", "").Split('\n');
            // Written to the field directly, so no AcquireStateEvent fires when the upload begins.
            _DeviceAcquired = false;

            for (int lineNo = 0; lineNo < commandsToSend.Length; lineNo++)
            {
                worker.ReportProgress((int)(((double)lineNo / commandsToSend.Length) * 100.0));

                if (String.IsNullOrEmpty(commandsToSend[lineNo]))
                    break;

                DevicePort.Write(commandsToSend[lineNo] + "\n");

                Stopwatch timeoutChk = Stopwatch.StartNew();

                // RxPumpAsync fills the buffer concurrently. TestForPrompt clears it on a match,
                // so the next block starts with an empty buffer.
                while (TestForPrompt(sbRecvBffr, "*") != '*')
                {
                    Thread.Sleep(2);

                    if (timeoutChk.ElapsedMilliseconds > 1000)
                        throw new Exception($"Firmware update failed at block {lineNo + 1} of {commandsToSend.Length}.");
                }
            }
        }

        public bool IsConfiguredRunModeDisconnected()
        {
            return DisconnectedModes.Contains(Y86000.OutputMode.DeviceValue);
        }

        /// <summary>
        /// Checks only the end of the buffer; for example "abc***" tested for "***" returns true
        /// and empties the whole buffer.
        /// </summary>
        private static bool TestFor(StringBuilder response, string waitStr)
        {
            lock (response)
            {
                if (response.Length >= waitStr.Length)
                {
                    try
                    {
                        if (response.ToString(response.Length - waitStr.Length, waitStr.Length) == waitStr)
                        {
                            response.Clear();
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the last character counts. For example "SET77\r&gt;" gives '&gt;', but "&gt;\r"
        /// gives null. The buffer is locked while it is read and cleared; an exception gives null.
        /// </summary>
        private static char? TestForPrompt(StringBuilder response, string prompts, bool clearOnMatch = true)
        {
            lock (response)
            {
                try
                {
                    if (response.Length > 0)
                    {
                        char ch = response[^1];

                        if (prompts.Contains(ch))
                        {
                            if (clearOnMatch)
                                response.Clear();

                            return ch;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the index of the first "Y#", or -1 if there is none. Literal ASCII "Y#" in the
        /// data also matches, not just the mapped 0xAB 0xCD bytes.
        /// </summary>
        private int FindRmytPreamble()
        {
            return RecvBffrText().IndexOf(rmytPrefix);
        }

        /// <summary>
        /// The text of sbRecvBffr, copied under its lock so that no append or clear runs during
        /// the copy.
        /// </summary>
        private string RecvBffrText()
        {
            lock (sbRecvBffr)
                return sbRecvBffr.ToString();
        }
    }
}
