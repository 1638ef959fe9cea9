/*
 * Setting key DSDLSerialManager reads for its port caption regex.
 */
namespace Devices.Communication.Lorsatix
{
    public static class SettingsKeys
    {
        public const string DSDL_SERIAL_PORT_REGEX = "DSDLSerialManager.ComPortDescriptorRegex";
    }
}
