/*
 * The members that the model, the config files and the main window use on any setting, whatever
 * the type of its user value.
 */
namespace CytaRix.Devices
{
    /// <summary>
    /// Raised by a setting after a user edit; newDeviceValue is the label or device text it took.
    /// </summary>
    public delegate void SettingValueChangeEventHandler(object sender, string newDeviceValue);

    public interface IDeviceSetting
    {
        string Name { get; }
        string SetCmd { get; }
        bool DeviceBound { get; }
        string DeviceCommand { get; }
        /// <summary>
        /// The text the device uses for the setting; assigning it marks the setting in sync.
        /// </summary>
        string DeviceValue { get; set; }
        bool DeviceInSync { get; set; }
    }
}
