using System;
using System.Collections.Generic;

namespace ProteusCommand
{
    /// <summary>
    /// Command protocol information:
    /// The command is the first byte in all packets, both COMMAND and RESPONSE
    /// Packet size is fixed at 64 bytes
    /// The last byte of a packet is 0xED when no more packets follow and 0x00 when more packets follow
    /// </summary>

    public abstract class BaseCommand
    {
        #region Member Variables

        private bool _savePages = false;
        private bool _retryFailedDataPackets = true;
        private List<byte[]> _commandPages = new List<byte[]>();
        private List<byte[]> _responsePages = new List<byte[]>();
        private ResponseParseResults _lastResponseParseResult = ResponseParseResults.None;

        #endregion

        #region Constructors

        /// <summary>
        /// Send the command with just the command number in its raw form, no extra bytes after.
        /// </summary>
        /// <param name="commandNum">Command to issue.</param>
        public BaseCommand( bool encrypted, byte commandNum )
        {
            _encrypted = encrypted;
            _commandNum = commandNum;
        }

        /// <summary>
        /// Send the command along with the data as additional bytes to the command. If the length of packetData 
        /// is greater than can be transmitted in a single packet a command packet will be sent first followed
        /// by the remaining data in additional packets.
        /// </summary>
        /// <param name="commandNum">Command to issue.</param>
        /// <param name="packetData">Data to send along with the command.</param>
        public BaseCommand( bool encrypted, byte commandNum, byte[] packetData )
        {
            _encrypted = encrypted;
            _commandNum = commandNum;

            if( packetData == null )
            {
                _packetData = new byte[ 0 ];
            }
            else
            {
                _packetData = new byte[ packetData.Length ];
                _packetData = (byte[])packetData.Clone();
            }
        }

        /// <summary>
        /// Send the command along with the data as additional bytes to the command. If the length of packetData 
        /// is greater than can be transmitted in a single packet a command packet will be sent first followed
        /// by the remaining data in additional packets. The sendAsRawData flag determines if the command 
        /// packet is also sent with the data in a single packet and therefore does not have the command number.
        /// </summary>
        /// <param name="commandNum">Command to issue.</param>
        /// <param name="packetData">Data to send along with the command.</param>
        /// <param name="sendAsRawData">True to send the command only as raw data going to the payload module. No command required.</param>
        public BaseCommand( bool encrypted, byte commandNum, byte[] packetData, bool sendAsRawData )
        {
            _encrypted = encrypted;
            _commandNum = commandNum;
            _packetData = new byte[ packetData.Length ];
            _packetData = (byte[])packetData.Clone();
            _sendAsRawData = sendAsRawData;
        }

        #endregion

        #region Public Properties

        public bool SavePages
        {
            get { return _savePages; }
            set { _savePages = value; }
        }

        //Some Constant Properties
        protected const uint _packetSize = 64;
        protected const byte _loc_ResponseDone = 0x3F;
        protected const byte _response_Done = 0xED;
        protected const byte _response_MorePacketsToFollow = 0x00;

        public uint PACKETSIZE { get { return _packetSize; } }

        public byte LOC_RESPONSEDONE { get { return _loc_ResponseDone; } }

        public byte RESPONSE_DONE { get { return _response_Done; } }

        public byte RESPONSE_MOREPACKETSTOFOLLOW { get { return _response_MorePacketsToFollow; } }

        private bool _encrypted = false;
        public bool Encrypted
        {
            get { return _encrypted; }
            set { _encrypted = value; }
        }

        private byte _commandNum = 0x00;
        public byte CommandNum
        {
            get { return _commandNum; }
            set { _commandNum = value; }
        }

        /// <summary>
        /// Command number with encrypted flag on front.
        /// </summary>
        public byte CommandNum_Full { get { return (byte)( CommandNum | ( _encrypted ? 0x80 : 0x00 ) ); } }

        private byte[] _packetData = null;
        public byte[] PacketData
        {
            get { return _packetData; }
            set { _packetData = value; }
        }

