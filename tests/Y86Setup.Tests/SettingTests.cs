using System.Linq;
using CytaRix.Devices;
using Xunit;

namespace Y86Setup.Tests
{
    /// <summary>
    /// How the setting classes keep the user's value, the device text and DeviceInSync together.
    /// </summary>
    public class SettingTests
    {
        [Fact]
        public void RepeatedUserValueKeepsEditPending()
        {
            var model = ModelJobTests.ParsedSample();

            for (int i = 0; i < 2; i++)
            {
                model.SensorAddress.UserValue = "A";
                model.OutputInterval.UserValue = 300;
                model.WindDirectionOffset.UserValue = 10m;
                model.WindSpeedUnits.UserValue = "MPH";
            }

            Assert.Equal(new[] { "SET05A", "SET100300", "SET0800100", "SET041" }.OrderBy(c => c),
                model.GetChangedSettings().Select(s => s.DeviceCommand).OrderBy(c => c));
        }

        [Fact]
        public void UserAndDeviceTextShareOneForm()
        {
            var model = ModelJobTests.ParsedSample();

            // The device's padded "0250" and "00" are the values the user enters again.
            model.OutputInterval.UserValue = 250;
            model.DampingFactor.UserValue = 0;
            Assert.Empty(model.GetChangedSettings());

            var offset = model.WindDirectionOffset;
            offset.UserValue = -12.5m;
            Assert.Equal("-0125", offset.DeviceValue);

            offset.DeviceValue = "-0125";
            Assert.Equal("-0125", offset.DeviceValue);
            Assert.Equal("SET08-0125", offset.DeviceCommand);
            Assert.Equal(-12.5m, offset.UserValue);
            Assert.True(offset.DeviceInSync);

            // A value past the limit is clamped to 360.0 in the same form.
            offset.DeviceValue = "04000";
            Assert.Equal("03600", offset.DeviceValue);
            Assert.Equal(360m, offset.UserValue);
        }

        [Fact]
        public void DeviceTextOutsideItsRulesIsRefusedOrClamped()
        {
            var model = ModelJobTests.ParsedSample();

            model.SensorAddress.DeviceValue = "AB";
            Assert.Equal("0", model.SensorAddress.UserValue);

            model.SampleCount.DeviceValue = "xyz";
            Assert.Equal(1, model.SampleCount.UserValue);
            Assert.Equal("SET12001", model.SampleCount.DeviceCommand);

            model.WindSpeedThreshold.UserValue = 5000;
            Assert.Equal("SET06999", model.WindSpeedThreshold.DeviceCommand);
        }
    }
}
