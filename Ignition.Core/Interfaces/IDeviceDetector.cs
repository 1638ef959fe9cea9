/*
 * Detectors announce a connected, disconnected or reconnected device by raising an event carrying
 * its broker; Startup begins detection and Shutdown ends it.
 */
using Ignition.Core.ViewModels;
using System.ComponentModel.Composition;

namespace Ignition.Core.Interfaces
{
    public delegate void DeviceDetectionDelegate(IDeviceBroker device);

    public interface IDeviceDetector
    {
        event DeviceDetectionDelegate Connect;
        event DeviceDetectionDelegate Disconnect;
        event DeviceDetectionDelegate Reconnect;

        void Startup(IgnitionMainViewModel rootViewModel);

        void Shutdown();
    }
}
