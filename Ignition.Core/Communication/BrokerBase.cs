using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ignition.Core.Communication
{
    /// <summary>
    /// What the SD card brokers share: telling the product from the firmware file (*.gcf) on a
    /// card, naming the card for its product, and clearing a card while keeping its firmware.
    /// </summary>
    public abstract class BrokerBase
    {
        public const string FIRMWARE_MASK = "*.gcf";

        /// <summary>Where a card's firmware is kept while the card is cleared.</summary>
        public static readonly string SAVED_GCF_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ignition", "Saved_GCF");

        /// <summary>
        /// The SKU that the name of a firmware file on the drive maps to, else the given SKU.
        /// </summary>
        public static string FindSkuFromFirmware(VolumeDetails drive, string sku, Dictionary<string, string> skuMap)
        {
            return FirmwareFiles(drive.Name).Select(f => Path.GetFileName(f))
                .Where(skuMap.ContainsKey).Select(f => skuMap[f]).FirstOrDefault() ?? sku;
        }

        /// <summary>
        /// The first drive whose firmware names a SKU, as (SKU, drive name); null if none does.
        /// </summary>
        public static Tuple<string, string> FindSkuFromFirmware(IEnumerable<VolumeDetails> drives, string sku, Dictionary<string, string> skuMap)
        {
            return drives.Select(d => Tuple.Create(FindSkuFromFirmware(d, sku, skuMap), d.Name))
                .FirstOrDefault(t => t.Item1 != null);
        }

        /// <summary>
        /// Gives the volume the label through the system's disk utility, unless it already has it;
        /// the volume stays where it is.
        /// </summary>
        public static void RenameDrive(VolumeDetails drive, string label)
        {
            if (drive.VolumeLabel == label || drive.VolumeLabel.EndsWith("/" + label))
                return;

            using (var px = Process.Start(new ProcessStartInfo("diskutil", $"rename \"{drive.Name}\" \"{label}\"") { UseShellExecute = false }))
            {
                px.WaitForExit(10000);
                if (px.ExitCode != 0)
                    throw new IOException($"Renaming {drive.Name} to {label} failed.");
            }
            drive.VolumeLabel = label;
        }

        /// <summary>
        /// Copies the card's firmware files to the program's Saved_GCF folder, then deletes
        /// everything on the card but the firmware files and the given file. Failures to delete
        /// an entry are skipped.
        /// </summary>
        public static void TrySaveGcfAndWipeDrive(VolumeDetails drive, string keep)
        {
            var firmware = FirmwareFiles(drive.Name).ToList();
            var saved = SAVED_GCF_FOLDER;
            try
            {
                Directory.CreateDirectory(saved);
                firmware.ForEach(f => File.Copy(f, Path.Combine(saved, Path.GetFileName(f)), true));
            }
            catch (Exception) { }

            var kept = new HashSet<string>(firmware.Select(Path.GetFullPath));
            if (keep != null)
                kept.Add(Path.GetFullPath(Path.Combine(drive.Name, keep)));

            foreach (var entry in Directory.GetFileSystemEntries(drive.Name, "*", SearchOption.AllDirectories).OrderByDescending(e => e.Length))
            {
                try
                {
                    var full = Path.GetFullPath(entry);
                    if (kept.Contains(full) || kept.Any(k => k.StartsWith(full + Path.DirectorySeparatorChar)))
                        continue;
                    if (Directory.Exists(full))
                        Directory.Delete(full, true);
                    else
                        File.Delete(full);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The folder under the given one that holds the tune (firmware) files; the folder itself
        /// if none does.
        /// </summary>
        public static string CheckForTuneFiles(string folder)
        {
            return FirmwareFiles(folder).Select(Path.GetDirectoryName).FirstOrDefault() ?? folder;
        }

        private static IEnumerable<string> FirmwareFiles(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, FIRMWARE_MASK, SearchOption.AllDirectories) : new string[0];
        }
    }
}
