/*
 * Models the flash layout of one target as contiguous sectors and supports writing a firmware
 * image to it. IFlash is the contract, and XMCFlash is its one implementation here. Its methods
 * map an address range to the sectors it touches, patch an application header into the image's
 * second segment, stop a read once the header's stated length is covered, and pad segments to 4
 * bytes. Segment can dump itself as hex text. The Sectors list, and its order, is state shared by
 * these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CANDeviceLibrary;
using AppHeaderLibraryCS;
using Salsa20LibraryCS;

namespace PhaserBootloaderLibrary
{
  /// <summary>
  /// A flash sector: start address, size in elements, and an erase flag.
  /// </summary>
  public class Sector
  {
    public UInt32 Address;
    public UInt32 Count;
    public bool Erased;
  }
  public class Segment
  {
    public UInt32 Address;
    public byte[] Data;

    /// <summary>
    /// Emits "@" plus the 8-digit hex address, then the bytes as space-separated hex. A line breaks
    /// after lineByteCount*2 bytes, so the default puts 32 bytes per line; 40 bytes give a line of
    /// 32 and a line of 8.
    /// </summary>
    public void WriteToStream(StreamWriter streamWriter, int lineByteCount = 16)
    {
      streamWriter.WriteLine(
        "@" + Address.ToString("X8"));

      int index = 0;
      string line = "";
      foreach(byte b in Data)
      {
        line += String.Format("{0:X2} ", b);
        index++;
        if (index == (lineByteCount * 2))
        {
          streamWriter.WriteLine(line.Trim());
          line = "";
          index = 0;
        }
      }
      if (line.Length > 0)
      {
        streamWriter.WriteLine(line.Trim());
      }
    }
  }
  public class XMCFlash : IFlash
  {
    const UInt32 mask_uncached = 0x04000000;

    const UInt32 XMC_FLASH_SECTOR_1  = 0x08004000u;
    const UInt32 XMC_FLASH_SECTOR_2  = 0x08008000u;
    const UInt32 XMC_FLASH_SECTOR_3  = 0x0800C000u;
    const UInt32 XMC_FLASH_SECTOR_4  = 0x08010000u;
    const UInt32 XMC_FLASH_SECTOR_5  = 0x08014000u;
    const UInt32 XMC_FLASH_SECTOR_6  = 0x08018000u;
    const UInt32 XMC_FLASH_SECTOR_7  = 0x0801C000u;
    const UInt32 XMC_FLASH_SECTOR_8  = 0x08020000u;
    const UInt32 XMC_FLASH_SECTOR_9  = 0x08040000u;
    const UInt32 XMC_FLASH_SECTOR_10 = 0x08080000u;
    const UInt32 XMC_FLASH_SECTOR_11 = 0x080C0000u;
    const UInt32 XMC_FLASH_SECTOR_12 = 0x08100000u;
    const UInt32 XMC_FLASH_SECTOR_13 = 0x08140000u;
    const UInt32 XMC_FLASH_SECTOR_14 = 0x08180000u;
    const UInt32 XMC_FLASH_SECTOR_15 = 0x081C0000u;

    public List<Sector> Sectors;

    public byte FlashType
    {
      get
      {
        // Fixed tag byte identifying this flash kind.
        return (byte)'X';
      }
    }
    public int ElementSize
    {
      get
      {
        // Count values are in bytes here, since KeepReading divides by this.
        return 1;
      }
    }
    public List<Sector> SectorList
    {
      get
      {
        return Sectors;
      }
    }
    public XMCFlash()
    {
      // Fifteen contiguous sectors from 0x08004000: seven of 16 KB, one of 128 KB, seven of 256
      // KB. KeepReading treats Sectors[0] as the base address, so the order matters.
      Sectors = new List<Sector>();
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_1, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_2, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_3, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_4, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_5, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_6, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_7, Count = 1024 * 16, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_8, Count = 1024 * 128, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_9, Count = 1024 * 256, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_10, Count = 1024 * 256, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_11, Count = 1024 * 256, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_12, Count = 1024 * 256, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_13, Count = 1024 * 256, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_14, Count = 1024 * 256, Erased = false });
      Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_15, Count = 1024 * 256, Erased = false });
    }
    /// <summary>
    /// Collects the index of each sector the range touches: its start falls inside, its end falls
    /// inside, or it covers the whole sector. For example, 0x08007FF0 with count 0x20 ends at
    /// 0x0800800F and yields indices 0 and 1. Returns false if no sector matches.
    /// </summary>
    public bool SectorSpan(out List<int> sectorIndexList, UInt32 address, UInt32 count)
    {
      sectorIndexList = new List<int>();
      for (int i = 0; i < Sectors.Count; i++)
      {
        Sector sector = Sectors[i];
        UInt32 sectorEndAddress = (sector.Address + sector.Count - 1);
        UInt32 endAddress = (address + count - 1);
        if ((address >= sector.Address) && (address <= sectorEndAddress))
        {
          sectorIndexList.Add(i);
        }
        else if ((endAddress >= sector.Address) && (endAddress <= sectorEndAddress))
        {
          sectorIndexList.Add(i);
        }
        else if ((address < sector.Address) && (endAddress >= sectorEndAddress))
        {
          sectorIndexList.Add(i);
        }
      }
      return sectorIndexList.Count > 0;
    }    

    /// <summary>
    /// The first segment is sized as 512 bytes whatever its length, so it must not exceed 512. For
    /// segments of 300 and 1000 bytes the buffer is 1512: 300 bytes copied, 212 zeros, then the
    /// second segment at 512.
    /// </summary>
    public void FillAppHeader(Image image)
    {
      int bytesToCopy = 0;
      foreach(Segment segment in image.SegmentList)
      {
        if (bytesToCopy == 0)
        {
          bytesToCopy += 512;
        }
        else
        {
          bytesToCopy += segment.Data.Length;
        }
      }

      byte[] imageAppData = new byte[bytesToCopy];

      int imageAppDataIndex = 0;
      foreach(Segment segment in image.SegmentList)
      {
        for (int i = 0; i < segment.Data.Length; i++)
        {
          imageAppData[imageAppDataIndex++] = segment.Data[i];
        }
        while (imageAppDataIndex < 512)
        {
          imageAppData[imageAppDataIndex++] = 0;
        }
      }

      // Only the 12 bytes at offset 512 are copied back after this, into the start of the second
      // segment. The image must have at least two segments.
      AppHeader.FillInAppHeader(imageAppData);

      Array.Copy(imageAppData, 512, image.SegmentList[1].Data, 0, 12);
    }

    /// <summary>
    /// Stops once the post-header length read from the first segment fits in the span from
    /// Sectors[0] through this sector. For the 0x08008000 sector that span is 0x4000+0x4000 =
    /// 32768. With no segments, or a length of zero or less, it keeps reading.
    /// </summary>
    public bool KeepReading(Image image, Sector sector)
    {
      bool keepReading = true;
      if (image.SegmentList.Count > 0)
      {
        int appPostHeaderLength = AppHeader.GetAppPostHeaderLength(image.SegmentList[0].Data);
        if (appPostHeaderLength > 0)
        {
          long appLength = sector.Address - Sectors[0].Address + (sector.Count/ElementSize);
          if (appPostHeaderLength <= appLength)
          {
            keepReading = false;
          }
        }
      }
      return keepReading;
    }

    public void PadIfNeeded(Segment segment)
    {
      // Pad byte count of data to nearest 4-byte
      if ((segment.Data.Length % 4) != 0)
      {
        // 13 bytes become 16; the added bytes are zero from the new array, and the segment gets
        // this new array.
        byte[] paddedMemoryContents = new byte[segment.Data.Length + (4 - (segment.Data.Length % 4))];
        segment.Data.CopyTo(paddedMemoryContents, 0);
        segment.Data = paddedMemoryContents;
      }
    }
  }

  public interface IFlash
  {
    byte FlashType { get; }
    bool SectorSpan(out List<int> sectorIndexList, UInt32 address, UInt32 count);
    int ElementSize { get; }
    void FillAppHeader(Image image);
    List<Sector> SectorList { get; }
    bool KeepReading(Image image, Sector sector);
    void PadIfNeeded(Segment segment);
  }
}
