/*
 * Watches for a removable drive attached after start-up and hands it to a new GenericBroker.
 * Startup snapshots the drives already present into KnownDrives, then, outside production mode,
 * polls every half second on a long-running task for drives whose label passes a regex built from
 * server labels and which are not in that snapshot. The first hit cancels the poll, builds a
 * broker and raises Connect, so each Startup yields one broker at most.
 */
using Common.Interfaces;
using Ignition.Core.Communication.Generic;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using PrivoVik;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.ComponentModel.Composition;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.ServiceModel;

namespace Ignition.Core.Communication.Generic
{
    [Export(typeof(IDeviceDetector))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class GenericDetector : RemovableMediaDetector
    {
        public String Broker;

        private Dictionary<string, VolumeDetails> _KnownDrives;

        /// <summary>
        /// The drives that were there when the detector started, the system's own among them;
        /// only a drive attached later is taken.
        /// </summary>
        protected Dictionary<string, VolumeDetails> KnownDrives
        {
            get
            {
                // Filled on first read only; Startup forces that read so drives present at start
                // are never taken later.
                if (_KnownDrives == null)
                {
                    _KnownDrives = new Dictionary<string, VolumeDetails>();
                    foreach (var drive in Platformer.FindDeviceDrives(new Regex(".*")))
                        _KnownDrives[drive.Name] = drive;
                }
                return _KnownDrives;
            }
        }

        protected override IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, IgnitionMainViewModel rootViewModel)
        {
            var taskServices = new TaskDataServiceConsumer(Data);
            var handshaker = Di.New<IHandshaking>();
            // Blocks the polling thread for seven seconds before the broker, whose constructor
            // also blocks on server calls, is built.
            Thread.Sleep(7000); // Delay for UI to load up;
            return new GenericBroker(drives, taskServices, handshaker, rootViewModel, SettingsReader, this.UpdateI, this.Logger, Di.Any<Ignition.Core.IPlatformBroker>(), SessionToken) ;
        }

        protected override string GetDriveLabelFromServer()
        {
            // Look up the currently known valid device names
            // Then convert them into a regex expression
            // This makes sure new devices never get blocked from updating.
            var f5Labels       = GetDriveLabelsFromServer("F5");
            var lorsatixLabels = GetDriveLabelsFromServer("Lorsatix");
            var pritatiaLabels = GetDriveLabelsFromServer("PRITATIA");
            var mf6Labels      = GetDriveLabelsFromServer("MF6");
            // String.Replace is literal, so the first call removes only the exact text " ?(\d+)?$"
            // and the next two strip every parenthesis, leaving a plain alternation inside a
            // negative lookahead. The pattern matches a label containing none of the server labels
            // and no case variant of "Windows": with labels ABC and DEF, a volume named MY ABC is
            // rejected and one named GHI passes.
            return "^(?!.*(" + (mf6Labels+"|"+f5Labels+"|"+lorsatixLabels+"|"+pritatiaLabels+"|[Ww][Ii][Nn][Dd][Oo][Ww][Ss]").Replace(@" ?(\d+)?$", "").Replace("(", "").Replace(")", "") + ")).*$";
        }

        public override void Startup(IgnitionMainViewModel rootViewModel)
        {
            RootViewModel = rootViewModel;
            _ = KnownDrives;
            PollDriveCancellationTokenSource = new CancellationTokenSource();
            var PollDriveCancellationToken = PollDriveCancellationTokenSource.Token;


            Task.Factory.StartNew(() =>
            {
                // In production mode the task ends at once and no drive is ever detected.
                if (!IgnitionSettings.IsProductionMode)
                {
                    var regex = new Regex(GetDriveLabelFromServer());
                    bool keepPolling = true;

                    IDeviceBroker broker = null;

                    while (keepPolling)
                    {
                        Thread.Sleep(500);
                        if (PollDriveCancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // The filter is deferred, so the broker's PotentialDrives re-applies the
                        // KnownDrives check each time it is enumerated.
                        var drives = Platformer.FindDeviceDrives(regex).Where(x => !KnownDrives.ContainsKey(x.Name));
                        if (drives != null && drives.Any() && broker == null)
                        {
                            // Cancelling first makes the loop break at its next check, and the
                            // null broker test also keeps a second broker from being built.
                            PollDriveCancellationTokenSource.Cancel();
                            broker = NewBroker(drives, rootViewModel);
                            RaiseConnect(broker);
                        }
                    }
                }
            }, PollDriveCancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}
