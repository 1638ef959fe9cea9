/*
 * Holds the logging category name for Lorsatix protocol messages.
 */
namespace Devices.Communication.Lorsatix
{
	public static class LoggingCategories
	{
		public const string PROTOCOL = "Lorsatix.Protocol";
	}
}
