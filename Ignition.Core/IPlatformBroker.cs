/*
 * Describes the host services the core code calls: persisted settings, popups, the registration,
 * dealer-key, store and web flows, a software-update service, window creation, file pickers,
 * UI-thread dispatch, and finding and ejecting removable drives. The generic broker and detector
 * use it to list drives by label pattern and to eject the chosen card.
 */
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ignition.Core
{
    public interface IPlatformBroker
    {
        string ApplicationName { get; }

        string GetPersistentSetting(string keyName);

        void SavePersistentSetting(string keyName, string value);

        void DeletePersistentSettings(string keyName);

        void Popup(string messageText, string titleBarText);

        Task<string> RegisterUserAsync(UpdateSession session, string lastUser);

        Task<string> GetDealerKeyAsync(UpdateSession session);

        Task ShowStoreAsync(UpdateSession session, string[] purchases, string[] purchased);

        Task ShowGenericWebAsync(UpdateSession session, string address, string signalUrl);

        ISoftwareUpdateService GetSoftwareUpdateService();

        /// <summary>
        /// GenericBroker passes the VolumeDetails Name as the identifier.
        /// </summary>
        void EjectRemovableMedia(string volumeIdentifier);

        bool HandleManualEjectAsNeeded(string volumeIdentifier, string drivePath);
        void DisableAutoplay(string volumeRegex);

        object CreateNewWindow<T>(bool show=true, bool modal=false);

        object CreateWindowFor<T>(T viewModel, bool show=true, bool modal=false);

        object CreateNewWindow(Type modelType, bool show=true, bool modal=false);

        object CreateWindowFor(Type modelType, object viewModel, bool show=true, bool modal=false);

        string NaturalizePath(string path);

        /// <summary>
        /// Drives are chosen by a regex applied to their label, with an optional DriveType; the
        /// generic code passes ".*" to list every drive.
        /// </summary>
        IEnumerable<VolumeDetails> FindDeviceDrives(Regex labelRegex, DriveType? driveType=null);

        /// <summary>
        /// Queues the action on the UI thread rather than running it inline.
        /// </summary>
        void AsyncInvokeUI(Action action);

        void ShowExtraSessionInfo(Dictionary<string, string> list);

        string PickSaveLocation(bool isFile, string startingPath, string startingFilename,
            Dictionary<string,string[]> fileTypes);

        string PickFile(bool isFile, string startingPath, Dictionary<string,string[]> fileTypes);

        string OS { get; }
    }
}
