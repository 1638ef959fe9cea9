/*
 * Holds one packet ID entry as unsigned mode, PID, rate, offset and length values.
 */
namespace Common.Interfaces
{
    public interface IPacketIDInfo
    {
        uint Mode { get; set; }
        uint PID { get; set; }
        uint Rate { get; set; }
        uint Offset { get; set; }
        uint Length { get; set; }
    }
}
