using System;
using System.Linq;
using System.Threading.Tasks;

namespace CANDeviceLibrary.Interfaces
{
    /// <summary>
    /// Implements CAN routines needed for ISOTP communications 
    /// </summary>
    public interface ICANDevice
    {
        /// <summary>
        /// Sets some text to be display to the user;
        /// </summary>
        System.Action<String> IncludeTextMessage { get; set; }

        /// <summary>
        /// Initilizes the device hardware. 
        /// </summary>
        /// <returns>string : device info on success, otherwise null </returns>
        String Initialize(String devicePath, Action<String> includeTextMessage, UInt32 mask, UInt32 filter);

        /// <summary>
        /// Releases the hardware after communications are complete.
        /// </summary>
        void Release();

        /// <summary>
        /// Reads a message from the CANbus, has a timeout in milliseconds
        /// </summary>
        Task<Message> Read(int timeout_ms);

        /// <summary>
        /// Writes a CAN message to the CANbus
        /// </summary>
        bool Write(ref Message message);

        /// <summary>
        /// Flushes the HW buffers
        /// </summary>
        void Flush();
    }
}
