/*
 * A single shared stopwatch for timing stretches of work: start it, stop it, then read the elapsed
 * time, with IsActive showing whether it runs.
 */
using System;
using System.Diagnostics;

namespace CytaRix.Apps.Y86Setup.Helpers
{
    internal static class DiagTimer
    {
        private static Stopwatch perfTimer = new Stopwatch();
        public static int EventCnt { get; set; } = 0;
        public static bool IsActive { get; private set; } = false;
        

        /// <summary>
        /// Without reset, a new start adds to the time already measured.
        /// </summary>
        public static void StartStopwatch(bool reset)
        {
            if (reset)
                perfTimer.Reset();

            perfTimer.Start();
            IsActive = true;
        }
        public static void StopStopwatch()
        {
            perfTimer.Stop();
            IsActive = false;
        }

        public static TimeSpan GetElapsed()
        {
            return perfTimer.Elapsed;
        }
    }
}
