/*
 * Mirrors a stopwatch: start, stop, reset, restart and read elapsed time.
 */
using System;

namespace Common.Interfaces
{
    public interface IStopwatch
    {
        bool IsRunning { get; }
        TimeSpan Elapsed { get; }
        void Start();
        void Stop();
        void Reset();
        void Restart();
    }
}
