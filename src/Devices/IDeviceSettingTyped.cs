/*
 * Gives IDeviceSetting a strongly typed UserValue.
 */
namespace CytaRix.Devices
{
    public interface IDeviceSettingTyped<T> : IDeviceSetting
    {
        /// <summary>
        /// View of the setting to present to the user-facing HMI
        /// </summary>
        public T UserValue { get; set; }
    }
}
