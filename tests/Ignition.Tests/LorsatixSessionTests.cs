using System.IO;
using System.Linq;
using System.Threading;
using Ignition.Core.Communication.Lorsatix;
using Ignition.Core.ViewModels;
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
            var log = File.ReadAllBytes(Path.Combine(drive.Name, "logs", "events.log"));
            drive.AvailableSpace = 1L << 30; // a copied folder reports none; .itf files are cached only when they fit
            var broker = Program.NewBroker<LorsatixDetector>(drive);

            var session = Program.Connect(broker, user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            ProgramFixture.WaitFor<ConnectDeviceViewModel>(session);
            Assert.True(SpinWait.SpinUntil(() => broker.IsExpectedToReconnect, 10000));
            broker.Resume(); // as the detector does when the device comes back after its reboot
            var finished = ProgramFixture.WaitFor<NoUpdatesViewModel>(session);

            var info = (LorsatixSessionInfoViewModel)session.InfoViewModel;
            Assert.Equal(("LX200301", "I2_GM", "Lorsatix r5 (4 files)", "Installed"), (info.SerialNumber, info.Sku, info.PackageName, info.CurrentStatus));
            Assert.Equal(log, File.ReadAllBytes(Path.Combine(Service.State, "uploads", "LX200301", "events.log")));
            Assert.False(File.Exists(Path.Combine(drive.Name, "db", "gm_tune_old.db")));
            Assert.Equal("Lorsatix gui r5\n", File.ReadAllText(Path.Combine(drive.Name, "apps", "gui.bin")));
            Assert.EndsWith("Lorsatix system image r2\n", File.ReadAllText(Path.Combine(drive.Name, "group_update1.itfg")));
            Assert.Equal(string.Join("\r\n", new[] { "Read Log (2/7)", "Deleted file (3/7)" }.Concat(new[] { 4, 5, 6, 7 }.Select(n => $"Downloaded Files ({n}/7)"))), finished.History);
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse).Last();
            Assert.True((bool)receipt["IsSuccess"]);
            Assert.Equal("LX200301", (string)receipt["Installation"]["Serial"]);

            ProgramFixture.Click(info.MoreClicked);
            var versions = File.ReadAllText(Path.Combine(Program.Home, ".sessioninfo.txt"));
            Assert.Contains("system-rev: 2 \n", versions);
            Assert.Contains("vin: -- \n", versions);
        }

        [Fact]
        public void UnreadableInfoXmlEndsOnTheFailureScreen()
        {
            var drive = ProgramFixture.CopyDevice("LORSATIX");
            File.WriteAllText(Path.Combine(drive.Name, "info.xml"), "<tool_info platform=\"i2\"><registration sn=\"LX200302\"");

            var session = Program.Connect(Program.NewBroker<LorsatixDetector>(drive), null);
            var failed = ProgramFixture.WaitFor<InstallationFailedViewModel>(session);

            Assert.Contains("Please call technical support.", failed.Synopsis);
            Assert.Equal("Disconnect your device, click OK, and reconnect to retry", failed.Instructions);
            var logged = File.ReadLines(Path.Combine(Service.State, "log.jsonl")).Select(l => JObject.Parse(l)["Entry"]);
            Assert.Contains(logged, e => (string)e["Message"] == "This device state failed parsing" && (string)e["SerialNumber"] == "LX200302");
        }
    }
}
