/*
 * Holds one CAN message as plain data: identifier, byte count, payload buffer and block-type
 * flags, with an eight-byte buffer by default or a caller-chosen size.
 */
namespace CANInterfaces
{
    public class Message
    {
        public enum BlockTypes
        {
            None,
            Normal,
            FPGA
        }
        public uint Id;
        public byte Length;        
        public byte[] Data;
        public BlockTypes Block;
        public bool UseProgram;

        public Message()
        {
            Data = new byte[8];         // Standard Message Length
        }

        /// <summary>
        /// Length is not set from size and stays zero until the caller assigns it.
        /// </summary>
        public Message(int size)
        {
            Data = new byte[size];
        }
    }
}
