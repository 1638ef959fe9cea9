/*
 * Names of app-settings keys; PULSAR_CAN_TIMEOUT is read by the device manager, the configurator
 * and the rescan after programming.
 */
namespace Devices.Communication.Pulsar
{
	public static class SettingsKeys
	{
		public const string PULSAR_CAN_MASK = "Pulsar.CANMask";
		public const string PULSAR_CAN_ADDRESSES = "Pulsar.CANAddresses";
		public const string PULSAR_CAN_TIMEOUT = "Pulsar.CANTimeout";
	}
}
