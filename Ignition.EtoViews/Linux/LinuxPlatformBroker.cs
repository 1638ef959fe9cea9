/*
 * Provides the platform services the update tool needs on a non-Windows desktop. Settings are
 * key=value lines in a home-folder file, and nothing is cached: every read parses the file and
 * every write rewrites it. The web-page flows follow one pattern. Each saves the session's view
 * model, swaps in a web view model, then restores the old model and completes a task when the
 * website work finishes. Views are found by name in the executing assembly, and UI work is
 * marshalled through the Eto application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Interfaces;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Ignition.EtoViews;
using Newtonsoft.Json;
using PrivoVik;
using Application = Eto.Forms.Application;
using DataChannel = PrivoVik.DataChannel;

namespace Ignition.Linux
{
    [Export(typeof(IPlatformBroker))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LinuxPlatformBroker : IPlatformBroker
    {
        /// <summary>
        /// Resolved from HOME on every access; if HOME is unset the null concatenates as empty,
        /// giving "/.ignitionrc".
        /// </summary>
        public string REGISTRY_FILE
        {
            get
            {
                return Environment.GetEnvironmentVariable("HOME") + "/.ignitionrc";
            }
        }

        public string SESSION_INFO_FILE
        {
            get
            {
                return Environment.GetEnvironmentVariable("HOME") + "/.sessioninfo.txt";
            }
        }

        public string ApplicationName { get; private set; }

        [Import]
        protected IDI Di { get; set; }
        [Import]
        protected IDataService Data { get; set; }

        /// <summary>
        /// Parses the file afresh on each read, keeping the text before the first '=' as key and
        /// the rest of the line as value. For example, "Lang=en" yields Lang→en. A missing file
        /// gives an empty dictionary. A line without '=' is skipped; of a repeated key, the last
        /// line counts.
        /// </summary>
        protected Dictionary<string, string> RegistryIsh
        {
            get
            {
                var registry = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(REGISTRY_FILE))
                    {
                        File.ReadAllLines(REGISTRY_FILE).ForEach(line =>
                        {
                            var pair = line.Split(new char[] { '=' }, 2);
                            if (pair.Length == 2)
                            {
                                registry[pair[0]] = pair[1];
                            }
                        });
                    }
                }
                catch (Exception)
                {
                }
                return registry;
            }
        }

        public string OS
        {
            get { return "macOS"; }
        }

        protected int ManagedUiThreadId { get; set; }

        /// <summary>
        /// MEF fills the [Import] properties Di and Data only after this constructor runs, so it
        /// must not use them.
        /// </summary>
        [ImportingConstructor]
        public LinuxPlatformBroker()
        {
            ApplicationName = "Ignition";
        }

        public void Popup(string messageText, string titleBarText)
        {
            MessageBox.Show(messageText, titleBarText);
        }
        public string GetPersistentSetting(string keyName)
        {
            var registry = RegistryIsh;
            string outVal = null;
            registry.TryGetValue(keyName, out outVal);
            return outVal;
        }
        /// <summary>
        /// Read-modify-write of the whole file: current entries are loaded, the key is added or
        /// replaced, and every entry is written back one per line. Keys like
        /// "Software\\Ignition\\Registration\\UserGuid" are stored verbatim.
        /// </summary>
        public void SavePersistentSetting(string keyName, string value)
        {
            var reg = RegistryIsh;
            reg[keyName] = value;
            File.WriteAllLines(REGISTRY_FILE, reg.Select(pair => pair.Key + "=" + pair.Value));
        }
        public void DeletePersistentSettings(string keyName)
        {
            var reg = RegistryIsh;
            if (!reg.ContainsKey(keyName)) return;

            reg.Remove(keyName);
            File.WriteAllLines(REGISTRY_FILE, reg.Select(pair => pair.Key + "=" + pair.Value));
        }

        /// <summary>
        /// Sends the device SKU as JSON to the data service and reads the "Result" field as the
        /// registration page address. The task stays pending until the swapped-in model raises
        /// WebsiteWorkFinished, whose value becomes the string result. A setup exception faults the
        /// task instead.
        /// </summary>
        public Task<string> RegisterUserAsync(UpdateSession session, string lastUser)
        {
            var tcs = new TaskCompletionSource<string>();
            try
            {
                var address = PrivoVik.DataChannel.ExtractResult(Data.Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })), "Result");
                var oldModel = session.ViewModel;
                var model = Di.New<UserRegistrationViewModel>();
                var registrationParams = new Dictionary<string, string>()
                    {
                        {"serialNumber", session.Device.SerialNumber},
                        {"lastUser", lastUser}
                    };
                // Attached before Navigate so a finish during navigation is still seen. The
                // handler restores the saved view model first. A second raise would call SetResult
                // again, which throws InvalidOperationException.
                model.WebsiteWorkFinished += (val) =>
                {
                    session.ViewModel = oldModel;
                    tcs.SetResult(val.ToString());
                };
                model.Navigate(address, registrationParams);
                session.ViewModel = model;

            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }
        public Task<string> GetDealerKeyAsync(UpdateSession session)
        {
            var tcs = new TaskCompletionSource<string>();
            try
            {
                var oldModel = session.ViewModel;
                var model = new UserGetDealerKeyViewModel();
                model.WebsiteWorkFinished += (val) =>
                {
                    session.ViewModel = oldModel;
                    tcs.SetResult(val.ToString());
                };
                var channel = Di.New<DataChannel>();
                // Queries a new DataChannel rather than the imported data service, then replaces
                // every "Register" in the returned address with "GetDealerKey", so one SKU lookup
                // serves both pages.
                var address = PrivoVik.DataChannel.ExtractResult(channel.Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })), "Result").Replace("Register", "GetDealerKey");
                var registrationParams = new Dictionary<string, string>()
                    {
                        {"userGuid", GetPersistentSetting("Software\\Ignition\\Registration\\UserGuid")},
                        {"serialNumber", session.Device.SerialNumber}
                    };
                model.Navigate(address, registrationParams);
                session.ViewModel = model;

            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        public Task ShowStoreAsync(UpdateSession session, string[] purchases, string[] purchased)
        {
            var tcs = new TaskCompletionSource<Unit>();
            try
            {
                // The session info panel stays minimised while the store is shown and expands
                // again only when the store finishes.
                session.InfoViewModel.SessionInfoMinimized = true;
                var oldModel = session.ViewModel;
                // A missing app setting falls back to "false", and a value bool.TryParse rejects
                // also leaves showButton false. A value of "True" or "true" enables the button.
                var buttonSetting = System.Configuration.ConfigurationManager.AppSettings["Ignition.Store.ShowUpdateAgainButton"] ?? "false";
                bool showButton;
                bool.TryParse(buttonSetting, out showButton);
                var model = Di.New<StoreViewModel>();
                model.ShowUpdateAgainButton = showButton;
                model.WebsiteWorkFinished += (val) =>
                {
                    session.ViewModel = oldModel;
                    session.InfoViewModel.SessionInfoMinimized = false;
                    tcs.SetResult(Unit.Default);
                };
                var address = PrivoVik.DataChannel.ExtractResult(Data.Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })), "Result");
                // Both arrays are joined with commas, so {"a","b"} becomes "a,b" and an empty
                // array becomes "". A null array makes string.Join throw, which faults the task.
                var queryStringPairs = new Dictionary<string, string>
                    {
                        {"UserId", GetPersistentSetting("Software\\Ignition\\Registration\\UserGuid")},
                        {"Serial", session.Device.SerialNumber},
                        {"SKU", session.Device.Sku},
                    {"Purchased", string.Join(",", purchases)},
                    {"Tags", string.Join(",", purchased)}
                    };
                model.Navigate(address, queryStringPairs);
                session.ViewModel = model;
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        public Task ShowGenericWebAsync(UpdateSession session, string address, string signalUrl)
        {
            var tcs = new TaskCompletionSource<Unit>();
            try
            {
                var oldModel = session.ViewModel;
                var model = Di.Any<GenericWebViewModel>();
                model.WebsiteWorkFinished += (val) =>
                {
                    session.ViewModel = oldModel;
                    tcs.SetResult(Unit.Default);
                };
                model.WebsiteDoneTriggerPage = signalUrl;
                model.Navigate(address);
                session.ViewModel = model;
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        public ISoftwareUpdateService GetSoftwareUpdateService()
        {
            return new NixSoftwareUpdateService();
        }

        /// <summary>
        /// Runs diskutil eject with the identifier in double quotes, escaping embedded quotes with
        /// a backslash; a null identifier becomes an empty quoted argument. Blocks for up to 5000
        /// ms and does not read the exit code.
        /// </summary>
        public void EjectRemovableMedia(string volumeIdentifier)
        {
            var px = new System.Diagnostics.Process
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo("diskutil", "eject \"" + (volumeIdentifier ?? "").Replace("\"", "\\\"") + "\"")
                {
                    UseShellExecute = false,
                }
            };
            px.Start();
            px.WaitForExit(5000);
        }

        /// <summary>
        /// Ejects only when the drive root has an "eject_me" directory; returns true either way.
        /// </summary>
        public bool HandleManualEjectAsNeeded(string volumeIdentifier, string drivePath)
        {
            if (Directory.Exists(Path.Combine(drivePath, "eject_me")))
            {
                EjectRemovableMedia(volumeIdentifier);
            }
            return true;
        }

        public void DisableAutoplay(string volumeRegex)
        {
        }

        public object CreateNewWindow<TModel>(bool show = true, bool modal = false)
        {
            return CreateNewWindow(typeof(TModel), show, modal);
        }

        /// <summary>
        /// The view name is the model type name minus a trailing "Model", so CheckUpdatesViewModel
        /// maps to CheckUpdatesView. That name is matched among the executing assembly's exported
        /// types. The view is built with its parameterless constructor and gets a model from
        /// Di.Any, and an unmatched name throws KeyNotFoundException.
        /// </summary>
        public object CreateNewWindow(Type modelType, bool show = true, bool modal = false)
        {
            var viewName = Regex.Replace(modelType.Name, "Model$", "");
            var control = Assembly.GetExecutingAssembly().ExportedTypes.FirstOrDefault(t => t.Name == viewName);
            if (control != null)
            {
                var view = Activator.CreateInstance(control);
                var c = view as Control;
                Di.Satisfy(view);
                var model = Di.Any(modelType);
                if (c is IIgnitionView)
                {
                    ((IIgnitionView)c).SetModel(model);
                }
                c.DataContext = model;
                return c;
            }
            throw new KeyNotFoundException("Could not find view " + viewName);
        }

        public object CreateWindowFor<TModel>(TModel viewModel, bool show = true, bool modal = false)
        {
            // Uses the runtime type rather than TModel, so a derived model looks up the view named
            // after the derived type.
            return CreateWindowFor(viewModel.GetType(), viewModel, show, modal);
        }

        public object CreateWindowFor(Type modelType, object viewModel, bool show = true, bool modal = false)
        {
            var viewName = Regex.Replace(modelType.Name, "Model$", "");
            var control = Assembly.GetExecutingAssembly().ExportedTypes.FirstOrDefault(t => t.Name == viewName);
            if (control != null)
            {
                var view = Activator.CreateInstance(control);
                Di.Satisfy(view);
                var c = view as Control;
                if (c is IIgnitionView)
                {
                    ((IIgnitionView)c).SetModel(viewModel);
                }
                c.DataContext = viewModel;
                return c;
            }
            throw new KeyNotFoundException("Could not find view " + viewName);
        }

        /// <summary>
        /// Expands a leading '~' to HOME, so "~/maps" becomes "/home/u/maps" when HOME is
        /// "/home/u". Backslashes become slashes only when the path has no slash, so "a\b" becomes
        /// "a/b" but a mixed path is left alone. The path must be non-empty, since its first
        /// character is read unconditionally.
        /// </summary>
        public string NaturalizePath(string path)
        {
            if (path[0] == '~')
            {
                path = Environment.GetEnvironmentVariable("HOME") + path.Substring(1);
            }
            if (path.Contains(@"\") && !path.Contains(@"/"))
            {
                path = path.Replace('\\', '/');
            }
            return path;
        }

        /// <summary>
        /// A null drive type means fixed drives. IsReady is tested first, so VolumeLabel is read
        /// only on ready drives. The query is lazy, and the drives are re-enumerated each time the
        /// result is iterated.
        /// </summary>
        public IEnumerable<VolumeDetails> FindDeviceDrives(Regex labelRegex, DriveType? driveType = null)
        {
            if (!driveType.HasValue)
            {
                driveType = DriveType.Fixed;
            }
            return DriveInfo.GetDrives().Where(d =>
            {
                return d.IsReady && d.DriveType == driveType && labelRegex.IsMatch(d.VolumeLabel);
            }).Select(d =>
            {
                return new VolumeDetails(d);
            });
        }

        /// <summary>
        /// ManagedUiThreadId starts at 0 and is recorded by the first action run through
        /// Application.AsyncInvoke on the UI thread. Until then every call is queued. Afterwards,
        /// calls already on that thread run inline and synchronously.
        /// </summary>
        public void AsyncInvokeUI(Action action)
        {
            if (Thread.CurrentThread.ManagedThreadId == ManagedUiThreadId)
            {
                action();
            }
            else
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    if (ManagedUiThreadId == 0)
                    {
                        ManagedUiThreadId = Thread.CurrentThread.ManagedThreadId;
                    }
                    action();
                });
            }
        }
        /// <summary>
        /// Writes one "Key: Value " line per entry, replacing any earlier file; a value of "None"
        /// shows as "--", so {"Region":"None"} gives "Region: -- ". The file is then opened in its
        /// associated application through xdg-open.
        /// </summary>
        public void ShowExtraSessionInfo(Dictionary<string, string> dict)
        {
            if (File.Exists(SESSION_INFO_FILE))
            {
                File.Delete(SESSION_INFO_FILE);
            }

            var inf = dict.Aggregate("", (str, kv) =>
            {
                return str + string.Format("{0}: {1}{2}\n", kv.Key, kv.Value == "None" ? "--" : kv.Value, " ");
            });
            File.WriteAllText(SESSION_INFO_FILE, inf);
            var px = new System.Diagnostics.Process
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + SESSION_INFO_FILE + "\"") { UseShellExecute = false }
            };
            px.Start();
        }

        public string PickSaveLocation(bool isFile, string startingPath, string startingFilename, Dictionary<string, string[]> fileTypes)
        {
            throw new NotSupportedException();
        }

        public string PickFile(bool isFile, string startingPath, Dictionary<string, string[]> fileTypes)
        {
            throw new NotSupportedException();
        }

        class NixSoftwareUpdateService : ISoftwareUpdateService
        {
            public string Version
            {
                get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
                set { }
            }

            public List<string> UpdateInfo { get; set; }

            public Task<bool> CheckForUpdates()
            {
                return Task.FromResult(false);
            }
        }
    }
}
