/*
 * Sends a message string to be shown through a named thread on the device. The message text
 * becomes the base class's PacketData, while the command packet carries the message length at byte
 * 4 and the thread name from byte 12. When Encrypted is set, bytes 4 through 59 are replaced by
 * their encrypted form after both fields are written, so that order matters. The response gives an
 * error code at byte 1 and an extended error code from byte 4.
 */
using System;
using System.Collections.Generic;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to display a message through a named thread.
    /// </summary>
    public class Cmd_DisplayMessage : BaseCommand
    {
        /// <summary>
        /// Offsets 4 and 12 belong to the command layout; the response layout reuses offset 4 for
        /// the extended error code.
        /// </summary>
        private const byte _loc_MessageLenStart = 4;
        private const byte _loc_ThreadNameStart = 12;
        private const byte _loc_ThreadNameEnd = 59;
        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = 7;

        #region Constructors

        /// <summary>
        /// Command to display a message through a named thread.
        /// </summary>
        /// <param name="threadName">Thread name on the Payload Module to display the message.</param>
        public Cmd_DisplayMessage( bool encrypted, string threadName, string message )
            : base( encrypted, (byte)CommandNumbers.DisplayMessage, Edge.Common.Math.ByteArray.FromString( message ) )
        {
            _threadName = threadName;

            // The name area runs from byte 12 to byte 59, 48 bytes, so a 47-character limit keeps
            // the name inside it with one byte to spare.
            if( _threadName.Length > 47 )
                throw new ProteusCmdException( ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Command, "Thread name too long.  Max size = " + 47 );

            // This is a count of characters in the string, and it is what gets written from byte 4
            // of the command packet.
            _messageLen = (UInt16)( message.Length );
        }

        #endregion

        #region Properties

        private UInt16 _messageLen = 0;
        private string _threadName = string.Empty;

        /// <summary>
        /// Get the packet to be sent to the Payload.
        /// </summary>
        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;
                ByteArray.FromUInt16( _messageLen, ref cp, _loc_MessageLenStart );
                ByteArray.FromString( _threadName, ref cp, _loc_ThreadNameStart );

                if( this.Encrypted )
                {
                    // (59 - 4) + 1 = 56 bytes, covering both the length and the thread name; byte
                    // 0, holding the command number with the 0x80 encryption bit, is left as it
                    // is.
                    byte[] result = cp.ToByteArray( _loc_MessageLenStart, ( _loc_ThreadNameEnd - _loc_MessageLenStart ) + 1 ).EncryptByteArray();
                    result.CopyTo( cp, _loc_MessageLenStart );
                }

                return cp;
            }
        }

        public UInt16 MessageLen { get { return _messageLen; } }
        public string ThreadName { get { return _threadName; } }

        private byte _errorCode = 0x00;
        public byte ErrorCode { get { return _errorCode; } }

        private UInt32 _extendedErrorCode = 0x00;
        public UInt32 ExtendedErrorCode { get { return _extendedErrorCode; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _errorCode = response[ _loc_ErrorCode ];
            _extendedErrorCode = response.ToUInt32( _loc_ExtendedErrorCodeStart );
            return true;
        }

        #endregion
    }
}
