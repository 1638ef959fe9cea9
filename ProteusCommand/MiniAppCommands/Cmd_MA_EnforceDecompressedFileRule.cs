/*
 * Sends the enforce-decompressed-file-rule command for one filename, placed in the packet from
 * byte 4 on each CommandPacket read. Only a reply whose first byte equals CommandNum_Full is
 * parsed, giving ErrorCode from byte 1 and ExtendedErrorCode from bytes 4-7.
 */
using System;
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_EnforceDecompressedFileRule : BaseCommand
    {
        #region Constants

        /// <summary>
        /// The inclusive range 4..51 limits the filename to 48 characters, which the constructor
        /// enforces.
        /// </summary>
        private const byte _loc_FilenameStart = 4;
        private const byte _loc_FilenameEnd = 51;
        private const byte _loc_ErrorCode = 1;
        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = 7;

        #endregion

        #region Fields

        private string _filename = null;
        private byte _errorCode = 0;
        private uint _extendedErrorCode = 0;

        #endregion


        #region Properties

        public override byte[] CommandPacket
        {
            get 
            {
                byte[] retVal = base.CommandPacket;

                ByteArray.FromString(_filename, ref retVal, _loc_FilenameStart);

                return(retVal);
            }
        }

        public string Filename
        {
            get { return (_filename); }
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

        public Cmd_MA_EnforceDecompressedFileRule(bool encrypted, string filename)
            : base(encrypted, (byte)CommandNum.MiniApp_Cmd_EnforceDecompressedFileRule)
        {
            // A name of exactly 48 characters is allowed, and 49 or more throw StringTooLong. A
            // null name throws at Length.
            if (filename.Length > (_loc_FilenameEnd - _loc_FilenameStart + 1))
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Application,
                    "Filename to delete is too long.  Max length = " + (_loc_FilenameEnd - _loc_FilenameStart + 1).ToString());
            }

            _filename = filename;
        }

        /// <summary>
        /// Returns false for any other first byte, keeping the codes from the last matching reply
        /// or their initial zero.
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
