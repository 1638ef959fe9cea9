using Edge.Common.Math;
using System;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_SetFileInfo : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_ToSetStart = 1;

        private const byte _loc_FilenameStart = 4;
        private const byte _loc_FilenameEnd = _loc_FilenameStart + 48 - 1;

        private const byte _loc_CreationDateStart = _loc_FilenameStart + 48;
        private const byte _loc_CreationTimeStart = _loc_CreationDateStart + 2;

        private const byte _loc_SecurityStart = _loc_CreationTimeStart + 2;

        // bitmask for SetDateTime bool flag in command packet
        private const byte _mask_SetDateTime = 0x01;
        private const byte _shift_SetDateTime = 0;

        // bitmask for SetSecurity bool flag in command packet
        private const byte _mask_SetSecurity = 0x02;
        private const byte _shift_SetSecurity = 1;

        // RESPONSE
        private const byte _loc_ErrorCode = 1;

        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = _loc_ExtendedErrorCodeStart + 4 - 1;

        #endregion

        private string _filename;
        private bool _setDateTime;
        private bool _setSecurity;
        private DateTime _fileDateTime;

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                // First fill in the bit flags to tell what data to set.
                packet[_loc_ToSetStart] = (byte)((_setDateTime ? _mask_SetDateTime : 0)
                    | (_setSecurity ? _mask_SetSecurity : 0));

                // Now set the filename
                ByteArray.FromString(_filename, ref packet, _loc_FilenameStart);

                // Now set the date and time if indicated
                if (_setDateTime)
                {
                    ushort raw_date = 0, raw_time = 0;
                    Cmd_MA_GetFileInfo.DateTimeToRaw(FileDateTime, out raw_date, out raw_time);

                    ByteArray.FromUInt16(raw_date, ref packet, _loc_CreationDateStart);
                    ByteArray.FromUInt16(raw_time, ref packet, _loc_CreationTimeStart);
                }

                // Now set the security field if indicated
                if (_setSecurity)
                {
                    ByteArray.FromUInt32(_securityRaw.SecurityRaw, ref packet, _loc_SecurityStart);
                }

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

        #endregion Response Params

        #region Request Params

        /// <summary>
        /// Gets the value indicating if the date and time attribute of the file should be set.
        /// </summary>
        public bool SetDateTime { get { return _setDateTime; } }

        /// <summary>
        /// Gets the value indicating if the security attribute of the file should be set.
        /// </summary>
        public bool SetSecurity { get { return _setSecurity; } }

        /// <summary>
        /// Gets the creation Date and Time to be set for the file.
        /// </summary>
        public DateTime FileDateTime { get { return _fileDateTime; } }

        /// <summary>
        /// Gets the File Security Information for the file.
        /// </summary>
        public FileInfoSecurity SecurityRaw { get { return _securityRaw; } }
        private FileInfoSecurity _securityRaw = new FileInfoSecurity(0);

        #endregion

        #region POST-TIMEOUT Response Params

        /// <summary>
        /// Gets the value indicating if the Date and Time attribute of the file was set.
        /// <para>Should always be the same as the request, up until a process failure.</para>
        /// </summary>
        public bool DateTimeSet { get { return _dateTimeSet; } }
        private bool _dateTimeSet;

        /// <summary>
        /// Gets the value indicating if the Security attribute of the file was set.
        /// <para>Should always be the same as the request, up until a process failure.</para>
        /// </summary>
        public bool SecuritySet { get { return _securitySet; } }
        private bool _securitySet;

        /// <summary>
        /// Gets the creation date to be set to the file (raw value).
        /// </summary>
        public ushort CreationDate_Raw { get { return _creationDateRaw; } }
        private ushort _creationDateRaw;

        /// <summary>
        /// Gets the creation time to be set to the file (raw value).
        /// </summary>
        public ushort CreationTime_Raw { get { return _creationTimeRaw; } }
        private ushort _creationTimeRaw;

        #endregion POST-TIMEOUT Response Params

        public Cmd_MA_SetFileInfo(bool encrypted, string filename, bool setDateTime, DateTime? creationDateTime, bool setSecurity, FileInfoSecurity securityInfo)
            : base(encrypted, Cmd.SetFileInfo)
        {
            if (filename.Length > _loc_FilenameEnd - _loc_FilenameStart + 1 - 1)
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Value, "Filename for which to get info is too long.  Max length = " + (_loc_FilenameEnd - _loc_FilenameStart + 1 - 1));
            }

            _filename = filename;

            _setDateTime = setDateTime;
            if (_setDateTime)
            {
                if (creationDateTime != null)
                {
                    _fileDateTime = creationDateTime.Value;

                    Cmd_MA_GetFileInfo.DateTimeToRaw(_fileDateTime, out _creationDateRaw, out _creationTimeRaw);
                }
                else
                {
                    throw new ProteusCmdException(ProteusCmdError.NullValue, ProteusCmdErrorCategory.Value, "Creation DateTime is null, but should contain a value.");
                }
            }

            _setSecurity = setSecurity;
            if (_setSecurity)
            {
                if (securityInfo != null)
                {
                    _securityRaw = securityInfo;
                }
                else
                {
                    throw new ProteusCmdException(ProteusCmdError.NullValue, ProteusCmdErrorCategory.Value, "Raw Security attribute is null, but should contain a value.");
                }
            }
        }

        public Cmd_MA_SetFileInfo(bool encrypted, string filename, bool setDateTime, ushort? creationDateRaw, ushort? creationTimeRaw, bool setSecurity, bool? attr_Archive, bool? attr_Dir, bool? attr_Volume, bool? attr_System, bool? attr_Hidden, bool? attr_ReadOnly, ushort? fileVersion)
            : base(encrypted, Cmd.SetFileInfo)
        {
            if (filename.Length > _loc_FilenameEnd - _loc_FilenameStart + 1 - 1)
            {
                throw new ProteusCmdException(ProteusCmdError.StringTooLong, ProteusCmdErrorCategory.Value, "Filename for which to get info is too long.  Max length = " + (_loc_FilenameEnd - _loc_FilenameStart + 1 - 1));
            }

            _filename = filename;

            _setDateTime = setDateTime;
            if (_setDateTime)
            {
                if (creationDateRaw != null && creationTimeRaw != null)
                {
                    _creationDateRaw = creationDateRaw.Value;
                    _creationTimeRaw = creationTimeRaw.Value;

                    DateTime? date = Cmd_MA_GetFileInfo.DateTimeFromRaw(creationDateRaw.Value, creationTimeRaw.Value);
                    if (date != null)
                    {
                        _fileDateTime = date.Value;
                    }
                    else
                    {
                        throw new ProteusCmdException(ProteusCmdError.NullValue, ProteusCmdErrorCategory.Value, "Converted Date/Time (from Raw) is null, but should contain a value...error in conversion.");
                    }
                }
                else
                {
                    throw new ProteusCmdException(ProteusCmdError.NullValue, ProteusCmdErrorCategory.Value, "Raw Creation Date or Time is null, but should contain a value.");
                }
            }

            _setSecurity = setSecurity;
            if (_setSecurity)
            {
                _securityRaw = new FileInfoSecurity(0);

                if (attr_Archive != null && attr_Archive.Value)
                {
                    _securityRaw.Set_SecurityAttr_Permission(SecurityPermission.Archive);
                }

                if (attr_Dir != null && attr_Dir.Value)
                {
                    _securityRaw.Set_SecurityAttr_Permission(SecurityPermission.Dir);
                }

                if (attr_Volume != null && attr_Volume.Value)
                {
                    _securityRaw.Set_SecurityAttr_Permission(SecurityPermission.Volume);
                }

                if (attr_System != null && attr_System.Value)
                {
                    _securityRaw.Set_SecurityAttr_Permission(SecurityPermission.System);
                }

                if (attr_Hidden != null && attr_Hidden.Value)
                {
                    _securityRaw.Set_SecurityAttr_Permission(SecurityPermission.Hidden);
                }

                if (attr_ReadOnly != null && attr_ReadOnly.Value)
                {
                    _securityRaw.Set_SecurityAttr_Permission(SecurityPermission.ReadOnly);
                }

                if (fileVersion != null)
                {
                    _securityRaw.FileVersion = fileVersion.Value;
                }
            }
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[BYTE_Cmd] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                _dateTimeSet = _setDateTime && _errorCode == 0;
                _securitySet = _setSecurity && _errorCode == 0;

                return true;
            }

            return false;
        }
    }
}
