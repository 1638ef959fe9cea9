/*
 * Wraps a caller-built byte list as a command sent verbatim. The first byte doubles as the command
 * number given to BaseCommand, the bytes are copied into the array returned as CommandPacket, and
 * any response is accepted.
 */
using System.Collections.Generic;

namespace ProteusCommand
{
    /// <summary>
    /// Embed a raw binary data packet in a command to send to the unit.
    /// </summary>
    public class Cmd_Generic : BaseCommand
    {
        private byte[] _commandPacket;

        public override byte[] CommandPacket
        {
            get { return _commandPacket;  }
        }

        /// <summary>
        /// A non-null list must hold at least one byte, because element 0 is read in the base call.
        /// A null list gives command number 0 and a null CommandPacket.
        /// </summary>
        public Cmd_Generic(List<byte> commandPacket, bool encrypted)
            : base(encrypted, commandPacket == null ? (byte)0 : commandPacket[0])
        {
            if(commandPacket == null)
            {
                _commandPacket = null;
            }
            else
            {
                _commandPacket = commandPacket.ToArray();
            }

            SendAsRawData = true;
        }

        protected override bool LoadDataFromResponse(byte[] response)
        {
            return (true);
        }
    }
}