        private bool _sendAsRawData = false;
        public bool SendAsRawData
        {
            get { return _sendAsRawData; }
            set { _sendAsRawData = value; }
        }
        public bool RetryFailedDataPackets
        {
            get { return _retryFailedDataPackets; }
            set { _retryFailedDataPackets = value; }
        }
        public byte[][] CommandPages { get { return _commandPages.ToArray(); } }
        public byte[][] ResponsePages { get { return _responsePages.ToArray(); } }
        public ResponseParseResults LastResponseParseResult { get { return _lastResponseParseResult; } }

        /// <summary>
        /// Gets an array of bytes that represents the command packet as required by the device.
        /// </summary>
        protected byte[] EmptyCommandPacket
        {
            get
            {
                //The command packet is 64 bytes in length
                byte[] data = new byte[ _packetSize ];

                //Initialize all values to 0
                data.Initialize();

                data[ 0x00 ] = (byte)( _commandNum | ( _encrypted ? 0x80 : 0x00 ) );

                return data;
            }
        }

        /// <summary>
        /// Get the packet to be sent to the Revolution Instrument.
        /// </summary>
        public virtual byte[] CommandPacket { get { return EmptyCommandPacket; } }

        /// <summary>
        /// Return the number of bytes to check between Input and Output packets to see if they match. A value of 1 is equal to just the command number.
        /// </summary>
        public virtual Int16 HeaderBytes { get { return 1; } }

        private bool _commandUnknown = false;
        public bool CommandUnknown { get { return _commandUnknown; } }

        private bool _commandUnknown_RecoveryMode = false;
        public bool CommandUnknown_RecoveryMode { get { return _commandUnknown_RecoveryMode; } }

        private bool _usbModeNotAvailable = false;
        public bool USBModeNotAvailable { get { return _usbModeNotAvailable; } }

        public virtual bool SupportsTimeoutRecoveryCommand { get { return false; } }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Load the data from the given response. If the response is invalid or extra data handling is required return false and an
        /// exception will be thrown. This will only be called from the main ParseResponse() function so if the response is valid 
        /// the calling sequence will be ResponseMatches, LoadDataFromResponse, ParseResponse.
        /// </summary>
        /// <param name="response">Response byte array.</param>
        /// <returns>True if the load was able to parse the response, false will cause an exception to be thrown.</returns>
        protected abstract bool LoadDataFromResponse( byte[] response );

