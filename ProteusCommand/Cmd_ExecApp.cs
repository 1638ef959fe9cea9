/*
 * Asks the device to run an application named by a title of at most 15 characters, written as a
 * string from byte 4 of the command packet. The reply echoes a title read with the bounds 4 and
 * 19, and reports success when byte 1 is zero.
 */
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to execute an application on the connected system.
    /// </summary>
    public class Cmd_ExecApp : BaseCommand
    {
        private const byte _loc_AppTitleStart = 4;
        private const byte _loc_AppTitleEnd = 19;

        #region User Command Class Constructors

        /// <summary>
        /// Command the connected system to execute the application in flash memory.
        /// </summary>
        public Cmd_ExecApp( bool encrypted, string appTitle )
            : base( encrypted, (byte)CommandNumbers.ExecApp )
        {
            _appTitle = appTitle;
            // A 20-character title becomes its first 15 characters plus '\0', 16 characters in
            // all, matching the 16 bytes from offset 4 to 19; titles of 15 characters or fewer are
            // kept unchanged.
            if( _appTitle.Length > 15 ) _appTitle = _appTitle.Substring( 0, 15 ) + '\0';
        }

        #endregion

        #region Getters and Setters

        private string _appTitle;
        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;

                ByteArray.FromString( _appTitle, ref cp, _loc_AppTitleStart );

                return cp;
            }
        }

        private string _respAppTitle;
        public string RespAppTitle { get { return _respAppTitle; } }

        private bool _resp_Success = false;
        public bool RespSuccess { get { return _resp_Success; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _respAppTitle = response.ToString( _loc_AppTitleStart, _loc_AppTitleEnd );
            _resp_Success = ( response[ 1 ] == 0 );
            return true;
        }

        #endregion
    }
}
