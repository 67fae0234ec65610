using System;
using System.Diagnostics;
using System.Threading;

namespace LANNERIO
{
    public static class Delays
    {
        /// <summary>
        /// Waits the given time more accurately than Thread.Sleep alone: sleeps for the bulk and spins the last millisecond.
        /// </summary>
        public static void accurateSleep(int milliseconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            if (milliseconds > 1)
            {
                Thread.Sleep(milliseconds - 1);
            }
            while (stopwatch.ElapsedMilliseconds < milliseconds)
            {
                Thread.SpinWait(100);
            }
        }
    }
}
