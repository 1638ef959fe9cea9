/*
 * Result type that adds a Time value. Its getter goes through the inherited Throws, so reading
 * Time on a result whose Ex is set raises a ToolkitException instead of returning a value.
 */
namespace Devices.Communication.Protocol
{
    public abstract class TimedToolkitResult : ToolkitResult
    {
        private double _Time;
        public double Time
        {
            get { return Throws(_Time); }
            set { _Time = value; }
        }
    }
}
