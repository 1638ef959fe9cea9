/*
 * Holds one CAN frame's identifier, data length and payload bytes.
 */
namespace CANDeviceLibrary
{
    public class Message
    {
        public uint Id;
        public byte Length;
        public byte[] Data;
    }
}
