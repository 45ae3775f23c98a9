/*
 * Gives IDeviceSetting a strongly typed UserValue that hides the base member's type.
 */
namespace CytaRix.Devices
{
    public interface IDeviceSettingTyped<T> : IDeviceSetting
    {
        /// <summary>
        /// View of the setting to present to the user-facing HMI
        /// </summary>
        public new T UserValue { get; set; }
    }
}
