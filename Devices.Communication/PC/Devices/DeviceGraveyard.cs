/*
 * Holds removed protocol instances for a grace period, so a device that reappears with the same
 * serial number can be reattached to its old protocol. Track stamps each removal with stopwatch
 * milliseconds. Resurrect hands a matching instance to the reattach callback with a fresh
 * container, and Tick disposes entries older than the timeout. All list access is serialized on
 * one lock.
 */
using Common.Interfaces;
using Devices.Common.Devices;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Protocol.Interpreters;
using Devices.Common.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Devices.Communication.PC.Devices
{
    internal class DeviceGraveyard : IDisposable
    {
        /// <summary>
        /// A removed protocol and the stopwatch milliseconds at which it was tracked.
        /// </summary>
        internal class GhostInstance
        {
            public IProtocol Device;
            public long Timestamp;
        }

        private List<GhostInstance> GhostInstances;
        private Stopwatch Watch;
        private long TimeToDieMs;
        private readonly object Lockster;

        private Action<IProtocol, DeviceContainer> Reattacher;
        private ILog Log;

        public DeviceGraveyard(long TimeToDie, Action<IProtocol, DeviceContainer> reattachCallback, ILog log)
        {
            Log = log;
            Reattacher = reattachCallback;
            Lockster = new object();
            GhostInstances = new List<GhostInstance>();
            Watch = new Stopwatch();
            Watch.Start();
            // The timeout is given in seconds; for example 5 becomes 5000 ms.
            TimeToDieMs = TimeToDie * 1000;
        }

        public void Track(IProtocol RemovedInstance)
        {
            lock (Lockster)
            {
                GhostInstances.Add(new GhostInstance { Device = RemovedInstance, Timestamp = Watch.ElapsedMilliseconds });
            }
        }

        public IProtocol Resurrect(Stream deviceStream, IDeviceObserver deviceObserver, IDeviceConfigurator deviceConfigurator)
        {
            lock (Lockster)
            {
                // Entries with a null device are dropped as they are met. The index is stepped
                // back after each removal so the next entry is not skipped.
                for (int i = 0; i < GhostInstances.Count; i++)
                {
                    GhostInstance instance = GhostInstances[i];
                    if (instance.Device == null)
                    {
                        GhostInstances.RemoveAt(i);
                        i--;
                        continue;
                    }

                    // Matches on serial number only. The first match is removed, reattached and
                    // returned, and null is returned when none matches.
                    if (instance.Device.DeviceDetails.SerialNumber == deviceObserver.Details.SerialNumber)
                    {
                        // someone instantiated a new device interface while we still have a ghost; re-associate it with the new interface
                        GhostInstances.RemoveAt(i);
                        Reattacher(instance.Device, new DeviceContainer(deviceStream, deviceObserver, deviceConfigurator));
                        return instance.Device;
                    }
                }

                return null;
            }
        }

        public void Tick()
        {
            lock (Lockster)
            {
                for (int i = 0; i < GhostInstances.Count; i++)
                {
                    GhostInstance instance = GhostInstances[i];
                    // Example: an entry tracked at 1000 ms with a 5000 ms timeout is disposed by
                    // the first Tick at or after 6000 ms.
                    if (Watch.ElapsedMilliseconds - instance.Timestamp >= TimeToDieMs)
                    {
                        GhostInstances.RemoveAt(i);
                        instance.Device.Dispose();
                        i--;
                        continue;
                    }
                }
            }
        }

        public bool Contains(IProtocol proto)
        {
            lock (Lockster)
            {
                // Compares by reference against each tracked device.
                return GhostInstances.Any(d => d.Device == proto);
            }
        }

        public void Dispose()
        {
            lock (Lockster)
            {
                // Disposes every remaining tracked device, skipping null entries and null devices.
                GhostInstances.ForEach(d => 
                {
                    if(d != null && d.Device != null)
                    {
                        d.Device.Dispose();
                    }
                });
            }
        }
    }
}
