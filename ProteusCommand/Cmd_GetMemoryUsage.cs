using System;

namespace ProteusCommand
{
    /// <summary>
    /// Command to get the total application memory space
    /// </summary>
    public class Cmd_GetMemoryUsage : BaseCommand
    {
        private const byte _loc_StringStart = 4;
        private const byte _loc_StringEnd = 59;

        public Cmd_GetMemoryUsage( bool encrypted )
            : base( encrypted, (byte)CommandNumbers.MemoryUsage ) { }

        /// <summary>
        /// Get the packet to be sent to the Payload.
        /// </summary>
        public override byte[] CommandPacket
        {
            get
            {
                return base.CommandPacket;
            }
        }

        private string _all;
        public string MemoryUsage { get { return _all; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _all = GetMemoryUsageFromResponse( response );
            return true;
        }

        private string GetMemoryUsageFromResponse( byte[] response )
        {
            string retString = string.Empty;
            for( int i = _loc_StringStart; i <= _loc_StringEnd; i++ )
            {
                //stop at the '.' terminator or after the whole text area of the packet
                if( response[ i ] == '.' ) return retString;
                retString += ( (Char)( response[ i ] ) ).ToString();
            }
            return retString;
        }
    }
}
