using CANInterfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
namespace CANDeviceLibrary.Interfaces
{
    public class PCPDeviceInfo
    {
        public int SerialNumber;                                                                                                    // the serial number

        public int HardwareVersion;                                                                                                 // the HW version number

        public int[] FirmwareVersion = new int[2];                                                                                  // the Firmware version number

        public int BootloaderVersion;                                                                                               // the Bootloader version number

        public int FPGAType;                                                                                                        // the FPGA Type

        public int[] FPGAVersion = new int[2];                                                                                      // the FPGA version number

        public int[] CalibrationVersion = new int[2];                                                                               // the Calibration table version number

        public bool HasAux;                                                                                                         // whether the device includes an Aux chip or not

        public string Type;                                                                                                         // the device type
    }

    // This interface provides the functions needed to communicate with the embedded devices, such as the ICP-IQ main processor board,
    // the ICP-IQ power board, the EB03 board, and other boards.
    // It utilizes the CAN bus interface to perform Phaser Control Protocol (PCP) communication with the embedded processors, read setpoints
    // and flag information from embedded processors, and write setpoints and configuration information to embedded processors. 
    public interface IPCPDevice
    {
        // a property which stores an action which will get the progress of a particular device transfer, such as a firmware upload
        // Used in passing progress data back to the parent application
        Action<int> ProgressAction { get; set; }

        // this function attempts to write the serial number passed to the device connected to the CAN bus, via
        // the interface provided at initialization
        // serialNumber = the device serial number
        // return = bool, true except in the case where an exception is thrown in the encapsulated function
        Task<bool> WriteSerialNumber(int serialNumber);

        // this function attempts to write the type passed to the device connected to the CAN bus, via
        // the interface provided at initialization
        // deviceType/NAME = the device type
        // return = bool, true except in the case where an exception is thrown in the encapsulated function
        Task<bool> WriteDeviceType(string deviceType);

        // this function attempts to return the serial and version information of the device in question
        // (S/N, HW, FW, BL, FPGA Type, FPGA Version, Cal Tables Version, Aux present?)
        Task<PCPDeviceInfo> GetDeviceInformation();

        // a boolean flag that indicates whether a communication channel is currently established with the device
        // (for CAN buses, whether the CAN device is configured and online; for serial buses, whether the serial port is open and transferring)
        bool IsConnected { get; set; }

        // the bits in the CAN ID that are unique to the CAN device IDs, used in viewing and switching between device IDs on the bus
        uint Mask { get; set; }

        // the current transmit destination CAN ID
        uint TxAddress { get; set; }

        // the current receive source CAN ID
        uint RxAddress { get; set; }

        // the existing timeout for CAN Rx messages
        int Timeout { get; set; }

        // the CAN device's current ID bits (switchable, read-only info)
        int DeviceIndex { get; set; }

        // the number of CAN device IDs available to the initialized PCP communication interface
        int DeviceCount { get; }

        // determines if the block download should use 64 or 62 bytes per transfer
        // true = use 64 bytes (historical behavior), false = use 62 bytes (chosen for later devices to allow for larger message headers, if needed)
        bool DownloadLargeByteBlocks { get; set; }

        // PCP interface messaging - allows messages to be determined at the UI level
        // deprecated, being replaced with other handlers
        Action<string> IncludeTextMessage { get; set; }

        // initializes the interface and integrates a CAN device with the 
        // communication interface for communicating with the embedded device
        string Initialize(string devicePath, ICANDevice canDevice, Action<string> includeTextMessage);

        // initializes the interface and integrates a CAN device with the 
        // communication interface for communicating with the embedded device (supports async TCP connection attempt)
        Task<string> InitializeAsync(string devicePath, ICANDevice canDevice, Action<string> includeTextMessage);

        // releases the CAN device and communication interface and resets the communication interface to its default behavior
        void Release();

        // changes the transmit and receive addresses of the communication interface 
        // so it can communicate with another CAN device with a different CAN ID on the 
        // same CAN bus
        string SwitchDevice(int index);

        // pulls messages off of the CAN queue and returns the first one if it's from the expected receive source CAN ID
        Task<Message> Read(int timeout_ms);

