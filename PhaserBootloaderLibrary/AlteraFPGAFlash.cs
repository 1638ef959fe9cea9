/*
 * Models an 'F'-type flash as two back-to-back sectors. Their placement depends on the size chosen
 * at construction. SectorSpan reports which of these sectors an address range touches. Image.Read
 * asks KeepReading after each sector, and Image.Parse passes each finished segment to PadIfNeeded;
 * here those hooks never stop a read and leave data as parsed.
 */
using System.Collections.Generic;

namespace PhaserBootloaderLibrary
{
    public class AlteraFPGAFlash : IFlash
    {
        /// <summary>
        /// Filled once by the constructor; SectorList returns this same list, so changes made
        /// through either are shared.
        /// </summary>
        public List<Sector> Sectors;
        public enum FlashSize
        {
            Flash4k = 0,
            Flash8k = 1,
            Flash16k = 2,
        }
        public byte FlashType { get { return (byte)'F'; } }
        public int ElementSize { get { return 4; } }

        public List<Sector> SectorList { get { return Sectors; } }

        /// <summary>
        /// A size value outside the three cases leaves the list empty, so SectorSpan then returns
        /// false for any range.
        /// </summary>
        public AlteraFPGAFlash(FlashSize flashSize)
        {
            Sectors = new List<Sector>();
            switch(flashSize)
            {
                case FlashSize.Flash4k:
                    // Together the two sectors cover 0x1000–0x49FF and 0x4A00–0xD5FF.
                    Sectors.Add(new Sector() { Address = 0x1000, Count = 0x3A00, Erased = false });
                    Sectors.Add(new Sector() { Address = 0x4A00, Count = 0x8C00, Erased = false });
                    break;

                case FlashSize.Flash8k:
                    Sectors.Add(new Sector() { Address = 0x2000, Count = 0x3A00, Erased = false });
                    Sectors.Add(new Sector() { Address = 0x5A00, Count = 0x8C00, Erased = false });
                    break;

                case FlashSize.Flash16k:
                    // Covers 0x2000–0x8FFF, then 0x9000–0x197FF.
                    Sectors.Add(new Sector() { Address = 0x2000, Count = 0x7000, Erased = false });
                    Sectors.Add(new Sector() { Address = 0x9000, Count = 0x10800, Erased = false });
                    break;
            }
        }

        /// <summary>
        /// Collects, in sector order, each sector that shares an address with the inclusive range
        /// [address, address+count-1]: the range starts inside it, ends inside it, or encloses it.
        /// With Flash4k, address 0x4900 and count 0x200 end at 0x4AFF, so sector 0 matches by start
        /// and sector 1 by end, giving {0, 1} and true.
        /// </summary>
        public bool SectorSpan(out List<int> sectorIndexList, uint address, uint count)
        { 
            sectorIndexList = new List<int>();

            for (int i = 0; i < Sectors.Count; ++i)
            {
                var sector = Sectors[i];
                var endSectoraddress = sector.Address + sector.Count - 1;
                var endSegmentaddress = address + count - 1;

                if ((address >= sector.Address) && (address <= endSectoraddress))
                {
                    sectorIndexList.Add(i);
                }
                else if ((endSegmentaddress >= sector.Address) && (endSegmentaddress <= endSectoraddress))
                {
                    sectorIndexList.Add(i);
                }
                else if ((address < sector.Address) && (endSegmentaddress >= endSectoraddress))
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
