/*
 * Reads Motorola S-record (S19) text lines into one byte array of 80-byte slots, one slot per data
 * record. Each slot holds the record's ASCII text, padded with '0' characters. Input given as a
 * single line is first split into records. S0 header records are dropped, over-long records abort
 * with an exception, and each record's checksum is verified using SRecordByteToByte, which turns
 * two hex characters into a byte.
 */
using System;

namespace Common
{
    public class S19File
    {
        public static byte[] ReadFirmwareUnsafe( string[] fileLines )
        {
            // A single line holds all records, so split it at each 'S'
            if ( fileLines.Length == 1 )
            {
                // Hex digits never include 'S', so each piece is one record without its leading
                // 'S', which is added back below.
                var newLineSplit = fileLines[ 0 ].Split( new[] { 'S' }, StringSplitOptions.RemoveEmptyEntries );
                fileLines     = new string[ newLineSplit.Length ];
                int ctr = 0;
                foreach ( var line in newLineSplit )
                {
                    fileLines[ ctr++ ] = "S" + line;
                }
            }

            int sLen = 0;
            // Get the count, also, zero out what we dont need
            for ( int line = 0; line < fileLines.Length; line++ )
            {
                // Blank lines hold no record, and the copy below skips them
                if ( String.IsNullOrWhiteSpace( fileLines[ line ] ) )
                {
                    continue;
                }

                if ( fileLines[ line ].StartsWith( "S0" ) )
                {
                    fileLines[ line ] = String.Empty;
                    continue;
                }

                if ( fileLines[ line ].Length > 80 )
                {
                    throw new Exception( String.Format( "A record in the S file was larger than 80 bytes! (line {0})", line + 1 ) );
                }

                // Calculate checksum
                int chkSum = 0;
                byte[] dat = System.Text.Encoding.UTF8.GetBytes( fileLines[ line ] );

                // Example: "S113..." has the count 0x13 = 19 bytes, so len is 38 characters. The
                // loop sums the pairs at offsets 2 to 38, which are the count plus 18 address and
                // data bytes, and the checksum pair is at offset 40.
                var len = SRecordByteToByte( dat, 2 ) * 2;
                for ( int i = 2; i < 4 + len - 2; i += 2 )
                {
                    chkSum += SRecordByteToByte( dat, i );
                }
                chkSum = ( ~chkSum ) & 0xFF;
                var chkSumDat = SRecordByteToByte( dat, 4 + len - 2 );
                // A mismatch is only printed to the console; the record is kept.
                if ( (byte)chkSum != chkSumDat )
                {
                    System.Console.WriteLine( string.Format( "Checksum calculated for firmware line {2} was {0:X}, does not match S record checksum of {1:X}", (byte)chkSum, chkSumDat, line + 1 ) );
                }

                fileLines[ line ] = fileLines[ line ].PadRight( 80, '0' );
                sLen++;
            }

            var returnStruct = new byte[ 80 * sLen ];
            long idx = 0;
            foreach ( var line in fileLines )
            {
                // Skips the blanked S0 records, so the number of copied slots matches sLen and the
                // array size.
                if ( String.IsNullOrWhiteSpace( line ) )
                {
                    continue;
                }

                var thisLine = System.Text.Encoding.UTF8.GetBytes( line );
                Buffer.BlockCopy( thisLine, 0, returnStruct, (int)idx, 80 );
                idx += 80;
            }

            return returnStruct;
        }

        static private byte SRecordByteToByte( byte[] buf, int offset )
        {
            var i = offset;

            // Example: "3F" gives 3 * 16 + 15 = 63. Characters other than '0' to '9' are read as
            // uppercase A to F.
            int upper = buf[ i ] >= 48 && buf[ i ] <= 57 ? buf[ i ] - 48 : ( 10 + ( buf[ i ] - 0x41 ) );
            int lower = buf[ i + 1 ] >= 48 && buf[ i + 1 ] <= 57 ? buf[ i + 1 ] - 48 : ( 10 + ( buf[ i + 1 ] - 0x41 ) );

            return (byte)( upper * 16 + lower );
        }
    }
}
