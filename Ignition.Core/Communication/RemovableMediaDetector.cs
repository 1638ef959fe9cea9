/*
 * Polls for removable drives whose label matches a pattern built from the server's label list,
 * tracks which drives are connected, and raises Connect with a new device broker when a drive
 * appears. Startup launches a long-running task that loops until Shutdown cancels it. Each pass
 * scans the drives, counts misses for known drives and drops a drive after repeated absence,
 * sleeps, then handles newly seen drives. If the last broker expects its device to come back, a
 * new drive resumes that broker instead of creating another. Subclasses supply the label pattern
 * and the broker.
 */
using Common;
using Common.Interfaces;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ignition.Core.Communication
{
    public abstract class RemovableMediaDetector : IDeviceDetector
    {
        protected IgnitionMainViewModel RootViewModel;

        [Import]
        protected IDI Di { get; set; }
        [Import]
        protected ILog Logger { get; set; }
        [Import]
        protected IDataServiceClient Data { get; set; }
        [Import]
        protected IApplicationSettingsReader SettingsReader { get; set; }
        [Import]
        protected IUpdate UpdateI { get; set; }
        [Import]
        protected IPlatformBroker Platformer { get; set; }
        [Import]
        protected ISessionToken SessionToken { get; set; }

        protected CancellationTokenSource PollDriveCancellationTokenSource
        { get; set; }

        /// <summary>
        /// Drives seen as present, keyed by drive name. A drive stays here through short absences
        /// until its miss count runs out.
        /// </summary>
        protected Dictionary<string, VolumeDetails> ConnectedDrives = new Dictionary<string, VolumeDetails>();

        /// <summary>
        /// Per-drive count of further consecutive scans in which a known drive has been missing.
        /// The entry is created at 0 on the first miss.
        /// </summary>
        protected Dictionary<string, int> DisconnectedDevices = new Dictionary<string, int>();

        [ImportingConstructor]
        public RemovableMediaDetector()
        {
        }

        public virtual void Startup(IgnitionMainViewModel rootViewModel)
        {
            RootViewModel = rootViewModel;

            int delay = 500;

            PollDriveCancellationTokenSource = new CancellationTokenSource();
            var PollDriveCancellationToken = PollDriveCancellationTokenSource.Token;
            // Holds the most recent broker across loop passes so a reconnecting device can resume
            // it.
            IDeviceBroker broker = null;

            Task.Factory.StartNew(() =>
                {
                    //the label of the device drive we're interested in
                    var DiskNameRE_Str = GetDriveLabelFromServer();

                    // The pattern is fetched and compiled once per Startup, so label changes on
                    // the server take effect only on the next Startup.
                    var DiskNameRE = new Regex(DiskNameRE_Str);

                    while (true)
                    {
                        // Cancellation is checked only here, so after Shutdown the loop can still
                        // finish the current pass, including its sleep.
                        if (PollDriveCancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        var allDrives = Platformer.FindDeviceDrives(DiskNameRE);

                        // A drive missing from a scan gets count 0. On the next miss the count
                        // goes to 1, and on the third consecutive miss the drive is removed from
                        // both dictionaries, so it must be absent for three scans before it counts
                        // as gone.
                        ConnectedDrives.Keys
                            .Where(k => allDrives.FirstOrDefault(d => d.Name == k) == null)
                            .ToList()
                            .ForEach(d =>
                            {
                                if (DisconnectedDevices.ContainsKey(d))
                                {
                                    if (DisconnectedDevices[d] >= 1)
                                    {
                                        ConnectedDrives.Remove(d);
                                        DisconnectedDevices.Remove(d);
                                        Logger.Diag("Common.Program", "Device {0} is no longer present", d);
                                    }
                                    else
                                    {
                                        DisconnectedDevices[d]++;
                                    }
                                }
                                else
                                {
                                    DisconnectedDevices.Add(d, 0);
                                }
                            });

                        Thread.Sleep(delay);

                        // Only names not already in ConnectedDrives are new, so a drive still
                        // inside its grace period is not reported again.
                        foreach (var device in allDrives.Where(d => !(ConnectedDrives.ContainsKey(d.Name))))
                        {
                            Logger.Diag("Common.Program", "Device connected event for " + device.Name);

                            try
                            {
                                // Add throws if one scan lists two drives with the same name, and
                                // the catch shows that as a session error.
                                ConnectedDrives.Add(device.Name, device);
                                if(broker != null && broker.IsExpectedToReconnect)
                                {
                                    Logger.Diag("Common.Program", "Resuming for device " + device.Name);
                                    // The continuation runs only when Resume faults, and it
                                    // reports the inner exception of the failed task.
                                    broker.Resume().ContinueWith(t =>
                                    {
                                        Logger.Diag("Common.Program", "Error on resuming for device " + device.Name);
                                        RootViewModel.DisplayErrorFromUnstartedSession(t.Exception.InnerException, "An error occurred with this update session");
                                    }, TaskContinuationOptions.OnlyOnFaulted);
                                }
                                else
                                {
                                    broker = NewBroker(new[] { device }, rootViewModel);
                                    RaiseConnect(broker);
                                }
                            }
                            catch (Exception ex)
                            {
                                RootViewModel.DisplayErrorFromUnstartedSession(ex, "An error occurred with this update session");
                            }
                        }

                        // A known drive that shows up again clears its miss count, so the
                        // three-miss limit restarts from zero.
                        allDrives.Where(d => ConnectedDrives.ContainsKey(d.Name) && DisconnectedDevices.ContainsKey(d.Name)).ToList().ForEach(d => DisconnectedDevices.Remove(d.Name));
                    }
                },
                PollDriveCancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public virtual void Shutdown()
        {
            // Null-conditional, so Shutdown before Startup does nothing.
            PollDriveCancellationTokenSource?.Cancel();
        }

        protected void RaiseConnect(IDeviceBroker device)
        {
            Connect?.Invoke(device);
        }

        public event DeviceDetectionDelegate Connect;
        public event DeviceDetectionDelegate Disconnect;
        public event DeviceDetectionDelegate Reconnect;

        /// <summary>
        /// Asks the data service for the labels for the given action and picks those meant for the
        /// current mode. It disables autoplay for devices matching a regex built from those labels
        /// and then returns that regex.
        /// </summary>
        protected string GetDriveLabelsFromServer(string forWhat)
        {
            var q = new
            {
                action = forWhat
            };

            var jResult = Data.Query("asdf", JsonConvert.SerializeObject(q));
            // The reply must be a JSON object with a Results member that maps each label to an
            // array of flag strings or null. Serializing and deserializing again converts it to
            // that shape.
            var results = JsonConvert.DeserializeObject<IDictionary<string, JToken>>(jResult)["Results"];
            var resultsJson = JsonConvert.SerializeObject(results);
            var labelFlags = JsonConvert.DeserializeObject<IDictionary<string, string[]>>(resultsJson);

            // In production mode a label is kept only if its flags include "Production". Otherwise
            // only labels with no flags, null flags or an empty-string flag are kept.
            var wantedLabels = (labelFlags.Select(lbl => new { lbl = lbl, prod = IgnitionSettings.IsProductionMode })
                .Select(a => new { a.lbl, a.prod, flags = a.lbl.Value ?? new string[0] })
                .Where(a => (a.prod && a.flags.Contains("Production")) || !a.prod && (!a.flags.Any() || a.flags.Contains(""))))
                .Select(a => a.lbl.Key);

            var alternatives = string.Join("|", wantedLabels);
            // Labels Alpha and Beta give (Alpha|Beta) ?(\d+)?$, which matches a label ending in
            // Alpha or Beta with an optional space and number, such as "Beta 2". With no labels,
            // ^$ matches only an empty label.
            var pattern = string.IsNullOrWhiteSpace(alternatives) ? "^$" : $@"({alternatives}) ?(\d+)?$";

            //disable autoplay for any matching device
            Platformer.DisableAutoplay(pattern);

            return pattern;
        }

        protected abstract string GetDriveLabelFromServer();

        protected abstract IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, IgnitionMainViewModel rootViewModel);
    }
}
