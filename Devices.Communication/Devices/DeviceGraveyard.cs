/*
 * Keeps removed protocol instances along with the stopwatch time of their removal, so that a
 * device reporting the same serial number can take back its old instance through Resurrect. Tick
 * has to be called periodically, because it is the only thing that disposes entries older than the
 * grace period. All list access shares one lock, so callers on different threads see a consistent
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Devices.Common.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Interfaces.Devices;
using Common.Interfaces;

namespace Devices.Communication.Devices
{
    public class DeviceGraveyard : IDisposable
    {
        List<GhostInstance> GhostInstances;

        Stopwatch Watch;
        long TimeToDieMs;

        readonly object Lockster;
        Action<IProtocol, DeviceContainer> Reattacher;
        ILog Log;

        public DeviceGraveyard(long TimeToDie, Action<IProtocol, DeviceContainer> reattachCallback, ILog log)
        {
            Log = log;
            this.Reattacher = reattachCallback;
            this.Lockster = new Object();
            this.GhostInstances = new List<GhostInstance>();
            this.Watch = new Stopwatch();
            this.Watch.Start();
            // TimeToDie is given in seconds, so 30 becomes 30000 ms, which Tick compares against
            // the stopwatch's elapsed milliseconds.
            this.TimeToDieMs = (TimeToDie * 1000);
        }

        public void Track(IProtocol RemovedInstance)
        {
            lock (this.Lockster)
            {
                // Timestamp is relative to this graveyard's own stopwatch rather than wall-clock
                // time, so it only has meaning when compared against Watch.
                this.GhostInstances.Add(new GhostInstance()
                {
                    Device = RemovedInstance,
                    Timestamp = this.Watch.ElapsedMilliseconds
                });
            }
        }

        public IProtocol Resurrect(Stream deviceStream, IDeviceObserver deviceObserver, IDeviceConfigurator deviceConfigurator)
        {
            lock (this.Lockster)
            {
                for (var i = 0; i < GhostInstances.Count; i++)
                {
                    var t = GhostInstances[i];

                    // The earliest tracked entry with a matching serial wins, and later duplicates
                    // stay until they expire.
                    if (t.Device.DeviceDetails.SerialNumber == deviceObserver.Details.SerialNumber)
                    {
                        GhostInstances.RemoveAt(i);
                        // The callback runs while the lock is held, so other graveyard calls block
                        // until it returns.
                        Reattacher.Invoke(t.Device, new DeviceContainer(deviceStream, deviceObserver, deviceConfigurator));
                        return t.Device;
                    }
                }
                return null;
            }
        }

        public void Tick()
        {
            lock (this.Lockster)
            {
                var i = 0;

                // Removing an entry doesn't advance i, because the next entry shifts into slot i.
                // For example, with ghosts aged 40 s and 5 s and a 30 s limit, the first is
                // disposed and the 5 s one is then checked at index 0.
                while (i < GhostInstances.Count)
                {
                    var t = GhostInstances[i];

                    if (Watch.ElapsedMilliseconds - t.Timestamp >= TimeToDieMs)
                    {
                        GhostInstances.RemoveAt(i);
                        t.Device.Dispose();
                        continue;
                    }

                    i++;
                }
            }
        }

        public bool Contains(IProtocol proto)
        {
            lock (this.Lockster)
            {
                // Matches by reference, not by serial number.
                return GhostInstances.Any(d => d.Device == proto);
            }
        }

        public void Dispose()
        {
            lock (this.Lockster)
            {
                GhostInstances.ForEach(d => d.Device.Dispose());
            }
        }

        internal class GhostInstance
        {
            public IProtocol Device;
            public long Timestamp;
        }
    }
}
