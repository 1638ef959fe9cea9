/*
 * Drives one device over CAN with a command-and-reply protocol: most commands are 8-byte frames
 * sent to TxAddress that begin with 0xFF and a Phaser_Types.cmd code, and a reply whose byte 1 is
 * 0xFF counts as success. Memory access is two-step: SetMTA points the device at an extension and
 * address, then Download writes or the upload methods read at that pointer, and several methods
 * send many upload or download frames after a single SetMTA. The programming methods each send one
 * step (start, clear, transfer size, data, verify, reset) and leave their order to the caller.
 * Shared state is the per-device address lists chosen by DeviceIndex, Timeout, Mask and
 * IsConnected, which turns on reply-address discovery inside SetMTA. Status text goes to
 * IncludeTextMessage and percentages to ProgressAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CANInterfaces;
using CANDeviceLibrary.Interfaces;
using Salsa20LibraryCS;

namespace CANDeviceLibrary
{
    /// <summary>
    /// Holds one CAN device handle; Initialize or InitializeAsync must run before any command,
    /// because every command uses _canDevice and calls IncludeTextMessage without a null check.
    /// </summary>
    public class PCPDevice : IPCPDevice
    {
        /// <summary>
        /// Optional percentage callback fed by Program and ProgramBlocks through the Progress
        /// setter; when null, progress values are dropped.
        /// </summary>
        public Action<int> ProgressAction { get; set; }

        #region "Address Property"
        /// <summary>
        /// Acceptance mask handed to the CAN device by Initialize; SetMTA sets it to 0x7FF when it
        /// adopts a responding node's ID.
        /// </summary>
        public uint Mask
        {
            get
            { return _mask; }
            set
            { _mask = value; }
        }

        /// <summary>
        /// Reads and writes only the _txAddress slot picked by DeviceIndex, so each device index
        /// keeps its own transmit ID.
        /// </summary>
        public uint TxAddress
        {
            get
            { return _txAddress[_txAddressIndex]; }
            set
            { _txAddress[_txAddressIndex] = value; }
        }

        /// <summary>
        /// Reads and writes only the _rxAddress slot picked by DeviceIndex; Initialize passes the
        /// current value to the CAN device, and SetMTA may overwrite it during discovery.
        /// </summary>
        public uint RxAddress
        {
            get
            { return _rxAddress[_rxAddressIndex]; }
            set
            { _rxAddress[_rxAddressIndex] = value; }
        }

        /// <summary>
        /// Read timeout in milliseconds used by most commands; ProgramBlocks ignores it and always
        /// waits 3000 ms, and KickstartDeviceComms sets it to 1000 for its attempts.
        /// </summary>
        public int Timeout
        {
            get
            { return _timeout; }
            set
            { _timeout = value; }
        }
        /// <summary>
        /// Selects the device slot for both TxAddress and RxAddress at once; the two lists are
        /// grown in step so they always have the same length.
        /// </summary>
        public int DeviceIndex
        {
            get
            {
                return _rxAddressIndex;
            }
            set
            {
                // Example: with one entry and value 3, three zeros are appended to each list,
                // giving four entries and index 3 pointing at a new zero address.
                while (_rxAddress.Count < (value + 1))   //if index is out of range, add 0's until high enough
                    _rxAddress.Add(0);
                while (_txAddress.Count < (value + 1))   //if index is out of range, add 0's until high enough
                    _txAddress.Add(0);

                _rxAddressIndex = value;
                _txAddressIndex = value;
            }
        }
        /// <summary>
        /// Counts _rxAddress entries, which equals the _txAddress count because the constructor
        /// seeds one of each and DeviceIndex grows both together.
        /// </summary>
        public int DeviceCount
        {
            get
            {
                return _rxAddress.Count();
            }
        }

        /// <summary>
        /// Log sink for command results; set by Initialize and called unguarded by nearly every
        /// command.
        /// </summary>
        public Action<string> IncludeTextMessage
        {
            get
            { return _includeTextMessage; }
            set
            { _includeTextMessage = value; }
        }
        #endregion

        #region "constants"
        //internal commands
        private const int SerialNumberAddress = 0x0;
        /// <summary>
        /// EEP address of the 4-byte device type, stored most significant byte first by
        /// WriteDeviceType and read back in that order by GetDeviceInformation.
        /// </summary>
        private const int DeviceTypeAddress = 0x1;
        /// <summary>
        /// EEP word that GetDeviceInformation reads and compares with CalibrationBadValue and
        /// FPGABadValue.
        /// </summary>
        public const int CalibrationFPGAGoodFlagAddress = 0x8;
        /// <summary>
        /// When the flag word equals this value, GetDeviceInformation reports the calibration
        /// version as -1; it exceeds int.MaxValue, so the comparison needs an unchecked cast.
        /// </summary>
        public const uint CalibrationBadValue = 0xEFABC000;
        public const uint FPGABadValue = 0x0000AD9E;

        #endregion

        /// <summary>
        /// Set by Initialize and reused by SwitchDevice; every frame is written and read through
        /// it.
        /// </summary>
        private CANInterfaces.ICANDevice _canDevice;

        //address
        private HashSet<uint> _maskedResponseIds; //read time out device addresses is use when nda IsConnected is false and we want to disregard invaild reads when searching rx addresses
        /// <summary>
        /// Backing field for Mask; it starts at zero until set by a caller or by SetMTA discovery.
        /// </summary>
        private uint _mask;
        private int _txAddressIndex;
        /// <summary>
        /// Per-device transmit IDs indexed by _txAddressIndex; never empty, because the constructor
        /// adds a first entry.
        /// </summary>
        private List<uint> _txAddress;
        private int _rxAddressIndex;
        /// <summary>
        /// Per-device receive IDs indexed by _rxAddressIndex, kept the same length as _txAddress.
        /// </summary>
        private List<uint> _rxAddress;
        private int _timeout;
        private Action<string> _includeTextMessage;

        //save variables for switching device
        private string _devicePath;

        #region "Address Methods"
        /// <summary>
        /// Seeds one zero address in each list so TxAddress and RxAddress work at index 0 before
        /// DeviceIndex is ever set.
        /// </summary>
        public PCPDevice()
        {
            _txAddress = new List<uint>();
            _txAddress.Add(0);
            _rxAddress = new List<uint>();
            _rxAddress.Add(0);
        }

        /// <summary>
        /// Stores the path, device and log sink so SwitchDevice can reinitialize later, then passes
        /// the current Mask and RxAddress, so those and DeviceIndex should be set first; returns
        /// whatever string the device's Initialize gives.
        /// </summary>
        public String Initialize(string devicePath, CANInterfaces.ICANDevice canDevice, Action<string> includeTextMessage)
        {
            _devicePath = devicePath;
            _canDevice = canDevice;
            IncludeTextMessage = includeTextMessage;
            return _canDevice.Initialize(devicePath, includeTextMessage, this.Mask, this.RxAddress);
        }

        /// <summary>
        /// Same bookkeeping as Initialize but awaits the device's async setup; SwitchDevice always
        /// uses the synchronous version.
        /// </summary>
        public async Task<string> InitializeAsync(string devicePath, CANInterfaces.ICANDevice canDevice, Action<string> includeTextMessage)
        {
            _devicePath = devicePath;
            _canDevice = canDevice;
            IncludeTextMessage = includeTextMessage;
            return await _canDevice.InitializeAsync(devicePath, includeTextMessage, this.Mask, this.RxAddress);
        }
        /// <summary>
        /// Releases the device handle; the handle stays stored so SwitchDevice can initialize it
        /// again.
        /// </summary>
        public void Release()
        {
            _canDevice.Release();
        }

        #endregion

        #region "Device Methods"

        /// <summary>
        /// Needs an earlier Initialize, since it reuses the stored path, device and log sink;
        /// reinitializing is what makes the new index's RxAddress and Mask reach the CAN device.
        /// </summary>
        public String SwitchDevice(int index)
        {
            Release();
            DeviceIndex = index;
            return this.Initialize(_devicePath, _canDevice, IncludeTextMessage);
        }

        /// <summary>
        /// Pass-through read; throughout this class a message with Id 0 is treated as nothing
        /// received within the timeout.
        /// </summary>
        public Task<Message> Read(int timeout_ms)
        {
            return _canDevice.Read(timeout_ms);
        }

        public Boolean Write(ref Message message)
        {
            return _canDevice.Write(ref message);
        }

        public void Flush()
        {
            _canDevice.Flush();
        }


        /// <summary>
        /// Tries SetMTA at EEP address 0 up to ten times with a 1000 ms read timeout, restoring the
        /// caller's Timeout afterwards.
        /// </summary>
        public async Task KickstartDeviceComms()
        {
            int StoreTimeout = Timeout;
            Timeout = 1000;
            int i;
            for (i = 0; i < 10; i++)
            { 
                if (await SetMTA(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 0))
                    break;
            }
            Timeout = StoreTimeout;
            // i only reaches 10 when none of the attempts broke out, e.g. success on the third try
            // leaves i at 2 and no exception.
            if (i >= 10)
                throw new Exception("Device not responding...");
        }

        /// <summary>
        /// Returns false instead of failing when no CAN device has been supplied yet.
        /// </summary>
        public bool EnterBootloader()
        {
            bool retVal = false;
            if (_canDevice != null)
                retVal = _canDevice.EnterBootloader();
            return retVal;
        }
        /// <summary>
        /// Like EnterBootloader, returns false when no CAN device is set; otherwise reports the
        /// device's own result.
        /// </summary>
        public bool TerminateBus(bool terminate)
        {
            bool retVal = false;
            if (_canDevice != null)
                retVal = _canDevice.TerminateBus(terminate);
            return retVal;
        }

        #endregion

        #region Low Level Commands
        /// <summary>
        /// Frame layout: 0xFF, set_MTA, 0, extension, then the address big-endian in bytes 4-7,
        /// e.g. 0x12345678 gives 12 34 56 78; returns true only on a positive reply.
        /// </summary>
        public async Task<bool> SetMTA(Phaser_Types.ext extension, int address)
        {
            Message msg;

            bool retVal = false;
            // Outside a connected session the ignore set is created once and kept across calls, so
            // an ID that answered negatively stays ignored in later SetMTA calls.
            if (!IsConnected)
                if (_maskedResponseIds == null)
                    _maskedResponseIds = new HashSet<uint>();

            msg = new Message();
            msg.Id = TxAddress;
            msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.set_MTA, 0, (byte)extension, (byte)((address & 0xFF000000) >> 24), (byte)((address & 0x00FF0000) >> 16), (byte)((address & 0x0000FF00) >> 8), (byte)(address & 0x000000FF) };
            msg.Length = (byte)msg.Data.Length;

            // Discards queued frames so the first reply read belongs to this command.
            _canDevice.Flush();

            if (_canDevice.Write(ref msg))
            {
                // Keeps reading until a timeout (Id 0), a positive reply, an access-denied reply
                // or, when connected, any other negative reply.
                while (true)
                {
                    Message readMsg = await _canDevice.Read(this.Timeout);
                    if (readMsg.Id == 0) // nothing read
                        break;
                    // Skips replies from IDs already recorded as answering negatively while
                    // discovering.
                    if (!IsConnected && _maskedResponseIds.Contains(readMsg.Id))
                        continue;
                    if (readMsg.Data[1] == 0xFF)  //positive return value
                    {
                        IncludeTextMessage(String.Format("SetMTA - {0}.0x{1:X}", extension, address));
                        // Discovery case: when RxAddress is 0x7E0 and IsConnected is false, the
                        // first positive responder's ID becomes RxAddress with an exact 11-bit
                        // mask; these are only stored and reach the CAN device on the next
                        // Initialize or SwitchDevice.
                        if (RxAddress == 0x7E0 && !IsConnected)
                        {
                            RxAddress = readMsg.Id;
                            Mask = 0x7FF;
                            // Drains any further replies with 10 ms reads so other nodes' answers
                            // are not taken as the reply to the next command.
                            while (true)
                            {
                                readMsg = await _canDevice.Read(10);
                                if (readMsg.Id == 0)
                                    break;
                            }
                        }
                        retVal = true;
                        break;
                    }
                    else if (readMsg.Data[1] == (byte)Phaser_Types.err.err_access_denied)  //minus access denied value
                        throw new Exception(String.Format("Error (Access Denied): SetMTA - {0}.0x{1:X}", extension, address));
                    else
                    {
                        // When not connected, a node answering negatively is added to the ignore
                        // set and reading goes on for another responder; when connected the loop
                        // ends and false is returned.
                        if (!IsConnected)
                        {
                            _maskedResponseIds.Add(readMsg.Id);
                            continue;
                        }
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads a single reply only; success needs a non-zero ID and byte 1 equal to 0xFF.
        /// </summary>
        public async Task<bool> ProgramStart(Phaser_Types.ext extension)
        {
            Message msg = null;
            bool retVal = false;

            msg = new Message();
            msg.Id = TxAddress;
            msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.program_start, 0, (byte)extension, 0, 0, 0, 0 };
            msg.Length = (byte)msg.Data.Length;

            _canDevice.Flush();

            if (_canDevice.Write(ref msg))
            {
                Message readMsg = await _canDevice.Read(this.Timeout);
                if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return value
                {
                    IncludeTextMessage("ProgramStart");
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Size goes big-endian in bytes 4-7, e.g. 0x00020000 becomes 00 02 00 00; one reply is
        /// read and judged as in ProgramStart.
        /// </summary>
        public async Task<bool> ProgramClear(Phaser_Types.ext extension, int size)
        {
            Message msg;
            bool retVal = false;

            msg = new Message();
            msg.Id = TxAddress;
            msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.program_clear, 0, (byte)extension,
                                         (byte)((size & 0xFF000000) >>24), (byte)((size & 0xFF0000) >>16), (byte)((size & 0xFF00) >>8), (byte)(size & 0xFF)};
            msg.Length = (byte)msg.Data.Length;
            _canDevice.Flush();

            if (_canDevice.Write(ref msg))
            {
                Message readMsg = await _canDevice.Read(this.Timeout);
                if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return value
                {
                    IncludeTextMessage(String.Format("ProgramClear - {0}.{1}",extension, size));
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns reply bytes 2-5 joined big-endian, or 0 on failure; per the log text the high 16
        /// bits are the block size and the low 16 the time between messages.
        /// </summary>
        public async Task<int> TransferSize(int size)
        {
            Message msg;

            //4 byte return value for block size and time between transfer messages
            int retVal = 0;
            msg = new Message();
            msg.Id = TxAddress;
            msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.transfer_size, 0, 0,
                                         (byte)((size & 0xFF000000) >>24), (byte)((size & 0xFF0000) >>16), (byte)((size & 0xFF00) >>8), (byte)(size & 0xFF)};
            msg.Length = (byte)msg.Data.Length;

            _canDevice.Flush();

            if (_canDevice.Write(ref msg))
            {
                Message readMsg = await _canDevice.Read(this.Timeout);
                if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return value
                {
                    // Example: reply bytes 00 40 00 0A give 0x0040000A, logged as block size 64
                    // and time 10.
                    retVal = readMsg.Data[2] << 24;
                    retVal += readMsg.Data[3] << 16;
                    retVal += readMsg.Data[4] << 8;
                    retVal += readMsg.Data[5];
                    IncludeTextMessage(String.Format("TransferSize - size:{0} blockSize:{1} time between msgs:{2}", size, ((retVal & 0xFFFF0000) >> 16), (retVal & 0xFFFF)));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Write-only helper so the programming loops can report a percentage without checking
        /// ProgressAction themselves.
        /// </summary>
        protected int Progress
        {
            set
            {
                if (ProgressAction != null)
                    ProgressAction(value);
            }
        }
        #endregion

        #region "PCP programming"
        #region "Message Program"
        /// <summary> Sends bytes through the CAN by writing massages with the data array
        /// </summary>
        /// <param name="data">byte array of file contents</param>
        /// <param name="useProgram">program - true or download - false</param>
        /// <returns>True if job compleated!</returns> 
        public async Task<bool> Program(byte[] data, bool useProgram = true)
        {
            Message msg = null;
            // tries counts the retries left for the current frame; it is reset to blocks, which
            // holds 3, after every acknowledged frame.
            int reTry = 3;
            int tries = reTry;
            // Number of data bytes carried by one single-frame program or download command, in
            // bytes 4-7.
            uint blockCnt = 4;
            uint iterCnt = 0;
            int blocks;
            int counter;
            uint chunkStart;
            Progress = 0;


            msg = new Message();
            msg.Id = TxAddress;
            blockCnt = 4;
            blocks = tries;

            // Upper limit, in bytes, for one large data block handed to the CAN device.
            int maxBytes = _canDevice.MaxBlockBytes;

            // iterCnt is the index of the next unsent byte; each pass sends one frame or block
            // starting at chunkStart, and any failure puts iterCnt back to chunkStart.
            while (iterCnt < data.Length)
            {
                // Example: 500 of 2000 bytes sent reports 25.
                Progress = (int)(((float)iterCnt / (float)data.Length) * 100);
                chunkStart = iterCnt;

                // Large blocks are used only while more than 4 bytes remain; the last 4 or fewer
                // always go in a single frame.
                if (this.DownloadLargeByteBlocks)
                {
                    if (((ulong)(data.Length - iterCnt)) > 4)
                    {
                        msg.Block = Message.BlockTypes.ProgramDataBlock;
                        int blockLength = (data.Length - (int)iterCnt);
                        if (blockLength > maxBytes)
                            blockLength = maxBytes;
                        // Pads the block to a multiple of 4 with 0xFF, e.g. 10 bytes need (4 - 2)
                        // % 4 = 2 extra, giving 12 bytes and a Length of 3, while 8 bytes need
                        // none.
                        int blockRemainder = (4 - blockLength % 4) % 4;
                        msg.Data = new byte[blockLength + blockRemainder];
                        // Length is a byte holding a count of 4-byte words, so it only fits while
                        // the padded block is at most 255 words, 1020 bytes.
                        msg.Length = (byte)((blockLength + blockRemainder) / 4); //length is multiply by 4 because of how carts are implemented.
                        msg.UseProgram = useProgram;
                        for (counter = 0; counter < blockLength + blockRemainder; counter++)
                        {
                            if (counter < blockLength)
                                msg.Data[counter] = data[iterCnt++];
                            else
                                msg.Data[counter] = 0xFF;
                        }
                    }
                    else
                    {
                        // Single-frame layout: 0xFF, program or download code, two zero bytes,
                        // then up to four data bytes; e.g. 3 bytes left fill bytes 4-6 and byte 7
                        // gets 0xFF.
                        msg.Data = new byte[] { 0xFF, (byte)(useProgram ? Phaser_Types.cmd.program : Phaser_Types.cmd.download), 0, 0, 0, 0, 0, 0 };
                        msg.Length = (byte)msg.Data.Length;
                        msg.Block = Message.BlockTypes.NotABlock;
                        for (counter = 0; (uint)counter < blockCnt; counter++)
                        {
                            if (iterCnt < data.Length)
                                msg.Data[counter + 4] = data[iterCnt++];
                            else
                                msg.Data[counter + 4] = 0xFF;
                        }
                    }
                }
                else
                {
                    // Same single-frame layout as above, used for every chunk when large blocks
                    // are turned off.
                    msg.Data = new byte[] { 0xFF, (byte)(useProgram ? Phaser_Types.cmd.program : Phaser_Types.cmd.download), 0, 0, 0, 0, 0, 0 };
                    msg.Length = (byte)msg.Data.Length;
                    msg.Block = Message.BlockTypes.NotABlock;
                    for (counter = 0; (uint)counter < blockCnt; counter++)
                    {
                        if (iterCnt < data.Length)
                            msg.Data[counter + 4] = data[iterCnt++];
                        else
                            msg.Data[counter + 4] = 0xFF;
                    }
                }
                // A failed write takes the same rewind-and-retry path as a missing reply below.
                if (_canDevice.Write(ref msg)) //tried to send message
                {
                    Message readMsg = await _canDevice.Read(this.Timeout);
                    if (readMsg.Id != 0) //read message
                    {
                        // Positive reply: iterCnt already points past the sent bytes, so the loop
                        // moves on to the next chunk.
                        if (readMsg.Data[1] == 0xFF)
                        {
                            IncludeTextMessage(String.Format("Program - {0} of {1}",iterCnt, data.Length));
                            tries = blocks;  //tries equals retries requested
                            continue;
                        }
                        else if (readMsg.Data[1] == 0x20) //FrameWriteError
                        {
                            // Any negative reply stops at once with no retry, leaving iterCnt
                            // below data.Length so the method returns false.
                            tries = 0;
                            iterCnt = chunkStart;
                            IncludeTextMessage(String.Format("Program response failure at {0}",iterCnt));
                            break;
                        }
                        else
                        {
                            tries = 0;
                            iterCnt = chunkStart;
                            IncludeTextMessage(String.Format("Program response failure 2 at {0}",iterCnt));
                            break;
                        }
                    }
                    else
                    {
                        // With tries at 3 the post-decrement allows retries at 3, 2 and 1; the
                        // fourth miss finds 0 and stops, so a chunk is sent at most four times.
                        iterCnt = chunkStart;
                        if (tries-- > 0)
                            await Task.Delay(100);
                        else
                        {
                            IncludeTextMessage(String.Format("Program at Id failure at {0}",iterCnt));
                            break;
                        }
                    }
                }
                else
                {
                    iterCnt = chunkStart;
                    if (tries-- > 0)
                        await Task.Delay(100);
                    else
                    {
                        IncludeTextMessage(String.Format("Program failure at {0}",iterCnt));
                        break;
                    }
                }
            }
            // True only when every byte was acknowledged, since every failure path rewinds
            // iterCnt; an empty array skips the loop and returns true.
            return (iterCnt >= data.Length);

        }
        /// <summary> Program the block of the bytes
        /// </summary>
        /// <param name="data">byte array of file contents</param>
        /// <param name="blockSize">number of bytes to be programmed per block</param>
        /// <param name="msgDelay">delay between each message to be transfered</param>
        /// <param name="useSalsa">True if Salsa20 are being used for encryption</param>
        /// <returns>True if job compleated!</returns> 
        public async Task<bool> ProgramBlocks(byte[] data, int blockSize, int msgDelay, bool useSalsa)
        {
            // Keeps older callers on the original block command and framing by passing false for
            // useNewBlockMethod.
            return await ProgramBlocks(data, blockSize, msgDelay, useSalsa, false);
        }

        /// <summary> Program the block of the bytes
        /// </summary>
        /// <param name="data">byte array of file contents</param>
        /// <param name="blockSize">number of bytes to be programmed per block</param>
        /// <param name="useSalsa">True if Salsa20 are being used for encryption</param>
        /// <param name="useNewBlockMethod">True if using MCP2517 or newer FCY algorith</param>
        /// <returns>True if job compleated!</returns> 
        public async Task<bool> ProgramBlocks(byte[] data, int blockSize, int msgDelay, bool useSalsa, bool useNewBlockMethod)
        {
            Message msg = null;
            uint arrayLocation = 0;
            int bytesLeftToSend = data.Length;
            int blockNumber = 0;
            int bytesToSend = 0;
            // Used only in log text; e.g. 1000 bytes with blockSize 256 gives 3.9, rounded up to 4
            // blocks.
            double numberOfBlocks = (double)bytesLeftToSend / (double)blockSize;
            numberOfBlocks = Math.Ceiling(numberOfBlocks);
            Progress = 0;

            int maxBytes = _canDevice.MaxBlockBytes;

            // Each pass sends one block of up to blockSize raw bytes; bytesLeftToSend drops by the
            // raw length only after the device confirms the whole block.
            while (bytesLeftToSend > 0)
            {
                // Example: 744 of 1000 bytes left reports 100 - 74 = 26.
                Progress = (100 - (int)(((float)bytesLeftToSend / (float)data.Length) * 100));
                bool isEncrypted = false;

                Phaser_Types.compression compressionType = Phaser_Types.compression.compression_none;
                Byte[] rawData    = new Byte[blockSize];
                Byte[] compressed = new Byte[blockSize];
                int length;

                bytesToSend = 0;
                // Key and IV are set again at the start of every block, before any of that block's
                // bytes are encrypted.
                Salsa20.SetupKey(Encoding.UTF8.GetBytes("SALSA20_KEY_PLACEHOLDER_32_BYTES"));
                Salsa20.SetupIV(Encoding.UTF8.GetBytes("IV_PHOLD"));
                // Raw bytes taken for this block: a full blockSize, or whatever remains for the
                // last block.
                length = (bytesLeftToSend > blockSize) ? blockSize : bytesLeftToSend;
                bytesToSend  = length;

                Array.Copy(data, arrayLocation, rawData, 0, bytesToSend);
                arrayLocation += (uint)bytesToSend;

                // The compressed form is kept only when non-empty and strictly smaller;
                // RLE_compress returns zero or a negative value when the output would not fit in
                // blockSize.
                int compressedSize = RLE_compress(ref compressed, blockSize, rawData, bytesToSend);
                if (compressedSize < bytesToSend && compressedSize > 0)
                    isEncrypted = true;
                if (isEncrypted)
                {
                    // Trims the buffer to the exact compressed size so encryption and the frames
                    // cover only real compressed bytes.
                    byte[] temp = new byte[compressedSize];
                    Array.Copy(compressed, temp, compressedSize);
                    compressed = temp;
                    bytesToSend = compressedSize;
                    if (useSalsa)
                        compressionType = Phaser_Types.compression.encrypted_RLE;
                    else
                        compressionType = Phaser_Types.compression.compression_RLE;
                }
                else
                {
                    // Uncompressed path sends rawData itself; for a short last block the array is
                    // longer than bytesToSend, but only bytesToSend bytes are framed, and the type
                    // stays compression_none without Salsa.
                    compressed = new byte[blockSize];
                    bytesToSend = (bytesLeftToSend > blockSize) ? blockSize : bytesLeftToSend;
                    compressed = rawData;
                    if (useSalsa)
                        compressionType = Phaser_Types.compression.encrypted_none;
                }

                // Encryption is applied after compression, to the array chosen above, which the
                // frames below then read from.
                if (useSalsa)
                    Salsa20.EncryptBytes(compressed, false);

                blockNumber++;
                msg = new Message();
                msg.Id = TxAddress;
                // Block header: command 0x83 for the newer method or 0x03 otherwise, compression
                // type, then the sent length in 16 bits big-endian, e.g. 300 gives 01 2C.
                byte cmd = useNewBlockMethod ? (byte)0x83 : (byte)0x03;
                msg.Data = new byte[] { cmd, (byte)compressionType, (byte)((bytesToSend & 0xFF00) >> 8), (byte)(bytesToSend & 0xFF), 0, 0, 0, 0, };
                msg.Length = (byte)msg.Data.Length;

                if (_canDevice.Write(ref msg))
                {
                    // Block-level reads always wait 3000 ms rather than Timeout.
                    Message readMsg = await _canDevice.Read(3000);
                    if (readMsg.Data[1] == 0xFF)  //positive return value
                    {
                        uint bytesTransferedCount = 0;
                        // Each single frame carries one count byte followed by up to 7 payload
                        // bytes.
                        int bytesInBlockSend = 7;
                        IncludeTextMessage(String.Format("Block start {0} of {1}",blockNumber,numberOfBlocks));

                        while ((ulong)bytesTransferedCount < (ulong)bytesToSend)
                        {
                            IncludeTextMessage(String.Format("Block send {0} of {1}",bytesTransferedCount, bytesToSend));
                            // Largest whole multiple of 7 still to send, e.g. 100 bytes left gives
                            // 98.
                            int maxBytesToSend = ((bytesToSend - (int)bytesTransferedCount) / bytesInBlockSend) * bytesInBlockSend;
                            
                            // Large blocks need at least 14 bytes; they are capped at the biggest
                            // multiple of 7 within maxBytes, e.g. 512 gives 511, and Length counts
                            // 7-byte groups.
                            if (this.DownloadLargeByteBlocks && maxBytesToSend > bytesInBlockSend)
                            {
                                msg.Block = Message.BlockTypes.BlockTransferDataBlock;
                                if (maxBytesToSend > maxBytes)
                                    maxBytesToSend = (maxBytes / bytesInBlockSend) * bytesInBlockSend;
                                msg.Data = new byte[maxBytesToSend];
                                msg.Length = (byte)(maxBytesToSend / bytesInBlockSend);
                                msg.UseProgram = useNewBlockMethod;
                                for (int counter = 0; counter < maxBytesToSend; counter++)
                                {
                                    msg.Data[counter] = compressed[bytesTransferedCount++];
                                }
                            }
                            else
                            {
                                // Byte 0 holds how many payload bytes follow, with 0x80 added for
                                // the newer method; e.g. 2 bytes left gives 0x02 or 0x82 and zero
                                // in bytes 3-7.
                                msg.Block = Message.BlockTypes.NotABlock;
                                msg.Data = new byte[8];
                                msg.Length = (byte)msg.Data.Length;
                                int counter;
                                for (counter = 0; counter < bytesInBlockSend; counter++)
                                {
                                    if ((ulong)bytesTransferedCount >= (ulong)bytesToSend)
                                        break;
                                    msg.Data[counter + 1] = compressed[bytesTransferedCount++];
                                }
                                msg.Data[0] = useNewBlockMethod ? (byte)((uint)counter | 0x80) : (byte)counter;
                            }
                            // A negative frame reply stops sending frames, while a missing reply
                            // (Id 0) is passed over and sending continues.
                            if (_canDevice.Write(ref msg))
                            {
                                Message sr = await _canDevice.Read(3000);
                                if (sr.Id != 0)
                                {
                                    if (sr.Data[1] != 0xFF)
                                    {
                                        IncludeTextMessage(string.Format("Frame Write Error!!! :( "));
                                        break;
                                    }
                                }

                            }
                            else
                            {
                                IncludeTextMessage(string.Format("Frame Write failure at {0}", bytesTransferedCount));
                                break;
                            }

                        }

                        // The block-complete reply is read even after a frame error; only a
                        // positive one counts the block, and the buffer is emptied before the next
                        // block starts.
                        Message BlockCompleteResponese = await _canDevice.Read(3000);
                        if (BlockCompleteResponese.Data[1] == 0xFF)
                        {
                            bytesLeftToSend -= length;
                            IncludeTextMessage(string.Format("BlockTransfer Successfull! Block {0} of {1}", blockNumber, numberOfBlocks));
                            await _canDevice.WaitUntilBufferEmpty();
                        }
                        else
                        {
                            IncludeTextMessage(String.Format("Error {0} at end of block {1}",BlockCompleteResponese.Data[1], blockNumber));
                            break;
                        }

                    }
                    else
                    {
                        // A rejected block start ends the transfer with bytes still unsent, so the
                        // method returns false.
                        IncludeTextMessage(String.Format("Error {0} at BlockStart blockNumber {1}", readMsg.Data[1], blockNumber));
                        break;
                    }
                    msg = null;
                    compressed = null;
                }
                else
                {
                    IncludeTextMessage(String.Format("Block Start failure"));
                    break;
                }
            }
            // True only when every block was confirmed; empty data skips the loop and also returns
            // true.
            if (bytesLeftToSend == 0) //bytes all sent
                return true;
            return false;
        }

        /// <summary>
        /// Success only means the reset frame was written: no reply is read, only a 100 ms pause
        /// follows.
        /// </summary>
        public async Task<bool> ProgramReset()
        {
            bool resetSent = false;
            Message resetMessage = new Message();
            resetMessage.Id = this.TxAddress;
            resetMessage.Data = new byte[8];

            // Builds 0xFF, program_reset, then six zero bytes.
            for (int i = 0; i < 8; i++)
            {
                if (i == 0)
                {
                    resetMessage.Data[i] = 0xFF;
                }
                else if (i == 1)
                {
                    resetMessage.Data[i] = (byte)Phaser_Types.cmd.program_reset;
                }
                else
                {
                    resetMessage.Data[i] = 0x00;
                }
            }
            resetMessage.Length = (byte)resetMessage.Data.Length;

            this._canDevice.Flush();
            if (_canDevice.Write(ref resetMessage))
            {
                await Task.Delay(100);
                resetSent = true;
            }

            return resetSent;

        }

        #endregion

        /// <summary>
        /// Checksum goes big-endian in bytes 4-7; the reply is read after a 100 ms pause.
        /// </summary>
        public async Task<bool> Verify(uint checksum)
        {
            Message msg;
            bool retVal = false;

            msg = new Message();
            msg.Id = TxAddress;
            msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.program_verify, 0, 0,
                                         (byte)((checksum & 0xFF000000)>>24), (byte)((checksum & 0xFF0000)>>16), (byte)((checksum& 0xFF00)>>8), (byte)(checksum& 0xFF)};
            msg.Length = (byte)msg.Data.Length;

            _canDevice.Flush();
            if (_canDevice.Write(ref msg))
            {
                await Task.Delay(100);
                Message readMsg = await _canDevice.Read(this.Timeout);
                if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return value
                {
                    IncludeTextMessage("ProgramVerify");
                    retVal = true;
                }
            }
            return retVal;
        }
        #endregion

        /// <summary>
        /// With setMTA false no address is sent at all, so the write lands wherever the device's
        /// pointer is; the caller must have positioned it, as ReadandClearErrorLog does.
        /// </summary>
        public async Task<bool> Download(Phaser_Types.ext extension, int address, byte[] data, bool setMTA = true)
        {
            Message msg;
            bool retVal = false;

            if (setMTA)
                _canDevice.Flush();
            if (!setMTA || await SetMTA(extension, address))
            {
                msg = new Message();
                msg.Data = new byte[8];
                msg.Data[0] = 0xFF;
                msg.Data[1] = (byte)Phaser_Types.cmd.download;
                // Byte 2 holds the data length and bytes 4-7 the first four data bytes,
                // zero-filled; any bytes past four are not placed in the frame.
                msg.Data[2] = (byte)data.Length;
                msg.Data[3] = 0;
                msg.Data[4] = (byte)((data.Length == 0) ? 0 : data[0]);
                msg.Data[5] = ((data.Length <= 1) ? (byte)0 : data[1]);
                msg.Data[6] = ((data.Length <= 2) ? (byte)0 : data[2]);
                msg.Data[7] = ((data.Length <= 3) ? (byte)0 : data[3]);

                msg.Id = TxAddress;
                msg.Length = (byte)msg.Data.Length;
                if (_canDevice.Write(ref msg))
                {
                    Message readMsg = await _canDevice.Read(this.Timeout);
                    if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return value
                    {
                        IncludeTextMessage(String.Format("PhaserDownload - {0}.{1} - {2}", extension, address, BitConverter.ToString(data)));
                        retVal = true;
                    }
                }
            }
            return retVal;

        }

        /// <summary>
        /// BitConverter uses the machine's byte order (little-endian on common platforms), unlike
        /// WriteDeviceType, which builds its bytes most significant first.
        /// </summary>
        public async Task<bool> Download(Phaser_Types.ext extension, int address, int value, bool setMTA = true)
        {
            byte[] data = BitConverter.GetBytes(value);
            return await Download(extension, address, data, setMTA);
        }

        /// <summary>
        /// Float counterpart of the int overload: the four IEEE bytes in machine order become the
        /// payload.
        /// </summary>
        public async Task<bool> Download(Phaser_Types.ext extension, int address, float value, bool setMTA = true)
        {
            byte[] data = BitConverter.GetBytes(value);
            return await Download(extension, address, data, setMTA);
        }

        /// <summary>
        /// Reply bytes 4-7 are read low byte first, e.g. 78 56 34 12 gives 0x12345678; on failure 0
        /// is returned, told apart from a stored 0 only by the log line.
        /// </summary>
        public async Task<int> UploadInt(Phaser_Types.ext extension, int address)
        {
            Message msg;
            int retVal = 0;
            bool retValPosi = false;

            _canDevice.Flush();
            if (await SetMTA(extension, address))
            {
                msg = new Message();
                msg.Id = TxAddress;
                msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.upload, (byte)sizeof(int), 0, 0, 0, 0, 0 };
                msg.Length = (byte)msg.Data.Length;
                if (_canDevice.Write(ref msg))
                {
                    Message readMsg = await _canDevice.Read(this.Timeout);
                    if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return andvalue
                    {
                        retVal = readMsg.Data[7] << 24;
                        retVal += readMsg.Data[6] << 16;
                        retVal += readMsg.Data[5] << 8;
                        retVal += readMsg.Data[4];
                        IncludeTextMessage(String.Format("PhaserUpload (int) - {0}.{1} - {2}", extension, address, retVal));
                        retValPosi = true;
                    }
                }
            }
            if (!retValPosi)
                IncludeTextMessage("Upload int failed");
            return retVal;
        }

        public async Task<List<int>> UploadIntList(Phaser_Types.ext extension, int address, int count)
        {
            // Defaults haltOnError to true, so negative replies are left out of the list rather
            // than recorded.
            return await UploadIntList(extension, address, count, true);
        }

        /// <summary>
        /// The same upload frame is written count times with no new SetMTA between, so which values
        /// arrive depends on the device's pointer after each upload.
        /// </summary>
        public async Task<List<int>> UploadIntList(Phaser_Types.ext extension, int address, int count, bool haltOnError)
        {
            Message msg;
            List<int> retVal = null;
            bool retValPosi = false;

            _canDevice.Flush();
            if (await SetMTA(extension, address))
            {
                msg = new Message();
                msg.Id = TxAddress;
                msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.upload, (byte)sizeof(int), 0, 0, 0, 0, 0 };
                msg.Length = (byte)msg.Data.Length;
                // A failed write or missing reply skips that item without notice, so the list can
                // be shorter than count; it stays null if nothing was added.
                for (int counter = 0; counter < count; counter++)
                {
                    if (_canDevice.Write(ref msg))
                    {
                        Message readMsg = await _canDevice.Read(this.Timeout);
                        if (readMsg.Id != 0) 
                        {
                            if (readMsg.Data[1] == 0xFF)  //positive return andvalue
                            {
                                int temp;
                                temp = readMsg.Data[7] << 24;
                                temp += readMsg.Data[6] << 16;
                                temp += readMsg.Data[5] << 8;
                                temp += readMsg.Data[4];
                                if (retVal == null)
                                    retVal = new List<int>();
                                retVal.Add(temp);
                                IncludeTextMessage(String.Format("PhaserUpload (List<int>) - {0}.{1} - {2}", extension, address, temp));
                                retValPosi = true;
                            }
                            else if (!haltOnError) // negative return value (address generally read before write like MK array or EEP variables)
                            {
                                // With haltOnError false a negative reply keeps its slot as byte 1
                                // minus 0x100, e.g. 0xE0 is stored as -32.
                                if (retVal == null)
                                    retVal = new List<int>();
                                retVal.Add(readMsg.Data[1] - 0x100);
                            }
                        }

                    }
                }
                msg = null;
            }
            if (!retValPosi)
                IncludeTextMessage("Upload int failed");
            return retVal;
        }

        /// <summary>
        /// Adds SetMTA in front of UploadNextFloat, which sends the upload frame and decodes the
        /// reply.
        /// </summary>
        public async Task<float> UploadFloat(Phaser_Types.ext extension, int address)
        {
            float retVal = 0;
            bool retValPosi = false;

            _canDevice.Flush();
            if (await SetMTA(extension, address))
            {
                retVal = await UploadNextFloat();
                IncludeTextMessage(String.Format("PhaserUpload (float) - {0}.{1} - {2}", extension, address, retVal));
                retValPosi = true;
            }
            if (!retValPosi)
                IncludeTextMessage("Upload float failed");
            return retVal;
        }

        /// <summary>
        /// Reads at the device's current pointer without SetMTA; reply bytes 4-7 are decoded by
        /// BitConverter in machine byte order.
        /// </summary>
        public async Task<float> UploadNextFloat()
        {
            float retVal = 0;
            Message msg;
            bool retValPosi = false;
            msg = new Message();
            msg.Id = TxAddress;
            msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.upload, (byte)sizeof(float), 0, 0, 0, 0, 0 };
            msg.Length = (byte)msg.Data.Length;
            if (_canDevice.Write(ref msg))
            {
                Message readMsg = await _canDevice.Read(this.Timeout);
                if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return andvalue
                {
                    byte[] data = new byte[4];
                    data[0] = readMsg.Data[4];
                    data[1] = readMsg.Data[5];
                    data[2] = readMsg.Data[6];
                    data[3] = readMsg.Data[7];
                    retVal = BitConverter.ToSingle(data, 0);
                    IncludeTextMessage(String.Format("PhaserUploadNext (float) - {0}", retVal));
                    retValPosi = true;
                }

            }
            if (!retValPosi)
                IncludeTextMessage("Upload float failed");
            return retVal;
        }

        /// <summary>
        /// Float counterpart of UploadIntList with no haltOnError option: failed or negative
        /// replies are dropped, so list positions can shift.
        /// </summary>
        public async Task<List<float>> UploadFloatList(Phaser_Types.ext extension, int address, int count)
        {
            Message msg;
            List<float> retVal = null;
            bool retValPosi = false;

            _canDevice.Flush();
            if (await SetMTA(extension, address))
            {
                msg = new Message();
                msg.Id = TxAddress;
                msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.upload, (byte)sizeof(int), 0, 0, 0, 0, 0 };
                msg.Length = (byte)msg.Data.Length;
                for (int counter = 0; counter < count; counter++)
                {
                    if (_canDevice.Write(ref msg))
                    {
                        Message readMsg = await _canDevice.Read(this.Timeout);
                        if ((readMsg.Id != 0) && (readMsg.Data[1] == 0xFF))  //positive return andvalue
                        {
                            float temp;
                            byte[] data = new byte[] { readMsg.Data[4], readMsg.Data[5], readMsg.Data[6], readMsg.Data[7] };
                            temp = BitConverter.ToSingle(data, 0);
                            if (retVal == null)
                                retVal = new List<float>();
                            retVal.Add(temp);
                            IncludeTextMessage(String.Format("PhaserUpload (List<float>) - {0}.{1} - {2}", extension, address, temp));
                            retValPosi = true;
                        }
                    }
                }
                msg = null;
            }
            if (!retValPosi)
                IncludeTextMessage("Upload float failed");
            return retVal;
        }

        /// <summary>
        /// Reads count * elementSize bytes four per frame, with the last frame partial, e.g. 3
        /// elements of 2 bytes take 4 then 2; any failure returns null, never a partial array.
        /// </summary>
        public async Task<byte[]> Upload(Phaser_Types.ext extension, uint address, uint count, int elementSize)
        {
            Message msg;
            byte[] retVal = null;
            int bytesLeftToRead;

            _canDevice.Flush();
            if (await SetMTA(extension, (int)address))
            {
                msg = new Message();
                msg.Id = TxAddress;
                msg.Data = new byte[] { 0xFF, (byte)Phaser_Types.cmd.upload, (byte)sizeof(int), 0, 0, 0, 0, 0 };
                msg.Length = (byte)msg.Data.Length;
                bytesLeftToRead = (int)(count * elementSize);
                int bytesReadCount = 0;
                while (bytesReadCount < bytesLeftToRead)
                {
                    if (_canDevice.Write(ref msg))
                    {
                        Message readMsg = await _canDevice.Read(this.Timeout);
                        if (readMsg.Id != 0)
                        {
                            if (readMsg.Data[1] == 0xFF)  //positive return value
                            {
                                if (retVal == null)
                                    retVal = new byte[bytesLeftToRead];
                                int bytesToAdd = Math.Min(4, bytesLeftToRead - bytesReadCount);
                                retVal[bytesReadCount] = readMsg.Data[4];
                                if (bytesToAdd > 1) retVal[bytesReadCount + 1] = readMsg.Data[5];
                                if (bytesToAdd > 2) retVal[bytesReadCount + 2] = readMsg.Data[6];
                                if (bytesToAdd > 3) retVal[bytesReadCount + 3] = readMsg.Data[7];
                                bytesReadCount += bytesToAdd;

                                // The logged address advances by whole elements read, e.g. 6 bytes
                                // with elementSize 2 log address + 3.
                                IncludeTextMessage(String.Format("PhaserUpload ({3} byte(s) of {4}) {0} 0x{1:X} - {2}", extension, address + (bytesReadCount / elementSize), BitConverter.ToString(readMsg.Data, 4), bytesReadCount, bytesLeftToRead));
                            }
                            else
                            {
                                retVal = null;  // to ensure we don't pick up a partial, if needed
                                IncludeTextMessage("Upload read response negative");
                                break;
                            }
                        }
                        else
                        {
                            retVal = null;  // to ensure we don't pick up a partial, if needed
                            IncludeTextMessage("Upload read failed");
                            break;
                        }
                    }
                    else
                    {
                        retVal = null;  // to ensure we don't pick up a partial, if needed
                        IncludeTextMessage("Upload write failed");
                        break;
                    }
                }
                msg = null;
            }
            else
            {
                IncludeTextMessage("Upload SetMTA failed");
            }
            return retVal;
        }

        /// <summary>
        /// Set by callers; when false, SetMTA ignores nodes that answer negatively and may adopt a
        /// new receive ID.
        /// </summary>
        public Boolean IsConnected { get; set; }

        private Boolean WasConnected { get; set; }

        #region "Misc Information methods"
        private string CachedSerialNumber { get; set; }

        /// <summary>
        /// Forwarded straight to the CAN device, so it needs Initialize first; Program and
        /// ProgramBlocks pick large or single frames from it.
        /// </summary>
        public Boolean DownloadLargeByteBlocks
        {
            get { return _canDevice.DownloadLargeByteBlocks; }
            set { _canDevice.DownloadLargeByteBlocks = value; }
        }

        /// <summary>
        /// Needs all six DEVICE_INFO words; haltOnError false keeps error replies in place as
        /// negative values, so the indexes below stay aligned.
        /// </summary>
        public async Task<PCPDeviceInfo> GetDeviceInformation()
        {
            PCPDeviceInfo devInfo = null;
            List<int> intList = await UploadIntList(Phaser_Types.ext.XCP_ADDR_EXT_DEVICE_INFO, 0, 6, false);
            if (intList != null && intList.Count >= 6)
            {
                devInfo = new PCPDeviceInfo();
                devInfo.SerialNumber = intList[0];
                devInfo.HardwareVersion = intList[1];
                devInfo.BootloaderVersion = intList[2];
                devInfo.FPGAType = intList[5];
                devInfo.FirmwareVersion[DeviceIndex] = intList[3];
                devInfo.FPGAVersion[DeviceIndex] = intList[4];

                // Four single-byte elements from EEP address 1 are joined most significant first
                // and shown in decimal, e.g. 00 00 01 02 becomes "258".
                byte[] data = await Upload(Phaser_Types.ext.XCP_ADDR_EXT_EEP, (uint)DeviceTypeAddress, 4, 1);
                if (data != null)
                {
                    devInfo.Type = "";
                    UInt32 temp;
                    temp = (UInt32)(data[0] << 24);
                    temp += (UInt32)(data[1] << 16);
                    temp += (UInt32)(data[2] << 8);
                    temp += data[3];
                    devInfo.Type = temp.ToString();
                }
                // Calibration version comes from EEP address 2, stored in the slot of the current
                // DeviceIndex.
                devInfo.CalibrationVersion[DeviceIndex] = await UploadInt(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 2);

                // The flag word is read and matched against the two constants; each match marks
                // the matching version as -1.
                if (await UploadInt(Phaser_Types.ext.XCP_ADDR_EXT_EEP, CalibrationFPGAGoodFlagAddress) == unchecked((int)CalibrationBadValue))
                    devInfo.CalibrationVersion[DeviceIndex] = -1;
                if (await UploadInt(Phaser_Types.ext.XCP_ADDR_EXT_EEP, CalibrationFPGAGoodFlagAddress) == (int)FPGABadValue)
                    devInfo.FPGAVersion[DeviceIndex] = -1;

                CachedSerialNumber = devInfo.SerialNumber.ToString();
            }
            return devInfo;
        }

        /// <summary>
        /// Goes through the int Download overload, so the serial number's bytes follow
        /// BitConverter's machine order.
        /// </summary>
        public async Task<Boolean> WriteSerialNumber(int serialNumber)
        {
            return await Download(Phaser_Types.ext.XCP_ADDR_EXT_EEP, SerialNumberAddress, serialNumber);
        }

        /// <summary>
        /// An empty string returns false without writing; a non-numeric or out-of-range string
        /// makes Convert.ToUInt32 throw, which is caught and logged, e.g. "258" is written as 00 00
        /// 01 02.
        /// </summary>
        public async Task<Boolean> WriteDeviceType(string deviceType)
        {
            Boolean success = false;
            if (deviceType.Length > 0)
            {
                try
                {
                    uint type = Convert.ToUInt32(deviceType);
                    byte[] data = new byte[] { (byte)((type & 0xFF000000) >> 24), (byte)((type & 0x00FF0000) >> 16), (byte)((type & 0x0000FF00) >> 8), (byte)(type & 0x000000FF) };
                    success = await Download(Phaser_Types.ext.XCP_ADDR_EXT_EEP, DeviceTypeAddress, data);
                }
                catch (Exception e)
                {
                    IncludeTextMessage("Error converting device type string to a number: " + e.Message);
                }
            }
            return success;
        }
        #endregion


        #region "Salsa20 and RLE"
        /// <summary>
        /// Output is runs of a count byte n from 2 to 127 followed by the byte to repeat, or a
        /// count byte holding minus the length followed by that many literal bytes; returns the
        /// byte count, or minus the bytes written if max_compressed_size would be passed.
        /// </summary>
        public int
        RLE_compress (ref Byte[] compressed_data,
                      int               max_compressed_size,
                      Byte[]           raw_data,
                      int               raw_size)
        {
            int     raw_offset;
            int     compressed_offset;
            int     end;
            Byte    value;
            int     j;

            compressed_offset = 0;
            raw_offset        = 0;
            while (raw_offset < raw_size)
            {
                /* find how many times next byte repeats */
                end   = raw_offset;
                // Example: for 41 41 41 42 43 this counts a run of 3 and writes 03 41; 42 43 then
                // go out as FE 42 43, five bytes in all, so ProgramBlocks would not use it.
                value = raw_data[end++];
                while (end < raw_size
                        &&
                        (end - raw_offset) < 127
                        &&
                        raw_data[end] == value)
                    end++;

                /* if byte doesn't repeat at least twice,
                 find how many non - repeating bytes follow it */
                if (end - raw_offset < 2)
                {
                    // The literal run grows until a byte equals the two before it, capped at 127
                    // bytes.
                    while (end < raw_size
                            &&
                            (end - raw_offset) < 127)
                    {

                        /* end loop if next byte repeats the previous one
                         and also the one before it */
                        if (raw_data[end] == raw_data[end - 1]
                                &&
                                (end <= 1
                                 ||
                                 raw_data[end] == raw_data[end - 2]))
                            break;

                        end++;
                    }
                    /* end sequence if two repeating bytes follow
                     non - repeating ones */
                    while (end < raw_size
                            &&
                            raw_data[end] == raw_data[end - 1])
                        end--;

                    // Room is checked before each write; a non-positive result tells ProgramBlocks
                    // to send the block uncompressed.
                    if (compressed_offset + 1 > max_compressed_size)
                        return -(compressed_offset);

                    compressed_data[
                    compressed_offset++] = (byte)(raw_offset - end);
                    /* no compression? - abort compression */
                    if (compressed_offset + end - raw_offset + 1 > max_compressed_size)
                        return -(compressed_offset);

                    for (j = raw_offset; j < end; j++)
                        compressed_data[compressed_offset++] = raw_data[j];
                }

                /* save byte and compressed number of bytes */
                else
                {
                    // A run always needs two bytes: its count and its value.
                    if (compressed_offset + 2 > max_compressed_size)
                        return -(compressed_offset);

                    compressed_data[
                    compressed_offset++] = (byte)(end - raw_offset);
                    compressed_data[compressed_offset++] = value;
                }
                raw_offset = end;
            }
            return compressed_offset;
        }
        #endregion

        #region "Error log"
        /// <summary>
        /// Sends Verify with checksum 0 first and writes four 0xFF bytes to COMP_SHARED address 6
        /// only if that Verify is acknowledged.
        /// </summary>
        public async Task<bool> ClearDTCs()
        {
            bool retVal = false;
            byte[] data = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };

            if (await Verify(0))
                retVal = await Download(Phaser_Types.ext.XCP_ADDR_EXT_COMP_SHARED, 6, data);
            return retVal;
        }

        public async Task<String> ReadandClearErrorLog(Action<int> progressAction = null)
        {
            String message = "";
            int entryCnt = 8;
            int progress = 0;
            // Integer division makes each step 100 / 32 = 3, so progress reports 0, 24, 48 and
            // then steps of 3 while clearing.
            int progressRoll = 100 / (entryCnt * 4);

            if (progressAction != null)
                progressAction(progress);

            // Eight code words from EEP address 17 and eight floats from address 25; a null list
            // throws instead of returning partial text.
            List<int> codeList = await UploadIntList(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 17, entryCnt);
            if (codeList == null)
                throw new Exception("Cannot upload error file code list from device");

            progress += (progressRoll * entryCnt);
            if (progressAction != null)
                progressAction(progress);

            List<float> dataList = await UploadFloatList(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 25, entryCnt);
            if (dataList == null)
                throw new Exception("Cannot upload error file data list from device");

            progress += (progressRoll * entryCnt);
            if (progressAction != null)
                progressAction(progress);

            message = ParseErrorLog(codeList, dataList);

            int[] zeroErrorCode = new int[8];

            // SetMTA positions the device once, then each Download with setMTA false writes a zero
            // int at the device's current pointer; the address argument only appears in the log
            // text.
            if (await SetMTA(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 17))
            {
                foreach (int code in zeroErrorCode)
                {
                    await Download(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 17, code, false);
                    if (progressAction != null)
                        progressAction(progress);
                    progress += progressRoll;
                }
            }

            // As above, the written location is the one SetMTA set at 25; the address passed to
            // Download only affects the log text.
            if (await SetMTA(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 25))
            {
                foreach (int code in zeroErrorCode)
                {
                    await Download(Phaser_Types.ext.XCP_ADDR_EXT_EEP, 17, code, false);
                    if (progressAction != null)
                        progressAction(progress);
                    progress += progressRoll;
                }
            }

            return message;
        }

        /// <summary>
        /// Prints one row per entry of the longer list; a missing code or float is filled with a
        /// fixed value so rows still line up.
        /// </summary>
        private String ParseErrorLog(List<int> codeList, List<float> dataList)
        {
            int count = Math.Max(codeList.Count, dataList.Count);

            string msg = "Priority     Type         Code     IntData          FloatData\n";

            for (int i = 0; i < count; i++)
            {
                int code = (codeList.Count <= i) ? 0xDEAD : codeList[i];
                float data = (dataList.Count <= i) ? (float)0xDEAD : dataList[i];
                // Bit fields: priority bits 30-31, subsystem bits 27-29, assertId bits 16-26; e.g.
                // 0x88050041 gives priority 2, subsystem 1, assertId 5.
                int priority = (int)(((uint)code & 0xC0000000) >> 30);
                int subsystem = (int)(((uint)code & 0x38000000) >> 27);
                int assertId = (int)(((uint)code & 0x07FF0000) >> 16);
                // The low byte is printed as a character, e.g. 0x41 shows A, and a zero byte shows
                // the character 0 so the column is not blank.
                char intData = (char)(code & 0x000000FF);
                if (intData == 0)
                    intData = '0';

                msg += String.Format("   {0}           {1}          {2,3}         {3}           {4}\n", priority, subsystem, assertId, intData, data);
            }
            return msg;
        }
        #endregion

    }
}
