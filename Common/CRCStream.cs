using System;
using System.IO;

namespace Common
{
    public static class CRCStream
    {
        private static readonly uint[] Table = BuildTable();

        /// <summary>
        /// Runs the CRC-32 register (polynomial 0xEDB88320, starting at all ones) over the next
        /// count bytes of the stream and returns it without the final inversion.
        /// </summary>
        public static uint CRC32(Stream stream, int count)
        {
            uint crc = 0xFFFFFFFF;
            var buffer = new byte[4096];
            int read;
            while (count > 0 && (read = stream.Read(buffer, 0, Math.Min(buffer.Length, count))) > 0)
            {
                for (int i = 0; i < read; i++)
                    crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                count -= read;
            }
            return crc;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
