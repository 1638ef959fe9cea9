/*
 * Checks that settings survive a save and reload through SettingsManager. The first test applies
 * single values and whole objects to a temporary file, saves it, and reads it back through a
 * second manager. The second test points a manager at a file that does not exist yet: missing
 * settings read as null, and Save creates the file.
 */
using System;
using System.IO;
using Xunit;
using SettingsManager = Resources.SettingsManager.SettingsManager;

namespace Ignition.Tests
{
    public class SettingsManagerTests
    {
        /// <summary>
        /// Group "Can" is nested inside "Device", so a dotted path such as "Device.Can.Baud"
        /// reaches a setting two groups deep; Baud starts at 500 so the change to 250 can be seen.
        /// </summary>
        private const string Xml = "<Settings><SettingsGroup Name=\"Device\"><Setting Name=\"Port\" Value=\"COM1\" />"
            + "<SettingsGroup Name=\"Can\"><Setting Name=\"Baud\" Value=\"500\" /></SettingsGroup></SettingsGroup></Settings>";

        public class Link
        {
            public string Port { get; set; }
            public int Timeout { get; set; }
            public bool Secure { get; set; }
            public FileAccess Access { get; set; }
        }

        public class Profile
        {
            public Link Link { get; set; }
        }

        /// <summary>
        /// A fresh GUID-named folder per call keeps tests from sharing or overwriting each other's
        /// settings file.
        /// </summary>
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
            manager.GetSettings().ApplyObject("Device", new Link { Port = "COM2", Timeout = 30, Secure = true, Access = FileAccess.Write });
            // A nested object property becomes a child group named after the property, here
            // "Device.Link"; its null Port must come back as a null value and its Timeout 5 as the
            // string "5".
            manager.GetSettings().ApplyObject("Device", new Profile { Link = new Link { Port = null, Timeout = 5 } });
            manager.Save();

            // A second manager on the same file shows the values reached the disk and were not
            // only held in memory.
            var read = new SettingsManager(file);
            var link = read.GetSettingObject<Link>(read.GetSettings(), "Device");
            Assert.Equal("250", read.GetSetting("Device.Can.Baud").Value);
            Assert.Equal("Device", read.GetGroup("Device.Can").GetParent().Name);
            Assert.Equal("COM2", link.Port);
            Assert.Equal(30, link.Timeout);
            Assert.True(link.Secure);
            Assert.Equal(FileAccess.Write, link.Access);
            Assert.Equal("5", read.GetSetting("Device.Link.Timeout").Value);
            Assert.Null(read.GetSetting("Device.Link.Port").Value);
        }

        [Fact]
        public void SettingsOfAMissingGroupReadAsNoneAndAreMadeInANewFile()
        {
            // WriteSettings only supplies a fresh folder here; new.xml inside it does not exist
            // until Save.
            var file = Path.Combine(Path.GetDirectoryName(WriteSettings()), "new.xml");
            var manager = new SettingsManager(file);

            Assert.Null(manager.GetSetting("Device.Can.Baud"));
            // Applying a setting under absent groups must create both Device and Can before Save
            // writes them.
            manager.ApplySetting("Device.Can.Baud", "250");
            manager.Save();

            Assert.Equal("250", new SettingsManager(file).GetSetting("Device.Can.Baud").Value);
        }
    }
}
