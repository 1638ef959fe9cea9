/*
 * Computes a 32-bit CRC bit by bit over a byte array, using a caller-supplied polynomial, initial
 * value, final XOR and reflection flags. Calculate runs CalculateRemainder starting from the
 * initial value and passes the result to Finalize, which may bit-reverse it and then applies the
 * final XOR. Table only allocates and exposes a zeroed 256-entry array; the calculation never
 * reads it.
 */
using System;

namespace AppHeaderLibraryCS
{
    public class CRC
    {
        private const int CHAR_BIT = 8;
        private const int SCHAR_MIN = (-128);
        private const int SCHAR_MAX = 127;
        private const int UCHAR_MAX = 0xff;

        /// <summary>
        /// Plain settings holder read by Calculate; AppHeader fills it for a non-reflected CRC with
        /// zero initial value and zero final XOR.
        /// </summary>
        public class Parameters
        {
            public UInt32 polynomial;
            public UInt32 initialValue;
            public UInt32 finalXOR;
            public bool reflectInput;
            public bool reflectOutput;
        }

        public class Table
        {
            private Parameters parameters;
            private UInt32[] table;

            public void InitTable()
            {
                // UCHAR_MAX+1 gives 256 entries, one per byte value, all left at zero.
                table = new uint[UCHAR_MAX+1];
            }

            public Table(ref Parameters parameters)
            {
                this.parameters = parameters;
                InitTable();
            }

            private Parameters GetParameters()
            {
                return parameters;
            }

            public uint[] GetTable()
            {
                return table;
            }

            public uint this[int index]
            {
                get { return table[index]; }
            }
        }

        private static UInt32 Finalize(UInt32 remainder, UInt32 finalXOR, bool reflectOutput)
        {
            if (reflectOutput == true)
            {
                remainder = Reflect(remainder, 32);
            }

            return (remainder ^ finalXOR);
        }

        /*
         * The 'numBits' least-significant bits of the value are processed
         * (reflected) while the rest are ignored.
         */
        private static UInt32 Reflect(UInt32 value, UInt16 numBits)
        {
            // Bits leave the bottom of value and enter the bottom of reflection, reversing their
            // order; Reflect(0b0011, 4) gives 0b1100, and bits above numBits are dropped.
            uint reflection = 0;
            UInt16 i;

            for (i = 0; i < numBits; ++i)
            {
                reflection = ((reflection << 1) | (value & 1));
                value >>= 1;
            }

            return reflection;
        }

        private static UInt32 CalculateRemainder(byte[] data, UInt32 size, Parameters parameters, UInt32 remainder)
        {
            // Reflected form runs least significant bit first: the byte enters the low end, the
            // register shifts right, and the polynomial is bit-reversed to match.
            if (parameters.reflectInput == true)
            {
                UInt32 reflectedPolynomial = Reflect(parameters.polynomial, 32);
                UInt32 i = 0;

                // Reads size bytes starting at index 0, so data must hold at least that many.
                while (size-- > 0)
                {
                    remainder = (remainder ^ data[i++]);

                    UInt16 j;
                    for (j = 0; j < CHAR_BIT; ++j)
                    {
                        if ((remainder & 1) == 1)
                        {
                            remainder = (remainder >> 1) ^ reflectedPolynomial;
                        }
                        else
                        {
                            remainder >>= 1;
                        }
                    }
                }
            }
            else
            {
                UInt32 i = 0;

                while (size-- > 0)
                {
                    // Normal form: the byte is XORed into the top 8 bits, and each of the 8 steps
                    // shifts left, XORing the polynomial whenever the bit leaving the top was 1.
                    remainder = (remainder ^ ((UInt32)data[i++] << (32 - CHAR_BIT)));

                    UInt16 j;
                    for (j = 0; j < CHAR_BIT; ++j)
                    {
                        if ((remainder & 0x80000000) == 0x80000000)
                        {
                            remainder = (remainder << 1) ^ parameters.polynomial;
                        }
                        else
                        {
                            remainder <<= 1;
                        }
                    }
                }
            }

            return remainder;
        }

        public static UInt32 Calculate(byte[] data, UInt32 size, Parameters parameters)
        {
            // The reflected path already leaves the register bit-reversed, so Finalize reverses it
            // again only when the two flags differ.
            return (Finalize(CalculateRemainder(data, size, parameters, parameters.initialValue),
                             parameters.finalXOR,
                             (parameters.reflectInput ^ parameters.reflectOutput)));
        }
    }
}
