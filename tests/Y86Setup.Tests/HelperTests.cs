/*
 * Checks the static FlightRecorder's report file and in-memory BlackBox, the enum name helpers,
 * and SerialPortHelper's port check against the ports the machine lists.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using CytaRix.Apps.Y86Setup;
using CytaRix.Apps.Y86Setup.Helpers;
using CytaRix.Devices;
using Xunit;

namespace Y86Setup.Tests
{
    public class HelperTests
    {
        [Fact]
        public async Task FlightRecorderRecordsOnlyWhileOpen()
        {
            string folder = Path.Combine(Path.GetTempPath(), "86setup-" + Path.GetRandomFileName());
            string report = Path.Combine(folder, "Logs", "Run.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(report)!);
            File.WriteAllText(report, "old run\n");
            try
            {
                // FlightRecorder is static, so this needs no earlier test in the run to have left
                // it open; a milestone added while it is closed does not reach BlackBox.
                Assert.False(FlightRecorder.IsOpen);
                await FlightRecorder.AddMilestone("before open");
                Assert.DoesNotContain("before open", FlightRecorder.BlackBox.ToString());

                // Opening without append empties the existing Logs/Run.txt under the folder.
                await FlightRecorder.OpenReport(folder, "Run", false);
                Assert.Equal("", File.ReadAllText(report));

                // Forty milestones added at once must give forty distinct whole lines, each a
                // millisecond timestamp then the text, and BlackBox must hold the same lines in
                // the same order.
                await Task.WhenAll(Enumerable.Range(0, 40)
                    .Select(i => Task.Run(() => FlightRecorder.AddMilestone($"milestone {i}"))));

                string[] lines = File.ReadAllLines(report);
                Assert.Equal(40, lines.Distinct().Count());
                Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} milestone \d+$", l));
                Assert.Equal(lines, FlightRecorder.BlackBox.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

                // Reopening with append keeps the 40 lines and adds one, but BlackBox starts over
                // with only the new milestone.
                await FlightRecorder.OpenReport(folder, "Run", true);
                await FlightRecorder.AddMilestone("appended");
                Assert.Equal(41, File.ReadAllLines(report).Length);
                Assert.Single(FlightRecorder.BlackBox.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void EnumHelpersReturnValueNames()
        {
            Assert.Equal(new[] { "User", "Diagnostics" }, RunFormat.User.GetDescriptions());
            Assert.Equal(new[] { "Low", "Mid", "High" }, typeof(AnalogTestOut).EnumDescriptions());
            // A type that is not an enum throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => typeof(string).EnumDescriptions());
        }

        [Fact]
        public void OnlyPresentPortIsKept()
        {
            Assert.Equal("--", SerialPortHelper.ValidatePort("COM-not-present"));
            // Each name the system lists is returned as given; with no ports listed the loop
            // checks nothing.
            foreach (var name in SerialPort.GetPortNames())
                Assert.Equal(name, SerialPortHelper.ValidatePort(name));
        }
    }
}
