/*
 * Serial device observer whose data delivery is started by Open and stopped by Close.
 */
using Common.Interfaces;
using Devices.Common.Interfaces.Devices;
namespace Devices.Communication.PC.Devices.Serial
{
    public interface ISerialObserver : IDeviceObserver
    {
        void Open(ILog logger);
        void Close();
    }
}
