/*
 * Sends the unpack command with no payload of its own. Byte 1 of the reply decides RespSuccess,
 * with zero meaning success.
 */
using Edge.Common.Math;

namespace ProteusCommand
{
    public class Cmd_Unpack7z : BaseCommand
    {
        #region Fields

        private bool _resp_Success = false;

        #endregion

        #region Properties

        public override byte[] CommandPacket
        {
            get { return (base.CommandPacket); }
        }

        public bool RespSuccess
        {
            get { return (_resp_Success); }
        }

        #endregion

        #region Methods

        public Cmd_Unpack7z(bool encrypted)
            : base(encrypted, (byte)CommandNum.Cmd_Unpack7z)
        {
        }

        /// <summary>
        /// Returns true whatever byte 1 holds, so callers must check RespSuccess. A response
        /// shorter than two bytes throws.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            _resp_Success = (response[1] == 0) ? (true) : (false);
            
            return (true);
        }

        #endregion
    }
}
