/*
 * End-to-end tests of SD card devices, run against the shared program and update service fixtures.
 * Pritatia cards go through brokers from the program's PritatiaDetector. An unlabelled card goes
 * through a GenericBroker built here over CardPlatform, which adds the copied card to the drives
 * the platform lists. Its renaming runs through a diskutil script that WithDiskutil puts first on
 * the PATH. The rename tests end on the screen that reports the rename, and a later test starts
 * from a card left in the state a rename leaves. The last test watches a GenericDetector that
 * records drives instead of making brokers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Common.Interfaces;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Communication.Generic;
using Ignition.Core.Communication.Pritatia;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Ignition.Linux;
using Newtonsoft.Json.Linq;
using PrivoVik;
using Xunit;

namespace Ignition.Tests
{
    /// <summary>
    /// Sessions of the SD card families: a Pritatia stand-in device, and an unlabelled card that
    /// the generic broker names for its product; the generic detector beside the drives present.
    /// </summary>
    [Collection("Program")]
    public class SdCardSessionTests
    {
        private readonly ProgramFixture Program;
        private readonly UpdateServiceFixture Service;

        public SdCardSessionTests(ProgramFixture program, UpdateServiceFixture service)
        {
            Program = program;
            Service = service;
        }

        [Fact]
        public void PritatiaDeviceIsUpdatedFromTheVersionItReportsAndIsThenUpToDate()
        {
            // "One" is the serial registered for the Pritatia device.
            var user = Service.RegisterUser(Program.Di, "PT200", "One", "Pia Ek").Result;
            var drive = ProgramFixture.CopyDevice("PRITATIA");

            var session = Program.Connect(Program.NewBroker<PritatiaDetector>(drive), user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            ProgramFixture.WaitFor<NoUpdatesViewModel>(session);

            var info = Assert.IsType<PritatiaSessionInfoViewModel>(session.InfoViewModel);
            Assert.Equal("PT200", info.Sku);
            // The card's version file now holds the version the update installed.
            Assert.Equal("2.1", File.ReadAllText(Path.Combine(drive.Name, "VersionNumber.txt")));
            Assert.Equal("PT200 stock tune 2.1", File.ReadAllText(Path.Combine(drive.Name, "Tunes", "stock.ptn")).Trim());
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse).Last();
            Assert.True((bool)receipt["IsSuccess"]);
            // The receipt's package name also carries the installed version.
            Assert.Equal("Pritatia r2.1", (string)receipt["Installation"]["Package"]);

            var again = Program.Connect(Program.NewBroker<PritatiaDetector>(drive), user);
            Assert.Equal("", ProgramFixture.WaitFor<NoUpdatesViewModel>(again).History);
        }

        [Fact]
        public void PritatiaDeviceOfNoKnownSkuIsLeftToTheServiceToRefuse()
        {
            var copy = ProgramFixture.CopyDevice("PRITATIA");
            // With the SKU's .gcf file removed, the card gives no known SKU.
            File.Delete(Path.Combine(copy.Name, "PT200.gcf"));
            var drive = new VolumeDetails(copy.Name, DriveType.Fixed, copy.Path, "PRITATIA 2", 0, 0);

            // The session ends on a failure whose message starts with Unknown SKU, with no prompt
            // answered.
            var session = Program.Connect(Program.NewBroker<PritatiaDetector>(drive), null);

            Assert.StartsWith("Unknown SKU", ProgramFixture.WaitFor<InstallationFailedViewModel>(session).Message);
        }

        [Fact]
        public void CardWithFirmwareIsRenamedForItsSkuAndWipedButForTheFirmware()
        {
            // The copied card holds PT300.gcf, and the prompt below names PT300 as the product.
            var card = ProgramFixture.CopyDevice("SDCARD");
            var original = card.Name;

            var failed = WithDiskutil(() =>
            {
                var session = Program.Connect(GenericBroker(card), null);
                var question = ProgramFixture.WaitFor<PromptUserViewModel>(session);
                Assert.Contains("your product is a PT300", question.Message);
                ProgramFixture.Click(question.Affirmative);
                return ProgramFixture.WaitFor<InstallationFailedViewModel>(session);
            });

            // The rename is reported on the failure screen with its own synopsis and instructions.
            Assert.Equal("SD Card Successfully Renamed.", failed.Synopsis);
            Assert.Equal("Click OK to continue the update", failed.Instructions);
            // The diskutil script wrote the new label to a file beside the card folder.
            Assert.Equal("PRITATIA", File.ReadAllText(original + ".label").Trim());
            // Everything except the firmware file is wiped from the card.
            Assert.Equal(new[] { "PT300.gcf" }, Directory.GetFileSystemEntries(original).Select(Path.GetFileName));
            // Clicks the rename screen's OK, as its instructions ask.
            ProgramFixture.Click(failed.OkButton);
        }

        [Fact]
        public void CardWithoutFirmwareIsRenamedForTheDeviceChosen()
        {
            var card = ProgramFixture.CopyDevice("SDCARD");
            File.Delete(Path.Combine(card.Name, "PT300.gcf"));
            Directory.CreateDirectory(Path.Combine(card.Name, "PT300")); // named as the SKU chosen, so the wipe keeps it
            var original = card.Name;

            var failed = WithDiskutil(() =>
            {
                var session = Program.Connect(GenericBroker(card), null);
                var chooseDrive = ProgramFixture.WaitFor<ChooseDriveViewModel>(session);
                // With no firmware on the card, the user picks the drive and then the device, and
                // the copied card is the only drive offered.
                Assert.Equal(new[] { original }, chooseDrive.DriveSelection);
                ProgramFixture.Click(chooseDrive.Ok);
                var chooseDevice = ProgramFixture.WaitFor<RenameDriveViewModel>(session);
                Assert.Equal(new[] { "PT200", "PT300" }, chooseDevice.DriveSelection);
                // SetResult and Ok run in one UI call, so the choice is already set when Ok reads
                // it.
                ProgramFixture.Click(() => { chooseDevice.SetResult("PT300"); chooseDevice.Ok(); });
                return ProgramFixture.WaitFor<InstallationFailedViewModel>(session);
            });

            Assert.Equal("SD Card Successfully Renamed.", failed.Synopsis);
            Assert.Equal("PRITATIA", File.ReadAllText(original + ".label").Trim());
            // The wipe leaves only the folder named for the chosen SKU.
            Assert.Equal(new[] { "PT300" }, Directory.GetFileSystemEntries(original).Select(Path.GetFileName));
            ProgramFixture.Click(failed.OkButton);
        }

        [Fact]
        public void RenamedCardIsUpdatedFromTheZipAndItsFirmwareGoesBackUnderPritatia()
        {
            var user = Service.RegisterUser(Program.Di, "PT300", "One", "Ida Moe").Result;
            var card = ProgramFixture.CopyDevice("SDCARD");
            var firmware = File.ReadAllBytes(Path.Combine(card.Name, "PT300.gcf"));
            // This puts the card in the state the rename tests end in, before it is mounted under
            // the PRITATIA label.
            BrokerBase.TrySaveGcfAndWipeDrive(card, null); // as the renaming left it, now mounted as PRITATIA
            var drive = new VolumeDetails(card.Name, DriveType.Fixed, card.Path, "PRITATIA", 0, 0);

            var session = Program.Connect(Program.NewBroker<PritatiaDetector>(drive), user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            ProgramFixture.WaitFor<NoUpdatesViewModel>(session);

            // Ordinal order puts the uppercase PRITATIA before PT300.gcf, since R sorts before T.
            Assert.Equal(new[] { "PRITATIA", "PT300.gcf", "VersionNumber.txt" }, Directory.GetFileSystemEntries(card.Name).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "PT300.gcf", "stock.ptn" }, Directory.GetFiles(Path.Combine(card.Name, "PRITATIA")).Select(Path.GetFileName).OrderBy(n => n));
            // The firmware saved before the wipe comes back byte for byte under the PRITATIA
            // folder.
            Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(card.Name, "PRITATIA", "PT300.gcf")));
            var again = Program.Connect(Program.NewBroker<PritatiaDetector>(drive), user);
            Assert.Equal("", ProgramFixture.WaitFor<NoUpdatesViewModel>(again).History);
        }

        [Fact]
        public void DrivesPresentWhenTheGenericDetectorStartsAreNotTaken()
        {
            var detector = new WatchedGenericDetector();
            Program.Di.Satisfy(detector);

            detector.Startup(Program.Main);
            // Polling is set once the detector has fetched its label pattern, so this wait covers
            // its start-up. The next two seconds give it time to poll the drives.
            Assert.True(detector.Polling.Wait(TimeSpan.FromSeconds(30)));
            Thread.Sleep(2000);
            detector.Shutdown();

            // Drives matching the fetched labels are present on this machine, yet none was taken,
            // because they were there when the detector started.
            Assert.NotEmpty(Program.Di.One<IPlatformBroker>().FindDeviceDrives(detector.Labels));
            Assert.Empty(detector.Taken);
        }

        /// <summary>The broker as the generic detector makes it for a newly attached card.</summary>
        private GenericBroker GenericBroker(VolumeDetails card)
        {
            var di = Program.Di;
            // The broker is built from the program's container as the generic detector would build
            // it, except that the platform is a CardPlatform over the copied card.
            return new GenericBroker(new[] { card }, new TaskDataServiceConsumer(di.New<IDataServiceClient>()), di.New<IHandshaking>(), Program.Main,
                di.One<IApplicationSettingsReader>(), di.New<IUpdate>(), di.One<ILog>(), new CardPlatform(card), di.One<ISessionToken>());
        }

        /// <summary>
        /// Runs the action with a disk utility first on the PATH whose rename does to a card folder
        /// what the stand-in does to its mount: it keeps the new label beside the card.
        /// </summary>
        private static T WithDiskutil<T>(Func<T> action)
        {
            var bin = Path.Combine(Path.GetTempPath(), "ignition-bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            var diskutil = Path.Combine(bin, "diskutil");
            // When the first argument is rename, the script writes its third argument to a file
            // named after its second argument plus .label. It exits with 0 on every call.
            File.WriteAllText(diskutil, "#!/bin/sh\n[ \"$1\" = rename ] && echo \"$3\" > \"$2.label\"\nexit 0\n");
            // The script needs the execute bit to run as a command found on the PATH.
            Process.Start("chmod", $"+x \"{diskutil}\"").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // The folder is prepended so that this diskutil is found before any other on the PATH.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                return action();
            }
            finally
            {
                // The PATH is restored even when the action throws, so later tests see the
                // original value.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>The platform broker, with the copied card among the drives it lists.</summary>
        private class CardPlatform : LinuxPlatformBroker, IPlatformBroker
        {
            private readonly VolumeDetails Card;

            public CardPlatform(VolumeDetails card)
            {
                Card = card;
            }

            /// <summary>
            /// Returns the real platform's drives, plus the card only when its label matches the
            /// regex being searched for.
            /// </summary>
            IEnumerable<VolumeDetails> IPlatformBroker.FindDeviceDrives(Regex labelRegex, DriveType? driveType) =>
                FindDeviceDrives(labelRegex, driveType).Concat(new[] { Card }.Where(d => labelRegex.IsMatch(d.VolumeLabel)));
        }

        /// <summary>The generic detector, telling what it would take instead of making a broker for it.</summary>
        private class WatchedGenericDetector : GenericDetector
        {
            public readonly ManualResetEventSlim Polling = new ManualResetEventSlim();
            public readonly List<string> Taken = new List<string>();
            public Regex Labels { get; private set; }

            /// <summary>
            /// Keeps the pattern the server returned so the test can search for the same drives,
            /// then lets the waiting test go on.
            /// </summary>
            protected override string GetDriveLabelFromServer()
            {
                var labels = base.GetDriveLabelFromServer();
                Labels = new Regex(labels);
                Polling.Set();
                return labels;
            }

            protected override IDeviceBroker NewBroker(IEnumerable<VolumeDetails> drives, IgnitionMainViewModel rootViewModel)
            {
                // Records the drives instead of making a broker, so an empty list after the run
                // means nothing was taken.
                Taken.AddRange(drives.Select(d => d.Name));
                return null;
            }
        }
    }
}
