/*
 * Implements the Windows side of the platform broker as one shared MEF part, so every importer
 * gets the same instance and the same autoplay list. Settings are read, written and deleted as
 * string values under HKEY_CURRENT_USER, with the value name taken from the last backslash of the
 * key path. The web-page methods put a new view model on the update session, and most of them give
 * it back to the prior one when the page signals that it is finished. The remaining methods find,
 * eject and suppress autoplay for removable drives, queue work onto the WPF dispatcher, and show
 * file dialogs and a session info dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Common.Interfaces;
using F5Utilities.Hardware.USB;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Exceptions;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Ignition.Dialog;
using Ignition.ViewModels;
using Newtonsoft.Json;
using PrivoVik;
using System.Reactive;
namespace Ignition
{
    [Export(typeof(IPlatformBroker))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class WindowsPlatformBroker : IPlatformBroker
    {
        public string ApplicationName { get; private set; }
        protected global::Resources.Resources.IResourceProvider Resources { get; set; }

        [Import]
        protected IDI Di { get; set; }

        [Import]
        protected IDataService Data { get; set; }

        /// <summary>
        /// Stays 0 until the first dispatched action runs, which records the dispatcher thread's
        /// id. Calls made on that thread afterwards run inline.
        /// </summary>
        protected int ManagedUiThreadId { get; set; }

        [Import]
        private F5Utilities.Hardware.USB.ICancelAutoPlay AutoplayKiller { get; set; }


        public string OS
        {
            get
            {
                return("Windows");
            }
        }

        /// <summary>
        /// Holds every pattern passed to DisableAutoplay, duplicates included, and is never
        /// cleared. Guarded by _DisableAutoplayLock because calls may come from any thread.
        /// </summary>
        private List<string> AutoplayDisables = new List<string>();
        private static readonly object _DisableAutoplayLock = new object();


        /// <summary>
        /// MEF sets the [Import] properties after this constructor returns, so Di, Data and
        /// AutoplayKiller cannot be used here.
        /// </summary>
        [ImportingConstructor]
        public WindowsPlatformBroker(global::Resources.Resources.IResourceProvider resources)
        {
            ApplicationName = resources.Get<string>("ApplicationName");
        }

        public void Popup(string messageText, string titleBarText)
        {
            MessageBox.Show(messageText, titleBarText);
        }

        /// <summary>
        /// Splits at the last backslash. For @"Software\Ignition\Registration\UserGuid" the value
        /// name is "UserGuid" and the key is "HKEY_CURRENT_USER\Software\Ignition\Registration". A
        /// missing key or value gives null, and so does a value that is not a string.
        /// </summary>
        public string GetPersistentSetting(string keyName)
        {
            int separator = keyName.LastIndexOf('\\');
            if (separator == -1)
            {
                throw new MalformedRegistryPathException(keyName, "Could not determine registry value key from path.", null);
            }
            string path = keyName.Substring(0, separator);
            string fullPath = string.Format(@"{0}\{1}", Registry.CurrentUser.Name, path);
            string key = keyName.Substring(separator + 1);
            return Registry.GetValue(fullPath, key, null) as string;
        }

        /// <summary>
        /// Uses the same split as GetPersistentSetting and always writes a REG_SZ.
        /// Registry.SetValue creates any missing subkeys along the path.
        /// </summary>
        public void SavePersistentSetting(string keyName, string value)
        {
            int separator = keyName.LastIndexOf('\\');
            if (separator == -1)
            {
                throw new MalformedRegistryPathException(keyName, "Could not determine registry value key from path.", null);
            }
            string path = keyName.Substring(0, separator);
            string fullPath = string.Format(@"{0}\{1}", Registry.CurrentUser.Name, path);
            string key = keyName.Substring(separator + 1);
            Registry.SetValue(fullPath, key, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Opens the key relative to CurrentUser for writing. A missing key is skipped by the
        /// null-conditional, and a missing value is ignored because throwOnMissingValue is false.
        /// </summary>
        public void DeletePersistentSettings(string keyName)
        {
            int separator = keyName.LastIndexOf('\\');
            if (separator == -1)
            {
                throw new MalformedRegistryPathException(keyName, "Could not determine registry value key from path.", null);
            }
            string path = keyName.Substring(0, separator);
            string key = keyName.Substring(separator + 1);
            using (var rk = Registry.CurrentUser.OpenSubKey(path, true))
                rk?.DeleteValue(key, false);
        }

        public ISoftwareUpdateService GetSoftwareUpdateService()
        {
            return Di.Any<SoftwareUpdateViewModel>();
        }

        /// <summary>
        /// Returns a C# Task which gets done after the user has interacted with the registration view and there has been
        /// a response. The result is the response page content (which indicates success or failure) or an error indication. 
        /// </summary>
        /// <param name="session"></param>
        /// <param name="lastUser"></param>
        /// <returns></returns>
        public Task<string> RegisterUserAsync(UpdateSession session, string lastUser)
        {
            // The task completes only when the page raises WebsiteWorkFinished. Setup errors fault
            // the task instead of being thrown to the caller.
            var process = new TaskCompletionSource<string>();

            try
            {
                // Asks the data service for the page address by sending {"version": sku} and
                // reading the "Result" field of the reply.
                string url = 
                    DataChannel.ExtractResult(Data.Query(null,
                        JsonConvert.SerializeObject(new {version=session.Device.Sku})), "Result");

                var priorViewModel = session.ViewModel;
                var viewModel = Di.New<UserRegistrationViewModel>();
                // Puts the session's earlier view model back before completing the task. A second
                // WebsiteWorkFinished would make SetResult throw InvalidOperationException.
                viewModel.WebsiteWorkFinished += (val) => 
                {
                    session.ViewModel = priorViewModel;
                    process.SetResult(val.ToString());
                };
                var pvParams = new Dictionary<string, string>
                {
                    { "serialNumber", session.Device.SerialNumber },
                    { "lastUser", lastUser }
                };
                // The handler is attached before navigation and the view model is shown only after
                // Navigate, so a failing Navigate leaves the session screen unchanged.
                viewModel.Navigate(url, pvParams);
                session.ViewModel = viewModel;
            }
            catch (Exception ex)
            {
                process.SetException(ex);
            }

            return process.Task;
        }

        /// <summary>
        /// Returns a C# Task which gets done after the user has interacted with the GetDealerKey view and there has been
        /// a response. The result is the response page content (which indicates success, failure or invalid command) or an error indication. 
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public Task<string> GetDealerKeyAsync(UpdateSession session)
        {
            var process = new TaskCompletionSource<string>();

            try
            {
                var priorViewModel = session.ViewModel;
                var viewModel = new UserGetDealerKeyViewModel();
                viewModel.WebsiteWorkFinished += (val) =>
                {
                    session.ViewModel = priorViewModel;
                    process.SetResult(val.ToString());
                };

                // Uses the same lookup as registration and swaps "Register" for "GetDealerKey" in
                // the returned address.
                string url =
                    DataChannel.ExtractResult(Data.Query(null,
                        JsonConvert.SerializeObject(new {version=session.Device.Sku})), "Result")
                        .Replace("Register", "GetDealerKey");
                // The user GUID comes from the registry value that registration stores and is null
                // if none was ever saved.
                viewModel.Navigate(url, new Dictionary<string, string>
                {
                    { "userGuid", GetPersistentSetting(@"Software\Ignition\Registration\UserGuid") },
                    { "serialNumber", session.Device.SerialNumber }
                });
                session.ViewModel = viewModel;
            }
            catch (Exception ex)
            {
                process.SetException(ex);
            }

            return process.Task;
        }

        /// <summary>
        /// Shows the store page for the device of the session.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public Task ShowStoreAsync(UpdateSession session)
        {
            var process = new TaskCompletionSource<Unit>();

            try
            {
                // The callback opens a URL in the system browser. Any failure to start it is
                // swallowed, so the in-app store view stays the only result.
                var viewModel = new NoUpdatesViewModel((url) =>
                {
                    try
                    {
                        Process.Start(url);
                    }
                    catch
                    {
                        // we just don't attempt to open an external browser
                    }
                });
                string sku = session.Device.Sku;
                string serialNumber = session.Device.SerialNumber;
                // Appends the device query. With sku "A1" and serial "123" the suffix is
                // "?tunerpn=A1&serial=123". The values are not URL-encoded.
                viewModel.Url = DataChannel.ExtractResult(Data.Query(null,
                    JsonConvert.SerializeObject(new {version=session.Device.Sku})), "Result") + $"?tunerpn={sku}&serial={serialNumber}";
                viewModel.ButtonText = "Show Store";
                viewModel.GoToStore();
                session.ViewModel = viewModel;
                process.SetResult(Unit.Default);
            }
            catch (Exception ex)
            {
                process.SetException(ex);
            }

            return process.Task;
        }

        public Task ShowGenericWebAsync(UpdateSession session, string address, string signalUrl)
        {
            var process = new TaskCompletionSource<Unit>();

            try
            {
                var priorViewModel = session.ViewModel;

                // The trigger page is set before Navigate so the view model already knows the
                // signal URL when loading starts. The earlier view model is put back once it is
                // reached.
                var viewModel = Di.Any<GenericWebViewModel>();
                viewModel.WebsiteWorkFinished += _ =>
                {
                    session.ViewModel = priorViewModel;
                    process.SetResult(Unit.Default);
                };
                viewModel.WebsiteDoneTriggerPage = signalUrl;
                viewModel.Navigate(address);
                session.ViewModel = viewModel;
            }
            catch (Exception ex)
            {
                process.SetException(ex);
            }

            return process.Task;
        }

        public void EjectRemovableMedia(string volumeIdentifier)
        {
            var volumeClass = new F5Utilities.Hardware.USB.UsbEject.VolumeDeviceClass();
            // DriveInfo.Name normalizes forms such as "E:" and "E:\" to "E:\", so either form
            // matches. Only the first matching volume is ejected, and when nothing matches nothing
            // happens.
            foreach (F5Utilities.Hardware.USB.UsbEject.Device i in volumeClass.Devices)
            {
                var volume = i as F5Utilities.Hardware.USB.UsbEject.Volume;
                if (volume.LogicalDrive != null)
                {
                    var di1 = new DriveInfo(volume.LogicalDrive);
                    var di2 = new DriveInfo(volumeIdentifier);
                    if (di1.Name == di2.Name)
                    {
                        volume.Eject(false);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Always returns false, whatever the arguments.
        /// </summary>
        public bool HandleManualEjectAsNeeded(string volumeIdentifier, string drivePath)
        {
            return false;
        }

        public void DisableAutoplay(string volumeRegex)
        {
            // Each call widens the label filter; earlier patterns stay active.
            lock (_DisableAutoplayLock)
            {
                AutoplayDisables.Add(volumeRegex);
                // Wraps each pattern in a group and joins them as alternatives. "ABC" then "XY.*"
                // gives "(ABC)|(XY.*)".
                AutoplayKiller.VolumeLabel = string.Join("|", AutoplayDisables.Select(pp => $@"({pp})"));
            }
        }

        public IEnumerable<VolumeDetails> FindDeviceDrives(Regex labelRegex, DriveType? driveType = null)
        {
            if (driveType == null)
                driveType = DriveType.Removable;
            // IsReady is tested first because reading VolumeLabel on a drive that is not ready
            // throws IOException. The query is lazy, so the drives are scanned again on every
            // enumeration.
            return DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == driveType && labelRegex.IsMatch(d.VolumeLabel)).Select(d => new VolumeDetails(d));
        }

        /// <summary>
        /// Windows paths are returned unchanged.
        /// </summary>
        public string NaturalizePath(string path)
        {
            return path;
        }

        public void AsyncInvokeUI(Action action)
        {
            // The very first call always goes through BeginInvoke, even from the UI thread,
            // because the id is still 0. Only later calls on the recorded thread run
            // synchronously.
            if (Thread.CurrentThread.ManagedThreadId == ManagedUiThreadId)
                action();
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ManagedUiThreadId == 0)
                        ManagedUiThreadId = Thread.CurrentThread.ManagedThreadId;
                    action();
                }));
            }
        }

        #region Misc

        public void ShowExtraSessionInfo(Dictionary<string, string> dict)
        {
            // Blocks the calling thread until the user closes the dialog.
            new ListDialog(dict) { WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        #endregion

        #region window creation

        /// <summary>
        /// Every window-creation overload throws NotSupportedException.
        /// </summary>
        public object CreateNewWindow<T>(bool show = true, bool modal = false)
        {
            throw new NotSupportedException();
        }

        public object CreateNewWindow(Type modelType, bool show = true, bool modal = false)
        {
            throw new NotSupportedException();
        }

        public object CreateWindowFor(Type modelType, object viewModel, bool show = true, bool modal = false)
        {
            throw new NotSupportedException();
        }

        public object CreateWindowFor<T>(T viewModel, bool show = true, bool modal = false)
        {
            throw new NotSupportedException();
        }

        #endregion

        public string PickSaveLocation(bool isFile, string startingPath, string startingFilename, Dictionary<string, string[]> fileTypes)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.FileName = startingFilename;
            // Builds description/pattern pairs. {"Images": ["png","jpg"]} gives
            // "Images|*.png;*.jpg". isFile and startingPath are not used.
            dialog.Filter = String.Join("|", fileTypes.Select(ft => ft.Key + "|" + string.Join(";", ft.Value.Select(xt => "*." + xt))));
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool. A cancel or a closed window gives null here.
            return result == true ? dialog.FileName : null;
        }

        public string PickFile(bool isFile, string startingPath, Dictionary<string, string[]> fileTypes)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            // Uses the same filter format as PickSaveLocation.
            dialog.Filter = String.Join("|", fileTypes.Select(ft => ft.Key + "|" + string.Join(";", ft.Value.Select(ff => "*." + ff))));
            var result = dialog.ShowDialog();
            return result == true ? dialog.FileName : null;
        }
    }
}
