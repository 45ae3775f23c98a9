/*
 * The states of the serial link to the 86000 that DeviceMgr86 moves between, the prompt profile
 * it finds, the run output formats and analog test levels it sets, and the events it raises.
 */
namespace CytaRix.Devices
{
    public enum PortMode
    {
        /// <summary>Acquired, with the mode not yet known.</summary>
        Uninitialized,
        Disconnected,
        /// <summary>Only ever assigned: the setter turns it into Disconnected.</summary>
        Reacquire,
        /// <summary>Running in an output mode with no serial output to watch.</summary>
        DisconnectedRun,
        AutobaudRun,
        AutobaudCmd,
        Command,
        Running,
        Polled,
        RMYT,
        Bootloader
    }

    public enum CommandMode
    {
        User,
        Factory
    }

    public enum RunFormat
    {
        User,
        Diagnostics
    }

    public enum AnalogTestOut
    {
        Low,
        Mid,
        High
    }

    public delegate void DeviceDataPublishEventHandler(string data);
    public delegate void AcquireStateChangedHandler();
    public delegate void StartFirmwareLoadHandler();
}
