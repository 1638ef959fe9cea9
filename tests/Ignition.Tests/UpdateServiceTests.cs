/*
 * Runs the program's data, update and file channels against the service that UpdateServiceFixture
 * starts, using the container from ProgramFixture. One test checks query answers. The other takes
 * an F5 device through its whole life. A first update check asks for registration. A user is then
 * registered through the service's page, and the next check returns installation items whose files
 * are downloaded. Feeding the downloaded checksums back makes a third check report up to date.
 * Last, a receipt is sent and read back from the service's state folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Common.Interfaces;
using Ignition.Core.Communication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Faults;
using PrivoVik.Models;
using Xunit;

namespace Ignition.Tests
{
    /// <summary>The program's own channels against the update service stand-in.</summary>
    [Collection("Program")]
    public class UpdateServiceTests
    {
        private readonly IDI Di;
        private readonly UpdateServiceFixture Service;

        public UpdateServiceTests(ProgramFixture program, UpdateServiceFixture service)
        {
            Di = program.Di;
            Service = service;
        }

        [Fact]
        public void QueriesAreAnsweredFromTheServiceData()
        {
            var data = Di.New<IDataService>();
            var token = Di.New<IHandshaking>().NewToken("Pritatia");

            // These action queries succeed with the unissued token "asdf". The label need not
            // match the action's case, as "Lorsatix" is answered under "LORSATIX", and each
            // label's list must contain an empty string.
            foreach (var (action, label) in new[] { ("F5", "F5"), ("Lorsatix", "LORSATIX"), ("PRITATIA", "PRITATIA"), ("MF6", "MF6") })
                Assert.Contains("", JObject.Parse(data.Query("asdf", Json(new { action })))["Results"][label].Values<string>());
            var skus = JObject.Parse(data.Query(token, Json(new { extraRequestType = "F5" })))["Result"];
            Assert.Equal("F5-GM-100", (string)skus[0]["DisplayName"]);
            // The SKU query works without a token and returns the registration page on the
            // fixture's port; RegisterUser posts its form to this same address.
            var support = JObject.Parse(data.Query(null, Json(new { sku = "PT200" })));
            Assert.Equal($"http://localhost:{Service.Port}/Pages/PT200/Register", (string)support["Result"]);
            Assert.Equal("(555) 010-0170", (string)support["PhoneNumber"]);
            var maps = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(data.Query(token, "{'PritatiaSkuInformation':'true'}"));
            Assert.Equal("PT200", maps[0]["PT200.gcf"]);
            Assert.Equal("PRITATIA", maps[3][maps[2].Keys.First()]);
            Assert.Throws<FaultException<UpdateFault>>(() => data.Query("not-issued", Json(new { extraRequestType = "F5" })));
        }

        [Fact]
        public async Task F5DeviceRegistersGetsItsFilesAndIsThenUpToDate()
        {
            var token = Di.New<IHandshaking>().NewToken("F5");
            // The shared session token is set before the channels below are made, and the same
            // token is also passed to each call.
            Di.One<ISessionToken>().Token = token;
            var update = Di.New<IUpdate>();
            var files = new TaskDataServiceConsumer(Di.New<IDataServiceClient>());
            // DeviceState leaves UserGuid null, which is why the first check answers with Register
            // and no items.
            var state = DeviceState("F5");

            var register = update.CheckForUpdates(token, state.ToString());
            Assert.True((bool)JObject.Parse(register.Metadata)["Register"]);
            Assert.Empty(register.Items);

            // Setting UserGuid to the id parsed from the registration redirect turns the next
            // check into an installation.
            state["UserGuid"] = await Service.RegisterUser(Di, "F5-GM-100", "F5A10001", "Ann Lee");
            var installation = update.CheckForUpdates(token, state.ToString());
            var metadata = JObject.Parse(installation.Metadata);
            Assert.False((bool)metadata["UpToDate"]);
            Assert.Equal("Ann Lee", (string)metadata["UserName"]);
            Assert.Equal(new[] { 1, 1 }, installation.Step);
            var items = installation.Items.Cast<NamedUpdateItem>().ToList();
            var types = items.Select(i => (string)JObject.Parse(i.Metadata)["UpdateType"]).ToList();
            // The lists are compared element by element, so the service must return the items in
            // exactly this order.
            Assert.Equal(new[] { "Upload", "Delete", "NewFolder", "File", "Firmware", "Prompt", "File" }, types);
            // n is an item's position in both items and types, which run in parallel.
            var downloads = items.Where((i, n) => types[n] == "File" || types[n] == "Firmware").ToList();
            // Destination is used when present and Filename otherwise; for example, the expected
            // list holds "Firmware/app.bin" for the Firmware item.
            string Target(NamedUpdateItem i) { var m = JObject.Parse(i.Metadata); return (string)(m["Destination"] ?? m["Filename"]); }
            Assert.Equal(new[] { "Database/vehicles.db", "Firmware/app.bin", "DeviceInfo/checksums.json" }, downloads.Select(Target));

            var downloaded = new Dictionary<string, byte[]>();
            foreach (var item in downloads)
            {
                // Each file is fetched twice, whole and as a stream, and both results must carry
                // the same bytes and length.
                var file = await files.DownloadFile(token, item.Identifier);
                var stream = await files.GetDownloadStreamAsync(token, item.Identifier);
                var streamed = new MemoryStream();
                stream.Stream.CopyTo(streamed);
                Assert.Equal(file.File, streamed.ToArray());
                Assert.Equal(file.File.Length, stream.Length);
                downloaded[Target(item)] = file.File;
            }
            Assert.Equal("F5 application r12\n", Encoding.UTF8.GetString(downloaded["Firmware/app.bin"]));
            var upload = items[types.IndexOf("Upload")];
            await Assert.ThrowsAnyAsync<Exception>(() => files.UploadFile(token, new byte[] { 1, 2, 3 }, upload.Identifier, "Eeprom", null, "F5A10001")); // its progress handler is unassigned

            // Reporting the checksums from the downloaded file makes the device look current, so
            // the next check has nothing to install.
            state["DeviceState"]["Checksums"] = JObject.Parse(Encoding.UTF8.GetString(downloaded["DeviceInfo/checksums.json"]));
            var current = update.CheckForUpdates(token, state.ToString());
            Assert.True((bool)JObject.Parse(current.Metadata)["UpToDate"]);
            Assert.Empty(current.Items);
            state["UpdateLocation"] = "http://localhost/updates"; // without the other update agent keys
            Assert.True((bool)JObject.Parse(update.CheckForUpdates(token, state.ToString()).Metadata)["UpToDate"]);

            // The service appends receipts to receipts.jsonl, one JSON object per line. Single
            // fails if this installation's receipt is missing or written twice.
            await new TaskUpdateServiceConsumer(update, Di.One<ILog>()).SendReceiptToServer(token, installation.InstallationId, null, "F5-GM-100", "F5A10001", null);
            var receipt = File.ReadLines(Path.Combine(Service.State, "receipts.jsonl")).Select(JObject.Parse)
                .Single(r => (string)r["InstallationId"] == installation.InstallationId);
            Assert.True((bool)receipt["IsSuccess"]);
            Assert.Equal("F5A10001", (string)receipt["Installation"]["Serial"]);

            // Both an unissued token and an unknown SKU must fault rather than return an empty
            // answer.
            Assert.Throws<FaultException<UpdateFault>>(() => update.CheckForUpdates("not-issued", state.ToString()));
            Assert.Throws<FaultException<UpdateFault>>(() => update.CheckForUpdates(token, DeviceState("F5-unknown-sku").ToString()));
        }

        private static string Json(object o) => JsonConvert.SerializeObject(o);

        /// <summary>What the F5 broker reports for a stand-in device of stubs/devices.</summary>
        private static JObject DeviceState(string device)
        {
            // The device's eeprom.json supplies Sku and SerialNumber, and its checksums.json is
            // embedded in DeviceState under Checksums.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "devices", device, "DeviceInfo");
            var eeprom = JObject.Parse(File.ReadAllText(Path.Combine(folder, "Eeprom", "eeprom.json")));
            eeprom["Checksums"] = JObject.Parse(File.ReadAllText(Path.Combine(folder, "checksums.json")));
            return new JObject { ["Sku"] = eeprom["SKU_Number"], ["SerialNumber"] = eeprom["Serial_Number"], ["DeviceState"] = eeprom, ["UserGuid"] = null };
        }
    }
}
