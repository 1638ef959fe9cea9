/*
 * Implements byte stuffing: an END byte delimits frames, and an END or ESC inside data is written
 * as ESC followed by ESC_END or ESC_ESC. Copy escapes outgoing bytes. Unescape reverses this in
 * place and stops at the first END that follows data, reporting where it was. A ref flag carries a
 * pending ESC from one call to the next, so an escape pair split across reads still decodes.
 */
using System;

namespace Devices.Communication.Lorsatix.Internal
{
    public class PSlip
    {
        public const int PSLIP_END = 0x13;
        public const int PSLIP_ESC = 0x34;
        public const int PSLIP_ESC_END = 0x2C;
        public const int PSLIP_ESC_ESC = 0x02;

        /// <summary>
        /// Convenience overload that starts with no pending escape and discards the END position.
        /// </summary>
        public static int Unescape(byte[] dest, int length)
        {
            bool esc = false;
            int _;
            return Unescape(dest, length, out _, ref esc);
        }
        /// <summary>
        /// Decodes dest[0..length) in place and returns the decoded count. Writing never overtakes
        /// reading, because each output byte consumes at least one input byte. bookend is the input
        /// index of the terminating END, or -1 when none was met.
        /// </summary>
        public static int Unescape(byte[] dest, int length, out int bookend, ref bool esc)
        {
            int aft = 0;
            bookend = -1;
            for (int bef = 0; bef < length; ++bef)
            {
                byte datum = dest[bef];
                if (esc)
                {
                    switch (datum)
                    {
                        case PSLIP_ESC_END:
                            dest[aft] = PSLIP_END;
                            break;
                        case PSLIP_ESC_ESC:
                            dest[aft] = PSLIP_ESC;
                            break;
                        default:
                            // An ESC followed by anything other than ESC_END or ESC_ESC is
                            // rejected.
                            throw new FormatException($"Unexpected escaped character {datum:X2}");
                    }
                    ++aft;
                    esc = false;
                }
                else
                {
                    switch (datum)
                    {
                        case PSLIP_ESC:
                            esc = true;
                            break;
                        case PSLIP_END:
                            // An END before any data byte, such as a leading delimiter, is
                            // skipped. After data it ends the frame, and setting bef to length
                            // exits the loop. Example: input END, A, B, END, C leaves A, B at the
                            // start, returns 2 and sets bookend to 3.
                            if (aft > 0)
                            {
                                bookend = bef;
                                bef = length;
                            }
                            break;
                        default:
                            dest[aft++] = dest[bef];
                            break;
                    }
                }
            }
            return aft;
        }
        /// <summary>
        /// Escapes src into dest starting at destOffset and returns the bytes written. extra counts
        /// the inserted ESC bytes, so dest needs up to twice src.Length free. Example: src holding
        /// END then one plain byte writes ESC, ESC_END and that byte, and returns 3. No END
        /// delimiter is appended.
        /// </summary>
        public static int Copy(byte[] dest, int destOffset, byte[] src)
        {
            int extra = 0;

            int length = src.Length;

            for (int i = 0; i < length; ++i)
            {
                var octet = src[i];
                switch (octet)
                {
                    default:
                        dest[destOffset + i + extra] = octet;
                        break;
                    case PSLIP_END:
                        dest[destOffset + i + extra] = PSLIP_ESC;
                        ++extra;
                        dest[destOffset + i + extra] = PSLIP_ESC_END;
                        break;
                    case PSLIP_ESC:
                        dest[destOffset + i + extra] = PSLIP_ESC;
                        ++extra;
                        dest[destOffset + i + extra] = PSLIP_ESC_ESC;
                        break;
                }
            }
            return length + extra;
        }
    }
}
