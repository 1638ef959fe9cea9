/*
 * Sends a single command byte: WriteToBuffer places it at index 0 and reports one byte written,
 * ignoring MessageIndex. ExpectsFeedback is only stored.
 */
using Devices.Common.Protocol.Command;

namespace Devices.Communication.Lorsatix.Protocol.Command
{
    public class PlainLorsatixCommand : ProtocolCommand
    {
        public override int PacketSize { get { return 1; } }
        public bool ExpectsFeedback { get; set; }
        public byte Command { get; private set; }

        public PlainLorsatixCommand(byte command, bool expectsFeedback)
        {
            Command = command;
            ExpectsFeedback = expectsFeedback;
        }
        public override int WriteToBuffer(byte[] buffer, ushort MessageIndex)
        {
            buffer[0] = Command;
            return 1;
        }
    }
}
