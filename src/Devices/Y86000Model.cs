/*
 * Holds every editable sensor setting as a typed object, kept both in its own property and in
 * ModelDict under its name. All settings share OnSettingChange as their change callback, which
 * keeps dependent settings consistent, rebuilds OutputMode from three output selectors and raises
 * ModelChange. ParseDeviceReport fills the model from a report's SETnn lines and splits the output
 * mode into those selectors while SyncingOutputModeUI is raised. GetChangedSettings lists device
 * settings that no longer match the device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime;

namespace CytaRix.Devices
{
    public class Y86000Model
    {
        public delegate void ModelChangeEventHandler(object sender);
        public event ModelChangeEventHandler ModelChange;

        public bool DeviceChangePending { get; set; }
        public bool ModelLoaded { get; set; }

        public string RptContent { get; set; }
        public string RptBanner { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// While true, OnSettingChange returns at once, skipping conflict rules, format defaults,
        /// OutputMode rebuilding and ModelChange; ParseDeviceReport holds it true only while it
        /// derives the three selectors from a reported output mode.
        /// </summary>
        public bool SyncingOutputModeUI { get; set; }

        public ListDeviceSetting OutputMode { get; set; }
        public ListDeviceSetting OutputFormat { get; set; }
        public ListDeviceSetting WindOutputFormat { get; set; }
        public ListDeviceSetting SerialResolution { get; set; }
        public ListDeviceSetting BaudRate { get; set; }
        public IntDeviceSetting OutputInterval { get; set; }
        public IntDeviceSetting DampingFactor { get; set; }
        public ListDeviceSetting WindSpeedUnits { get; set; }
        public IntDeviceSetting WindSpeedThreshold { get; set; }
        public IntDeviceSetting SampleCount { get; set; }
        public StringDeviceSetting SensorAddress { get; set; }
        public IntDeviceSetting WindSpeedScale { get; set; }
        public DecimalDeviceSetting WindDirectionOffset { get; set; }
        public ListDeviceSetting RS232Output { get; set; }
        public ListDeviceSetting RS485Output { get; set; }
        public ListDeviceSetting AnalogOutput { get; set; }
        public ListDeviceSetting AnalogErrorCode { get; set; }
        public ListDeviceSetting WindDirectionScale { get; set; }
        public ListDeviceSetting HeaterEnable { get; set; }

        /// <summary>
        /// Keys equal each setting's Name; ParseDeviceReport and GetChangedSettings search only its
        /// values, so a setting left out of it is never loaded from a report or listed as changed.
        /// </summary>
        public Dictionary<string, IDeviceSetting> ModelDict { get; private set; }

        public Y86000Model()
        {
            // the order here is the order that users would see them.
            ModelDict = new Dictionary<string, IDeviceSetting>();
            DeviceChangePending = false;
            ModelLoaded = false;
            SyncingOutputModeUI = false;
            FirmwareVersion = "Not Connected";

            // The arguments are the name, the shared callback, the set command matched against
            // report lines and a count equal to the width of the device values, two characters
            // here as in "04".
            OutputMode = new ListDeviceSetting("OutputMode", OnSettingChange, "SET01", 2);
            OutputMode.Add("Voltage", "01");
            OutputMode.Add("Current", "03");
            OutputMode.Add("RS232", "04");
            OutputMode.Add("Voltage,RS232", "05");
            OutputMode.Add("Current,RS232", "07");
            OutputMode.Add("RS485-OO", "08");
            OutputMode.Add("Voltage,RS485-OO", "09");
            OutputMode.Add("Current,RS485-OO", "11");
            OutputMode.Add("RS232,RS485-OO", "12");
            OutputMode.Add("Voltage,RS232,RS485-OO", "13");
            OutputMode.Add("Current,RS232,RS485-OO", "15");
            OutputMode.Add("RS485-HD", "16");
            OutputMode.Add("RS232,RS485-HD", "20");
            OutputMode.Add("RS485-FD", "24");
            OutputMode.Add("RS232,RS485-FD", "28");
            ModelDict.Add("OutputMode", OutputMode);

            OutputFormat = new ListDeviceSetting("OutputFormat", OnSettingChange, "SET02", 1);
            OutputFormat.Add("RMYT", "1");
            OutputFormat.Add("ASCII", "2");
            OutputFormat.Add("ASCII Polled", "3");
            OutputFormat.Add("NMEA", "4");
            ModelDict.Add("OutputFormat", OutputFormat);

            WindOutputFormat = new ListDeviceSetting("WindOutputFormat", OnSettingChange, "SET13", 1);
            WindOutputFormat.Add("Polar (Speed, Direction)", "0");
            WindOutputFormat.Add("Cartesian (U-axis, V-axis)", "1");
            ModelDict.Add("WindOutputFormat", WindOutputFormat);

            SerialResolution = new ListDeviceSetting("SerialResolution", OnSettingChange, "SET15", 1);
            SerialResolution.Add("Low", "0");
            SerialResolution.Add("High", "1");
            ModelDict.Add("SerialResolution", SerialResolution);

            BaudRate = new ListDeviceSetting("BaudRate", OnSettingChange, "SET03", 2);
            BaudRate.Add("1200", "12");
            BaudRate.Add("4800", "48");
            BaudRate.Add("9600", "96");
            BaudRate.Add("19200", "19");
            BaudRate.Add("38400", "38");
            ModelDict.Add("BaudRate", BaudRate);

            // ValidateDeviceModel can raise this value when SampleCount or OutputInterval changes;
            // with SampleCount at 800 the minimum is 800 * 48 / 10 + 30 = 3870, still inside 9999.
            OutputInterval = new IntDeviceSetting("OutputInterval", OnSettingChange, "SET10", 4, 1, 9999);
            ModelDict.Add("OutputInterval", OutputInterval);

            DampingFactor = new IntDeviceSetting("DampingFactor", OnSettingChange, "SET09", 2, 0, 32);
            ModelDict.Add("DampingFactor", DampingFactor);

            WindSpeedUnits = new ListDeviceSetting("WindSpeedUnits", OnSettingChange, "SET04", 1);
            WindSpeedUnits.Add("MPH", "1");
            WindSpeedUnits.Add("Knots", "2");
            WindSpeedUnits.Add("KMPH", "3");
            WindSpeedUnits.Add("M/S", "4");
            ModelDict.Add("WindSpeedUnits", WindSpeedUnits);

            WindSpeedThreshold = new IntDeviceSetting("WindSpeedThreshold", OnSettingChange, "SET06", 3, 0, 999);
            ModelDict.Add("WindSpeedThreshold", WindSpeedThreshold);

            SampleCount = new IntDeviceSetting("SampleCount", OnSettingChange, "SET12", 3, 1, 800);
            ModelDict.Add("SampleCount", SampleCount);

            SensorAddress = new StringDeviceSetting("SensorAddress", OnSettingChange, "SET05", 1, @"^[0-9A-Za-z]$");
            ModelDict.Add("SensorAddress", SensorAddress);

            WindSpeedScale = new IntDeviceSetting("WindSpeedScale", OnSettingChange, "SET07", 5, 0, 99999);
            ModelDict.Add("WindSpeedScale", WindSpeedScale);

            WindDirectionOffset = new DecimalDeviceSetting("WindDirectionOffset", "SET08", 6, 1, FlattenDecimalToInt.FormatAsInt, -360, 360, OnSettingChange);
            ModelDict.Add("WindDirectionOffset", WindDirectionOffset);

            // RS232Output, RS485Output and AnalogOutput are built without a set command; they let
            // the user pick each output separately, and OnSettingChange combines their labels into
            // an OutputMode option.
            RS232Output = new ListDeviceSetting("RS232Output", OnSettingChange);
            RS232Output.Add("Disabled", "0");
            RS232Output.Add("Enabled", "4");
            ModelDict.Add("RS232Output", RS232Output);

            RS485Output = new ListDeviceSetting("RS485Output", OnSettingChange);
            RS485Output.Add("Disabled", "0");
            RS485Output.Add("Output Only", "8");
            RS485Output.Add("Half Duplex", "16");
            RS485Output.Add("Full Duplex", "24");
            ModelDict.Add("RS485Output", RS485Output);

            AnalogOutput = new ListDeviceSetting("AnalogOutput", OnSettingChange);
            AnalogOutput.Add("Disabled", "0");
            AnalogOutput.Add("0-5000 mV", "1");
            AnalogOutput.Add("4-20 mA", "3");
            ModelDict.Add("AnalogOutput", AnalogOutput);

            AnalogErrorCode = new ListDeviceSetting("AnalogErrorCode", OnSettingChange, "SET14", 1);
            AnalogErrorCode.Add("None", "1");
            AnalogErrorCode.Add("Low Scale", "2");
            AnalogErrorCode.Add("High Scale", "3");
            ModelDict.Add("AnalogErrorCode", AnalogErrorCode);

            WindDirectionScale = new ListDeviceSetting("WindDirectionScale", OnSettingChange, "SET11", 2);
            WindDirectionScale.Add("0 - 360", "36");
            WindDirectionScale.Add("0 - 540", "54");
            ModelDict.Add("WindDirectionScale", WindDirectionScale);

            HeaterEnable = new ListDeviceSetting("HeaterEnable", OnSettingChange, "SET20", 1);
            HeaterEnable.Add("Disable", "0");
            HeaterEnable.Add("Enable", "1");
            ModelDict.Add("HeaterEnable", HeaterEnable);

            // Only OutputMode is set here; the three selectors are derived from it only in
            // ParseDeviceReport.
            OutputMode.UserValue = "Voltage,RS232"; // just a basic starting point. 
        }
        /// <summary>
        /// Runs for every setting change. In order it resolves an RS485/analog conflict, applies
        /// the defaults tied to a new OutputFormat, rebuilds OutputMode when one of the three
        /// selectors changed, then validates and raises ModelChange. For OutputFormat the incoming
        /// value is compared with option labels such as "NMEA".
        /// </summary>
        private void OnSettingChange(object sender, string newDeviceValue)
        {
            if (SyncingOutputModeUI) return;

            var rs485Options = RS485Output.GetOptions();
            var analogOptions = AnalogOutput.GetOptions();

            // Each flag is true when either duplex option, or either analog option, is set in that
            // setting's option flags.
            var isRs485Enabled = rs485Options[RS485Output.FindLabelOption("Full Duplex")] || rs485Options[RS485Output.FindLabelOption("Half Duplex")];
            var isAnalogEnabled = analogOptions[AnalogOutput.FindLabelOption("0-5000 mV")] || analogOptions[AnalogOutput.FindLabelOption("4-20 mA")];

            // OutputMode has no label pairing Voltage or Current with RS485-HD or RS485-FD, so
            // this pair cannot stand. A duplex choice wins and disables the analog output;
            // otherwise RS485 falls back to Output Only. Example: Half Duplex chosen while 4-20 mA
            // is set leaves AnalogOutput Disabled.
            if (isRs485Enabled & isAnalogEnabled)
            {
                if (RS485Output.UserValue == "Full Duplex" || RS485Output.UserValue == "Half Duplex")
                    AnalogOutput.UserValue = "Disabled";
                else if (AnalogOutput.UserValue == "0-5000 mV" || AnalogOutput.UserValue == "4-20 mA")
                    RS485Output.UserValue = "Output Only";
            }
            // Picking a format imposes matching serial settings; NMEA, for example, forces RS485
            // Output Only, 4800 baud, knots and an interval of 1000.
            if (((IDeviceSetting)sender).Name == "OutputFormat")
            {
                if (newDeviceValue == "ASCII")
                {
                    BaudRate.UserValue = "9600";
                    WindSpeedUnits.UserValue = "M/S";
                }
                if (newDeviceValue == "NMEA")
                {
                    RS485Output.UserValue = "Output Only";
                    BaudRate.UserValue = "4800";
                    WindSpeedUnits.UserValue = "Knots";
                    OutputInterval.UserValue = 1000;
                }
                if (newDeviceValue == "RMYT")
                {
                    BaudRate.UserValue = "9600";
                    WindSpeedUnits.UserValue = "M/S";
                }
            }
            else if (((IDeviceSetting)sender).Name == "RS232Output" ||
                     ((IDeviceSetting)sender).Name == "RS485Output" ||
                     ((IDeviceSetting)sender).Name == "AnalogOutput")
            {
                // With neither RS232 nor RS485 enabled after the rebuild, the format falls back to
                // ASCII.
                SetOutputModeFromOutputSelections();

                if (RS232Output.UserValue == "Disabled" && RS485Output.UserValue == "Disabled")
                    OutputFormat.UserValue = "ASCII";
            }

            // ValidateDeviceModel always returns true, so ModelChange fires for every change that
            // gets past the guard at the top, after OutputInterval may have been raised.
            if (ValidateDeviceModel(((IDeviceSetting)sender).Name))
                ModelChange?.Invoke(this);
        }
        /// <summary>
        /// Splits the report on carriage returns and each line on spaces, matching the first token
        /// to the SetCmd of a device-bound setting and assigning the second token as its device
        /// value; unmatched lines such as the header, dashes and CAL lines are skipped. A matched
        /// line needs a single space then a value, or indexing [1] throws. The raw text is kept in
        /// RptContent.
        /// </summary>
        public bool ParseDeviceReport(string deviceCfg)
        {
            RptContent = deviceCfg;  // save the raw response for later.

            var settingLines = deviceCfg.Split('\r');

            // this grabs all the settings held in the model.
            var localSettings = ModelDict.Values.ToList();

            // loop thru all settings and init with the read line from the device.
            foreach (var line in settingLines)
            {
                var op = line.Split(' '); // split command from value. 
                var setCmd = op[0];

                // capture the firware version here since the report's not part of the model.
                if (line.ToUpper().StartsWith("YOUNG 86"))
                {
                    this.RptBanner = line;
                    var hdr = line.Split(' ');
                    this.FirmwareVersion = hdr[^1];
                    continue;
                }

                // don't sync the cal values here because we don't want users to change these values. 
                var setting = localSettings.Where(w => w.DeviceBound && w.SetCmd == setCmd).SingleOrDefault();

                // for these first few, we had to fine tune the device selection settings for how users will most likely select these settings.
                if (setting != null)
                {
                    if (setting.Name == "OutputMode")
                    {
                        // If these selector assignments reach OnSettingChange, the raised flag
                        // makes it return early, so it neither rebuilds OutputMode from a
                        // half-updated set nor forces ASCII while RS232 and RS485 both read
                        // Disabled. Example: "SET01 04" finds label "RS232", giving RS232 Enabled,
                        // RS485 Disabled, analog Disabled.
                        SyncingOutputModeUI = true;
                        string dValue = line.Split(' ')[1];
                        var om = OutputMode.Options.Where(w => w.DeviceValue == dValue).SingleOrDefault();
                        // An unknown device value leaves the selectors unchanged, though
                        // OutputMode still receives the raw value below.
                        if (om != null)
                        {
                            if (om.OptionLabel.Contains("RS232"))
                                RS232Output.UserValue = "Enabled";
                            else
                                RS232Output.UserValue = "Disabled";

                            if (om.OptionLabel.Contains("FD"))
                                RS485Output.UserValue = "Full Duplex";
                            else if (om.OptionLabel.Contains("HD"))
                                RS485Output.UserValue = "Half Duplex";
                            else if (om.OptionLabel.Contains("OO"))
                                RS485Output.UserValue = "Output Only";
                            else
                                RS485Output.UserValue = "Disabled";

                            if (om.OptionLabel.Contains("Voltage"))
                                AnalogOutput.UserValue = "0-5000 mV";
                            else if (om.OptionLabel.Contains("Current"))
                                AnalogOutput.UserValue = "4-20 mA";
                            else
                                AnalogOutput.UserValue = "Disabled";
                        }
                        SyncingOutputModeUI = false;
                    }

                    string devValue = line.Split(' ')[1];
                    setting.DeviceValue = devValue; // this sets the Device and User Value. (because sync)
                }
            }
            // An empty name matches neither linked setting, so the interval is not reconciled
            // after loading and the result is always true.
            return ValidateDeviceModel(String.Empty);
        }
        /// <summary>
        /// An empty list means every device-bound setting is in sync.
        /// </summary>
        public List<IDeviceSetting> GetChangedSettings()
        {
            return ModelDict.Values.Where(w => w.DeviceBound && w.DeviceInSync == false).ToList();
        }
        /// <summary>
        /// Only a SampleCount or OutputInterval change can alter anything: OutputInterval is raised
        /// to the minimum for the current SampleCount. Example: SampleCount 100 gives 100 * 48 / 10
        /// + 30 = 510, so an interval of 250 becomes 510.
        /// </summary>
        public bool ValidateDeviceModel(string changedPropName)
        {
            // sample count and output interval are linked. When SC changes, maybe OI must. 
            if (changedPropName == "SampleCount" || changedPropName == "OutputInterval")
            {
                var smallestOutInterval = GetMinimumOutputInterval(SampleCount.UserValue);
                if (OutputInterval.UserValue < smallestOutInterval)
                    OutputInterval.UserValue = smallestOutInterval;
            }
            return true;
        }

        /// <summary>
        /// Builds the label in the order OutputMode's labels use, analog then RS232 then RS485, and
        /// selects the option with exactly that label. Example: 4-20 mA, RS232 Enabled and Output
        /// Only give "Current,RS232,RS485-OO". A combination with no option, or all outputs
        /// disabled, leaves OutputMode unchanged.
        /// </summary>
        private void SetOutputModeFromOutputSelections()
        {
            string outMode = "";
            if (AnalogOutput.UserValue == "0-5000 mV")
                outMode = "Voltage,";
            if (AnalogOutput.UserValue == "4-20 mA")
                outMode = "Current,";
            if (RS232Output.UserValue == "Enabled")
                outMode += "RS232,";
            if (RS485Output.UserValue == "Full Duplex")
                outMode += "RS485-FD,";
            if (RS485Output.UserValue == "Half Duplex")
                outMode += "RS485-HD,";
            if (RS485Output.UserValue == "Output Only")
                outMode += "RS485-OO,";

            // Removes the trailing comma left by the last appended part.
            outMode = outMode.Trim(',');

            var qry = OutputMode.Options.Where(w => w.OptionLabel == outMode);
            var om = qry.SingleOrDefault();
            if (om != null)
                OutputMode.UserValue = om.OptionLabel;
        }
        /// <summary>
        /// Marks every setting, device-bound or not, as in sync, so GetChangedSettings, which
        /// filters on that flag, then finds nothing.
        /// </summary>
        internal void SetModelInSync()
        {
            // make every setting (device sync'd settings) in sync with user settings.
            foreach (var item in ModelDict)
            {
                item.Value.DeviceInSync = true;
            }
        }
        /// <summary>
        /// Integer arithmetic truncates: a count of 16 gives 16 * 48 = 768, / 10 = 76, + 30 = 106.
        /// </summary>
        internal static int GetMinimumOutputInterval(int sampleCount)
        {
            // per rennonix engineering requirements.
            return sampleCount * 48 / 10 + 30;
        }
    }
}
