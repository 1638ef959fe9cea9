/*
 * Measures how long code takes, either for a single action through For or for named sections
 * started and stopped by separate calls. The section stopwatches live in a static dictionary
 * shared by all callers. StopSection returns the elapsed seconds and forgets the name; checking or
 * stopping a name that was never started gives 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Common
{
    public static class LogExecutionTime
    {
        static Dictionary<string, Stopwatch> NamedTimers = new Dictionary<string, Stopwatch>();

        public static TimeSpan For(Action a)
        {
            var s = Stopwatch.StartNew();
            a();
            return s.Elapsed;
        }

        public static void StartSection(string name)
        {
            Stopwatch timer = null;

            if (NamedTimers.TryGetValue(name, out timer))
            {
                // Starting a name that is still running restarts its count from zero instead of
                // adding a second timer.
                timer.Restart();
                return;
            }

            NamedTimers.Add(name, Stopwatch.StartNew());
        }

        public static double StopSection(string name)
        {
            Stopwatch timer = null;
            double elapsedSeconds = 0;

            if(NamedTimers.TryGetValue(name, out timer))
            {
                elapsedSeconds = timer.Elapsed.TotalSeconds;
                timer.Stop();
                NamedTimers.Remove(name);
            }

            return elapsedSeconds;
        }

        public static double CheckSectionTime(string name)
        {
            Stopwatch timer = null;
            double elapsedSeconds = 0;

            if (NamedTimers.TryGetValue(name, out timer))
            {
                elapsedSeconds = timer.Elapsed.TotalSeconds;
            }

            return elapsedSeconds;
        }
    }
}
