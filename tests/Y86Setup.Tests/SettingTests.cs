/*
 * Checks the rules each setting keeps between UserValue, DeviceValue and DeviceInSync: repeated
 * edits, padding and decimal flattening, culture, start values, and device text that is malformed
 * or out of range.
 */
using System.Globalization;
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

            // Running the edits twice shows that a second identical assignment leaves the setting
            // pending instead of counting as matched.
            for (int i = 0; i < 2; i++)
            {
                model.SensorAddress.UserValue = "A";
                model.OutputInterval.UserValue = 300;
                model.WindDirectionOffset.UserValue = 10m;
                model.WindSpeedUnits.UserValue = "MPH";
            }

            // The offset of 10 flattens to 00100; the other settings take the texts A, 0300 and 1.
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

            // Assigning the device text marks the setting in sync, and DeviceCommand joins SetCmd
            // and the text with no space.
            offset.DeviceValue = "-0125";
            Assert.Equal("-0125", offset.DeviceValue);
            Assert.Equal("SET08-0125", offset.DeviceCommand);
            Assert.Equal(-12.5m, offset.UserValue);
            Assert.True(offset.DeviceInSync);

            // A value past the limit is clamped to 360.0 in the same form.
            offset.DeviceValue = "04000";
            Assert.Equal("03600", offset.DeviceValue);
            Assert.Equal(360m, offset.UserValue);

            // A culture with a decimal comma gives the same device text.
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            // CurrentCulture is set per thread, so the finally block restores it and later tests
            // on this thread keep their culture.
            CultureInfo.CurrentCulture = comma;
            try
            {
                offset.UserValue = 12.5m;
                Assert.Equal("SET0800125", offset.DeviceCommand);
                offset.DeviceValue = "00250";
                // Device text 00250 with one decimal reads back as 25.0 under the comma culture
                // too.
                Assert.Equal(25m, offset.UserValue);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Before any device read, the start values stand in both forms.
            var fresh = new Y86000Model();
            // A new model's offset starts at -360 with the text -3600, and its interval at 1 with
            // the text 0001.
            Assert.Equal(-360m, fresh.WindDirectionOffset.UserValue);
            Assert.Equal("SET08-3600", fresh.WindDirectionOffset.DeviceCommand);
            Assert.Equal(1, fresh.OutputInterval.UserValue);
            Assert.Equal("SET100001", fresh.OutputInterval.DeviceCommand);
        }

        [Fact]
        public void DeviceTextOutsideItsRulesIsRefusedOrClamped()
        {
            var model = ModelJobTests.ParsedSample();

            // Two characters do not fit the address, so the parsed 0 stays.
            model.SensorAddress.DeviceValue = "AB";
            Assert.Equal("0", model.SensorAddress.UserValue);

            // Text that cannot be parsed gives a sample count of 1, written back as 001.
            model.SampleCount.DeviceValue = "xyz";
            Assert.Equal(1, model.SampleCount.UserValue);
            Assert.Equal("SET12001", model.SampleCount.DeviceCommand);

            model.WindSpeedThreshold.UserValue = 5000;
            // A threshold of 5000 is clamped to 999.
            Assert.Equal("SET06999", model.WindSpeedThreshold.DeviceCommand);
        }
    }
}
