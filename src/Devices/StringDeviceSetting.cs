/*
 * Holds a free-text setting. User text is sent unchanged, and text read from the device is
 * accepted only when it matches the regular expression given at construction. DeviceCommand is
 * SetCmd followed by the text. User edits raise PropertyChanged and SettingValueChange; device
 * replies raise only PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace CytaRix.Devices
{
    /// <summary>
    /// Infrastructure of a setting that can be changed by a user, but also may target a device
    /// </summary>
    public class StringDeviceSetting : INotifyPropertyChanged, IDeviceSettingTyped<string>
    {
        // User-Facing
        public string Name { get; private set; }
        public string SetCmd { get; private set; }
        public int Length { get; private set; }
        public bool DeviceBound { get; private set; }
        public string DeviceCommand { get; private set; }

        public bool DeviceInSync { get; set; }

        /// <summary>
        /// Stays null if the pattern given to the constructor fails to compile.
        /// </summary>
        private readonly Regex regex;

        private string _UserValue;
        public string UserValue
        {
            get { return _UserValue; }
            set
            {
                // Compared against the device text, not the previous user text; text equal to it
                // changes nothing, DeviceInSync included.
                if (_DeviceValue != value)
                {
                    _UserValue = value;
                    _DeviceValue = value;
                    // User text is neither checked against the pattern nor cut to Length.
                    DeviceCommand = SetCmd + _DeviceValue;
                    DeviceInSync = false;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                    SettingValueChange?.Invoke(this, DeviceValue);
                }

            }
        }

        private string _DeviceValue;
        public string DeviceValue
        {
            get { return _DeviceValue; }
            set
            {
                // A reply that does not match is ignored, leaving DeviceInSync and both values as
                // they were.
                if (regex.IsMatch(value))
                {
                    _DeviceValue = value;
                    // DeviceCommand uses at most the first Length characters, while DeviceValue and
                    // UserValue keep the whole reply: with Length 3, "ABCD" gives SetCmd + "ABC".
                    string MatchVal = value.Substring(0, Math.Min(Length, value.Length));
                    DeviceCommand = SetCmd + MatchVal;
                    DeviceInSync = true;
                    if (_DeviceValue != _UserValue)
                    {
                        _UserValue = _DeviceValue;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                    }
                }
            }
        }

        // Events
        public event PropertyChangedEventHandler? PropertyChanged;
        public event SettingValueChangeEventHandler? SettingValueChange;

#nullable disable
        public StringDeviceSetting(string name, SettingValueChangeEventHandler onChange, string setCmd, int setDigits, string regexExp)
        {
            Name = name;
            SettingValueChange += onChange;
            SetCmd = setCmd;
            Length = setDigits;
            try
            {
                regex = new Regex(regexExp);
            }
            catch (Exception)
            {
                // Just drop invalid regex bug
            }
            DeviceBound = !string.IsNullOrEmpty(setCmd);
        }
    }
}
