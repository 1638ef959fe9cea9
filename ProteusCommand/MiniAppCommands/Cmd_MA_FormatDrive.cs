/*
 * Sends the format-drive command with nothing beyond the base packet. From a reply whose first
 * byte is CommandNum_Full, it keeps the error byte at offset 1 and the 32-bit extended error code
 * at bytes 4-7.
 */
using System;
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_FormatDrive : BaseCommand
    {
        #region Constants

        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = 7;

        #endregion

        #region Fields

        private byte _errorCode = 0;
        private uint _extendedErrorCode = 0;

        #endregion


        #region Properties

        /// <summary>
        /// Nothing is added to the base packet, as the command takes no parameters.
        /// </summary>
        public override byte[] CommandPacket
        {
            get 
            {
                return base.CommandPacket;
            }
        }

        public byte ErrorCode
        {
            get { return (_errorCode); }
        }

        public UInt32 ExtendedErrorCode
        {
            get { return (_extendedErrorCode); }
        }

        #endregion

        #region Methods

        public Cmd_MA_FormatDrive(bool encrypted)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_FormatDrive)
        {
        }

        /// <summary>
        /// Any other reply returns false and leaves both codes at their last values, which are zero
        /// before the first matching reply.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[0] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                return(true);
            }

            return (false);
        }


        #endregion
    }
}
