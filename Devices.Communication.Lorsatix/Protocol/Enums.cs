/*
 * Command and response byte codes plus protocol identifiers; LORSATIX_XmlRpc is 0x8001, and the
 * BaudCheck pair equals XModem's baud check bytes.
 */
namespace Devices.Communication.Lorsatix.Protocol
{
    public static class Enums
    {
        public const int LORSATIX = 0x8000;
        public const int LORSATIX_XmlRpc = LORSATIX + 1;

        public enum CommandNumbers : byte
        {
            BaudCheck = 0x5a,
            EnterRpcMode = 0x5e,
            EnterBinaryMode = 0x11,
            ExitBinaryMode = 0x44
        };
        public enum ResponseNumbers : byte
        {
            BaudCheck = 0x47,
            EnterRpcMode = 0x48,
            EnterRpcModeDenied = 0xa1,
            EnterBinaryMode = 0xee,
            ExitBinaryMode = 0xbb
        };
    }
}
