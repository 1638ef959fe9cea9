using System;
using System.IO;
using Xunit;
using SettingsManager = Resources.SettingsManager.SettingsManager;

namespace Ignition.Tests
{
    public class SettingsManagerTests
    {
        private const string Xml = "<Settings><SettingsGroup Name=\"Device\"><Setting Name=\"Port\" Value=\"COM1\" />"
            + "<SettingsGroup Name=\"Can\"><Setting Name=\"Baud\" Value=\"500\" /></SettingsGroup></SettingsGroup></Settings>";

        public class Link
        {
            public string Port { get; set; }
            public int Timeout { get; set; }
        }

        private static string WriteSettings()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ignition-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "settings.xml");
            File.WriteAllText(file, Xml);
            return file;
        }

        [Fact]
        public void AppliedSettingsAndObjectsAreSavedToTheLoadedFile()
        {
            var file = WriteSettings();
            var manager = new SettingsManager(file);

            manager.ApplySetting("Device.Can.Baud", "250");
            manager.GetSettings().ApplyObject("Device", new Link { Port = "COM2", Timeout = 30 });
            manager.Save();

            var read = new SettingsManager(file);
            var link = read.GetSettingObject<Link>(read.GetSettings(), "Device");
            Assert.Equal("250", read.GetSetting("Device.Can.Baud").Value);
            Assert.Equal("Device", read.GetGroup("Device.Can").GetParent().Name);
            Assert.Equal("COM2", link.Port);
            Assert.Equal(30, link.Timeout);
        }
    }
}
