/*
 * Exposes a System.Diagnostics.Stopwatch through IStopwatch and forwards each call and property
 * unchanged; Reset stops the count and sets it to zero.
 */
using Common.Interfaces;
using System;
using System.Diagnostics;

namespace Common
{
    public class RegularStopwatch : IStopwatch
    {
        private Stopwatch Stopwatch = new Stopwatch();

        public bool IsRunning => Stopwatch.IsRunning;

        public TimeSpan Elapsed => Stopwatch.Elapsed;

        public void Start()
        {
            Stopwatch.Start();
        }

        public void Stop()
        {
            Stopwatch.Stop();
        }

        public void Reset()
        {
            Stopwatch.Reset();
        }

        public void Restart()
        {
            Stopwatch.Restart();
        }
    }
}
