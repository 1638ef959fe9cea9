/*
 * Builds the reset command from its command number alone, adding nothing to the base packet; any
 * response is accepted and nothing is read from it.
 */
using Edge.Common.Math;

namespace ProteusCommand
{
    public class Cmd_Reset : BaseCommand
    {
        #region Properties

        public override byte[] CommandPacket
        {
            get { return (base.CommandPacket); }
        }

        #endregion

        #region Methods

        public Cmd_Reset(bool encrypted)
            : base(encrypted, (byte)CommandNum.Cmd_Reset)
        {
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            return (true);
        }

        #endregion
    }
}
