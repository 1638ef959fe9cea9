using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Ignition.Core.Interfaces;
using Newtonsoft.Json;
using PrivoVik;

namespace Ignition.Core.Communication.Lorsatix
{
    /// <summary>
    /// Polls removable media drives on the system to detect Lorsatix devices for updates.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared), Export(typeof(IDeviceDetector)), Export(typeof(LorsatixDetector))]
    public class LorsatixDetector: RemovableMediaDetector, IDeviceDetector
    {
        protected static readonly TimeSpan DEVICE_CONNECTED_DELAY = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Currently connected Lorsatix devices, and whether their broker can start
        /// </summary>
        Dictionary<string, VolumeDevice> Devices;

        private int iter;

        public bool HasSeenCandidateDevice { get; private set; }

        /// <summary>
        /// Overrides the base class method. Was not throwing an exception if this user interface thread returned early.
        /// </summary>
        /// <remarks>Kicks off an indefinitely running poll of potential sources of Lorsatix update capacity</remarks>
        /// <param name="rootViewModel">Root of application data.</param>
        public override void Startup(Ignition.Core.ViewModels.IgnitionMainViewModel rootViewModel)
        {
            this.RootViewModel = rootViewModel;

            int delay = 500;
            this.PollDriveCancellationTokenSource = new CancellationTokenSource();
            var PollDriveCancellationToken = this.PollDriveCancellationTokenSource.Token; // Must copy to this thread to avoid deadlock

            // N.B. This is kicked off asynchronously, unawaited, unchecked by the root of this program
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Regex pattern = new Regex(this.GetDriveLabelFromServer());
                    this.Devices = new Dictionary<string, VolumeDevice>();

                    while (true)
                    {
                        iter++;
                        if (PollDriveCancellationToken.IsCancellationRequested)
                        {
                            break; // Exit this method when cancellation is requested (e.g. main shuts down for some other reason)
                        }

                        var latest = this.RemapWithSerials(Platformer.FindDeviceDrives(pattern));
                        if (!HasSeenCandidateDevice)
                        {
                            HasSeenCandidateDevice = latest.Any();
                            Logger.Diag("Common.Program", $"t={iter}: HasSeenCandidate = {HasSeenCandidateDevice}");
                        }

                        //  Try to remove disconnected devices more quickly than updates for new devices
                        this.DisconnectProcessing(latest);
                        Thread.Sleep(delay);
                        this.ConnectProcessing(latest);

                        //  If a present device meets any of these criteria, no need to create an update task:
                        //  - it should spend a settle time waiting to settle files on the device before asserting activity to update
                        //  If it is not eligible for the above check, we need to start an update here
                        foreach (var device in this.Devices.Values.Where(vv => vv.IsPresent))
                        {
                            //  Eject a device that had UBN contents and is not already processing normally
                            if (!Directory.Exists(Path.Combine(device.Path, "ready")))
                            {
                                //  Always handle as a UBN if appropriate - even if already processed once. Ejecting twice does not hurt anything.
                                if (!device.EjectedOnce && Platformer.HandleManualEjectAsNeeded(device.Name, device.Path))
                                {
                                    device.EjectedOnce = true;
                                    device.WhenConnected = DateTime.Now;
                                    continue;
                                }

                                //  Skip this device for now if it was connected recently but not yet ready for update
                                if (DateTime.Now - DEVICE_CONNECTED_DELAY < device.WhenConnected)
                                {
                                    continue;
                                }
                            }

                            //  Slow polling to actually connect a device by at least its expected connection delay, at least one second
                            if (DateTime.Now - TimeSpan.FromSeconds(1) < device.WhenConnected)
                            {
                                continue;
                            }

                            Logger.Diag("Common.Program", $"t={iter}: Device {device.Name}, path {device.Path}, connected at {device.WhenConnected} continuing for processing");
                            device.WhenConnected = DateTime.MaxValue;
                            Logger.Diag("Common.Program", "Device connected event for " + device.Name);

                            //  Launch a thread to handle processing; either a new broker or resuming a device that had
                            //  either been `cutoff' during processing manually, or otherwise disappeared and should
                            //  not reset the device if it has only been gone for a short while.
                            this.NewUpOrResume(device, rootViewModel);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.RootViewModel.DisplayErrorFromUnstartedSession(ex, "An error occurred with this update session");
                }
            }, PollDriveCancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        protected void NewUpOrResume(VolumeDevice device, Ignition.Core.ViewModels.IgnitionMainViewModel rootViewModel)
        {
            if (device.Broker != null)
            {
                if (device.Broker.IsExpectedToReconnect)
                {
                    Logger.Diag("Common.Program", "Resuming for device " + device.Name);
                    device.Broker.Resume().ContinueWith(t =>
                    {
                        Logger.Diag("Common.Program", "Error on resuming for device " + device.Name);
                        this.RootViewModel.DisplayErrorFromUnstartedSession(t.Exception.InnerException, "An error occurred with this update session");
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }

                //  The else case here is where a device update had previously completed, and was not removed from its volume.
                //  In that case, we have no need to create (or resume) the broker and do not intend to run the device task.
                //  The device settles; when it is disconnected it'll be be removed from the Devices list;
                //  when it is reconnected, it'll become present and ready for updates again.
            }
            else
            {
                Logger.Diag("Common.Program", "Creating new device broker");
                device.Broker = this.NewBroker(new VolumeDetails[] { device }, rootViewModel);
                this.RaiseConnect(device.Broker);
            }
        }

        /// <inheritdoc />
        protected override string GetDriveLabelFromServer()
        {
            return this.GetDriveLabelsFromServer("Lorsatix");
        }

        /// <inheritdoc />
        protected override IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, Ignition.Core.ViewModels.IgnitionMainViewModel rootViewModel)
        {
            //  Construct the dependencies not already injected into this detector
            var tasks = new TaskDataServiceConsumer(this.Data);
            var hand = Di.New<IHandshaking>();
            var plat = Di.Any<IPlatformBroker>();
            return new LorsatixBroker(drives.FirstOrDefault(), tasks, hand, rootViewModel, this.SettingsReader, this.UpdateI, this.Logger, plat, this.SessionToken);
        }

        protected void DisconnectProcessing(IEnumerable<VolumeDevice> latest)
        {
            //  Stage 1: handle all disconnects first so a reconnect under a new path can happen simultaneously
            this.Devices.Keys.Where(k => this.Devices[k].IsPresent && latest.FirstOrDefault(d => d.SerialNumber == k) == null).ToList().ForEach(d =>
            {
                var device = this.Devices[d];
                Logger.Diag("Common.Program", $"t={iter}: Removing {d} from Devices dictionary. Value is {device.Name}, path {device.Path}, connected at {device.WhenConnected}");
                device.IsPresent = false;
                device.EjectedOnce = false;
                Logger.Diag("Common.Program", "Device {0} is no longer present", d);

                //  If all have been removed, reset for another batch
                this.HasSeenCandidateDevice = this.Devices.Count(kvp => kvp.Value.Broker != null) > 0;
            });
        }

        protected void ConnectProcessing(IEnumerable<VolumeDevice> latest)
        {
            latest.Where(d => !this.Devices.ContainsKey(d.SerialNumber) || !this.Devices[d.SerialNumber].IsPresent).ToList().ForEach(d =>
            {
                if (this.Devices.ContainsKey(d.SerialNumber))
                {
                    this.Devices[d.SerialNumber].IsPresent = true;
                    this.Devices[d.SerialNumber].WhenConnected = DateTime.Now;
                    this.Devices[d.SerialNumber].Name = d.Name;
                    this.Devices[d.SerialNumber].Path = d.Path;
                    Logger.Diag("Common.Program", $"t={iter}: Reconnected {d.SerialNumber}, path {d.Path} at {d.WhenConnected}");
                }
                else
                {
                    Logger.Diag("Common.Program", $"t={iter}: New device {d.SerialNumber}, path {d.Path}, connected at {d.WhenConnected}");
                    this.Devices.Add(d.SerialNumber, new VolumeDevice(d) { WhenConnected = DateTime.Now });
                }
            });
        }

        /// <summary>
        /// Obtains serial number (Device ID) of detected drive information
        /// </summary>
        /// <param name="devices">List of drives found that match expected pattern</param>
        /// <returns></returns>
        private IEnumerable<VolumeDevice> RemapWithSerials(IEnumerable<VolumeDetails> devices)
        {
            var vols = new List<VolumeDevice>();

            //  Read volume info if it exists to include actual serial number
            foreach (var info in devices)
            {
                try
                {
                    //  Load the config xml file
                    XDocument xDocFileContent = XDocument.Load(Path.Combine(info.Path, "info.xml"));

                    //  Evaluate the xpath (//xmlname/@attributevalue)
                    var nodes = xDocFileContent.XPathEvaluate("//registration/@sn");

                    if (nodes is IEnumerable<object> val)
                    {
                        if (val.FirstOrDefault() is XAttribute resultAttribute)
                        {
                            VolumeDevice device = new VolumeDevice(info.Name, info.DriveType, info.Path, info.VolumeLabel, info.TotalSpace, info.AvailableSpace)
                            {
                                WhenConnected = info.WhenConnected,
                                SerialNumber = resultAttribute.Value,
                                IsPresent = true
                            };
                            vols.Add(device);
                        }
                    }
                }
                catch (IOException)
                {
                    //  No info.xml (yet), or the drive went away: the drive is left out of this poll
                }
                catch (Exception ex)
                {
                    //  If this fails but contained a valid serial number, send some context to Loggly
                    using (StreamReader sr = new StreamReader(Path.Combine(info.Path, "info.xml")))
                    {
                        string contents = sr.ReadToEnd();

                        // It fails while users are running update on their device, which ... sometimes adds content and then writes control characters ... for upwards of 20 minutes
                        string[] log = new string[]
                        {
                            "Exception: " + ex.ToString(),
                            "info.xml: " + contents
                        };

                        // See if there's a valid sn attribute
                        string sn = "0";
                        Match patternSingle = Regex.Match(contents, @"sn='(\w+)'");
                        Match patternDouble = Regex.Match(contents, "sn=\"(\\w+)\"");
                        if (patternSingle.Success)
                        {
                            sn = patternSingle.Groups[1].Value;
                        }
                        else if (patternDouble.Success)
                        {
                            sn = patternDouble.Groups[1].Value;
                        }
                        // If it is valid, call it a failure rather than a warning, and tell the users to look for something else.
                        UpdateI.Log(JsonConvert.SerializeObject(new { sn, logLine = "This device state failed parsing. Customer may see no activity on plugging in device.", log, failure = "failure" }));
                    }

                    //  The drive is left out of this poll; the next one reads info.xml again
                }
            }

            return vols;
        }
    }

    /// <summary>
    /// A drive with extra connectivity and intermediate processing information about the Lorsatix upload process
    /// </summary>
    public class VolumeDevice: VolumeDetails
    {
        public VolumeDevice(VolumeDevice other): this((VolumeDetails)other)
        {
            this.Broker = other.Broker;
            this.IsPresent = other.IsPresent;
            this.SerialNumber = other.SerialNumber;
            this.TotalSpace = other.TotalSpace;
            this.EjectedOnce = other.EjectedOnce;
        }

        public VolumeDevice(VolumeDetails other) : base(other.Name, other.DriveType, other.Path, other.VolumeLabel, other.TotalSpace, other.AvailableSpace, other.EjectedOnce)
        {
            this.WhenConnected = other.WhenConnected;
        }

        public VolumeDevice(DriveInfo fromDriveInfo): base(fromDriveInfo)
        {
        }

        public VolumeDevice(string name, DriveType driveType, string path, string label, long totalSpace, long availableSpace, bool ejectedOnce = false) :
            base(name, driveType, path, label, totalSpace, availableSpace, ejectedOnce)
        {
        }

        /// <summary>
        /// The command channel broker to talk to a Ixravo device transacting via the point-in-time state of this drive
        /// </summary>
        public IDeviceBroker Broker { get; set; }

        /// <summary>
        /// Whether this volume was detected on the most recent platforms poll after handling disconnects
        /// </summary>
        public bool IsPresent { get; set; }

        /// <summary>
        /// From info.xml of a Lorsatix volume
        /// </summary>
        public string SerialNumber { get; set; }
    }
}
