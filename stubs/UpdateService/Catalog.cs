// Stands in for the update web service's data: the drive label table, the SKU table, the
// Pritatia SKU maps and one package per folder under data/packages/, each read once at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UpdateService
{
    public class Catalog
    {
        public Catalog(string folder)
        {
            Labels = Read(folder, "labels.json");
            var skus = Read(folder, "skus.json");
            Production = (JObject)skus["Production"];
            Skus = ((JObject)skus["Skus"]).Properties().ToDictionary(p => p.Name, p => (JObject)p.Value);
            PritatiaMaps = (JArray)Read(folder, "pritatia.json")["Maps"];
            Packages = Directory.GetDirectories(Path.Combine(folder, "packages"))
                .Select(d => new Package(d)).ToDictionary(p => p.Key);
            foreach (var sku in Skus)
                if (!Packages.ContainsKey((string)sku.Value["Package"]))
                    throw new InvalidDataException($"SKU {sku.Key} names a missing package.");
            Files = Packages.Values.SelectMany(p => p.Files.Select(f => (Id: p.Key + "/" + f.Key, f.Value)))
                .ToDictionary(f => f.Id, f => f.Value);
        }

        /// <summary>Per family asked for, each drive label and its flags.</summary>
        public JObject Labels { get; }

        /// <summary>Per device family, the SKUs production mode can build ({DisplayName, Tag}).</summary>
        public JObject Production { get; }

        /// <summary>Per SKU: Package, Message, PhoneNumber and the Store products.</summary>
        public Dictionary<string, JObject> Skus { get; }

        public JArray PritatiaMaps { get; }

        public Dictionary<string, Package> Packages { get; }

        /// <summary>Every package file by its identifier, "package folder/path in the package".</summary>
        public Dictionary<string, byte[]> Files { get; }

        public IEnumerable<string> Platforms => Packages.Values.Select(p => p.Platform).Distinct();

        private static JObject Read(string folder, string name) => JObject.Parse(File.ReadAllText(Path.Combine(folder, name)));
    }

    /// <summary>One item of an installation: the identifier a file is downloaded or uploaded by
    /// ("" for a step that moves no file), the item's metadata (UpdateType and what that kind of
    /// step reads), and for a file made for this installation only, its bytes.</summary>
    public class Delivery
    {
        public string Identifier;
        public Dictionary<string, string> Metadata;
        public byte[] Generated;

        public Delivery(string identifier, params (string Key, string Value)[] metadata)
        {
            Identifier = identifier;
            Metadata = metadata.ToDictionary(m => m.Key, m => m.Value);
        }

        public static Delivery Delete(string destination) =>
            new Delivery("", ("UpdateType", "Delete"), ("Destination", destination));
    }

    /// <summary>
    /// One package: manifest.json (Package, Platform, Notes, Uploads; for F5 Firmware, Removes and
    /// Folders; for Lorsatix Components) and the files beside it, each installed at the same path on
    /// the device. How a device is found out of date depends on the platform: F5 by the checksums in
    /// its DeviceInfo/checksums.json, Lorsatix by the revisions in its info.xml, Pritatia by its
    /// VersionNumber.txt. An out-of-date device first sends back the files Uploads lists. A package
    /// whose manifest names a Zip folder is delivered as one file, Zip.zip, holding its files in
    /// that folder.
    /// </summary>
    public class Package
    {
        public const string F5Checksums = "DeviceInfo/checksums.json";
        public const string PritatiaVersion = "VersionNumber.txt";

        public Package(string folder)
        {
            Key = Path.GetFileName(folder);
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            Name = (string)manifest["Package"];
            Platform = (string)manifest["Platform"];
            Notes = manifest["Notes"]?.ToObject<string[]>() ?? new string[0];
            Components = manifest["Components"]?.ToObject<Component[]>() ?? new Component[0];
            Uploads = manifest["Uploads"]?.ToObject<Upload[]>() ?? new Upload[0];
            Firmware = (string)manifest["Firmware"];
            Removes = manifest["Removes"]?.ToObject<string[]>() ?? new string[0];
            Folders = manifest["Folders"]?.ToObject<string[]>() ?? new string[0];
            Zip = (string)manifest["Zip"];
            Files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                var path = file.Substring(folder.Length + 1).Replace('\\', '/');
                if (path != "manifest.json")
                    Files[path] = File.ReadAllBytes(file);
            }
            if (Zip != null)
                Files[Zip + ".zip"] = ZipOf(Zip, Files);
            if (Components.SelectMany(c => c.Files).Any(f => !Files.ContainsKey(f)) || (Firmware != null && !Files.ContainsKey(Firmware))
                || (Platform == "Pritatia" && !Files.ContainsKey(PritatiaVersion)))
                throw new InvalidDataException($"Package {Key} lacks a file its manifest needs.");
        }

        public string Key { get; }
        public string Name { get; }
        public string Platform { get; }
        public string[] Notes { get; }
        public Component[] Components { get; }
        public Upload[] Uploads { get; }
        public string Firmware { get; }
        public string[] Removes { get; }
        public string[] Folders { get; }
        public string Zip { get; }
        public SortedDictionary<string, byte[]> Files { get; }

        /// <summary>A Lorsatix component: the files it installs and the files it removes.</summary>
        public class Component
        {
            public string XPath;
            public string Rev;
            public string[] Files;
            public string[] Removes = new string[0];
        }

        /// <summary>A device file sent back, stored by the service under its file name.</summary>
        public class Upload
        {
            public string Path;
            public string What;
        }

        /// <summary>
        /// What the device whose state the request carries lacks of this package; empty when it is
        /// up to date. The last delivery makes the device report this package afterwards.
        /// </summary>
        public List<Delivery> Differences(JObject request, string installationId)
        {
            var state = request["DeviceState"] as JObject ?? new JObject();
            switch (Platform)
            {
                case "F5":
                    var sums = state["Checksums"] as JObject ?? new JObject();
                    var stale = Files.Keys.Where(p => !string.Equals((string)sums[p], Crc32.Hex(Files[p]), StringComparison.OrdinalIgnoreCase)).ToList();
                    var removed = Removes.Where(p => sums[p] != null).ToList();
                    if (stale.Count == 0 && removed.Count == 0)
                        return new List<Delivery>();
                    var steps = removed.Select(Delivery.Delete)
                        .Concat(Folders.Select(f => new Delivery("", ("UpdateType", "NewFolder"), ("NewFolderPath", f))))
                        .Concat(stale.Where(p => p != Firmware).Select(FileItem));
                    if (stale.Contains(Firmware))
                        steps = steps.Concat(new[]
                        {
                            new Delivery(Key + "/" + Firmware, ("UpdateType", "Firmware"), ("Filename", Firmware)),
                            new Delivery("", ("UpdateType", "Prompt"), ("PromptType", "RebootNotification"), ("Title", "REBOOT DEVICE"),
                                ("Message", "Reboot your device to finish installing its firmware.")),
                        });
                    var fresh = JsonConvert.SerializeObject(Files.ToDictionary(f => f.Key, f => Crc32.Hex(f.Value)), Newtonsoft.Json.Formatting.Indented);
                    return Deliver(steps, F5Checksums, Encoding.UTF8.GetBytes(fresh), installationId);

                case "Lorsatix":
                    var info = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    info.LoadXml((string)state["info.xml"] ?? "");
                    var files = new List<string>();
                    var removes = new List<string>();
                    foreach (var component in Components)
                    {
                        var node = info.SelectSingleNode(component.XPath);
                        if (node?.Value == component.Rev)
                            continue;
                        files.AddRange(component.Files.Except(files));
                        removes.AddRange(component.Removes.Except(removes));
                        if (node != null)
                            node.Value = component.Rev;
                    }
                    return files.Count == 0 ? new List<Delivery>()
                        : Deliver(removes.Select(Delivery.Delete).Concat(files.Select(FileItem)),
                            "info.xml", Encoding.UTF8.GetBytes(info.OuterXml), installationId);

                case "Pritatia":
                    var version = Encoding.UTF8.GetString(Files[PritatiaVersion]).Trim();
                    if (((string)state["Firmware"])?.Trim() == version)
                        return new List<Delivery>();
                    if (Zip != null)
                        return new List<Delivery> { FileItem(Zip + ".zip") };
                    return Files.Keys.Where(p => p != PritatiaVersion).Concat(new[] { PritatiaVersion })
                        .Select(FileItem).ToList();

                default:
                    throw new InvalidDataException($"Package {Key} has an unknown platform {Platform}.");
            }
        }

        /// <summary>The package file installed at the same path on the device.</summary>
        private Delivery FileItem(string path) =>
            new Delivery(Key + "/" + path, ("UpdateType", "File"), ("Destination", path));

        private static byte[] ZipOf(string folder, IDictionary<string, byte[]> files)
        {
            var data = new MemoryStream();
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
                foreach (var file in files)
                    using (var entry = zip.CreateEntry(folder + "/" + file.Key).Open())
                        entry.Write(file.Value, 0, file.Value.Length);
            return data.ToArray();
        }

        /// <summary>The uploads, the steps, and last the file made for this installation.</summary>
        private List<Delivery> Deliver(IEnumerable<Delivery> steps, string lastPath, byte[] last, string installationId)
        {
            var list = Uploads.Select(u => new Delivery(System.IO.Path.GetFileName(u.Path), ("UpdateType", "Upload"), ("Destination", u.Path), ("What", u.What)))
                .Concat(steps).ToList();
            list.Add(new Delivery($"{Key}/{installationId}/{lastPath}", ("UpdateType", "File"), ("Destination", lastPath)) { Generated = last });
            return list;
        }
    }

    /// <summary>CRC-32 (IEEE), the checksum of package files in checksums.json and in downloads.</summary>
    public static class Crc32
    {
        public static uint Of(byte[] data) => ~Common.CRCStream.CRC32(new MemoryStream(data), data.Length);

        public static string Hex(byte[] data) => Of(data).ToString("x8");
    }
}
