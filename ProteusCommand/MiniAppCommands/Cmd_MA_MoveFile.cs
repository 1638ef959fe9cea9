using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_MoveFile : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_FileNameStart = 12;
        private const byte _loc_FileNameEnd = _loc_FileNameStart + 48 - 1;

        private const byte _loc_EncryptStart = _loc_FileNameStart;
        private const byte _size_Encrypt = _loc_FileNameEnd - _loc_EncryptStart + 1;

        // RESPONSE
        private const byte _loc_Resp_ErrorCode = 1;

        private const byte _loc_Resp_ExtendedErrorCodeStart = 4;

        #endregion

        private string _origFileName;
        private string _newFileName;

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                ByteArray.FromString(_origFileName, ref packet, _loc_FileNameStart);

                return packet;
            }
        }

        /// <summary>
        /// Gets the maximum length of the original / new filename.
        /// </summary>
        public static byte MaxFilenameLength
        {
            get { return _size_Encrypt; }
        }

        /// <summary>
        /// Gets the original file name to be used during the command.
        /// </summary>
        public string OrigFileName { get { return _origFileName; } }

        /// <summary>
        /// Gets the new file name to be used during the command.
        /// </summary>
        public string NewFileName { get { return _newFileName; } }

        #region Response Params

        /// <summary>
        /// Gets the error code recorded when sending the command.
        /// </summary>
        public byte ErrorCode { get { return _errorCode; } set { _errorCode = value; } }
        private byte _errorCode;

        /// <summary>
        /// Gets the extended error code recorded when sending the command.
        /// </summary>
        public uint ExtendedErrorCode { get { return _extendedErrorCode; } set { _extendedErrorCode = value; } }
        private uint _extendedErrorCode;

        #endregion Response Params

        public Cmd_MA_MoveFile(bool encrypted, string origFileName, string newFileName) : base(encrypted, Cmd.FileMove, ByteArray.FromString(newFileName))
        {
            int fileNameMaxLength = _size_Encrypt;
            if (origFileName.Length > fileNameMaxLength)
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Value, "Original Filename length too long.  Must be no more than " + fileNameMaxLength + ", but is " + origFileName.Length);
            }

            if (newFileName.Length > fileNameMaxLength)
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Value, "New Filename length too long.  Must be no more than " + fileNameMaxLength + ", but is " + newFileName.Length);
            }

            _origFileName = origFileName;
            _newFileName = newFileName;

            // The command itself has the potential to be very long... imperative that it not retry failed data packets
            base.RetryFailedDataPackets = false;
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            _errorCode = response[_loc_Resp_ErrorCode];
            _extendedErrorCode = ByteArray.ToUInt32(response, _loc_Resp_ExtendedErrorCodeStart);

            return true;
        }
    }
}
