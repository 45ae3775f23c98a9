/*
 * Records time-stamped milestones of a run: BlackBox keeps them in memory, where App's crash
 * handler adds its exception section, and each is also appended to the report file in the Logs
 * folder. Nothing is recorded until OpenReport runs. Calls from any thread are taken one at a
 * time, so lines stay whole and in order.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CytaRix.Apps.Y86Setup.Helpers
{
    internal static class FlightRecorder
    {
        private static readonly SemaphoreSlim recorderLock = new SemaphoreSlim(1, 1);
        private static string reportFile;

        public static bool IsOpen { get; private set; } = false;
        public static StringBuilder BlackBox { get; private set; } = new StringBuilder();

        /// <summary>
        /// Starts a fresh BlackBox and writes to folder\Logs\reportName.txt, emptied unless append.
        /// </summary>
        public static async Task OpenReport(string folder, string reportName, bool append)
        {
            await recorderLock.WaitAsync();
            try
            {
                var logDir = Directory.CreateDirectory(Path.Combine(folder, "Logs"));
                reportFile = Path.Combine(logDir.FullName, reportName + ".txt");
                BlackBox = new StringBuilder();
                if (!append)
                    await File.WriteAllTextAsync(reportFile, "");
                IsOpen = true;
            }
            finally
            {
                recorderLock.Release();
            }
        }

        public static async Task AddMilestone(string text)
        {
            if (!IsOpen)
                return;

            await recorderLock.WaitAsync();
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}";
                BlackBox.AppendLine(line);
                await File.AppendAllTextAsync(reportFile, line + Environment.NewLine);
            }
            finally
            {
                recorderLock.Release();
            }
        }
    }
}
