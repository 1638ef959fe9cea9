using System.IO;
using System.Linq;
using Ignition.Core.Communication;
using Ignition.Core.Communication.F5;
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
        public void DeviceIsUpdatedAfterThePromptAndIsThenUpToDate()
        {
            var user = Service.RegisterUser(Program.Di, "F5-GM-100", "F5A10001", "Bo Ek").Result;
            var drive = ProgramFixture.CopyDevice("F5");

            var session = Program.Connect(Program.NewBroker<F5Detector>(drive), user);
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            var finished = ProgramFixture.WaitFor<NoUpdatesViewModel>(session);

            Assert.Equal("F5A10001", session.InfoViewModel.SerialNumber);
            Assert.Equal("F5-GM-100", session.InfoViewModel.Sku);
            Assert.Equal("F5 application r12\n", File.ReadAllText(Path.Combine(drive.Name, "Firmware", "app.bin")));
            Assert.Contains("Downloaded and Installed Files (4/4)", finished.History);
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse).Last();
            Assert.True((bool)receipt["IsSuccess"]);
            Assert.Equal("F5A10001", (string)receipt["Installation"]["Serial"]);

            var again = Program.Connect(Program.NewBroker<F5Detector>(drive), user);
            var upToDate = ProgramFixture.WaitFor<NoUpdatesViewModel>(again);
            Assert.Equal("", upToDate.History);
            Assert.Equal("F5 r12 (0 files)", again.InfoViewModel.PackageName);
        }

        [Fact]
        public void UnknownSkuEndsOnTheFailureScreenWithTheSupportMessage()
        {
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
            Assert.Equal("F5 application r11\n", File.ReadAllText(Path.Combine(drive.Name, "Firmware", "app.bin")));
        }
    }
}
