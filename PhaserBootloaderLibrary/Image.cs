/*
 * Holds a firmware image as addressed byte segments tied to an IFlash layout and converts it to
 * and from a line-based hex text format. In that format, the first line holds the part character
 * followed by the version, an '@' line opens a segment at a hex address, later lines hold
 * space-separated hex bytes, and 'q' ends the data. Parse hands each finished segment to the
 * flash's PadIfNeeded before storing it. Read drives a caller's callback over the flash sectors,
 * and TotalSize and Checksum summarize the data in segment order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Salsa20LibraryCS;

namespace PhaserBootloaderLibrary
{
    public class Image
    {
        /// <summary>
        /// Written as the first character of the header line and read back from that character.
        /// </summary>
        public byte Part;
        public string Version;
        public const string CurrentVersion = "1";
        private List<Segment> _segmentList;
        public List<Segment> SegmentList { get { return _segmentList; } }
        /// <summary>
        /// Sum of the segment data lengths; 0 when no segment has been added or parsed.
        /// </summary>
        public int TotalSize
        {
            get
            {
                int sum = 0;
                if(_segmentList != null)
                {
                    foreach (var item in _segmentList)
                    {
                        sum += (item.Data.Length);
                    }
                }
                return sum;
            }
        }
        /// <summary>
        /// CRC32 over all segment bytes joined in list order, so reordering segments changes the
        /// value; 0 when there are no segments.
        /// </summary>
        public uint Checksum
        {
            get
            {
                uint crc = 0;
                if(_segmentList != null)
                {
                    var data = new List<byte>();
                    foreach (var item in _segmentList)
                    {
                        data.AddRange(item.Data);
                    }
                    crc = CRCStream.CRC32(data.ToArray(), 0, data.Count);                    
                }
                return crc;
            }
        }
        private IFlash _flash;
        public IFlash Flash { get { return _flash; } }
        /// <summary>
        /// Version starts as CurrentVersion; Parse replaces it with the text that follows the part
        /// character in the file.
        /// </summary>
        public Image(IFlash flash, byte part = 0)
        {
            _flash = flash;
            Part = part;
            Version = CurrentVersion;
        }
        /// <summary>
        /// Creates the list on first use; segments keep insertion order.
        /// </summary>
        public void AddSegment(Segment segment)
        {
            if(_segmentList == null)
            {
                _segmentList = new List<Segment>();
            }
            SegmentList.Add(segment);
        }
        /// <summary>
        /// Awaits the callback for each flash sector in list order and stops after the first sector
        /// for which KeepReading returns false. Returns false only when no callback is given.
        /// </summary>
        public async Task<bool> Read(Func<Sector, Task> readCallback)
        {
            bool ret = false;
            if (readCallback != null)
            {
                foreach (var sector in _flash.SectorList)
                {
                    await readCallback(sector);
                    if(_flash.KeepReading(this, sector) == false)
                    {
                        break;
                    }
                }
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Disposing the StreamWriter also closes the caller's stream. Any exception is swallowed
        /// and reported as false.
        /// </summary>
        public bool SaveToFile(Stream stream, bool writeVersionLine = true, int lineByteCount = 16)
        {
            bool ret = false;
            try
            {
                using (var sw = new StreamWriter(stream))
                {
                    if (writeVersionLine)
                    {
                        // Part and Version share one line with no separator, which is how Parse
                        // splits them apart again.
                        sw.Write((char)Part);
                        sw.WriteLine(Version);
                    }
                    foreach (var item in SegmentList)
                    {
                        item.WriteToStream(sw, lineByteCount);
                    }
                    sw.WriteLine("q");
                }
                ret = true;
            }
            catch 
            { 
            }
            return ret;
        }
        public bool Parse(byte[] bytes)
        {
            bool ret;
            using (var ms = new MemoryStream(bytes))
            { 
                using (var sr = new StreamReader(ms))
                {
                    ret = Parse(sr);
                }
            }
            return ret;
        }
        /// <summary>
        /// Replaces any earlier segments. Returns true only if at least one data line was read. A
        /// blank line or the end of input ends parsing just like 'q'.
        /// </summary>
        public bool Parse(StreamReader sr)
        {
            bool ret = false;
            Segment segment = null;
            _segmentList = new List<Segment>();

            var l = sr.ReadLine();
            Part = (byte)l[0];
            Version = l.Substring(1);

            l = sr.ReadLine();
            while ((l != null) && (l.Length > 0))
            {
                l = l.Trim();
                if (l[0] == 'q')
                    break;

                if (l[0] == '@')
                {
                    // A segment is stored only once it has data, so an '@' line with no data lines
                    // after it is dropped.
                    if ((segment != null) && (segment.Data != null) && (segment.Data.Length > 0))
                    {
                        _flash.PadIfNeeded(segment);
                        _segmentList.Add(segment);
                    }
                    segment = new Segment()
                    {
                        Address = Convert.ToUInt32(l.Substring(1), 16),
                    };
                }
                else if (segment != null)
                {
                    var parts = l.Split(' ');
                    if ((parts != null) && (parts.Length > 0))
                    {
                        if (segment.Data == null)
                        {
                            segment.Data = new byte[parts.Length];
                        }
                        else
                        {
                            // Example: '@1000' then '01 02' allocates 2 bytes. Then '03' resizes
                            // Data to 3, and offset 2 places it last, giving {01, 02, 03} at
                            // 0x1000.
                            Array.Resize(ref segment.Data, (segment.Data.Length + parts.Length));
                        }
                        var offset = segment.Data.Length - parts.Length;
                        for (var i = 0; i < parts.Length; i++)
                        {
                            segment.Data[i + offset] = Convert.ToByte(parts[i], 16);
                        }
                        ret = true;
                    }

                }

                l = sr.ReadLine();
            }
            // Stores the last open segment, because no later '@' line triggers its storage.
            if ((segment != null) && (segment.Data != null) && (segment.Data.Length > 0))
            {
                _flash.PadIfNeeded(segment);
                _segmentList.Add(segment);
            }
            return ret;
        }

        /// <summary>
        /// Passes this image to the flash layout's own header routine.
        /// </summary>
        public void FillAppHeader()
        {
            _flash.FillAppHeader(this);
        }


    }
}
