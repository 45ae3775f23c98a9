/*
 * Keeps an integer setting within MinValue..MaxValue and mirrors it as device text zero-padded to
 * Length digits. DeviceCommand is rebuilt as SetCmd plus that text. A user edit raises
 * PropertyChanged and SettingValueChange and clears DeviceInSync. A value read from the device
 * sets DeviceInSync and raises PropertyChanged only when the shown value changes.
 */
using System;
using System.ComponentModel;

namespace CytaRix.Devices
{
    /// <summary>
    /// Infrastructure of a setting that can be changed by a user, but also may target a device
    /// </summary>
    public class IntDeviceSetting : INotifyPropertyChanged, IDeviceSettingTyped<int>
    {
        // User-Facing
        public string Name { get; private set; }
        public string SetCmd { get; private set; }
        public int Length { get; private set; }
        public bool DeviceBound { get; private set; }
        public string DeviceCommand { get; private set; }

        public bool DeviceInSync { get; set; }
        private int _UserValue;
        public int UserValue
        {
            get { return _UserValue; }
            set
            {
                _UserValue = Math.Min(value, MaxValue);
                _UserValue = Math.Max(_UserValue, MinValue);

                string FormattedString = _UserValue.ToString().PadLeft(Length, '0');

                // Checked against the stored device text; on a match nothing changes, DeviceInSync
                // included, and no events fire.
                if(_DeviceValue != FormattedString)
                {
                    _DeviceValue = FormattedString;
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
                int internalVal;
                // Text that does not parse leaves internalVal at zero, which is then clamped, so
                // with a minimum of 5 a garbled reply reads as 5.
                int.TryParse(value.ToString(), out internalVal);
                internalVal = Math.Min(internalVal, MaxValue);
                internalVal = Math.Max(internalVal, MinValue);
                // Pads to Length digits, so 42 with Length 4 becomes "0042".
                _DeviceValue = internalVal.ToString().PadLeft(Length, '0');
                DeviceCommand = SetCmd + DeviceValue;

                DeviceInSync = true;
                if (internalVal != _UserValue)
                {
                    _UserValue = internalVal;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                }
            }
        }

        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        // Events
        public event PropertyChangedEventHandler? PropertyChanged;
        public event SettingValueChangeEventHandler? SettingValueChange;

#nullable disable
        public IntDeviceSetting(string name, SettingValueChangeEventHandler onChange, string setCmd, int setDigits, int min, int max, int? defaultVal = null)
        {
            Name = name;
            SettingValueChange += onChange;
            SetCmd = setCmd;
            Length = setDigits;
            MinValue = min;
            MaxValue = max;
            // The start value goes through the DeviceValue setter, so the user value, the padded
            // device text and DeviceCommand agree; SettingValueChange does not fire.
            DeviceValue = (defaultVal ?? min).ToString();
            DeviceInSync = false;
            DeviceBound = !string.IsNullOrEmpty(setCmd);
        }
    }
}
