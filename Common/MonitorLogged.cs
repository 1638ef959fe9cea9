/*
 * Wraps Monitor.Enter and Monitor.Exit with debug logging and tags each call with the managed
 * thread id joined to the calling method's name, for example "7Save" for thread 7 in Save. Enter
 * records that tag in a static set. Exit looks the tag up to report either a normal return or an
 * "OFFENDER" release from a different thread or method.
 */
using Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Common
{
    public static class MonitorLogged
    {
        private static HashSet<String> lockGetters = new HashSet<String>();
        public static void Enter(object obj, ILog log)
        {
            var st = new StackTrace();
            var threadAndMethodId = Thread.CurrentThread.ManagedThreadId.ToString() + st.GetFrame(1).GetMethod().Name;

            log.Debug(String.Format("{0} got the lock.", threadAndMethodId));
            lock (lockGetters)
            {
                lockGetters.Add(threadAndMethodId);
            }

            Monitor.Enter(obj);
        }

        public static void Exit(object obj, ILog log)
        {
            var st = new StackTrace();
            var threadAndMethodId = Thread.CurrentThread.ManagedThreadId.ToString() + st.GetFrame(1).GetMethod().Name;

            lock (lockGetters)
            {
                if (lockGetters.Contains(threadAndMethodId))
                {
                    log.Debug(String.Format("{0} returned the lock.", threadAndMethodId));
                    lockGetters.Remove(threadAndMethodId);
                } else
                {
                    log.Debug(String.Format("OFFENDER: {0} returned a lock that didn't belong to it.", threadAndMethodId));
                }
            }

            // Monitor.Exit is called only when this thread holds the lock, so an unmatched Exit
            // does not throw.
            if (Monitor.IsEntered(obj))
            {
                Monitor.Exit(obj);
            }
        }
    }
}