        /// <summary>
        /// Determine if the command matches the given response.  If the command is not the same as the response then the RevolutionPacketProtocol assumes an inadvertent loss of communications and will try to reconnect.
        /// </summary>
        /// <param name="response">Response from the Revolution to check.</param>
        /// <returns>True if the response matches the interface, false otherwise.</returns>
        protected bool ResponseMatches( byte[] response )
        {
            const byte cmdAppPacketData = 0x70;

            // Get the command bytes that we are checking to make sure they match.
            byte[] cmdToTest = this.CommandPacket;
            int byteofs = 0;

            // *********************************************************
            // SPECIAL CASE - We don't check the raw (no command) data
            // *********************************************************
            if( this.GetType() == typeof(Cmd_RawData) )
                return true;


            // Was the command we sent unknown by the device?
            if( response[ 0 ] == (byte)CommandNumbers.InvalidCommand )
                _commandUnknown = true;
            else
                _commandUnknown = false;

            // Was the command we sent unknown by the device while in recovery mode?
            if( response[ 0 ] == (byte)CommandNumbers.InvalidCommand_RecoveryMode )
                _commandUnknown_RecoveryMode = true;
            else
                _commandUnknown_RecoveryMode = false;

            // Was the command we sent not allowed because the USB mode is not active?
            if( response[ 0 ] == (byte)CommandNumbers.USBModeNotAvailable )
                _usbModeNotAvailable = true;
            else
                _usbModeNotAvailable = false;


            if( response[ 0 ] == ( cmdAppPacketData | ( _encrypted ? 0x80 : 0x00 ) ) )
            {
                // the response is an app packet command, the command to compare is in bytes 1 and 2 of the the response
                if( cmdToTest[ 0 ] == ( cmdAppPacketData | ( _encrypted ? 0x80 : 0x00 ) ) )
                {
                    // the command to compare is also an app packet command, compare the response command and packet size
                    byteofs = 0;
                }
                else
                {
                    // the command to compare is w/packet size or sent raw w/o packet size header, compare just the response command
                    byteofs = 1;
                }
            }

            // Always compare the bytes of the original command with the start of the response
            for( int byteidx = byteofs; byteidx < ( byteofs + this.HeaderBytes ); byteidx++ )
            {
                if( response[ byteidx ] != cmdToTest[ byteidx - byteofs ] )
                    return false;
            }

            return true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Parse the given response, the command has already been verified as matching the response.
        /// </summary>
        /// <param name="response">Response byte array.</param>
        /// <returns>Indicator of whether the response was completely processed or is split across multiple packets.</returns>
        public ResponseParseResults ParseResponse( byte[] response )
        {
            if( _savePages )
                this.AddResponsePage( response );

            // First determine which command number this object represents
            if( !ResponseMatches( response ) )
            {
                _lastResponseParseResult = ResponseParseResults.InvalidResponse;
                return _lastResponseParseResult;
            }

            // Second, parse the response for this command
            if( !LoadDataFromResponse( response ) )
            {
                _lastResponseParseResult = ResponseParseResults.None;
                throw new System.Exception( "Unable to load data from response." );
            }

            // Next, see if there is piece of the response that has marked this as the last packet.
            if( this.SendAsRawData )
            {
                _lastResponseParseResult = ResponseParseResults.Success_LastPacket;
                return _lastResponseParseResult;
            }
            else
            {
                // the last byte of the packet marks whether this is the last packet or more packets follow
                if( response[ LOC_RESPONSEDONE ] == RESPONSE_DONE )
                {
                    _lastResponseParseResult = ResponseParseResults.Success_LastPacket;
                    return _lastResponseParseResult;
                }
                else if( response[ LOC_RESPONSEDONE ] == RESPONSE_MOREPACKETSTOFOLLOW )
                {
                    _lastResponseParseResult = ResponseParseResults.Success_MorePackets;
                    return _lastResponseParseResult;
                }
                else
                {
                    throw new System.Exception( "Invalid Response Done value: " + string.Format( "0x{0:X2}", response[ LOC_RESPONSEDONE ] ) );
                }
            }
        }

        /// <summary>
        /// Add a command page to be saved to the commandPages list.
        /// </summary>
        /// <param name="commandPage">Command page to save.</param>
        /// <returns>Total number of pages saved, can be -1 for an error.</returns>
        public int AddCommandPage( byte[] commandPage )
        {
            if( _savePages == false )
                return -1;
            _commandPages.Add( (byte[])commandPage.Clone() );
            return _commandPages.Count;
        }

        /// <summary>
        /// Add multiple command pages to be saved to the commandPages list.
        /// </summary>
        /// <param name="commandPage">Command pages to save.</param>
        /// <returns>Total number of pages saved, can be -1 for an error.</returns>
        public int AddCommandPages( byte[][] commandPages )
        {
            if( _savePages == false )
                return -1;
            if( commandPages != null && commandPages.Length > 0 )
            {
                foreach( byte[] commandPage in commandPages )
                    AddCommandPage( commandPage );
            }
            return _commandPages.Count;
        }

        /// <summary>
        /// Add a response page to be saved to the responsePages list.
        /// </summary>
        /// <param name="responsePage">Response page to save.</param>
        /// <returns>Total number of pages saved, can be -1 for an error.</returns>
        public int AddResponsePage( byte[] responsePage )
        {
            if( _savePages == false )
                return -1;
            _responsePages.Add( (byte[])responsePage.Clone() );
            return _responsePages.Count;
        }

        /// <summary>
        /// Add multiple response pages to be saved to the responsePages list.
        /// </summary>
        /// <param name="responsePage">Response page to save.</param>
        /// <returns>Total number of pages saved, can be -1 for an error.</returns>
        public int AddResponsePages( byte[][] responsePages )
        {
            if( _savePages == false )
                return -1;
            if( responsePages != null && responsePages.Length > 0 )
            {
                foreach( byte[] commandPage in responsePages )
                    AddResponsePage( commandPage );
            }
            return _responsePages.Count;
        }

        /// <summary>
        /// Convert a date and time in raw form to the .NET DateTime format.
        /// </summary>
        /// <param name="date">Date in raw form from device.</param>
        /// <param name="time">Time in raw form from device.</param>
        /// <returns>A DateTime object if the time and date were able to converted. Will be null otherwise.</returns>
        protected DateTime? DateTimeFromRaw( UInt16 dateRaw, UInt16 timeRaw )
        {
            int year = ( ( dateRaw & DEV_MASK_CREATIONDATE_YEAR ) >> DEV_SHIFT_CREATIONDATE_YEAR ) + 1980;
            int month = ( dateRaw & DEV_MASK_CREATIONDATE_MONTH ) >> DEV_SHIFT_CREATIONDATE_MONTH;
            int day = dateRaw & DEV_MASK_CREATIONDATE_DAY;

            int hour = ( timeRaw & DEV_MASK_CREATIONTIME_HOUR ) >> DEV_SHIFT_CREATIONTIME_HOUR;
            int min = ( timeRaw & DEV_MASK_CREATIONTIME_MINUTE ) >> DEV_SHIFT_CREATIONTIME_MINUTE;
            int sec = ( timeRaw & DEV_MASK_CREATIONTIME_SECOND ) * 2;

            if( year >= 1980 && month >= 1 && month <= 12 && day >= 1 && day <= 31 &&
                hour >= 0 && hour <= 23 && min >= 0 && min <= 59 && sec >= 0 && sec <= 59 )
            {
                return new DateTime( year, month, day, hour, min, sec );
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convert a date and time to the raw data format for a given file for the payload device.
        /// </summary>
        /// <param name="dateTime">.NET DateTime object to convert.</param>
        /// <param name="dateRaw">Date in raw form from device.</param>
        /// <param name="timeRaw">Time in raw form from device.</param>
        protected void DateTimeToRaw( DateTime dateTime, out UInt16 dateRaw, out UInt16 timeRaw )
        {
            dateRaw = (UInt16)( ( (UInt16)( ( dateTime.Year - 1980 ) << DEV_SHIFT_CREATIONDATE_YEAR ) & DEV_MASK_CREATIONDATE_YEAR ) |
                                ( (UInt16)( dateTime.Month << DEV_SHIFT_CREATIONDATE_MONTH ) & DEV_MASK_CREATIONDATE_MONTH ) |
                                ( (UInt16)( dateTime.Day << DEV_SHIFT_CREATIONDATE_DAY ) & DEV_MASK_CREATIONDATE_DAY ) );

            timeRaw = (UInt16)( ( (UInt16)( dateTime.Hour << DEV_SHIFT_CREATIONTIME_HOUR ) & DEV_MASK_CREATIONTIME_HOUR ) |
                                ( (UInt16)( dateTime.Minute << DEV_SHIFT_CREATIONTIME_MINUTE ) & DEV_MASK_CREATIONTIME_MINUTE ) |
                                ( (UInt16)( ( dateTime.Second / 2 ) << DEV_SHIFT_CREATIONTIME_SECOND ) & DEV_MASK_CREATIONTIME_SECOND ) );
        }

        #endregion

        #region Bit Masks
        private const UInt16 DEV_MASK_CREATIONDATE_YEAR = 0xFE00;
        private const UInt16 DEV_SHIFT_CREATIONDATE_YEAR = 9;

        private const UInt16 DEV_MASK_CREATIONDATE_MONTH = 0x1E0;
        private const UInt16 DEV_SHIFT_CREATIONDATE_MONTH = 5;

        private const UInt16 DEV_MASK_CREATIONDATE_DAY = 0x1F;
        private const UInt16 DEV_SHIFT_CREATIONDATE_DAY = 0;


        private const UInt16 DEV_MASK_CREATIONTIME_HOUR = 0xF800;
        private const UInt16 DEV_SHIFT_CREATIONTIME_HOUR = 11;

        private const UInt16 DEV_MASK_CREATIONTIME_MINUTE = 0x7E0;
        private const UInt16 DEV_SHIFT_CREATIONTIME_MINUTE = 5;

        private const UInt16 DEV_MASK_CREATIONTIME_SECOND = 0x1F;
        private const UInt16 DEV_SHIFT_CREATIONTIME_SECOND = 0;


        private const UInt32 DEV_MASK_SECURITY_FILEVERSION = 0xFFFFFF;
        private const UInt16 DEV_SHIFT_SECURITY_FILEVERSION = 0;

        private const UInt32 DEV_MASK_SECURITY_PERMISSIONS = 0xFF000000;
        private const UInt16 DEV_SHIFT_SECURITY_PERMISSIONS = 24;
        #endregion
    }
}
