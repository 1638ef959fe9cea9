/*
 * Builds an erase request for one application flash area. The constructor rejects the
 * Firmware_MSP430 and MSP430SerialNumber areas with a ProteusCmdException, the chosen area is
 * written as a single byte at offset 4 of the command packet, and the device's reply is reduced to
 * the error code at byte 1.
 */
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to initiate erasing application flash.
    /// </summary>
    public class Cmd_EraseAppFlash : BaseCommand
    {
        private const byte _loc_FlashArea = 4;
        private const byte _loc_ErrorCode = 1;

        private AppFlashAreas _flashArea;
        public AppFlashAreas FlashArea { get { return _flashArea; } }

        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;
                cp[ _loc_FlashArea ] = (byte)_flashArea;
                return cp;
            }
        }

        public Cmd_EraseAppFlash( bool encrypted, AppFlashAreas flashArea )
            : base( encrypted, (byte)CommandNumbers.EraseMainAppFlash )
        {
            // Throwing here means no command object is ever created for these two areas, so
            // neither can reach the packet.
            if( flashArea == AppFlashAreas.Firmware_MSP430 || flashArea == AppFlashAreas.MSP430SerialNumber )
            {
                throw new ProteusCmdException( ProteusCmdError.InvalidValue, ProteusCmdErrorCategory.Command, "Flash Area '" + flashArea.ToString() + "' is not valid for erasing." );
            }
            else
            {
                _flashArea = flashArea;
            }
        }

        private byte _errorCode = 0x00;
        public byte ErrorCode { get { return _errorCode; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _errorCode = response[ _loc_ErrorCode ];
            return true;
        }
    }
}
