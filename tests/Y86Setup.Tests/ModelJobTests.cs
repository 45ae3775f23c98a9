/*
 * Runs whole jobs through Y86000Model: parsing a device report, user edits that pull other
 * settings along, the commands left pending, SetModelInSync, and a config file saved and then
 * loaded back. Each test starts from the parsed report, where no setting is pending, so
 * GetChangedSettings lists only what the test changed.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CytaRix.Apps.Y86Setup.Helpers;
using CytaRix.Devices;
using Xunit;

namespace Y86Setup.Tests
{
    /// <summary>
    /// The jobs that run through Y86000Model: reading a report, editing, Apply and Run's commands
    /// and Save Config / Load Config.
    /// </summary>
    public class ModelJobTests
    {
        internal static Y86000Model ParsedSample()
        {
            var model = new Y86000Model();
            // The report is what a new DevicePort's Read returns; DeviceMgrTests and SettingTests
            // build on this model too.
            Assert.True(model.ParseDeviceReport(new DevicePort().Read()));
            return model;
        }

        private static string[] ChangedCommands(Y86000Model model)
        {
            // Each DeviceCommand is the setting's SetCmd followed by its device text, which is the
            // form the tests below compare.
            return model.GetChangedSettings().Select(s => s.DeviceCommand).ToArray();
        }

        [Fact]
        public void ReportFillsModelInSync()
        {
            var model = ParsedSample();

            Assert.Equal("v1.09", model.FirmwareVersion);
            Assert.StartsWith("YOUNG 86000", model.RptBanner);
            Assert.Equal("RS232", model.OutputMode.UserValue);
            Assert.Equal("Enabled", model.RS232Output.UserValue);
            Assert.Equal("Disabled", model.RS485Output.UserValue);
            Assert.Equal("Disabled", model.AnalogOutput.UserValue);
            Assert.Equal("ASCII", model.OutputFormat.UserValue);
            Assert.Equal("38400", model.BaudRate.UserValue);
            Assert.Equal(250, model.OutputInterval.UserValue);
            Assert.Equal(16, model.SampleCount.UserValue);
            Assert.Equal("0", model.SensorAddress.UserValue);
            Assert.Equal(0m, model.WindDirectionOffset.UserValue);
            // An offset of 0 with one decimal flattens to the five-character text 00000, so its
            // command starts SET080000.
            Assert.Equal("SET080000", model.WindDirectionOffset.DeviceCommand.Substring(0, 9));
            Assert.Empty(model.GetChangedSettings());
        }

        [Fact]
        public void EditRaisesModelChangeAndListsItsCommand()
        {
            var model = ParsedSample();
            int changes = 0;
            model.ModelChange += _ => changes++;

            model.WindSpeedUnits.UserValue = "Knots";

            Assert.True(changes > 0);
            // Only the edited setting is listed: SET04 followed by 2, the device text for Knots.
            Assert.Equal(new[] { "SET042" }, ChangedCommands(model));
        }

        [Fact]
        public void DuplexRs485DisablesAnalogOutput()
        {
            var model = ParsedSample();
            model.AnalogOutput.UserValue = "4-20 mA";
            Assert.Equal("Current,RS232", model.OutputMode.UserValue);

            // Choosing half duplex clears the analog output, and the output choices send no
            // command of their own: only OutputMode's SET01, with its new text 20, is pending.
            model.RS485Output.UserValue = "Half Duplex";

            Assert.Equal("Disabled", model.AnalogOutput.UserValue);
            Assert.Equal("RS232,RS485-HD", model.OutputMode.UserValue);
            Assert.Equal(new[] { "SET0120" }, ChangedCommands(model));

            // The duplex choice, once left, no longer counts against a new analog output.
            model.RS485Output.UserValue = "Disabled";
            model.AnalogOutput.UserValue = "0-5000 mV";
            Assert.Equal("Disabled", model.RS485Output.UserValue);
            Assert.Equal("Voltage,RS232", model.OutputMode.UserValue);
        }

        [Fact]
        public void NmeaFormatSetsItsDefaults()
        {
            var model = ParsedSample();

            // NMEA pulls in its own RS485, baud, units and interval values, each becoming a
            // pending command; both lists are compared sorted, since only the set of commands
            // matters.
            model.OutputFormat.UserValue = "NMEA";

            Assert.Equal("Output Only", model.RS485Output.UserValue);
            Assert.Equal("RS232,RS485-OO", model.OutputMode.UserValue);
            Assert.Equal("4800", model.BaudRate.UserValue);
            Assert.Equal("Knots", model.WindSpeedUnits.UserValue);
            Assert.Equal(1000, model.OutputInterval.UserValue);
            Assert.Equal(new[] { "SET0112", "SET024", "SET0348", "SET101000", "SET042" }.OrderBy(c => c),
                ChangedCommands(model).OrderBy(c => c));
        }

        [Fact]
        public void NoSerialOutputFallsBackToAscii()
        {
            var model = ParsedSample();
            // Choosing RMYT sets the baud rate to 9600 before the test removes its serial output.
            model.OutputFormat.UserValue = "RMYT";
            Assert.Equal("9600", model.BaudRate.UserValue);

            model.RS232Output.UserValue = "Disabled";

            Assert.Equal("ASCII", model.OutputFormat.UserValue);
            // No OutputMode label is left without an output, so it keeps RS232.
            Assert.Equal("RS232", model.OutputMode.UserValue);
        }

        [Fact]
        public void SampleCountRaisesOutputInterval()
        {
            var model = ParsedSample();

            model.SampleCount.UserValue = 100;

            // 100 samples need 100 × 48 / 10 + 30 = 510, so the interval is raised to 510 and
            // SET10 carries 0510.
            Assert.Equal(100 * 48 / 10 + 30, model.OutputInterval.UserValue);
            Assert.Contains("SET100510", ChangedCommands(model));

            // An interval below that minimum, 20 here, is raised back to 510.
            model.OutputInterval.UserValue = 20;
            Assert.Equal(510, model.OutputInterval.UserValue);
        }

        [Fact]
        public void ApplyCommandsClearOnceInSync()
        {
            var model = ParsedSample();
            model.SensorAddress.UserValue = "B";
            model.WindDirectionOffset.UserValue = 12.5m;

            Assert.Equal(new[] { "SET05B", "SET0800125" }.OrderBy(c => c), ChangedCommands(model).OrderBy(c => c));

            // SetModelInSync takes the current values as the device's, so nothing is left pending.
            model.SetModelInSync();
            Assert.Empty(model.GetChangedSettings());
        }

        [Fact]
        public async Task SaveConfigThenLoadConfigRestoresModel()
        {
            var model = ParsedSample();
            model.OutputFormat.UserValue = "NMEA";
            model.SensorAddress.UserValue = "C";
            model.WindDirectionOffset.UserValue = -12.5m;
            string path = Path.Combine(Path.GetTempPath(), $"86setup-{Path.GetRandomFileName()}.cfg");
            try
            {
                Assert.True(await ConfigRepository.SaveConfigAsync(model, path));
                string saved = await File.ReadAllTextAsync(path);
                // The saved file puts a space between command and value and ends each line with a
                // carriage return, and has no RS232Output entry.
                Assert.Contains("SET08 -0125\r", saved);
                Assert.DoesNotContain("RS232Output", saved);

                var loaded = new Y86000Model();
                // LoadConfigAsync's result goes through ParseDeviceReport, the same path a device
                // report takes.
                Assert.True(loaded.ParseDeviceReport(await ConfigRepository.LoadConfigAsync(path)));

                foreach (var setting in model.ModelDict.Values.Where(s => s.DeviceBound))
                    Assert.Equal(setting.DeviceCommand, loaded.ModelDict[setting.Name].DeviceCommand);
                Assert.Equal(-12.5m, loaded.WindDirectionOffset.UserValue);
                // RS485Output comes back as Output Only along with the device-bound settings, and
                // the loaded model has nothing pending.
                Assert.Equal("Output Only", loaded.RS485Output.UserValue);
                Assert.Empty(loaded.GetChangedSettings());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
