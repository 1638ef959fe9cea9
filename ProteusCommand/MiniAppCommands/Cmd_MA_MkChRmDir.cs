/*
 * Builds a directory request by writing the stored directory name into the base packet at offset
 * 4. On reply it records only the error code and extended error code, and accepts a reply only
 * when its command byte equals this command's full number.
 */
using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_MkChRmDir : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_DirNameStart = 4;
        /// <summary>
        /// 4 + 56 - 1 = 59, so the name field covers bytes 4 to 59.
        /// </summary>
        private const byte _loc_DirNameEnd = _loc_DirNameStart + 56 - 1;

        private const byte _loc_ErrorCode = 1;

        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = _loc_ExtendedErrorCodeStart + 4 - 1;

        #endregion

        private string _dirName;

        public override byte[] CommandPacket
        {
            get
            {
                byte[] packet = base.CommandPacket;

                // The name is written each time the packet is read, so every request carries the
                // current _dirName.
                ByteArray.FromString(_dirName, ref packet, _loc_DirNameStart);

                return packet;
            }
        }

        public string DirName { get { return _dirName; } }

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

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[BYTE_Cmd] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                return true;
            }

            // A reply for some other command leaves both error fields unchanged.
            return false;
        }
    }
}
