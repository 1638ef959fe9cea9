/*
 * Reads and writes an application header stored at fixed offsets inside a firmware image byte
 * array, and stamps it with 32-bit CRCs. app_hdr_t reads and writes five 32-bit fields directly in
 * the caller's array, in host byte order, so FillInAppHeader changes the caller's buffer.
 * FillInAppHeader first stores the length of everything after offset 524. It then checksums the
 * bytes before the pre-header CRC field, and the bytes from 524 to the end, through FCE_CRC, which
 * byte-swaps each 32-bit word before calling CRC.Calculate.
 */
using System;
using System.Text;

namespace AppHeaderLibraryCS
{
    public class AppHeader
    {
        public class app_hdr_t
        {
            private byte[] _data;

            public byte[] Data
            {
                get { return _data; }
            }

            public app_hdr_t(byte[] data)
            {
                this._data = data;
            }

            /// <summary>
            /// Field at 0x200; each setter writes 4 bytes, so the array must reach at least 4 bytes
            /// past the field's offset or Array.Copy throws.
            /// </summary>
            public UInt32 post_header_length
            {
                get
                {
                    return BitConverter.ToUInt32(_data, 0x200);
                }
                set
                {
                    byte[] buf = BitConverter.GetBytes(value);
                    Array.Copy(buf, 0, _data, 0x200, buf.Length);
                }
            }

            public UInt32 CRC__pre_header
            {
                get
                {
                    return BitConverter.ToUInt32(_data, 0x204);
                }
                set
                {
                    byte[] buf = BitConverter.GetBytes(value);
                    Array.Copy(buf, 0, _data, 0x204, buf.Length);
                }
            }

            public UInt32 CRC__post_header
            {
                get
                {
                    return BitConverter.ToUInt32(_data, 0x208);
                }
                set
                {
                    byte[] buf = BitConverter.GetBytes(value);
                    Array.Copy(buf, 0, _data, 0x208, buf.Length);
                }
            }

            public UInt32 ver__firmware
            {
                get
                {
                    return BitConverter.ToUInt32(_data, 0x20C);
                }
                set
                {
                    byte[] buf = BitConverter.GetBytes(value);
                    Array.Copy(buf, 0, _data, 0x20C, buf.Length);
                }
            }

            public UInt32 ver__hardware
            {
                get
                {
                    return BitConverter.ToUInt32(_data, 0x210);
                }
                set
                {
                    byte[] buf = BitConverter.GetBytes(value);
                    Array.Copy(buf, 0, _data, 0x210, buf.Length);
                }
            }
        }

        public static void FillInAppHeader(byte[] data)
        {
            app_hdr_t appHeader = new app_hdr_t(data);

            // Must be written before the pre-header CRC, because bytes 0x200-0x203 lie inside the
            // 516 checksummed bytes; a 1024-byte image stores 500.
            appHeader.post_header_length = (uint)(appHeader.Data.Length - 524);
            // 516 is 0x204, so this checksum covers everything up to but not including its own
            // field.
            appHeader.CRC__pre_header = FCE_CRC(appHeader.Data, 0, 516);
            // Starts at 524 (0x20C), so both version fields are covered but neither CRC field is.
            appHeader.CRC__post_header = FCE_CRC(appHeader.Data, 524, appHeader.post_header_length);
        }

        public static Int32 GetAppPostHeaderLength(byte[] data)
        {
            app_hdr_t appHeader = new app_hdr_t(data);
            return (Int32)appHeader.post_header_length;
        }

        /// <summary>
        /// With size 5, buf has 8 bytes: bytes 0-3 land at 3, 2, 1, 0, byte 4 lands at 7, and 4-6
        /// stay zero, so each little-endian word reaches the MSB-first CRC most significant byte
        /// first.
        /// </summary>
        private static UInt32 FCE_CRC(byte[] ptr, UInt32 startIndex, UInt32 size)
        {
            CRC.Parameters crcParams = new CRC.Parameters();
            crcParams.polynomial = 0x04C11DB7;
            crcParams.initialValue = 0x00000000;
            crcParams.finalXOR = 0x00000000;
            crcParams.reflectInput = false;
            crcParams.reflectOutput = false;
            // Whole 32-bit words; a last partial word is padded with zeros
            byte[] buf = new byte[(size + 3) / 4 * 4];

            for (UInt32 i = 0; i < size; i++)
            {
                // Each byte goes to its place in its word, read big-endian
                buf[i ^ 3] = ptr[startIndex + i];
            }

            return CRC.Calculate(buf, (UInt32)buf.Length, crcParams);
        }
    }
}
