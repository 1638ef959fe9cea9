/*
 * Models an 'E'-type memory as a single 0x1000-byte sector at address 0 and reports whether an
 * address range overlaps it. Its header, padding and read-stop hooks do nothing, so Image.Read
 * visits the sector and Image.Parse keeps segments as parsed.
 */
using System.Collections.Generic;

namespace PhaserBootloaderLibrary
{
    public class EEPromFlash : IFlash
    {
        public List<Sector> Sectors;
        public byte FlashType { get { return (byte)'E'; } }
        public int ElementSize { get { return 4; } }

        public List<Sector> SectorList { get { return Sectors; } }

        public EEPromFlash()
        {
            Sectors = new List<Sector>();
            // Covers 0x0000–0x0FFF inclusive.
            Sectors.Add(new Sector() { Address = 0, Count = 0x1000, Erased = false });
        }


        /// <summary>
        /// Adds index 0 when the inclusive range [address, address+count-1] starts inside, ends
        /// inside or encloses the sector. For example, address 0xFF0 with count 0x20 starts inside
        /// and gives {0} and true, while address 0x1100 matches nothing and gives false.
        /// </summary>
        public bool SectorSpan(out List<int> sectorIndexList, uint address, uint count)
        {
            sectorIndexList = new List<int>();

            for (int i = 0; i < Sectors.Count; ++i)
            {
                var sector = Sectors[i];
                var endSectorAddress = sector.Address + sector.Count - 1;
                var endSegmentAddress = address + count - 1;

                if ((address >= sector.Address) && (address <= endSectorAddress))
                {
                    sectorIndexList.Add(i);
                }
                else if ((endSegmentAddress >= sector.Address) && (endSegmentAddress <= endSectorAddress))
                {
                    sectorIndexList.Add(i);
                }
                else if ((address < sector.Address) && (endSegmentAddress >= endSectorAddress))
                {
                    sectorIndexList.Add(i);
                }
            }
            return (sectorIndexList.Count > 0);
        }
        public void FillAppHeader(Image image)
        {
        }
        public bool KeepReading(Image image, Sector sector)
        {
            return true;
        }
        public void PadIfNeeded(Segment segment)
        {
        }
    }
}
