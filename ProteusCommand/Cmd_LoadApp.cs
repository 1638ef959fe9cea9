/*
 * Starts an application upload. The application bytes are kept as the base class's PacketData,
 * while the command packet carries a title of up to 15 characters from byte 4 and the declared
 * size as a 64-bit value at bytes 20 to 27. The reply echoes a title and gives a 64-bit size read
 * from byte 20, exposed as RespMaxAppSize.
 */
using System;
using Edge.Common.Math;

namespace ProteusCommand
{
    public class Cmd_LoadApp : BaseCommand
    {
        #region Member Variables

        private const byte _loc_AppTitleStart = 4;
        private const byte _loc_AppTitleEnd = 19;
        private const byte _loc_AppSizeStart = 20;
        private const byte _loc_AppSizeEnd = 27;

        private string _appTitle;
        private UInt64 _appSize;

        #endregion

        #region Constructors
        public Cmd_LoadApp( bool encrypted, string appTitle, UInt64 appSize, byte[] app )
            : base( encrypted, (byte)CommandNumbers.LoadApp, app )
        {
            _appTitle = appTitle;
            // Same truncation as a title longer than 15 characters gets elsewhere: 15 characters
            // plus '\0', which fills bytes 4 to 19.
            if( _appTitle.Length > 15 ) _appTitle = _appTitle.Substring( 0, 15 ) + '\0';
            // appSize is stored as given and is never compared with the length of app.
            _appSize = appSize;
        }
        #endregion

        #region Public Properties
        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;
                ByteArray.FromString( _appTitle, ref cp, _loc_AppTitleStart );
                ByteArray.FromUInt64( _appSize, ref cp, _loc_AppSizeStart );

                return cp;
            }
        }

        private string _respAppTitle;
        public string RespAppTitle { get { return _respAppTitle; } }

        private UInt64 _respMaxAppSize = 0x00;
        public UInt64 RespMaxAppSize { get { return _respMaxAppSize; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _respAppTitle = response.ToString( _loc_AppTitleStart, _loc_AppTitleEnd );
            _respMaxAppSize = response.ToUInt64( _loc_AppSizeStart );
            return true;
        }

        #endregion


    }
}
