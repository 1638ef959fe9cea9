/*
 * Connects the update workflow to Windows: it reads, writes and deletes per-user string values
 * under HKEY_CURRENT_USER, shows web pages inside an update session, and finds and ejects drives.
 * The four web methods share one pattern: remember the session's current view model, subscribe to
 * the page's WebsiteWorkFinished, navigate, then put the web view model in place. When the page
 * signals, the old view model is restored and the returned task completes. The dealer-key and
 * store pages send the user GUID that registration keeps in the registry, and UI work reaches the
 * dispatcher through AsyncInvokeUI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using F5Utilities.Hardware.USB.UsbEject;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Exceptions;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Ignition.Dialog;
using Ignition.ViewModels;
using Newtonsoft.Json;
using PrivoVik;
using Resources.Resources;
using ILogger = Common.Interfaces.ILogger;
using IDI = Common.Interfaces.IDI;
using Microsoft.Win32;

namespace Ignition
{
    /// <summary>
    /// Shared creation means one instance per MEF container, so the recorded UI thread id is common
    /// to every caller.
    /// </summary>
    [Export(typeof(IPlatformBroker)), PartCreationPolicy(CreationPolicy.Shared)]
    public class WindowsPlatformBroker : IPlatformBroker
    {
        public string ApplicationName { get; private set; }
        protected IResourceProvider Resources { get; set; }
        [Import] protected IDI Di { get; set; }
        [Import]
        protected IDataService Data { get; set; }
        /// <summary>
        /// Zero means no UI thread has been seen yet; AsyncInvokeUI sets it from the first action
        /// it runs on the dispatcher.
        /// </summary>
        protected int ManagedUiThreadId { get; set; }

        /// <summary>
        /// MEF fills the imported Di and Data properties only after this constructor returns, so
        /// they cannot be used here.
        /// </summary>
        [ImportingConstructor]
        public WindowsPlatformBroker(IResourceProvider resources)
        {
            ApplicationName = resources.Get<string>("ApplicationName");
        }

        public string GetPersistentSetting(string keyName)
        {
            // The path is split at its last backslash into key path and value name, so
            // "Software\Ignition\Registration\UserGuid" reads value "UserGuid" from
            // "HKEY_CURRENT_USER\Software\Ignition\Registration".
            int lastSlash = keyName.LastIndexOf('\\');
            if (lastSlash == -1)
            {
                throw new MalformedRegistryPathException(keyName,
                                                               "Could not determine registry value key from path.", null);
            }
            string regPath = keyName.Substring(0, lastSlash);
            // Registry.GetValue needs a full path that starts with a root key name, so the current
            // user root is put in front.
            regPath = string.Format(@"{0}\{1}", Registry.CurrentUser.Name, regPath);
            string keyValue = keyName.Substring(lastSlash + 1);
            // Gives null when the key or value is missing, and also when the value exists but is
            // not a string.
            return Registry.GetValue(regPath, keyValue, null) as string;
        }

        public void SavePersistentSetting(string keyName, string value)
        {
            int lastSlash = keyName.LastIndexOf('\\');
            if (lastSlash == -1)
            {
                throw new MalformedRegistryPathException(keyName,
                                                               "Could not determine registry value key from path.", null);
            }
            string regPath = keyName.Substring(0, lastSlash);
            regPath = string.Format(@"{0}\{1}", Registry.CurrentUser.Name, regPath);
            string keyValue = keyName.Substring(lastSlash + 1);
            // SetValue creates the key if it does not exist and overwrites any existing value,
            // always storing a string.
            Registry.SetValue(regPath, keyValue, value, RegistryValueKind.String);
        }

        public void DeletePersistentSettings(string keyName)
        {
            int lastSlash = keyName.LastIndexOf('\\');
            if (lastSlash == -1)
            {
                throw new MalformedRegistryPathException(keyName,
                                                               "Could not determine registry value key from path.", null);
            }
            string regPath = keyName.Substring(0, lastSlash);
            string keyValue = keyName.Substring(lastSlash + 1);
            // OpenSubKey takes a path relative to HKEY_CURRENT_USER, so no root name is put in
            // front here; a missing key leaves nothing to delete.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(regPath, true))
            {
                if (rk != null)
                {
                    // Passing false means a missing value is not an error.
                    rk.DeleteValue(keyValue, false);
                }
            }
        }

        public ISoftwareUpdateService GetSoftwareUpdateService()
        {
            return Di.Any<SoftwareUpdateViewModel>();
        }

        /// <summary>
        /// The task completes with the page's result as a string, so an await on it resumes only
        /// after the registration page finishes.
        /// </summary>
        public Task<string> RegisterUserAsync(UpdateSession session, string lastUser)
        {
            var oldViewModel = session.ViewModel;
            var tcs = new TaskCompletionSource<string>();

            var regVm = Di.New<UserRegistrationViewModel>();
            // Restores the view model captured above before completing the task.
            regVm.WebsiteWorkFinished += (val) =>
            {
                session.ViewModel = oldViewModel;
                tcs.SetResult(val.ToString());
            };
            // The page address comes from a data query whose JSON body holds only the device SKU,
            // e.g. {"sku":"ABC"}, taking the "Result" field of the reply.
            var webSite = DataChannel.ExtractResult(Data.Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })), "Result");
            
            regVm.Navigate(webSite, new Dictionary<string, string> { { "serialNumber", session.Device.SerialNumber }, { "lastUser", lastUser } });
            // Swapping the session's view model is what puts the page on screen, so it happens
            // last, after the handler and navigation are set up.
            session.ViewModel = regVm;
            return tcs.Task;
        }

        public Task<string> GetDealerKeyAsync(UpdateSession session)
        {
            var oldViewModel = session.ViewModel;
            var tcs = new TaskCompletionSource<string>();

            var vm = new UserGetDealerKeyViewModel();
            vm.WebsiteWorkFinished += (val) =>
            {
                session.ViewModel = oldViewModel;
                tcs.SetResult(val.ToString());
            };
            // Takes the same address the registration query returns, with every "Register"
            // replaced by "GetDealerKey".
            var webSite = DataChannel.ExtractResult(new DataChannel().Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })), "Result").Replace("Register", "GetDealerKey");
            vm.Navigate(webSite, new Dictionary<string, string> { { "userGuid", GetPersistentSetting(@"Software\Ignition\Registration\UserGuid") }, { "serialNumber", session.Device.SerialNumber } });
            session.ViewModel = vm;
            return tcs.Task;
        }

        public Task ShowStoreAsync(UpdateSession session, string[] purchases, string[] purchased)
        {
            // The session info panel stays minimized while the store is shown and is expanded
            // again when the store finishes.
            session.InfoViewModel.SessionInfoMinimized = true;
            var oldViewModel = session.ViewModel;
            var tcs = new TaskCompletionSource<Unit>();
            bool showStoreAgainButton;
            // A missing setting falls back to "false", and an unparsable value also leaves the
            // flag false because TryParse sets it to false on failure.
            bool.TryParse(ConfigurationManager.AppSettings["Ignition.Store.ShowUpdateAgainButton"] ?? "false", out showStoreAgainButton);
            var storeVm = Di.New<StoreViewModel>();
            storeVm.ShowUpdateAgainButton = showStoreAgainButton;
            storeVm.WebsiteWorkFinished += _ =>
            {
                session.ViewModel = oldViewModel;
                session.InfoViewModel.SessionInfoMinimized = false;
                tcs.SetResult(Unit.Default);
            };
            var store = DataChannel.ExtractResult(Data.Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })), "Result");
            // Both arrays are joined with commas, e.g. {"a","b"} gives "a,b", and an empty array
            // gives an empty string; neither may be null, since string.Join throws on a null
            // array. "Purchased" carries purchases and "Tags" carries purchased.
            storeVm.Navigate(store, new Dictionary<string, string> { { "UserId", GetPersistentSetting(@"Software\Ignition\Registration\UserGuid") }, 
                                                                     { "Serial", session.Device.SerialNumber },
                                                                     { "SKU", session.Device.Sku },
                                                                     { "Purchased", string.Join(",", purchases) }, 
                                                                     { "Tags", string.Join(",", purchased) } });
            session.ViewModel = storeVm;
            return tcs.Task;
        }

        public Task ShowGenericWebAsync(UpdateSession session, string address, string signalUrl)
        {
            var oldViewModel = session.ViewModel;
            var tcs = new TaskCompletionSource<Unit>();
            var genericVm = Di.Any<GenericWebViewModel>();
            genericVm.WebsiteWorkFinished += _ =>
            {
                session.ViewModel = oldViewModel;
                tcs.SetResult(Unit.Default);
            };
            // The trigger page is set before Navigate so it is already in place when loading
            // starts.
            genericVm.WebsiteDoneTriggerPage = signalUrl;
            genericVm.Navigate(address);
            session.ViewModel = genericVm;
            return tcs.Task;
        }

        /// <summary>
        /// Ejects the first volume whose drive root matches volumeIdentifier and stops; if none
        /// matches, nothing happens.
        /// </summary>
        public void EjectRemovableMedia(string volumeIdentifier)
        {
            var deviceClass = new VolumeDeviceClass();
            foreach (Device device in deviceClass.Devices)
            {
                Volume vol = device as Volume;
                if (vol.LogicalDrive != null)
                {
                    // Both sides go through DriveInfo, so "E:" and "E:\" both become the name
                    // "E:\" before comparing.
                    var cmpDriveInfo = new DriveInfo(vol.LogicalDrive);
                    var targetDriveInfo = new DriveInfo(volumeIdentifier);
                    if (cmpDriveInfo.Name == targetDriveInfo.Name)
                    {
                        vol.Eject(false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Without a driveType only removable drives are searched; the regex may match anywhere in
        /// the volume label unless it is anchored.
        /// </summary>
        public IEnumerable<VolumeDetails> FindDeviceDrives(Regex labelRegex, DriveType? driveType = null)
        {
            if (!driveType.HasValue)
            {
                driveType = DriveType.Removable;
            }
            // IsReady is tested first because reading VolumeLabel on a drive that is not ready
            // throws. The query is deferred, so drives are examined each time the result is
            // enumerated.
            return DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == driveType && labelRegex.IsMatch(d.VolumeLabel)).Select(d => new VolumeDetails(d));
        }

        /// <summary>
        /// Windows paths need no change, so the path is returned as given.
        /// </summary>
        public string NaturalizePath(string path)
        {
            return path;
        }

        /// <summary>
        /// Runs the action inline when called on the recorded UI thread, otherwise queues it on the
        /// dispatcher without waiting. Until the first queued action has run, no thread is
        /// recorded, so even calls made on the UI thread are queued.
        /// </summary>
        public void AsyncInvokeUI(Action action)
        {
            // If we're in the UI thread just invoke the action.
            if (Thread.CurrentThread.ManagedThreadId == ManagedUiThreadId)
            {
                action.Invoke();
                return;
            }
            // Didn't need the result.
            Application.Current.Dispatcher.BeginInvoke((Action) (() =>
            {
                // Records the dispatcher's thread once, so later calls made on it take the inline
                // path.
                if (ManagedUiThreadId == 0)
                {
                    ManagedUiThreadId = Thread.CurrentThread.ManagedThreadId;
                }
                action();
            }));
            
        }

        /// <summary>
        /// Shows the entries in a modal dialog and blocks until the user closes it.
        /// </summary>
        public void ShowExtraSessionInfo(Dictionary<string, string> dict)
        {
            var wnd = new ListDialog(dict)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            wnd.ShowDialog();
        }

        #region IDeprecated
        /// <summary>
        /// These window factory members exist only for the interface; each throws
        /// NotImplementedException when called.
        /// </summary>
        public object CreateNewWindow<T>(bool show = true, bool modal = false)
        {
            throw new NotImplementedException();
        }
        public object CreateNewWindow(Type modelType, bool show = true, bool modal = false)
        {
            throw new NotImplementedException();
        }
        public object CreateWindowFor(Type modelType, object viewModel, bool show = true, bool modal = false)
        {
            throw new NotImplementedException();
        }
        public object CreateWindowFor<T>(T viewModel, bool show = true, bool modal = false)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
