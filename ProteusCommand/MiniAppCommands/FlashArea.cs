/*
 * Codes flash regions as bytes: MainFlash 0, SecondFlash 1, NIOS_App through ErrorLog 0x0A–0x0D,
 * NotSet 0xFF.
 */
namespace ProteusCommand.MiniAppCommands
{
    public enum FlashArea : byte
    {
        NotSet = 0xFF,
        MainFlash = 0x00,
        SecondFlash,
        NIOS_App = 0x0A,
        NIOS_FPGA_BC,
        MSP430App,
        ErrorLog
    }
}
