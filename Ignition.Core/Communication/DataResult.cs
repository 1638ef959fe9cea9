using System.IO;

namespace Ignition.Core.Communication
{
    /// <summary>
    /// A file downloaded whole, with the checksum the service gave for it.
    /// </summary>
    public class DataResult
    {
        public byte[] File { get; set; }
        public ushort Checksum { get; set; }
    }

    /// <summary>
    /// A file being downloaded, with the checksum and length the service gave for it.
    /// </summary>
    public class StreamResult
    {
        public int Checksum { get; set; }
        public int Length { get; set; }
        public Stream Stream { get; set; }
    }
}
