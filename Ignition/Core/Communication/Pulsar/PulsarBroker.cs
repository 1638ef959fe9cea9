/*
 * Reads a tuning device's identity and per-file versions, shows them as session details, and then
 * runs the update steps a remote installation hands it: prompts, reboot waits, file flashing and
 * error-log upload. The device info is read once through GetCombinedDeviceInfo into a lazily
 * filled cache, and SerialNumber, Sku, UpdateDetails and GetDeviceState all read from that cache.
 * ClearDeviceStateCache empties the cache so the next read queries the device again. StartUpdate
 * must run before InstallFile, because it sets the file count, the installation and, in production
 * mode, the cache folder that InstallFile relies on. Progress and view changes go through the
 * callbacks passed to OnCreated, so OnCreated must be called before any step that reports
 * progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common.Interfaces;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using PrivoVik;
using PrivoVik.Models;
using Ignition.Core.ViewModels;
using Devices.Communication.Pulsar;
using Devices.Communication.Pulsar.Toolkit;
using Devices.Communication.Pulsar.Interfaces;
using Ignition.Core.Exceptions;
using Ignition.Core.Interfaces;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using System.IO;
using Ignition.Core.Utilities;
using System.Threading;
using Ignition.Core;

namespace Ignition.Core.Communication.Pulsar
{
    /// <summary>
    /// Every value in the cached device state and every display name depends on
    /// GetCombinedDeviceInfo having run, because that method is the only place that sets
    /// PULSAR_FPGA_WITH_VERSION.
    /// </summary>
    public class PulsarBroker : IDeviceBroker, IDisposable
    {
        /// <summary>
        /// Device-state keys for the main firmware, logic and calibration versions. InstallFile
        /// maps these same paths back to display names.
        /// </summary>
        private const string PULSAR_XMC = "/pulsar.XMC";
        private const string PULSAR_FPGA = "/pulsar.FPGA";
        private const string PULSAR_CAL = "/pulsar.CAL";
        /// <summary>
        /// The logic file path with the device's FPGA type put after "pulsar". For example, type 2
        /// gives "/pulsar2.FPGA". It stays null until device info has been read.
        /// </summary>
        private string PULSAR_FPGA_WITH_VERSION;

        [Import]
        private TaskDataServiceConsumer TaskServices;
        /// <summary>
        /// The device link used for reading info, programming, waiting on power cycles, clearing
        /// DTCs and reading the error log.
        /// </summary>
        private IPulsarProtocol Device;
        private CallbackBag Callbacks;
        private Ignition.Core.ViewModels.IgnitionMainViewModel RootViewModel;

        /// <summary>
        /// Set by StartUpdate. UpdateDetails shows "Waiting..." for the package while it is null.
        /// </summary>
        private PrivoVik.Installation CurrentInstallation;
        // for progress callback
        private int TotalFiles;
        /// <summary>
        /// Backing field for CurrentFile. InstallFile raises it once per file.
        /// </summary>
        private int _CurrentFile;
        private int FilesCopied;
        private int FilesUploaded;
        private int FoldersCreated;

        private List<string> FilesNotFound;
        private string CacheFolderPath;

        protected IEndpointConfig EndpointManager;

        public ISessionToken SessionToken;

        public VolumeDetails Drive { get; set; }

        [Import]
        protected IApplicationSettingsReader SettingsReader { get; set; }

        [Import]
        protected PrivoVik.IUpdate UpdateI { get; set; }

        [Import]
        protected ILog Logger { get; set; }

        private TaskCompletionSource<Exception> ResumeSignal { get; set; }

        /// <summary>
        /// Ignores any value above TotalFiles, so the counter stops at the total. For example, with
        /// TotalFiles 3 and CurrentFile 3, another increment leaves it at 3, which keeps the
        /// "n/total" text and the percentage from going past the end.
        /// </summary>
        private int CurrentFile
        {
            get { return _CurrentFile; }
            set
            {
                if (value <= TotalFiles)
                {
                    _CurrentFile = value;
                }
            }
        }

        public ProgressDelegate ProgressCallback { get { return Callbacks.Progress; } }

        public GenericViewHandlerDelegate SetViewHandler { get { return Callbacks.SetView; } }

        public ViewHandlerDelegate SetSessionInfo { get { return Callbacks.SetSessionInfo; } }

        /// <summary>
        /// Returns null until the constructor replaces it with a factory that asks the handshake
        /// service for a new token. RenewToken uses the same factory.
        /// </summary>
        Func<Task<string>> TokenFactory = () => { return null; };


        /// <summary>
        /// Gets a token synchronously and copies it into the shared session token. It also replaces
        /// the task service's progress callback with one that does nothing, so download progress
        /// from that service is not reported. Only the callback bag reports progress.
        /// </summary>
        [ImportingConstructor]
        public PulsarBroker(IPulsarProtocol device, TaskDataServiceConsumer taskServices, IHandshaking handershake, Ignition.Core.ViewModels.IgnitionMainViewModel rootViewModel, IApplicationSettingsReader settingsReader, PrivoVik.IUpdate update, ILog logger, IPlatformBroker platformer, IEndpointConfig endpointManager, ISessionToken sessionToken)
        {
            TokenFactory = () => { return Task.FromResult(handershake.NewToken("Lorsatix")); };
            
            Device = device;
            RootViewModel = rootViewModel;
            ResumeSignal = new TaskCompletionSource<Exception>();
            Token = TokenFactory().Result;
            SessionToken = sessionToken;
            sessionToken.Token = Token;
            TaskServices = taskServices;
            FilesNotFound = new List<string>();
            EndpointManager = endpointManager;

            TaskServices.ProgressCallback = (_ , __) => { return; };
        }

        public bool GotToCleanup { get; set; }
        public bool IsExpectedToReconnect { get { return false; } }
        public bool NeedExceptionCleanup { get { return false; } }

        #region Private Methods & Properties

        /// <summary>
        /// Returns an empty dictionary when the device gives no info. The dictionary is serialized
        /// to JSON and parsed back so that every value, including the FPGAVersion array, becomes a
        /// JToken.
        /// </summary>
        protected async Task<IDictionary<string, JToken>> GetCombinedDeviceInfo()
        {
            var deviceInfo = new Dictionary<string, object>();
            var info = await Device.GetDeviceInfo();
            if (info != null)
            {
                string FPGAType = info.FPGAType.ToString();
                // This must run before any display name or version lookup, because those use the
                // FPGA path built here.
                PULSAR_FPGA_WITH_VERSION = PULSAR_FPGA.Replace("pulsar", "pulsar" + FPGAType);
                deviceInfo["SerialNumber"] = info.SerialNumber.ToString();
                // A device type longer than seven characters is reported under a fixed SKU value.
                // Shorter types are used as they are.
                if (info.Type.Length > 7)
                {
                    deviceInfo["Sku"] = "32451";
                }
                else
                {
                    deviceInfo["Sku"] = info.Type;
                }

                deviceInfo["HardwareVersion"] = info.HardwareVersion.ToString();
                deviceInfo["BootloaderVersion"] = info.BootloaderVersion.ToString();
                // Only the first entry of each version array is used for the plain keys. The /Main
                // and /Aux keys below split index 0 and index 1 for devices that have an auxiliary
                // unit.
                deviceInfo[PULSAR_XMC] = info.FirmwareVersion[0].ToString();
                deviceInfo[PULSAR_FPGA_WITH_VERSION] = info.FPGAVersion[0].ToString();
                deviceInfo["FPGAType"] = FPGAType;
                deviceInfo["FPGAVersion"] = info.FPGAVersion;
                deviceInfo[PULSAR_CAL] = info.CalibrationVersion[0].ToString();

                // Auxiliary entries exist only for devices that have an auxiliary unit.
                // UpdateDetails checks for them before showing the Aux rows.
                if (info.HasAux)
                {
                    deviceInfo["/Main/pulsar.XMC"] = info.FirmwareVersion[0].ToString();
                    deviceInfo["/Main" + PULSAR_FPGA_WITH_VERSION] = info.FPGAVersion[0].ToString();
                    deviceInfo["/Main/pulsar.CAL"] = info.CalibrationVersion[0].ToString();
                    deviceInfo["/Aux/pulsar.XMC"] = info.FirmwareVersion[1].ToString();
                    deviceInfo["/Aux/pulsar.CAL"] = info.CalibrationVersion[1].ToString();
                }
            }

            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(deviceInfo)) as IDictionary<string, JToken>;
        }

        /// <summary>
        /// Reading this property blocks on the async device query the first time, and again after
        /// each clear. Callers that must not block run it on a worker task, as GetDeviceState does.
        /// </summary>
        private IDictionary<string, JToken> DeviceStateCache
        {
            get
            {
                if (_DeviceStateCache == null)
                {
                    _DeviceStateCache = GetCombinedDeviceInfo().Result;
                }

                return _DeviceStateCache;
            }
            set { _DeviceStateCache = value; }
        }
        private IDictionary<string, JToken> _DeviceStateCache;

        private string _SerialNumber;
        /// <summary>
        /// Reading the serial number also stamps it onto the shared session token on every read,
        /// not only on the first one.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (_SerialNumber == null)
                {
                    string serialNumber = null;
                    try
                    {
                        serialNumber = DeviceStateCache["SerialNumber"].Value<string>();
                        // A missing serial is an error outside production mode. In production mode
                        // it becomes "0".
                        if (serialNumber == null)
                        {
                            if (!IgnitionSettings.IsProductionMode)
                            {
                                throw new Exception("Device serial number cannot be determined.");
                            }

                            serialNumber = "0";
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Device serial number cannot be determined.", ex);
                    }

                    _SerialNumber = serialNumber;
                }

                SessionToken.SerialNumber = _SerialNumber;
                return _SerialNumber;
            }
        }

        private string _Sku;
        /// <summary>
        /// Follows the same rules as SerialNumber but does not touch the session token.
        /// ClearDeviceStateCache does not reset it, so the first SKU read stays in use.
        /// </summary>
        public string Sku
        {
            get
            {
                if (_Sku == null)
                {
                    string sku = null;
                    try
                    {
                        sku = DeviceStateCache["Sku"].Value<string>();
                        if (sku == null)
                        {
                            if (!IgnitionSettings.IsProductionMode)
                            {
                                throw new Exception("Device sku cannot be determined.");
                            }

                            sku = "0";
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Device sku cannot be determined.", ex);
                    }

                    _Sku = sku;
                }

                return _Sku;
            }
        }

        public string Token { get; private set; }

        #endregion

        public Task Cleanup()
        {
            return Task.FromResult(0);
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Runs one non-file update step from its JSON metadata. Only the "Prompt" update type is
        /// handled. Any other type throws NotImplementedException.
        /// </summary>
        public Task ExtendedStep(UpdateItem updateItem, string userGuid)
        {
            return Task.Run(async () =>
            {
                var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(updateItem.Metadata);
                if (metadata["UpdateType"] == "Prompt")
                {
                    var message = metadata["Message"];
                    // Falls back to "Ok" when no prompt type is given.
                    var promptType = metadata.ContainsKey("PromptType") ? metadata["PromptType"] : "Ok";
                    var title = metadata["Title"];

                    // For a reboot notice, the text is shown, the code waits for the device to
                    // power off, then asks the user to turn the key on and waits for startup. The
                    // state is re-read before the previous view is restored.
                    if (promptType == "RebootNotification")
                    {
                        var vm = new ViewModels.ConnectDeviceViewModel();
                        vm.UpdateText = message;
                        vm.Title = title;

                        var currentVm = SetViewHandler(vm);

                        await Device.WaitForShutdown();

                        vm.UpdateText = "Please turn the key back on, but do not start the vehicle.";
                        await Device.WaitForStartup();
                        // Gives the device a fixed two seconds after startup before its state is
                        // read again.
                        System.Threading.Thread.Sleep(2000);
                        // Clearing the cache makes the refreshed session info show the versions
                        // the device reports after the reboot, not the versions from before it.
                        ClearDeviceStateCache();

                        SetSessionInfo(UpdateDetails);
                        SetViewHandler(currentVm);
                    }
                    else if (promptType == "Waiting")
                    {
                        // A "Waiting" prompt shows nothing to the user. It only clears the
                        // device's DTCs.
                        await Device.ClearDTCs();
                    }
                    else
                    {
                        var userChoice = PromptUser.BreakOutDuration(metadata);
                        var response = await new PromptUser(SetViewHandler).PromptUserYesNo(message, promptType, title, userChoice);

                        // Cancels when the user answers No to a YesContinueNoExit prompt, or Yes
                        // to an OkExit prompt, or No to a Waiting prompt. Any other answer lets
                        // the update continue.
                        if ((promptType == "YesContinueNoExit" && response == false) ||
                            (promptType == "OkExit" && response == true) ||
                            (promptType == "Waiting" && response == false))
                        {
                            throw new CustomerCancellationException("Update Cancelled");
                        }
                    }
                }
                else
                {
                    throw new NotImplementedException("Step type '" + metadata["UpdateType"] + "' isn't supported.");
                }
            });
        }

        /// <summary>
        /// Builds the session panel from the cached device state and the current installation.
        /// </summary>
        private PulsarSessionInfoViewModel UpdateDetails
        {
            get
            {
                var keyValues = new Dictionary<string, string>();
                keyValues["Main"] = DeviceStateCache[PULSAR_XMC].Value<string>();

                // Always refer to the fpga version that's found in the DeviceStateCache
                keyValues["Logic"] = DeviceStateCache[PULSAR_FPGA_WITH_VERSION].Value<string>();

                keyValues["Calibration"] = DeviceStateCache[PULSAR_CAL].Value<string>();

                if (DeviceStateCache["/Aux/pulsar.XMC"] != null)
                {
                    keyValues["Aux"] = DeviceStateCache["/Aux/pulsar.XMC"].Value<string>();
                }

                if (DeviceStateCache["/Aux/pulsar.CAL"] != null)
                {
                    keyValues["Aux Calibration"] = DeviceStateCache["/Aux/pulsar.CAL"].Value<string>();
                }

                // Joins the versions into one line, and a version of "None" is shown as "--". For
                // example, Main 1.2, Logic "None" and Calibration 3 give "Main: 1.2 Logic: --
                // Calibration: 3 " with a trailing space.
                var deviceStateString = keyValues.Aggregate(
                    "",
                    (str, kv) => str + String.Format("{0}: {1}{2}", kv.Key, (kv.Value == "None" ? "--" : kv.Value), " ")
                );

                string packageName = "";
                string packageDescription = "";

                if (CurrentInstallation != null)
                {
                    // Counts only the items whose metadata marks them as file updates. This is the
                    // same test StartUpdate uses for TotalFiles.
                    int totalFileCount = CurrentInstallation.Items.Where(i => i.Metadata.Contains("\"UpdateType\":\"File\"")).Select(i => i).ToList().Count;
                    packageName = string.Format("{0} ({1} files)", CurrentInstallation.Package, totalFileCount);
                    packageDescription = string.Format("{0} files, {1} total update tasks)", totalFileCount, CurrentInstallation.Items.Count);
                }

                string packageConfig = EndpointManager.GetRegistryItemFromKey("Software\\Ignition\\Registration\\EndpointConfig");
                // Unless the registry value is "Staging" or missing, the package name is cut to
                // start at its first " r" and "Package" is put in front. For example, "Foo r12 (3
                // files)" becomes "Package r12 (3 files)". A name with no " r" is left as it is.
                if (packageConfig != "Staging")
                {
                    if (packageName != null && packageName != "")
                    {
                        if (packageConfig != null)
                        {
                            int location = packageName.IndexOf(" r");
                            if (location >= 0)
                            {
                                packageName = packageName.Substring(location, packageName.Length - location);
                                packageName = packageName.Insert(0, "Package");
                            }
                        }
                    }
                }

                return new PulsarSessionInfoViewModel
                {
                    SessionInfoMinimized = false,
                    Details = deviceStateString,
                    PackageName = CurrentInstallation == null ? "Waiting..." : packageName,
                    PackageDescription = CurrentInstallation == null ? "Waiting..." : packageDescription,
                    SerialNumber = this.SerialNumber,
                    Sku = this.Sku,
                };
            }
        }
        #region IDeviceBroker implementation

        /// <summary>
        /// Reports a final progress message and marks the session as installed. It does no device
        /// work.
        /// </summary>
        public Task FinishUpdate()
        {
            string currentOperation = "Completing operation.\n(this could take up to a few minutes...)";
            
            ProgressCallback(currentOperation, null, null);

            var sessionInfo = UpdateDetails;
            sessionInfo.CurrentStatus = "Installed";
            
            SetSessionInfo(sessionInfo);
            
            return Task.FromResult(0);
        }

        /// <summary>
        /// Also forgets the serial number, so the next read takes it from the fresh state.
        /// </summary>
        public void ClearDeviceStateCache()
        {
            _DeviceStateCache = null;
            _SerialNumber = null;
        }

        /// <summary>
        /// Instructs the broker to get the state of the target device
        /// </summary>
        /// <returns>Task that wraps the result, the serialized string of the device state</returns>
        public async Task<string> GetDeviceState()
        {
            // Clears the cache first so the reported state comes from a new device read. The read
            // runs on a worker task because DeviceStateCache blocks.
            ClearDeviceStateCache();
            return await Task.Factory.StartNew(() => 
            {
                var rtn = new Dictionary<string, object>();

                IDictionary<string, JToken> deviceState = new Dictionary<string, JToken>();

                // This is a small fix to support service mode wise, so that it ignores this 
                // for service mode when putting a device in production mode
                if (IgnitionSettings.IsProductionMode)
                {
                    rtn.Add("Tags", new string[] { "0", RootViewModel.SkuToProduce.Tag });
                    rtn.Add("ProductionMode", "true");
                }
                else
                {
                    deviceState = DeviceStateCache;
                }

                rtn.Add("Sku", Sku);
                rtn.Add("SerialNumber", SerialNumber);
                rtn.Add("DeviceState", deviceState);

                SetSessionInfo(UpdateDetails);
                return JsonConvert.SerializeObject(rtn);
            });
        }

        /// <summary>
        /// Downloads one file, or reads it from the production cache, and programs it into the main
        /// or auxiliary unit. Progress is reported before the download and during programming.
        /// </summary>
        public async Task InstallFile(string networkUri, string deviceFileId, UpdateItem item)
        {
            string currentFileName;
            int percentDone;
            DataResult cacheFile;
            bool bootloaderMode;

            // Raised before the text is built, so the first file shows as 1 of the total.
            CurrentFile++;

            var nItem = item as NamedUpdateItem;
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(nItem.Metadata);
            string displayFileName = "";
            int deviceIndex = 0;
            if (metadata.ContainsKey("Filename"))
            {
                string filePath = metadata["Filename"];
                bool IsPrimary;
                // Items that carry an AuxCal or AuxXmc key go to device index 1. Everything else
                // goes to index 0. The index is only set when Filename is non-empty.
                if (metadata.ContainsKey("AuxCal") || metadata.ContainsKey("AuxXmc"))
                {
                    IsPrimary = false;
                }
                else
                {
                    IsPrimary = true;
                }
                // Turns the file path into a display name. For example, "/pulsar.CAL" becomes
                // "Calibration", and "/Main/pulsar.XMC" becomes "Main - /pulsar.XMC" and then
                // "Main - Main".
                displayFileName = filePath
                   .Replace("/Main", "Main - ")
                   .Replace("/Auxiliary", "Aux - ")
                   .Replace(PULSAR_XMC, "Main")
                   .Replace(PULSAR_FPGA_WITH_VERSION, "Logic")
                   .Replace(PULSAR_CAL, "Calibration");

                if (!string.IsNullOrEmpty(filePath))
                {
                    if (IsPrimary)
                    {
                        deviceIndex = 0;
                    }
                    else
                    {
                        deviceIndex = 1;
                    }
                }
            }

            currentFileName = $"@@@Installing {displayFileName} ({CurrentFile}/{TotalFiles} files)";
            // Percentage of files started. For example, file 2 of 5 gives 100 * 0.4 = 40.
            percentDone = (int)(100 * ((float)CurrentFile / TotalFiles));

            ProgressCallback(currentFileName, percentDone, null);

            cacheFile = null;

            // Production mode keeps every file under the package's cache folder, keyed by the
            // device file id. An existing file is reused, and a missing one is downloaded and
            // saved for later devices.
            if (IgnitionSettings.IsProductionMode)
            {
                if (string.IsNullOrWhiteSpace(CacheFolderPath))
                {
                    throw new ArgumentNullException("Production Mode Cache Folder Path is Not Set");
                }

                string filePath = Path.Combine(CacheFolderPath, deviceFileId);
                if (File.Exists(filePath))
                {
                    cacheFile = new DataResult();
                    cacheFile.File = File.ReadAllBytes(filePath);
                }
                else
                {
                    // The file id may contain subfolders, so the parent folder is created before
                    // writing.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    cacheFile = await TaskServices.DownloadFile(Token, nItem.Identifier);
                    File.WriteAllBytes(filePath, cacheFile.File);
                }
            }
            else
            {
                cacheFile = await TaskServices.DownloadFile(Token, nItem.Identifier);
            }

            bootloaderMode = false;
            // Bootloader mode is used only when the metadata value is exactly the string "true".
            if (metadata.ContainsKey("SetBootloaderMode") && metadata["SetBootloaderMode"] == "true")
            {
                bootloaderMode = true;
            }

            if (cacheFile != null)
            {
                // Programming reports only a progress value, so the file text set above stays on
                // screen.
                var result = await Device.Program(cacheFile.File, (progress) =>
                {
                    ProgressCallback(null, progress, null);
                }, bootloaderMode, deviceIndex);

                // A failed programming attempt stops the update. The item identifier is used in
                // the message when no display name was built.
                if (!result)
                {
                    if (string.IsNullOrEmpty(displayFileName))
                    {
                        displayFileName = nItem.Identifier;
                    }
                    throw new FileLoadException($"Cannot install {displayFileName} to pulsar device");
                }
            }

            // Counts the file as done even when there was nothing to program.
            FilesCopied++;
            
            // Waits two seconds after each file before the next step can start.
            await Task.Delay(2000);
        }

        public Task InstallFirmware(string networkUri, UpdateItem item)
        {
            throw new NotImplementedException();
        }

        public void OnCreated(CallbackBag callbacks)
        {
            Callbacks = callbacks;
        }

        /// <summary>
        /// Gets a new token from the same factory and keeps the session token in step with it.
        /// </summary>
        public async Task RenewToken()
        {
            Token = await TokenFactory();
            SessionToken.Token = Token;
        }

        /// <summary>
        /// Drops the cached state so the versions are read again after resuming, then completes the
        /// resume signal. An error raised while doing so is passed through the signal instead.
        /// </summary>
        public async Task Resume()
        {
            try
            {
                ClearDeviceStateCache();
                ResumeSignal.TrySetResult(null);
            }
            catch(Exception e)
            {
                ResumeSignal.TrySetResult(e);
            }
        }

        /// <summary>
        /// Records the installation, resets file counting and shows the session info. It may add
        /// one "Update Now?" prompt to the item list and always returns true.
        /// </summary>
        public async Task<bool> StartUpdate(Installation installationObject)
        {
            CurrentInstallation = installationObject;

            CurrentFile = 0;
            // Only items whose metadata marks them as file updates count toward the progress
            // total.
            TotalFiles = CurrentInstallation.Items.Where(i => i.Metadata.Contains("\"UpdateType\":\"File\"")).Count();

            if (IgnitionSettings.IsProductionMode)
            {
                // The production cache is kept per package under the common application data
                // folder.
                CacheFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ignition", installationObject.Package);
                Directory.CreateDirectory(CacheFolderPath);
            }

            SetSessionInfo(UpdateDetails);

            var metadataDictionary = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(installationObject.Metadata);

            // Insert only if not up to date, not production mode, and not registering.
            JToken isUpToDateToken;
            // The prompt is added only when the package is not marked up to date or for
            // registration, and the app is not in production mode.
            var isUpToDate = metadataDictionary.TryGetValue("UpToDate", out isUpToDateToken) && isUpToDateToken.Value<bool>();
            var doRegister = metadataDictionary.ContainsKey("Register") && metadataDictionary["Register"].Value<bool>();
            if (!isUpToDate && !IgnitionSettings.IsProductionMode && !doRegister)
            {
                var updateTypePrompts = installationObject.Items.Where(ii =>
                {
                    var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(ii.Metadata);
                    bool isCriticalValue = false;
                    return metadata.ContainsKey("IsCritical") && Boolean.TryParse(metadata["IsCritical"], out isCriticalValue) && isCriticalValue;
                });

                // When every item is critical, nothing is added, because critical items install
                // without asking.
                if (installationObject.Items.Except(updateTypePrompts).Any())
                {

                    // The prompt goes in front of the first item that is neither critical nor an
                    // OkExit instruction. For example, with items [critical A, file B], it is
                    // inserted at index 1, before B. The loop stops after one insert, so the items
                    // that move down are not looked at again.
                    for (int i = 0; i < installationObject.Items.Count; i++)
                    {
                        var itemMetadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(installationObject.Items.ElementAt(i).Metadata);
                        if (itemMetadata.ContainsKey("IsCritical") && itemMetadata["IsCritical"].ToLower() == "true")
                        {
                            // Critical Files will force an Automatic update.  No need to propmt the user.
                            continue;
                        }

                        if (itemMetadata.TryGetValue("PromptType", out string itemPromptTypeMetadata) && itemPromptTypeMetadata == "OkExit")
                        {
                            // This item break is used to just inject some specific instructions for the technician,
                            // it should never get an update now / update later
                            continue;
                        }

                        installationObject.Items.Insert(i, new NamedUpdateItem() { Identifier = "", Metadata = JsonConvert.SerializeObject(new
                        {
                            UpdateType = "Prompt",
                            Message = "Updates are available for your device. Do you want to install them now?",
                            PromptType = "YesContinueNoExit",
                            Title = "Update Now?",
                            BreakOutDuration = UpdateSession.DO_ONE_TIME
                        })});
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only the main unit's error log can be retrieved. Any other Retrieve value does nothing.
        /// </summary>
        public async Task UploadFile(string deviceFileId, string networkUrl, UpdateItem item, string userGuid)
        {
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);
            var fileToRetrieve = metadata["Retrieve"];

            if (fileToRetrieve == "Main/ErrorLog.txt")
            {
                // This read also clears the log on the device, before any upload is tried. An
                // empty log is not uploaded.
                var errorLog = await Device.ReadandClearErrorLog();
                if (errorLog != "")
                {
                    // The text is encoded as ASCII, so any character outside ASCII is sent as '?'.
                    var fileBytes = new ASCIIEncoding().GetBytes(errorLog);

                    await TaskServices.UploadFile(Token, fileBytes, networkUrl, deviceFileId, userGuid, SerialNumber);
                }
            }
        }

        #endregion
    }
}
