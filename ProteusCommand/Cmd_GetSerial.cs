using System;

namespace ProteusCommand
{
    /// <summary>
    /// Command to get the device serial number
    /// </summary>
    public class Cmd_GetSerial : BaseCommand
    {
        private const byte _loc_SerialStart = 4;
        private const byte _loc_SerialEnd = 59;

        #region Public Properties
        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;

                cp[ 2 ] = 0x01;		//setting all info to true

                return cp;
            }
        }

        private string _serialNumber;
        public string SerialNumber { get { return _serialNumber; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _serialNumber = GetSerialFromResponse( response );
            return true;
        }
        #endregion
        #region Constructors
        public Cmd_GetSerial( bool encrypted )
            : base( encrypted, (byte)CommandNumbers.GetSerial ) { }

        #endregion

        /// <summary>
        /// Returns the serial from the current response
        /// </summary>
        /// <returns>Serial Number stored in the current response.  Empty if Serial is not present in response.</returns>
        private string GetSerialFromResponse( byte[] response )
        {
            string retString = string.Empty;
            for( int i = _loc_SerialStart; i <= _loc_SerialEnd; i++ )
            {
                //check for end, will be terminated with a 0x00
                if( response[ i ] == 0x00 ) return retString;
                retString += ( (Char)( response[ i ] ) ).ToString();
            }
            return retString;
        }
    }
}
