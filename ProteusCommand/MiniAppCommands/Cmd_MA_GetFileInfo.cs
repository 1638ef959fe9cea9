using Edge.Common.Math;
using System;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_GetFileInfo : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_FilenameStart = 4;
        private const byte _loc_FilenameEnd = _loc_FilenameStart + 48 - 1;

        private const byte _loc_ErrorCode = 1;

        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = _loc_ExtendedErrorCodeStart + 4 - 1;

        private const byte _loc_CreationDate = 8;
        private const byte _loc_CreationTime = 10;

        private const byte _loc_FileSize = 12;

        private const byte _loc_Security = 16;

        #endregion

        private string _filename;

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                ByteArray.FromString(_filename, ref packet, _loc_FilenameStart);

                return packet;
            }
        }

        #region Response Params

        /// <summary>
        /// Gets the error code recorded when sending the command.
        /// </summary>
        public byte ErrorCode { get { return _errorCode; } }
        private byte _errorCode;

        /// <summary>
        /// Gets the extended error code recorded when sending the command.
        /// </summary>
        public uint ExtendedErrorCode { get { return _extendedErrorCode; } }
        private uint _extendedErrorCode;

        /// <summary>
        /// Gets the rawized creation date retrieved for the file.
        /// </summary>
        public ushort CreationDate_Raw { get { return _creationDateRaw; } }
        private ushort _creationDateRaw;

        /// <summary>
        /// Gets the rawized creation time retrieved for the file.
        /// </summary>
        public ushort CreationTime_Raw { get { return _creationTimeRaw; } }
        private ushort _creationTimeRaw;

        /// <summary>
        /// Gets the Date/Time for the file retrieved from CreationDate/Time raw values.
        /// </summary>
        public DateTime FileDateTime { get { return _fileDateTime; } }
        private DateTime _fileDateTime;

        /// <summary>
        /// Gets the file size retrieved for the filename sent.
        /// </summary>
        public uint FileSize { get { return _fileSize; } }
        private uint _fileSize;

        /// <summary>
        /// Gets the File Security Information for the file.
        /// </summary>
        public FileInfoSecurity SecurityRaw { get { return _securityRaw; } }
        private FileInfoSecurity _securityRaw = new FileInfoSecurity(0);

        #endregion Response Params

        public Cmd_MA_GetFileInfo(bool encrypted, string filename) : base(encrypted, Cmd.GetFileInfo)
        {
            if (filename.Length > _loc_FilenameEnd - _loc_FilenameStart + 1 - 1)
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Value, "Filename for which to get info is too long.  Max length = " + (_loc_FilenameEnd - _loc_FilenameStart + 1 - 1));
            }

            _filename = filename;
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[BYTE_Cmd] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                _creationDateRaw = ByteArray.ToUInt16(response, _loc_CreationDate);
                _creationTimeRaw = ByteArray.ToUInt16(response, _loc_CreationTime);

                DateTime? dateTime = Cmd_MA_GetFileInfo.DateTimeFromRaw(_creationDateRaw, _creationTimeRaw);
                if (dateTime != null)
                {
                    _fileDateTime = dateTime.Value;
                }
                else
                {
                    if (_errorCode == 0) // only throw error if the (Proteus) error code is OK... not a file error.
                    {
                        throw new ProteusCmdException(ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Response, "Unable to convert raw date and time");
                    }
                }

                _fileSize = ByteArray.ToUInt32(response, _loc_FileSize);

                _securityRaw = new FileInfoSecurity(ByteArray.ToUInt32(response, _loc_Security));

                return true;
            }

            return false;
        }
    }
}
