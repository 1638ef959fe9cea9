/*
 * End-to-end tests of update sessions for copied F5 device folders, run against the program that
 * ProgramFixture starts and the update service that UpdateServiceFixture provides. Each test
 * copies a device folder, gets a broker from the program's F5 detector, connects a session and
 * answers its prompts. It then checks the device folder, the screens the session reaches and the
 * files the service writes under its state folder. After the broker asks for a reboot, the Reboot
 * helper acts as the device coming back.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Communication.F5;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ignition.Tests
{
    /// <summary>Update sessions of F5 stand-in devices, joined to the main view model.</summary>
    [Collection("Program")]
    public class F5SessionTests
    {
        private readonly ProgramFixture Program;
        private readonly UpdateServiceFixture Service;

        public F5SessionTests(ProgramFixture program, UpdateServiceFixture service)
        {
            Program = program;
            Service = service;
        }

        [Fact]
        public void DeviceIsUpdatedThroughItsUploadFirmwareAndRebootAndIsThenUpToDate()
        {
            // The returned user id is what Connect runs the session for.
            var user = Service.RegisterUser(Program.Di, "F5-GM-100", "F5A10001", "Bo Ek").Result;
            var drive = ProgramFixture.CopyDevice("F5");
            // These bytes are read before the session, so the uploaded copy can be compared with
            // the device's own file.
            var eeprom = File.ReadAllBytes(Path.Combine(drive.Name, "DeviceInfo", "Eeprom", "eeprom.json"));
            var broker = Program.NewBroker<F5Detector>(drive);

            var session = Program.Connect(broker, user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            // Once the reboot screen shows, every step before the reboot has run, so the device
            // folder can be checked while the broker waits for the device.
            Assert.Equal("REBOOT DEVICE", ProgramFixture.WaitFor<ConnectDeviceViewModel>(session).Title);
            Assert.Equal(eeprom, File.ReadAllBytes(Path.Combine(Service.State, "uploads", "F5A10001", "eeprom.json")));
            Assert.False(File.Exists(Path.Combine(drive.Name, "Tunes", "GM", "old.tun")));
            Assert.True(Directory.Exists(Path.Combine(drive.Name, "Tunes", "Custom")));
            // The copied device starts at r11, as the cancellation test shows, so r12 here means
            // the firmware was replaced.
            Assert.Equal("F5 application r12\n", File.ReadAllText(Path.Combine(drive.Name, "Firmware", "app.bin")));
            Reboot(drive, broker, "update.aok", "Update finished");
            var finished = ProgramFixture.WaitFor<NoUpdatesViewModel>(session);

            Assert.Equal("F5A10001", session.InfoViewModel.SerialNumber);
            var shown = Application.Instance.Invoke(() => ((Panel)Program.Di.One<IPlatformBroker>().CreateWindowFor(session.InfoViewModel, true)).Children.OfType<Label>().Select(l => l.Text).ToList());
            Assert.Contains("Installed", shown);
            // Steps 1, 4 and 7 of 8 leave no line in the history, and the new folder's line
            // carries no count.
            Assert.Equal(new[] { "Read Eeprom (2/8)", "Deleted file (3/8)", "Creating new folder", "Downloaded and Installed Files (5/8)",
                "Downloaded and Installed Files (6/8)", "Downloaded and Installed Files (8/8)" }, finished.History.Split(new[] { "\r\n" }, 0));
            var logged = File.ReadLines(Path.Combine(Service.State, "log.jsonl")).Select(l => JObject.Parse(l)["Entry"]);
            // The logged message is the signal file's text with the newline that Reboot appends.
            Assert.Contains(logged, e => (string)e["Message"] == "Update finished\n" && (string)e["SerialNumber"] == "F5A10001");
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse).Last();
            Assert.True((bool)receipt["IsSuccess"]);

            var again = Program.Connect(Program.NewBroker<F5Detector>(drive), user);
            // Connecting the same folder again finds nothing left to install: the history is empty
            // and the package holds 0 files.
            Assert.Equal("", ProgramFixture.WaitFor<NoUpdatesViewModel>(again).History);
            Assert.Equal("F5 r12 (0 files)", again.InfoViewModel.PackageName);
        }

        [Fact]
        public void ErrorTheDeviceReportsAfterItsRebootEndsOnTheFailureScreen()
        {
            var user = Service.RegisterUser(Program.Di, "F5-GM-100", "F5A10001", "Al Berg").Result;
            var drive = ProgramFixture.CopyDevice("F5");
            var broker = Program.NewBroker<F5Detector>(drive);

            var session = Program.Connect(broker, user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            ProgramFixture.WaitFor<ConnectDeviceViewModel>(session);
            Reboot(drive, broker, "update.err", "Firmware image rejected");
            var failed = ProgramFixture.WaitFor<InstallationFailedViewModel>(session);

            // The text the device wrote into update.err opens the failure synopsis.
            Assert.StartsWith("Firmware image rejected\n", failed.Synopsis);
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse).Last();
            Assert.False((bool)receipt["IsSuccess"]);
        }

        /// <summary>
        /// The device's reboot: it writes the file that tells how its update ended and comes back,
        /// and the detector resumes the broker that expects it.
        /// </summary>
        private static void Reboot(VolumeDetails drive, IDeviceBroker broker, string signal, string text)
        {
            // The helper waits up to 10 seconds for the broker to expect the device back, and only
            // then writes the signal file.
            Assert.True(SpinWait.SpinUntil(() => broker.IsExpectedToReconnect, 10000));
            Thread.Sleep(500); // the broker sets up its wait just after it expects the device back
            File.WriteAllText(Path.Combine(drive.Name, signal), text + "\n");
            // Waiting on the returned task blocks until the resume has completed.
            broker.Resume().Wait();
        }

        [Fact]
        public void UnknownSkuEndsOnTheFailureScreenWithTheSupportMessage()
        {
            // No user is registered for this device, and the session reaches the failure screen
            // without any click.
            var session = Program.Connect(Program.NewBroker<F5Detector>(ProgramFixture.CopyDevice("F5-unknown-sku")), null);
            var failed = ProgramFixture.WaitFor<InstallationFailedViewModel>(session);

            Assert.Contains("F5-XX-999", failed.Message);
            Assert.Contains("Please call technical support.", failed.Synopsis);
            Assert.Equal("Disconnect your device, click OK, and reconnect to retry", failed.Instructions);
        }

        [Fact]
        public void AnsweringNoEndsAsACustomerCancellation()
        {
            var user = Service.RegisterUser(Program.Di, "F5-GM-100", "F5A10001", "Cy Dahl").Result;
            var drive = ProgramFixture.CopyDevice("F5");

            var session = Program.Connect(Program.NewBroker<F5Detector>(drive), user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Negative);
            var failed = ProgramFixture.WaitFor<InstallationFailedViewModel>(session);

            Assert.Equal("Update Cancelled", failed.Synopsis);
            Assert.Equal("", failed.Detail);
            // The firmware is still r11, so refusing the update wrote nothing to the device.
            Assert.Equal("F5 application r11\n", File.ReadAllText(Path.Combine(drive.Name, "Firmware", "app.bin")));
        }
    }
}
