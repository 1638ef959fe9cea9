using Edge.Common.Math;

namespace ProteusCommand.MiniAppCommands
{
    public class Cmd_MA_GetFreeSpace : BaseCommand
    {
        #region Location vars (all start as _loc_)

        private const byte _loc_ErrorCode = 1;

        private const byte _loc_ExtendedErrorCodeStart = 4;
        private const byte _loc_ExtendedErrorCodeEnd = _loc_ExtendedErrorCodeStart + 4 - 1;

        private const byte _loc_SpaceTotal = 8;
        private const byte _loc_SpaceFree = _loc_SpaceTotal + 4;
        private const byte _loc_SpaceUsed = _loc_SpaceFree + 4;
        private const byte _loc_SpaceBad = _loc_SpaceUsed + 4;

        #endregion

        public override byte[] CommandPacket
        {
            get { return base.CommandPacket; }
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
        /// Gets the total amount of space for SmartCam storage (in bytes).
        /// </summary>
        public uint SpaceTotal { get { return _spaceTotal; } }
        private uint _spaceTotal;

        /// <summary>
        /// Gets the available free space for SmartCam storage (in bytes).
        /// </summary>
        public uint SpaceFree { get { return _spaceFree; } }
        private uint _spaceFree;

        /// <summary>
        /// Gets the used space for SmartCam storage (in bytes).
        /// <para>Should be equal to: [SpaceTotal] - [SpaceFree] - [SpaceBad].</para>
        /// </summary>
        public uint SpaceUsed { get { return _spaceUsed; } }
        private uint _spaceUsed;

        /// <summary>
        /// Gets the space consumed by bad blocks in SmartCam storage (in bytes).
        /// </summary>
        /// <remarks>For the purpose setting the flash area, the bad blocks are considered to be consumed.</remarks>
        public uint SpaceBad { get { return _spaceBad; } }
        private uint _spaceBad;

        #endregion Response Params

        public Cmd_MA_GetFreeSpace(bool encrypted) : base(encrypted, Cmd.GetFreeSpace)
        {
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            if (response[BYTE_Cmd] == CommandNum_Full)
            {
                _errorCode = response[_loc_ErrorCode];
                _extendedErrorCode = ByteArray.ToUInt32(response, _loc_ExtendedErrorCodeStart);

                _spaceTotal = ByteArray.ToUInt32(response, _loc_SpaceTotal);
                _spaceFree = ByteArray.ToUInt32(response, _loc_SpaceFree);
                _spaceUsed = ByteArray.ToUInt32(response, _loc_SpaceUsed);
                _spaceBad = ByteArray.ToUInt32(response, _loc_SpaceBad);

                return true;
            }

            return false;
        }
    }
}