        // writes a message to the CAN bus
        bool Write(ref Message message);

        // flushes the CAN data rx buffer
        void Flush();

        // For CAN devices that wake up on command receipt and don't turn on the CAN bus data lines otherwise
        Task KickstartDeviceComms();

        // Commands the device to prepare to receive a file or large table in increments of up to 64 bytes
        Task<bool> SetMTA(Phaser_Types.ext extension, int address);

        // Starts a firmware download to a device.   3.6.2 and beyond
        Task<bool> ProgramStart(Phaser_Types.ext extension);

        // Commands the device to erase a section of existing firmware at one of the address extensions
        Task<bool> ProgramClear(Phaser_Types.ext extension, int size);

        // Commands the device to program up to 64 bytes to the address specified at the device's current download pointer
        // (MTA = offset of 64 bytes * slot index)
        Task<bool> Program(byte[] data, bool useProgram = true);

        // Commands the device to verify the checksum of the firmware download just completed
        Task<bool> Verify(uint checksum);

        // Commands the device to restart and set its bootloader option to false, leaving the user with a freshly uploaded device
        // 3.6.2 and after renamed to download_reset (formerly program_reset)
        Task<bool> ProgramReset();

        // Commands the device or one of its extensions to download data to the set modified token address
        // Used for loading small amounts of data (experimental save feature, writing serial number/device type)
        Task<bool> Download(Phaser_Types.ext extension, int address, byte[] data, bool setMTA = true);

        // Commands the device or one of its extensions to download an integer to the set modified token address
        // Used for loading small amounts of data (experimental save feature)
        Task<bool> Download(Phaser_Types.ext extension, int address, int value, bool setMTA = true);

        // Commands the device or one of its extensions to download a float to the set modified token address
        // Used for loading small amounts of data (experimental save feature)
        Task<bool> Download(Phaser_Types.ext extension, int address, float value, bool setMTA = true);

        // Breaks up a byte array to series of CAN messages that are each made up of a series of 7-byte (slot specific) messages,
        // and commands the device to program the type as firmware when it has received all bytes.
        // the Salsa20-derived encryption key used is a key pair programmed in the Test mode instead of read from the device
        Task<bool> ProgramBlocks(byte[] data, int blockSize, int msgDelay, bool useSalsa);

        // Breaks up a byte array to series of CAN messages that are each made up of a series of 7-byte (slot specific) messages while
        // commanding the receiving device to set the modified token address before each command.
        Task<bool> ProgramBlocks(byte[] data, int blockSize, int msgDelay, bool useSalsa, bool useNewBlockMethod);

        // Gets the number of bytes that device can accept in a block write transfer
        Task<int> TransferSize(int size);

        // Gets an integer address value at address extension, *MTA++
        Task<int> UploadInt(Phaser_Types.ext extension, int address);

        // Gets an address range value at address extension, *address, address+8, 16, etc.
        Task<List<int>> UploadIntList(Phaser_Types.ext extension, int address, int count);

        // Gets a float address value at address extension, *MTA++
        Task<float> UploadFloat(Phaser_Types.ext extension, int address);

        // Gets a float address value at address extension, *MTA++
        Task<float> UploadNextFloat();

        // Gets an upload address range at address extension, *address, address+count, +2*count, etc.
        Task<byte[]> Upload(Phaser_Types.ext extension, uint address, uint count, int elementSize);

        // Clears the internal DTC error log
        Task<bool> ClearDTCs();

        // Reads the internal DTC error log into a user-friendly string, then clears the memory.
        // progressAction is used for transfer UI reporting and presentation.
        Task<string> ReadandClearErrorLog(Action<int> progressAction);

        // Commands the device to start terminating its CAN bus lines in the event it is the last device in the system, 
        // such as when the ICP-IQ Main board is connected
        bool TerminateBus(bool terminate);

        // Commands the device to start its bootloader without performing a full reset, so it is ready in bootloader mode when the command responds
        bool EnterBootloader();
    }
}
#pragma warning restore CS0108 // Member hides inherited member; missing new keyword
