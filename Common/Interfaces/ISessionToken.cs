/*
 * Holds a token string together with a serial number, both settable.
 */
namespace Common.Interfaces
{
    public interface ISessionToken
    {
        string Token { get; set; }
        string SerialNumber { get; set; }
    }
}
