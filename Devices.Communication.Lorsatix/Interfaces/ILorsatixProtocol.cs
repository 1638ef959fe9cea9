/*
 * Disposable protocol that exposes the connected device's Lorsatix details.
 */
using System;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Lorsatix.Devices;

namespace Devices.Communication.Lorsatix.Interfaces
{
    public interface ILorsatixProtocol : IProtocol, IDisposable
    {
        LorsatixDeviceDetails DeviceDetails { get; }
    }
}
