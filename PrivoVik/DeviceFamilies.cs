/*
 * String constants naming the device families, so callers compare against one shared spelling.
 */
namespace PrivoVik
{
    static public class DeviceFamilies
    {
        public const string F4 = "F4";
        public const string F5 = "F5";
        public const string PHOENIX = "Phoenix";
        public const string LORSATIX = "Lorsatix";
        public const string PULSAR = "Pulsar";
        public const string PRITATIA = "Pritatia";
	}
}
