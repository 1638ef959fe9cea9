/*
 * End-to-end tests of copied Lorsatix device folders, run against the shared program and update
 * service fixtures. They cover a full update, an info.xml that is unreadable or not yet written,
 * reading folders into a zip for upload, and the detector's polling. The session tests connect a
 * broker made by the program's own detector. The last test instead starts a
 * WatchedLorsatixDetector whose platform broker lists only the drives the test sets. Through its
 * Polls and Taken members the test can observe how the detector survives a bad device and follows
 * one that reappears at a new path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using Ignition.Core;
using Ignition.Core.Communication.Lorsatix;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Ignition.Linux;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ignition.Tests
{
    /// <summary>Update sessions of the Lorsatix stand-in device, joined to the main view model.</summary>
    [Collection("Program")]
    public class LorsatixSessionTests
    {
        private readonly ProgramFixture Program;
        private readonly UpdateServiceFixture Service;

        public LorsatixSessionTests(ProgramFixture program, UpdateServiceFixture service)
        {
            Program = program;
            Service = service;
        }

        [Fact]
        public void DeviceIsUpdatedThroughItsUploadGroupFileAndRebootAndMoreWritesItsVersions()
        {
            var user = Service.RegisterUser(Program.Di, "I2_GM", "LX200301", "Di Lund").Result;
            var drive = ProgramFixture.CopyDevice("LORSATIX");
            // The log is read from the copy before the session, for comparison with the uploaded
            // file.
            var log = File.ReadAllBytes(Path.Combine(drive.Name, "logs", "events.log"));
            drive.AvailableSpace = 1L << 30; // a copied folder reports none; .itf files are cached only when they fit
            var broker = Program.NewBroker<LorsatixDetector>(drive);

            var session = Program.Connect(broker, user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            ProgramFixture.WaitFor<ConnectDeviceViewModel>(session);
            // Unlike the F5 reboot, no signal file is written here; resuming once the broker
            // expects the device back is enough for the session to finish.
            Assert.True(SpinWait.SpinUntil(() => broker.IsExpectedToReconnect, 10000));
            // The returned task is not waited on; the WaitFor below waits for the session to end.
            broker.Resume(); // as the detector does when the device comes back after its reboot
            var finished = ProgramFixture.WaitFor<NoUpdatesViewModel>(session);

            var info = (LorsatixSessionInfoViewModel)session.InfoViewModel;
            // The package name counts 4 files, matching the four download steps in the history.
            Assert.Equal(("LX200301", "I2_GM", "Lorsatix r5 (4 files)", "Installed"), (info.SerialNumber, info.Sku, info.PackageName, info.CurrentStatus));
            Assert.Equal(log, File.ReadAllBytes(Path.Combine(Service.State, "uploads", "LX200301", "events.log")));
            Assert.False(File.Exists(Path.Combine(drive.Name, "db", "gm_tune_old.db")));
            Assert.Equal("Lorsatix gui r5\n", File.ReadAllText(Path.Combine(drive.Name, "apps", "gui.bin")));
            // Only the end of the group file is checked: it must finish with the system image
            // text.
            Assert.EndsWith("Lorsatix system image r2\n", File.ReadAllText(Path.Combine(drive.Name, "group_update1.itfg")));
            // Steps 2 to 7 of 7 are joined by CRLF: one log read, one deletion, then four
            // downloads.
            Assert.Equal(string.Join("\r\n", new[] { "Read Log (2/7)", "Deleted file (3/7)" }.Concat(new[] { 4, 5, 6, 7 }.Select(n => $"Downloaded Files ({n}/7)"))), finished.History);
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse).Last();
            Assert.True((bool)receipt["IsSuccess"]);
            Assert.Equal("LX200301", (string)receipt["Installation"]["Serial"]);

            // The More button writes the device's versions to .sessioninfo.txt in the fixture's
            // HOME folder. Fields with no value show as "--", and each line ends with a space and
            // a newline.
            ProgramFixture.Click(info.MoreClicked);
            var versions = File.ReadAllText(Path.Combine(Program.Home, ".sessioninfo.txt"));
            Assert.Contains("system-rev: 2 \n", versions);
            Assert.Contains("vin: -- \n", versions);
        }

        [Fact]
        public void UnreadableInfoXmlEndsOnTheFailureScreen()
        {
            var drive = ProgramFixture.CopyDevice("LORSATIX");
            // This truncated XML still holds the registration serial.
            File.WriteAllText(Path.Combine(drive.Name, "info.xml"), "<tool_info platform=\"i2\"><registration sn=\"LX200302\"");

            var session = Program.Connect(Program.NewBroker<LorsatixDetector>(drive), null);
            var failed = ProgramFixture.WaitFor<InstallationFailedViewModel>(session);

            Assert.Contains("Please call technical support.", failed.Synopsis);
            Assert.Equal("Disconnect your device, click OK, and reconnect to retry", failed.Instructions);
            var logged = File.ReadLines(Path.Combine(Service.State, "log.jsonl")).Select(l => JObject.Parse(l)["Entry"]);
            // The serial from the truncated text still reaches the logged parse failure.
            Assert.Contains(logged, e => (string)e["Message"] == "This device state failed parsing" && (string)e["SerialNumber"] == "LX200302");
        }

        [Fact]
        public void DeviceWhoseInfoXmlIsNotYetWrittenIsReadOnceItIs()
        {
            var copy = ProgramFixture.CopyDevice("LORSATIX");
            var info = File.ReadAllText(Path.Combine(copy.Name, "info.xml"));
            // The device folder starts without info.xml, like a device that has not yet written
            // it.
            File.Delete(Path.Combine(copy.Name, "info.xml"));
            var drive = new VolumeDetails(copy.Name, DriveType.Fixed, copy.Path, "i2", 0, 0);

            var user = Service.RegisterUser(Program.Di, "I2_GM", "LX200301", "Jo Sand").Result;

            var session = Program.Connect(Program.NewBroker<LorsatixDetector>(drive), user);
            // The session runs for two seconds with no info.xml before the file is written back.
            Thread.Sleep(2000);
            File.WriteAllText(Path.Combine(copy.Name, "info.xml"), info);

            // Answering No ends the session without an update. Reaching the prompt at all shows
            // the file was read once it was written.
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Negative);
            Assert.Equal("LX200301", session.InfoViewModel.SerialNumber);
        }

        [Fact]
        public void FolderReadForUploadKeepsFilesBesideFoldersByTheirPathOnTheDevice()
        {
            var drive = ProgramFixture.CopyDevice("LORSATIX");

            // The list mixes a folder and a single file, separated by a comma.
            var zip = ZipFile.Read(new MemoryStream(LorsatixComponent.ReadFolder(drive.Name, "logs,Updater/version.txt").Result));

            // Entries keep their paths relative to the device folder. A leading slash is trimmed
            // and the names are sorted before comparing.
            Assert.Equal(new[] { "logs/events.log", "Updater/version.txt" }, zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName.TrimStart('/')).OrderBy(n => n));
        }

        [Fact]
        public void DetectorOutlivesAnUnreadableInfoXmlAndFollowsADeviceToItsNewPath()
        {
            var bad = ProgramFixture.CopyDevice("LORSATIX");
            File.WriteAllText(Path.Combine(bad.Name, "info.xml"), "<tool_info platform=\"i2\"><registration sn=\"LX200303\"");
            var first = ProgramFixture.CopyDevice("LORSATIX");
            var moved = ProgramFixture.CopyDevice("LORSATIX");
            var detector = new WatchedLorsatixDetector();
            Program.Di.Satisfy(detector);
            // This drive's info.xml cannot be read, and the drive must never be taken.
            detector.Drives = new[] { bad };

            detector.Startup(Program.Main);
            try
            {
                // More than two polls over the bad drive show that the detector keeps polling
                // after failing to read it.
                Assert.True(SpinWait.SpinUntil(() => detector.Polls > 2, 30000));
                detector.Drives = new[] { first };
                Assert.True(SpinWait.SpinUntil(() => detector.Taken.Count == 1, 30000));
                // The list is emptied and the test waits two more polls, so the detector sees the
                // device gone before it reappears at another path.
                detector.Drives = new VolumeDetails[0];
                var polls = detector.Polls;
                Assert.True(SpinWait.SpinUntil(() => detector.Polls > polls + 1, 30000));
                detector.Drives = new[] { moved };
                Assert.True(SpinWait.SpinUntil(() => detector.Taken.Count == 2, 30000));
            }
            finally
            {
                // Shutdown sits in finally so the polling stops even when a wait times out.
                detector.Shutdown();
            }

            // Only the two good drives appear, in order; the bad one never led to a broker.
            Assert.Equal(new[] { first.Name, moved.Name }, detector.Taken);
        }

        /// <summary>
        /// The Lorsatix detector over the drives a test sets (each with a ready folder, as a device
        /// that settled), telling what it would take instead of making a broker for it.
        /// </summary>
        private class WatchedLorsatixDetector : LorsatixDetector
        {
            /// <summary>
            /// Drives is set by the test thread and read by the detector's polls, hence volatile.
            /// </summary>
            public volatile VolumeDetails[] Drives;
            public volatile int Polls;
            public readonly List<string> Taken = new List<string>();

            public override void Startup(IgnitionMainViewModel rootViewModel)
            {
                // Platformer is set before base.Startup so the polls it starts go through
                // DrivesSet.
                Platformer = new DrivesSet(this);
                base.Startup(rootViewModel);
            }

            protected override IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, IgnitionMainViewModel rootViewModel)
            {
                Taken.AddRange(drives.Select(d => d.Name));
                // The method records the drive names only; no broker is made.
                return null;
            }

            private class DrivesSet : LinuxPlatformBroker, IPlatformBroker
            {
                private readonly WatchedLorsatixDetector Detector;

                public DrivesSet(WatchedLorsatixDetector detector)
                {
                    Detector = detector;
                }

                IEnumerable<VolumeDetails> IPlatformBroker.FindDeviceDrives(Regex labelRegex, DriveType? driveType)
                {
                    Detector.Polls++;
                    // Every poll re-creates the ready folder, and every listed drive is reported
                    // with the label LORSATIX whatever the regex asks for.
                    foreach (var drive in Detector.Drives)
                        Directory.CreateDirectory(Path.Combine(drive.Path, "ready"));
                    return Detector.Drives.Select(d => new VolumeDetails(d.Name, d.DriveType, d.Path, "LORSATIX", 0, 0));
                }
            }
        }
    }
}
