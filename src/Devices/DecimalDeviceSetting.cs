/*
 * Holds a decimal setting in two linked forms: UserValue for the screen, and DeviceValue, the
 * fixed-width text the device uses. DeviceCommand is always rebuilt as SetCmd followed by that
 * text. Both setters clamp to MinValue..MaxValue. A user edit raises PropertyChanged and
 * SettingValueChange and clears DeviceInSync. A value read from the device sets DeviceInSync and
 * raises only PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace CytaRix.Devices
{
    /// <summary>
    /// Infrastructure of a setting that can be changed by a user, but also may target a device
    /// </summary>
    public class DecimalDeviceSetting : INotifyPropertyChanged, IDeviceSettingTyped<decimal>
    {
        // User-Facing
        public string Name { get; private set; }
        public string SetCmd { get; private set; }
        public int Length { get; private set; }
        public bool DeviceBound { get; private set; }
        public string DeviceCommand { get; private set; }

        /// <summary>
        /// False after a user edit that changed the device text; true after a device read. A user
        /// value that formats to the current device text leaves it as it was.
        /// </summary>
        public bool DeviceInSync { get; set; }

        private decimal _UserValue;
        public decimal UserValue
        {
            get { return _UserValue; }
            set
            {
                value = Math.Min(value, MaxValue);
                value = Math.Max(value, MinValue);

                string FormattedString = value.ToString(FormatTemplate, CultureInfo.InvariantCulture);
                if (FlattenDecimal == FlattenDecimalToInt.FormatAsInt)
                { FormattedString = FormattedString.Replace(".", ""); }

                // Formatted texts are compared rather than decimals, so an entry that formats to
                // the current device text counts as no change and raises no events.
                if (_DeviceValue != FormattedString)
                {
                    _DeviceValue = FormattedString;
                    DeviceCommand = SetCmd + DeviceValue;
                    // Rebuilds the user value from the text without its point so that it carries
                    // the device precision. With Length 6 and Precision 2, 12.34 formats as
                    // "012.34", gives "01234", and 1234 / 100 gives 12.34.
                    _UserValue = (int.Parse(DeviceValue.Replace(".", "")) / (decimal)Math.Pow(10, Precision));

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
                string ValString = value;
                if (FlattenDecimal == FlattenDecimalToInt.FormatAsInt)
                { ValString = value.Insert(Length - (Precision + 1), "."); }

                decimal Internal = 0.0m;
                if (decimal.TryParse(ValString, NumberStyles.Number, CultureInfo.InvariantCulture, out Internal))
                {
                    Internal = Math.Min(Internal, MaxValue);
                    Internal = Math.Max(Internal, MinValue);
                }
                else
                {
                    Internal = 0;
                }

                DeviceInSync = true;
                if (FlattenDecimal == FlattenDecimalToInt.FormatAsInt)
                { _DeviceValue = Internal.ToString(FormatTemplate, CultureInfo.InvariantCulture).Replace(".", ""); }
                else
                { _DeviceValue = Internal.ToString(FormatTemplate, CultureInfo.InvariantCulture); }
                DeviceCommand = SetCmd + _DeviceValue;

                // A device read never raises SettingValueChange, so the onChange handler does not
                // get a reply back as if it were a user edit.
                if (Internal != _UserValue)
                {
                    _UserValue = Internal;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                }
            }
        }

        public int Precision { get; private set; }
        public FlattenDecimalToInt FlattenDecimal { get; private set; }

        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }

        public string FormatTemplate { get; private set; }

        // Events
        public event PropertyChangedEventHandler? PropertyChanged;
        public event SettingValueChangeEventHandler? SettingValueChange;
#nullable disable

        public DecimalDeviceSetting(string name, string setCmd, int length, int precision, FlattenDecimalToInt flatten, decimal min, decimal max, SettingValueChangeEventHandler onChange, decimal? startVal = null)
        {
            Name = name;
            SettingValueChange += onChange;
            SetCmd = setCmd;
            Length = length;
            Precision = precision;
            FlattenDecimal = flatten;
            MinValue = min;
            MaxValue = max;
            DeviceBound = !string.IsNullOrEmpty(setCmd);

            // Length counts the decimal point, so the integer part gets Length - Precision - 1
            // digits. Length 6 and Precision 2 give "000.00;-00.00", where the negative section
            // gives up one digit to the minus sign to keep the same width.
            string IntFormatStr = (new string('0', Length - (Precision + 1)));
            string NegFormatStr = "-" + (IntFormatStr.Substring(1, IntFormatStr.Length - 1));
            string DecFormatStr = new string('0', Precision);
            FormatTemplate = IntFormatStr + "." + DecFormatStr + ";" + NegFormatStr + "." + DecFormatStr;

            // Stores the start value in the device's form through the DeviceValue setter, so the
            // user value, the device text and DeviceCommand agree; SettingValueChange does not fire.
            string StartString = (startVal ?? min).ToString(FormatTemplate, CultureInfo.InvariantCulture);
            DeviceValue = FlattenDecimal == FlattenDecimalToInt.FormatAsInt ? StartString.Replace(".", "") : StartString;
            DeviceInSync = false;
        }
    }
}
