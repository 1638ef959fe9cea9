/*
 * Sends the stop-application command with no added payload and reports success when byte 1 of the
 * response is zero.
 */
using Edge.Common.Math;

namespace ProteusCommand
{
    public class Cmd_StopApp : BaseCommand
    {
        private bool _resp_Success = false;


        public override byte[] CommandPacket
        {
            get { return (base.CommandPacket); }
        }

        public bool RespSuccess
        {
            get { return (_resp_Success); }
        }


        public Cmd_StopApp(bool encrypted)
            : base(encrypted, (byte)CommandNum.Cmd_StopApp)
        {

        }


        /// <summary>
        /// Any non-zero value at byte 1 sets RespSuccess false. The method returns true regardless,
        /// and the response needs at least two bytes.
        /// </summary>
        protected override bool LoadDataFromResponse(byte[] response)
        {
            _resp_Success = (response[1] == 0x00) ? (true) : (false);

            return (true);
        }
    }
}
