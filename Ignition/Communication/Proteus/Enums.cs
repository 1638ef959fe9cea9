/*
 * Holds the connection state enum, in which Connected is the default zero value.
 */
namespace Ignition.Communication.Proteus
{
    public class Enums
    {
        public enum ConnectedState
        {
            Connected,
            Disconnected
        }
    }
}
