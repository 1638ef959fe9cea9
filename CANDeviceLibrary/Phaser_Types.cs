namespace CANDeviceLibrary
{
    /// <summary>
    /// Structures and enumerators used for the PCP communication protocol.
    /// </summary>
	public class Phaser_Types
	{
		public const uint ERROR_MASK = 0xffffff00;

        /// <summary>
        /// PCP Commands
        /// </summary>
		public enum cmd
		{
			// reply with data
			get_ID = 250,
			set_MTA = 246,
			upload = 245,
			// operation is performed at the pointer given by a previous set command
			download = 240,
			program_start = 210, 
			program_clear = 209,
			program = 208,
			program_reset = 207,
			program_verify = 200,

			transfer_size = 193,
			block_start = 192
		};

		public enum compression
		{
			compression_none = 0,						// all compression flags must be under 0x80.   if flag >= 0x80 it implies block is encrypted.  "encrypted_none" = equivalent of "compression_none"
			compression_RLE = 1,
			compression_heatshrink = 2,
			encrypted_none = 128,
			encrypted_RLE = 129,
			encrypted_heatshrink = 130,
		}

		
		public enum ext
		{
            // address extensions
            XCP_ADDR_EXT_ROM = 0x0,

            XCP_ADDR_EXT_RAM = 0x1,

            XCP_ADDR_EXT_EEP = 0x2,

            XCP_ADDR_EXT_DAQ = 0x3,

            XCP_ADDR_EXT_ONE_SHOT_CMD = 0x5,

            XCP_ADDR_EXT_DTC = 0x6,

            XCP_ADDR_EXT_FPGA = 0x7,

            XCP_ADDR_EXT_DEVICE_INFO = 0x8,

            XCP_ADDR_EXT_COMP_SHARED = 0x9,

            XCP_ADDR_EXT_FPGA_BLK = 0xA,

            XCP_ADDR_EXT_FPGA_BLK_NEW = 0xB,

            XCP_ADDR_EXT_MAX = 0xC,

            XCP_ADDR_EXT_TABLE = 0x80
        };

		public enum err
		{
			// communication stream error codes:
			err_none = 0xff,
			err_code = 0xfe,

			err_cmd_synch = 0,					// Command processor synchronisation (see Synch command)

			err_cmd_busy = 0x10,				// Command was not executed (all internal resources) 

			err_DAQ_active = 0x11,				// Command was not executed

			err_cmd_unknown = 0x20,				// Command unknown 

			err_cmd_syntax = 0x21,				// Command syntax invalid

			err_out_of_range = 0x22,			// Command syntax valid, but command parameter(s) out of range 

			err_write_protected = 0x23,			// The memory location is write protected

			err_access_denied = 0x24,			// The memory location is not accessible

			err_access_locked = 0x25,			// Selected resource is temporarily locked by other communication driver

			err_sequence = 0x29,				// Function unknown

			err_DAQ_config = 0x2A,				// Dynamic DAQ configuration not available (MEASUREMENT_MODE == STATIC)

			err_CRC_fail = 0x2B,				// CRC failure

			err_no_block_buffer = 0x2C,			// not enough room to allocate a RAM buffer for new block

			err_flash_write_fail = 0x2D,		// flash failed to program a block

			err_unsupported_compression_type = 0x2E,// unsupported compression type
        };
    }
}
