using System.IO.Ports;
using Devices.Common.Interfaces;
using Devices.Common.Interfaces.Devices;

namespace Devices.Communication.Lorsatix.Interfaces
{
    /// <summary>
    /// Interface for _introducing_ new stuff that Device Manager(s) might need.
    /// </summary>
    public interface IDSDLDeviceConfigurator : IDeviceConfigurator
    {
        void SetReadMode(bool isReadEnabled);
    }
}
