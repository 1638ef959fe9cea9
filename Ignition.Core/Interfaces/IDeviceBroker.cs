using Common.Interfaces;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using PrivoVik;
using PrivoVik.Models;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace Ignition.Core.Interfaces
{
    public interface IDeviceBroker : IDisposable
    {
        /// <summary>
        /// Gets the unique identifier for this device
        /// </summary>
        String SerialNumber { get; }
        /// <summary>
        /// Pin the selected removable drive. Only one per broker allowable.
        /// </summary>
        VolumeDetails Drive { get; set; }

        /// <summary>
        /// Gets the part number of the device, usually through assumption for generics.
        /// </summary>
        String Sku { get; }

        String Token { get; }

        void OnCreated(CallbackBag callbacks);

        Task<String>        GetDeviceState();
        Task<Boolean>       StartUpdate(PrivoVik.Installation installationObject);
        Task                UploadFile(String deviceFileId, String networkUrl, UpdateItem item, String userGuid);
        Task                InstallFile(String networkUri, String deviceFileId, UpdateItem item);
        Task                InstallFirmware(String networkUri, UpdateItem item);
        Task                ExtendedStep(UpdateItem updateItem, String userGuid);
        Task                FinishUpdate();
        Task                Cleanup();
        Task                RenewToken();
        Task                Resume();
        Boolean             GotToCleanup { get; set; }
        Boolean             NeedExceptionCleanup { get; }
        Boolean             IsExpectedToReconnect { get; }
    }
}
