/*
 * Records a volume's name, type, root path, label and sizes, either read from a DriveInfo or given
 * directly, and stamps WhenConnected with the local time at which the object was built.
 */
using System;
using System.IO;

namespace Ignition.Core
{
    /// <summary>
    /// A mounted volume as the detectors and brokers see it.
    /// </summary>
    public class VolumeDetails
    {
        /// <summary>
        /// Reads every value from the drive at once; DriveInfo throws if the drive is not ready,
        /// and EjectedOnce stays false.
        /// </summary>
        public VolumeDetails(DriveInfo drive)
            : this(drive.Name, drive.DriveType, drive.RootDirectory.FullName, drive.VolumeLabel, drive.TotalSize, drive.AvailableFreeSpace)
        {
        }

        public VolumeDetails(string name, DriveType driveType, string path, string label, long totalSpace, long availableSpace, bool ejectedOnce = false)
        {
            Name = name;
            DriveType = driveType;
            Path = path;
            VolumeLabel = label;
            TotalSpace = totalSpace;
            AvailableSpace = availableSpace;
            EjectedOnce = ejectedOnce;
            // This is the local time of construction, not a time reported by the drive.
            WhenConnected = DateTime.Now;
        }

        public string Name { get; set; }
        public DriveType DriveType { get; set; }
        public string Path { get; set; }
        public string VolumeLabel { get; set; }
        public long TotalSpace { get; set; }
        public long AvailableSpace { get; set; }
        public bool EjectedOnce { get; set; }
        public DateTime WhenConnected { get; set; }
    }
}
