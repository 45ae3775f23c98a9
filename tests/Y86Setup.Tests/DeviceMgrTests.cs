/*
 * Checks DeviceMgr86's PortMode changes, acquisition state, baud handling and run-mode check on a
 * manager whose port is named but never opened, so each change shows without any device traffic.
 */
using System.IO;
using CytaRix.Devices;
using Xunit;

namespace Y86Setup.Tests
{
    /// <summary>
    /// DeviceMgr86's mode and baud rules, on a port that is never opened.
    /// </summary>
    public class DeviceMgrTests
    {
        private static DeviceMgr86 UnopenedManager(Y86000Model model)
        {
            var mgr = new DeviceMgr86(model);
            mgr.SetDevicePort("COM9");
            return mgr;
        }

        [Fact]
        public void DisconnectedReturnsToStartBaudAndDropsAcquisition()
        {
            var model = ModelJobTests.ParsedSample();
            var mgr = UnopenedManager(model);
            int events = 0;
            mgr.AcquireStateEvent += () => events++;

            mgr.DeviceBaud = 9600;
            Assert.Equal(9600, mgr.DevicePort.BaudRate);

            // Asking for Command on a manager not yet acquired acquires it but leaves the mode
            // Uninitialized.
            mgr.PortMode = PortMode.Command;
            Assert.True(mgr.DeviceAcquired);
            Assert.Equal(PortMode.Uninitialized, mgr.PortMode);

            // Disconnected drops acquisition, sets DeviceBaud to 0, puts the port back at 38400
            // and empties RptContent; the acquire and the drop together raise AcquireStateEvent
            // twice.
            mgr.PortMode = PortMode.Disconnected;
            Assert.False(mgr.DeviceAcquired);
            Assert.Equal(0, mgr.DeviceBaud);
            Assert.Equal(38400, mgr.DevicePort.BaudRate);
            Assert.Equal("", model.RptContent);
            Assert.Equal(2, events);

            mgr.DeviceBaud = 19200;
            // Setting DeviceBaud to 0 also returns the port to 38400 after the 19200 before it.
            mgr.DeviceBaud = 0;
            Assert.Equal(38400, mgr.DevicePort.BaudRate);
        }

        [Fact]
        public void AcquisitionForFirmwareIsBootloader()
        {
            var mgr = UnopenedManager(new Y86000Model());
            mgr.AcquireBootloader = true;

            // With AcquireBootloader set, asking for Running ends acquired in Bootloader instead.
            mgr.PortMode = PortMode.Running;

            Assert.True(mgr.DeviceAcquired);
            Assert.Equal(PortMode.Bootloader, mgr.PortMode);
        }

        [Fact]
        public void RunModeWithoutSerialOutputIsDisconnected()
        {
            var model = ModelJobTests.ParsedSample();
            var mgr = UnopenedManager(model);
            Assert.False(mgr.IsConfiguredRunModeDisconnected());

            model.AnalogOutput.UserValue = "4-20 mA";
            model.RS232Output.UserValue = "Disabled";
            // A 4-20 mA analog output with RS232 disabled gives OutputMode the device text 03, a
            // run mode with no serial output to watch.
            Assert.Equal("03", model.OutputMode.DeviceValue);
            Assert.True(mgr.IsConfiguredRunModeDisconnected());
        }

        [Fact]
        public void PortThatCannotOpenIsUnassigned()
        {
            var mgr = UnopenedManager(new Y86000Model());

            // The random folder does not exist, so the port cannot open and its name falls back to
            // --.
            mgr.Start(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "ttyNone"));

            Assert.Equal("--", mgr.DevicePort.PortName);
            Assert.False(mgr.DevicePort.IsOpen);
        }
    }
}
