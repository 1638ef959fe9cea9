using Edge.Common;
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_WriteFile : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_FileNameStart = 4;
        private const byte _loc_FileNameEnd = _loc_FileNameStart + 48 - 1;

        private const byte _loc_FileSizeStart = _loc_FileNameStart + 48;
        private const byte _loc_FileSizeEnd = _loc_FileSizeStart + 4 - 1;

        // RESPONSE
        private const byte _loc_Resp_FileExists = 1;

        private const byte _mask_Resp_FileExists = 0x01;

        private const byte _loc_Resp_ExistsAsDir = 1;

        private const byte _mask_Resp_ExistsAsDir = 0x02;

        private const byte _loc_Resp_SizeTooBig = 1;

        private const byte _mask_Resp_SizeTooBig = 0x04;

        private const byte _loc_Resp_CreateEmptyFail = 1;

        private const byte _mask_Resp_CreateEmptyFail = 0x08;

        private const byte _loc_Resp_FileNameStart = 4;
        private const byte _loc_Resp_FileNameEnd = _loc_Resp_FileNameStart + 48 - 1;

        private const byte _loc_Resp_FileSizeStart = _loc_Resp_FileNameStart + 48;
        private const byte _loc_Resp_FileSizeEnd = _loc_Resp_FileSizeStart + 4 - 1;

        #endregion

        private string _fileName;
        private uint _fileSize;
        

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                ByteArray.FromString(_fileName, ref packet, _loc_FileNameStart);

                ByteArray.FromUInt32(_fileSize, ref packet, _loc_FileSizeStart);

                return packet;
            }
        }

        /// <summary>
        /// Gets the filename that was sent via command.
        /// </summary>
        public string FileName { get { return _fileName; } }

        /// <summary>
        /// Gets the size of the file that was sent via command.
        /// </summary>
        public uint FileSize { get { return _fileSize; } }

        #region Response Params

        /// <summary>
        /// Gets the a value indicating if the file to write already existed in SmartCam memory.
        /// </summary>
        public bool FileExists { get { return _fileExists; } }
        private bool _fileExists;

        /// <summary>
        /// Gets the a value indicating if the file prospect was already a folder in SmartCam memory.
        /// </summary>
        public bool ExistsAsDir { get { return _existsAsDir; } }
        private bool _existsAsDir;

        /// <summary>
        /// Gets the a value indicating if the file prospect was larger than what is available (for that file type) in SmartCam memory.
        /// </summary>
        public bool SizeTooBig { get { return _sizeTooBig; } }
        private bool _sizeTooBig;

        /// <summary>
        /// Gets the a value indicating if the file prospect size is 0...failure to create empty file.
        /// </summary>
        public bool CreateEmptyFail { get { return _createEmptyFail; } }
        private bool _createEmptyFail;

        /// <summary>
        /// Gets the filename that was used for the command.
        /// <para>Should be the same as the sent filename.</para>
        /// </summary>
        public string RespFileName { get { return _respFileName; } }
        private string _respFileName;

        /// <summary>
        /// Gets the maximum file size (in bytes) for the file.
        /// </summary>
        public ulong RespMaxFileSize { get { return _respMaxFileSize; } }
        private ulong _respMaxFileSize;

        /// <summary>
        /// Gets a value indicating if the BaseCommand implementation supports a resend in the case of a communication timeout.
        /// </summary>
        public override bool SupportsTimeoutRecoveryCommand
        {
            get { return true; }
        }

        #endregion Response Params

        public Cmd_MA_WriteFile(bool encrypted, string fileName, uint fileSize, byte[] file) : base(encrypted, Cmd.Write, file)
        {
            uint length = 0;
            if (file != null)
            {
                length = (uint)file.Length;
            }

            if (fileSize > length)
            {
                throw new ProteusCmdException(ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Value, "The length given (" + fileSize + ") for the data is greater than the data length (" + length + ").");
            }

            _fileName = fileName;
            if (_fileName.Length > 47)
            {
                _fileName = _fileName.Substring(0, 47) + '\0';
            }
            _fileSize = fileSize;
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            _fileExists = (response[_loc_Resp_FileExists] & _mask_Resp_FileExists) != 0;
            _existsAsDir = (response[_loc_Resp_ExistsAsDir] & _mask_Resp_ExistsAsDir) != 0;
            _sizeTooBig = (response[_loc_Resp_SizeTooBig] & _mask_Resp_SizeTooBig) != 0;
            _createEmptyFail = (response[_loc_Resp_CreateEmptyFail] & _mask_Resp_CreateEmptyFail) != 0;
            _respFileName = ByteArray.ToString(response, _loc_Resp_FileNameStart, _loc_Resp_FileNameEnd);
            _respMaxFileSize = ByteArray.ToUInt32(response, _loc_Resp_FileSizeStart);
            
            return true;
        }
    }
}
