/*
 * Runs one device update session through the connector returned by DeviceConnector.Instance() and
 * is exported to MEF as an IDeviceBroker. GetDeviceState reboots and checks the device, reads its
 * file list, general settings XML, VIN and version strings, and returns them as JSON. StartUpdate
 * then uses the installation metadata and user prompts to decide whether to go ahead. Per-item
 * calls move files to or from the device or delete them, and ExtendedStep can run FusionUpdate,
 * which downloads and flashes firmware and then calibration using the IDs that NeedsFusionUpdate
 * cached. All progress, from the connector and from the downloader, goes through the shared
 * ProgressTitle, SubTitle and LastTask fields into the callback bag, so OnCreated must run before
 * any method that reports progress or shows a view.
 */
using Common;
using Common.Interfaces;
using EdgeDeviceLibrary;
using EdgeDeviceLibrary.Communicator;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using Ignition.Exceptions;
using Ignition.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Models;
using ProteusCommand;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Media;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Ignition.Communication.Proteus
{
    /// <summary>
    /// NonShared gives every importer its own instance, so the per-session fields below are not
    /// shared between consumers.
    /// </summary>
    [Export(typeof(IDeviceBroker))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FusionBroker : IDeviceBroker, IDisposable
    {
        /// <summary>
        /// One downloader instance serves both the firmware and calibration downloads;
        /// PerformUpdate attaches its progress handler.
        /// </summary>
        private FileTransferDownload FileTransferDownload1 = new FileTransferDownload();
        private FileTransferUpload FileTransferUpload1 = new FileTransferUpload();

        /// <summary>
        /// Set by GetDeviceState from IsUpdateEnabledForDevice; NeedsFusionUpdate returns false
        /// until this is true.
        /// </summary>
        private bool CanUpdate;
        /// <summary>
        /// Index 0 is the firmware ID target and index 1 the calibration ID target.
        /// NeedsFusionUpdate fills it and FusionUpdate reads it, so FusionUpdate relies on
        /// NeedsFusionUpdate having returned a non-null result first.
        /// </summary>
        private long[] FirmID_CalID;
        private AsyncManualResetEvent ResumeSignal;
        private TaskDataServiceConsumer TaskServices;
        private ILog Logger;
        private string ProgressTitle;
        /// <summary>
        /// Kept in fields so the same delegate instances are the ones added to the connector's
        /// events.
        /// </summary>
        private DeviceConnector.ProgressReportEventHandler ProgressHandler;
        private DeviceConnector.ProgressReportEventHandler OverallProgressHandler;
        private int PercentComplete;
        private CallbackBag Callbacks;
        private ISessionToken SessionToken;

        /// <summary>
        /// UseOverallProgress is set true by the overall-progress handler and false by each
        /// single-file operation.
        /// </summary>
        private bool UseOverallProgress;
        /// <summary>
        /// Set just before the overall handler forwards to Main_ProgressReportEvent, so that
        /// forwarded call reuses LastTask instead of the overall event's task text; it is cleared
        /// after every call.
        /// </summary>
        private bool FromOverall;

        /// <summary>
        /// Gets the first token from the handshake, publishes it to the shared session token and
        /// routes task-service progress into ProgressCallback.
        /// </summary>
        public FusionBroker(TaskDataServiceConsumer taskServices, IHandshaking handershake, ILog logger, ISessionToken sessionToken)
        {
            this.Logger = logger;
            // The lambda captures the handshake, so RenewToken can later request a fresh token
            // with the same name argument.
            this.TokenFactory = () => Task.FromResult(handershake.NewToken("Phoenix"));
            this.ResumeSignal = new AsyncManualResetEvent();
            this.TaskServices = taskServices;
            // The factory wraps a synchronous call in Task.FromResult, so reading Result returns
            // at once without blocking.
            this.Token = this.TokenFactory().Result;
            this.SessionToken = sessionToken;
            sessionToken.Token = this.Token;
            // The lambda reads ProgressCallback only when it is invoked, so OnCreated may run
            // after construction as long as it runs before any service progress arrives.
            this.TaskServices.ProgressCallback = (s, i) => ProgressCallback(s, i, null);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this default is always replaced
        /// by the handshake-based factory.
        /// </summary>
        private Func<Task<string>> TokenFactory = () => Task.FromResult("");

        /// <summary>
        /// Each read also copies the serial number onto the session token, so any code path that
        /// reads it keeps the session's serial current.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                var ser = this.Connector.SerialNumber;
                this.SessionToken.SerialNumber = ser;
                return ser;
            }
        }

        public string Sku
        {
            get
            {
                return this.Connector.Sku;
            }
        }


        public bool IsExpectedToReconnect
        {
            get; protected set;
        }

        /// <summary>
        /// Virtual so a subclass can supply another connector; by default every access returns
        /// whatever DeviceConnector.Instance() gives.
        /// </summary>
        public virtual DeviceConnector Connector
        {
            get
            {
                return DeviceConnector.Instance();
            }
        }

        public VolumeDetails Drive
        {
            get;

            set;
        }

        public string BootloaderVersionString
        {
            get;

            set;
        }

        public PlatformTypes PlatformType
        {
            get;

            set;
        }

        public string FPGAVersionString
        {
            get;

            set;
        }

        public string FirmwareVersionString
        {
            get;

            set;
        }

        public string MSP430VersionString
        {
            get;

            set;
        }

        public string CalibrationVersionString
        {
            get;

            set;
        }

        public string FileListString
        {
            get;

            set;
        }

        public string CalibrationDescription
        {
            get;
            set;
        }

        /// <summary>
        /// These pass-through properties dereference Callbacks, so they throw
        /// NullReferenceException until OnCreated has stored the bag.
        /// </summary>
        public ProgressDelegate ProgressCallback
        {
            get { return this.Callbacks.Progress; }
        }

        public GenericViewHandlerDelegate SetViewHandler
        {
            get { return this.Callbacks.SetView; }
        }

        public ViewHandlerDelegate SetSessionInfo
        {
            get { return this.Callbacks.SetSessionInfo; }
        }

        public XmlDocument GenSettingsXml
        {
            get;
            set;
        }

        public string Vin
        {
            get; 
            set;
        }
     
        /// <summary>
        /// Filled by MEF after construction; only Cleanup uses it.
        /// </summary>
        [Import]
        private FusionDetector Detector { get; set; }

        public string Token { get; private set; }

        /// <summary>
        /// Both always report false, and setting GotToCleanup has no effect.
        /// </summary>
        public bool GotToCleanup { get => false; set { } }
        public bool NeedExceptionCleanup { get => false; }
        /// <summary>
        /// SubTitle holds the prefix and LastTask the last per-file task text used to build
        /// progress lines; GetDeviceState and PerformUpdate reset both to empty.
        /// </summary>
        string SubTitle = "";
        string LastTask = "";

        /// <summary>
        /// Queries the communicator with the current serial, firmware and calibration version
        /// strings on every read and caches the result in FirmID_CalID. A null result means no
        /// update. A zero in either slot throws. Otherwise the result is true only when CanUpdate
        /// was set. Example: {0, 5} throws; {12, 5} with CanUpdate true returns true.
        /// </summary>
        public bool NeedsFusionUpdate
        {
            get
            {
                var dc = this.Connector;
                FirmID_CalID = dc.communicator.GetUpdateFirmwareAndCalibrationIDs(SerialNumber, FirmwareVersionString, CalibrationVersionString);
                if (FirmID_CalID != null)
                {
                    if (FirmID_CalID[0] == 0 || FirmID_CalID[1] == 0)
                    {
                        throw new ShowErrorException("Current firmware and calibration id's are zero for this device - " + dc.communicator.GetPartNumber(), null);
                    }
                }
                return FirmID_CalID != null && CanUpdate;
            }
        }

        /// <summary>
        /// Must run before anything that touches ProgressCallback, SetViewHandler or
        /// SetSessionInfo.
        /// </summary>
        public void OnCreated(CallbackBag callbacks)
        {
            this.Callbacks = callbacks;
        } 
        /// <summary>
        /// Has nothing to wait for and completes at once.
        /// </summary>
        public async Task Resume()
        {

        }

		/// <summary>
		/// Prepares the device and collects its state, throwing ShowErrorException on a bootloader,
		/// part-number or update-availability problem. It returns a JSON object with Sku,
		/// SerialNumber, PlatformType and the two programming flags, plus version strings, FileList
		/// and GeneralSettings for Proteus communicators.
		/// </summary>
		public async Task<string> GetDeviceState()
		{
            this.SetSessionInfo(UpdateDetails);

			var dc = Connector;

            dc.Log("Device Update Starting");
            dc.communicator.DisplayDeviceMessage("Updating. Do not disconnect!");
            // doUSB is fixed at 1 and bSkipReconnect at false, so the boot branch and the
            // "Connected..." message always run.
            int doUSB = 1;

            bool bSkipReconnect = false;

            if (doUSB != 0)
            {
                ProgressCallback(String.Format("Booting Device..."), ProgressValues.ShowSpinner, null);

                if (dc.communicator != null)
                {
                    // Only bootloaders whose numeric version is 2.6 or higher are rebooted; a 2.5
                    // bootloader skips straight to setting the platform type.
                    if (dc.communicator.GetBootLoaderVersionDouble(dc.communicator.GetBootloaderVersionString()) >= 2.6)
                    {
                        dc.communicator.RebootDevice(true);
                    }

                    dc.SetPlatformType();
                }
            }

            if (bSkipReconnect == false)
            {
                ProgressCallback("Connected...", ProgressValues.ShowSpinner, null);
            }

            try
            {
                dc.communicator.VerifyBootloader();
            }
            catch (Exception bootloaderException)
            {
                // The inner try also catches its own empty-part-number throw. With an empty part
                // number the E2 message is logged and the generic bootloader error is raised; E3
                // is reached only when the part number is non-empty.
                try
                {
                    if (dc.communicator.GetPartNumber() == string.Empty)
                    {
                        dc.Log("Boot Loader Error - E1");
                        throw new ShowErrorException("Device Connection Error.\nPlease follow the instructions provided by technical support.\nProduct Part Number not set.", null);
                    }
                }
                catch (Exception txtEx)
                {
                    dc.Log($"Boot Loader Error - E2 : {bootloaderException.Message} :: {txtEx.Message}");
                    throw new ShowErrorException("Boot Loader Error Please follow the instructions provided by technical support.", null);
                }
                dc.Log("Boot Loader Error - E3 : " + bootloaderException.Message);
                throw new ShowErrorException("Boot Loader Error Please follow the instructions provided by technical support.", null);
            }

            var partNumber = dc.communicator.GetPartNumber();

            // Repeats the part-number check for the path where the bootloader verified without
            // error.
            if (partNumber.Length == 0)
            {
                dc.Log("Device Connection Error");
                throw new ShowErrorException("Device Connection Error.\nPlease follow the instructions provided by technical support.\nProduct Part Number not set.", null); 
            }

            ProgressCallback($"Connected ... {partNumber}.", ProgressValues.ShowSpinner, null);

            // From here on, connector progress events flow through Main_OverallProgressReportEvent
            // and Main_ProgressReportEvent.
            this.ProgressTitle = "Please wait as we upload files from your device";
            this.ProgressHandler = Main_ProgressReportEvent;
            this.OverallProgressHandler = Main_OverallProgressReportEvent;
            dc.OverallProgressReportEvent -= OverallProgressHandler;
            dc.ProgressReportEvent -= this.ProgressHandler;
            dc.OverallProgressReportEvent += OverallProgressHandler;
            dc.ProgressReportEvent += this.ProgressHandler;

            this.ProgressTitle = "Please wait as we upload files from your device";

            // The device file list is captured as text into FileListString and later reported
            // under FileList.
            using (var ms = new MemoryStream())
            {
                dc.communicator.UploadFileList(ms);
                ms.Seek(0, SeekOrigin.Begin);

                using (var sr = new StreamReader(ms))
                {
                    this.FileListString = sr.ReadToEnd();
                }
            }

            using (var uploadMs = new MemoryStream())
            {
                try
                {
                    // Critical files are fetched only from Proteus communicators; a failure is
                    // only logged, and the settings parse below copes with an empty stream.
                    if (dc.communicator is EdgeDeviceLibrary.Communicator.Proteus)
                        dc.communicator.UploadFiles(dc.communicator.GetCriticalFilesList(), UploadListType.Files, uploadMs);
                }
                catch (Exception ex)
                {
                    this.Logger.Warn(ex.ToString());
                }

                // Rewinds the stream so XmlDocument reads what was just written from its start.
                uploadMs.Seek(0, SeekOrigin.Begin);

                this.GenSettingsXml = new XmlDocument();
                // Stops XmlDocument from resolving external resources such as DTDs while loading.
                this.GenSettingsXml.XmlResolver = null;

                try
                {
                    this.GenSettingsXml.Load(uploadMs);

                    var vins = this.GenSettingsXml.GetElementsByTagName("currentvin");

                    // Vin is set only when exactly one currentvin element has exactly one
                    // attribute, and that attribute's value is taken whatever its name; otherwise
                    // Vin keeps its earlier value.
                    if (vins != null && vins.Count == 1 && vins[0].Attributes != null && vins[0].Attributes.Count == 1)
                    {
                        this.Vin = vins[0].Attributes[0].Value;
                    }
                }
                catch
                {
                    // Any load failure, including an empty stream, leaves an empty root element,
                    // so GenSettingsXml is never null after this method.
                    this.GenSettingsXml.LoadXml("<root></root>");//error populating xml, verify we have an object to apsulate
                }
            }

            this.ProgressTitle = "Please wait as we check for updates for your device.\n(this may take a few minutes)";
            ProgressCallback("Checking", ProgressValues.ShowSpinner, this.ProgressTitle);

            // Any error message ends the method: with CanUpdate false it is shown as unavailable,
            // otherwise as information, and both paths throw.
            this.CanUpdate = dc.communicator.IsUpdateEnabledForDevice(out string ErrorMessage);

            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                if (!CanUpdate)
                    throw new ShowErrorException("Update Is Currently Unavailable For This Product\n" + ErrorMessage, null);
                throw new ShowErrorException("Information:\n" + ErrorMessage, null);
            }

            var programmingInterrupted = dc.communicator.IsProgrammingInterrupted();
            var programLevel = dc.communicator.IsProgrammedToLevel();

            EdgeDeviceLibrary.Communicator.VINFormat fmt;

            // Shows the VIN view and waits for the user's entry; a null or empty entry is not
            // saved.
            if (dc.communicator.NeedsUserInputVIN(out fmt))
            {
                var vin = await AskUserForVIN(fmt);
                if (!String.IsNullOrEmpty(vin))
                    dc.communicator.SaveUserVIN(vin);
            }

            this.BootloaderVersionString = dc.communicator.GetBootloaderVersionString();
            this.PlatformType = dc.communicator.PlatformType;

            var deets = new Dictionary<string, object>();

            deets.Add(nameof(Sku), Sku);
            deets.Add(nameof(SerialNumber), SerialNumber);
            deets.Add(nameof(PlatformType), PlatformType);
            deets.Add("IsProgrammingInterrupted", programmingInterrupted);
            deets.Add("IsProgrammedToLevel", programLevel);

            // Only Proteus communicators refresh the version strings; otherwise they keep earlier
            // values and those keys are left out of the JSON.
            if (dc.communicator is EdgeDeviceLibrary.Communicator.Proteus)
            {
                var proteus = dc.communicator as EdgeDeviceLibrary.Communicator.Proteus;
                this.FPGAVersionString = proteus.FPGAVersionString;
                this.FirmwareVersionString = proteus.FirmwareVersionString;
                this.MSP430VersionString = proteus.MSP430VersionString;
                this.CalibrationVersionString = proteus.CalibrationVersionString;

                deets.Add("FPGAVersion", FPGAVersionString);
                deets.Add("FirmwareVersion", FirmwareVersionString);
                deets.Add("MSP430Version", MSP430VersionString);
                deets.Add("CalibrationVersion", CalibrationVersionString);

                deets.Add("FileList", FileListString);
                deets.Add("GeneralSettings", GenSettingsXml);
            }

            // Republishes session info now that the version strings are known, and clears the
            // progress text state left over from the uploads.
            this.ProgressTitle = "Please Wait...";
            this.SetSessionInfo(UpdateDetails);
            this.SubTitle = "";
            this.LastTask = "";

            return JsonConvert.SerializeObject(deets);
        }


		/// <summary>
		/// Builds a new expanded view model on each read; reading SerialNumber here also updates
		/// the session token.
		/// </summary>
		private ProteusSessionInfoViewModel UpdateDetails
		{
			get
			{
				var details = new ProteusSessionInfoViewModel();

                details.SessionInfoMinimized = false;
				details.CalVersion = CalibrationVersionString;
				details.FwVersion = FirmwareVersionString;
				details.CalDesc = CalibrationDescription;
				details.SerialNumber = SerialNumber;
				details.Sku = Sku;

				return details;
			}

		}

		/// <summary>
		/// Returns true only after the user has confirmed the update, and throws
		/// CustomerCancellationException if the user declines the update prompt. When no update is
		/// needed, it instead validates the stock files on Proteus devices.
		/// </summary>
		public async Task<bool> StartUpdate(Installation installationObject)
        {

            this.SetSessionInfo(this.UpdateDetails);


            // Metadata must deserialize to a JSON object; otherwise the cast throws.
            var jsonDeserialized = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(installationObject.Metadata);
            JToken upToDate;
            //If we aren't told it's up to date, it's not:
            bool needsUpdate = false;
            if (jsonDeserialized.TryGetValue("UpToDate", out upToDate))
            {
                // Value<bool> throws if UpToDate cannot be read as a boolean.
                needsUpdate = !upToDate.Value<bool>();
            }
            else
            {
                needsUpdate = true;
            }

            if (installationObject.Items != null)
            {
                // Matches the text "FusionUpdate" anywhere in each item's raw metadata string.
                // When the device does not need the update, only the first such item is removed;
                // when it does, needsUpdate is forced on even if UpToDate was true.
                var fusionUpdate = installationObject.Items.Any(i => i.Metadata.Contains("FusionUpdate"));
                if (fusionUpdate)
                {
                    if (!NeedsFusionUpdate)
                    {
                        var item = installationObject.Items.Select(i => i).Where(i => i.Metadata.Contains("FusionUpdate")).FirstOrDefault();
                        if (item != null)
                            installationObject.Items.Remove(item);
                    }
                    else
                        needsUpdate = true;
                }
            }

                var dc = this.Connector;

			ProgressCallback("Performing tasks requested by Technical Support.\nPlease wait....", ProgressValues.ShowSpinner, null);

			if (dc.DoServerCommands())
			{
				dc.Log("Server Commands Completed - Stopping Update Process");

                // When server commands ran, this answer replaces the earlier decision: Yes stops
                // the update and No continues it.
                needsUpdate = !await new PromptUser(SetViewHandler).PromptUserYesNo("Please follow the instructions provided by technical support.", null, "Server Command Completed");
			}

			if (needsUpdate)
			{
                needsUpdate = await new PromptUser(SetViewHandler).PromptUserYesNo("Updates are available for this device. This process can take a while. During the download from our computers you will be able to cancel, but once the update starts sending files to your device you will have to allow it to complete. That part of the process can take 30 minutes or more. Would you like to update now?", "YesContinueNoExit", "Update Now?");
                if (needsUpdate == false)
                {
                    throw new CustomerCancellationException("Update cancelled", null);
                }
			}
			else
			{
				// With nothing to install, switches the device to its active stock folder and
				// checks the stock file checksums.
				var proteus = dc.communicator as EdgeDeviceLibrary.Communicator.Proteus;

				if (proteus != null)
				{
					proteus.ChangeToActiveStockFolder();

					new FusionChecksumValidation(this.SetViewHandler).ValidateStockFiles();
				}
			}

            return needsUpdate;
        }

        /// <summary>
        /// The view model's callback pushes the entered VIN into the list, and FirstAsync completes
        /// with that first value, so this waits until the user submits.
        /// </summary>
        protected async Task<string> AskUserForVIN(EdgeDeviceLibrary.Communicator.VINFormat vinFormat)
        {
            var signal = new SimpleRxList<string>();
            SetViewHandler(new GetVinViewModel(vinFormat, self => signal.Add(self.VIN)));
            return await signal.FirstAsync();
        }

		/// <summary>
		/// Reads one file from the device and sends its bytes to the task service. Occurrences of
		/// "[vin]" are replaced with Vin, and a null Vin removes the placeholder. Non-Proteus
		/// communicators return without doing anything.
		/// </summary>
		public async Task UploadFile(string deviceFileId, string networkUrl, UpdateItem item, string userGuid)
		{
            var namedItem = item as NamedUpdateItem;
            deviceFileId = deviceFileId.Replace("[vin]", this.Vin);

            var deviceDirectory = GetDevicePath(deviceFileId)[0];

            var deviceFilePath = deviceDirectory;
            if (!String.IsNullOrEmpty(GetDevicePath(deviceFileId)[1]))
            {
                deviceFilePath = GetDevicePath(deviceFileId)[1];
            }

            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);

            // Built up front so every failure below throws the same exception, which uses the
            // item's ErrorMessage when it has one.
            var error = metadata.ContainsKey("ErrorMessage") ? new ShowErrorException(metadata["ErrorMessage"], null)
                : new ShowErrorException("File Read Error.\nUnable to read the file " + deviceFileId + ".", null);

            // What is required; an optional title follows a pipe, e.g. "GetLog|Reading log" gives
            // command "GetLog" and title "Reading log".
            var command = metadata["What"];
            var progressTitle = "Uploading";
            int titleStart = command.IndexOf('|');
            if (titleStart != -1)
            {
                progressTitle = command.Substring(titleStart + 1);
                command = command.Substring(0, titleStart);
            }

            var communicator = this.Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;

            if (communicator != null)
            {
                if (!communicator.ChangeDirectory("/" + deviceDirectory))
                {
                    throw error;
                }

                // pages is the FAT-reported value divided by 48 with integer division, e.g. 1000
                // gives 20 and 47 gives 0.
                uint bufSize = communicator.FATGetFileAddressOrLength(deviceFilePath, false);
                uint pages = bufSize / 48;

                this.UseOverallProgress = false;
                this.ProgressTitle = $"{progressTitle} {Path.GetFileNameWithoutExtension(deviceFilePath)}";

                byte[] bytes = null;

                if (communicator.ReadFile(deviceFilePath, pages, out bytes))
                {
                    this.ProgressTitle = $"Uploading complete for {Path.GetFileNameWithoutExtension(deviceFilePath)}";

                    if (bytes != null)
                    {
                        // item must be a NamedUpdateItem here, since its Identifier is read.
                        await TaskServices.UploadFile(this.Token, bytes, namedItem.Identifier,
                                                        command, userGuid, SerialNumber);
                    }
                    else
                        throw error;
                }
                else
                {
                    throw error;
                }
            }

		}

		/// <summary>
		/// Downloads the file before touching the device, then writes it into the target directory;
		/// a failed directory change or write throws ShowErrorException.
		/// </summary>
		public async Task InstallFile(string networkUri, string deviceFileId, UpdateItem item)
		{
			JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);
			var downloadResult = await TaskServices.DownloadFile(this.Token, networkUri);

			var deviceDirectory = GetDevicePath(deviceFileId)[0];

			var fileName = deviceDirectory;
			if (!String.IsNullOrEmpty(GetDevicePath(deviceFileId)[1]))
			{
				fileName = GetDevicePath(deviceFileId)[1];
			}

			var communicator = this.Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;

			if (communicator != null)
			{
				// Starts from the root so the following ChangeDirectory resolves deviceDirectory
				// from there.
				communicator.ChangeDirectory(@"\");

				this.UseOverallProgress = false;
				this.ProgressTitle = $"Installing {Path.GetFileNameWithoutExtension(fileName) }";

				if (!communicator.ChangeDirectory(deviceDirectory))
				{
					throw new ShowErrorException("Device Directory Error.\nPlease follow the instructions provided by technical support.\nUnable to change directories to " + deviceDirectory + ".", null);
				}

				if (!communicator.WriteFile(fileName, downloadResult.File))
				{
					throw new ShowErrorException("Device Write File Error.\nPlease follow the instructions provided by technical support.\nUnable to write file " + deviceFileId + ".", null);
				}

				this.ProgressTitle = $"Installation complete for {Path.GetFileNameWithoutExtension(fileName)}";
			}
		}

		/// <summary>
		/// Any path containing a dot is split at its last backslash or, failing that, its last
		/// forward slash into directory and file name; otherwise the whole path is the directory
		/// and slot 1 stays null. Example: "cal\data\a.bin" gives "cal\data" and "a.bin". A dotted
		/// path with no separator makes Substring(0, -1) throw ArgumentOutOfRangeException, and a
		/// dotted directory name is also split.
		/// </summary>
		public string[] GetDevicePath(string path)
		{
			string[] paths = null;

			if (path.Contains('.'))
			{
				paths = new string[2];
				var fileStart = path.LastIndexOf('\\');
				if (fileStart == -1)
				{
					fileStart = path.LastIndexOf('/');
				}
				paths[0] = path.Substring(0, fileStart);
				paths[1] = path.Substring(fileStart + 1);
			}
			else
			{
				paths = new string[2];
				paths[0] = path;
			}

			return paths;
		}

		/// <summary>
		/// Always throws NotSupportedException; firmware goes through ExtendedStep and FusionUpdate
		/// instead.
		/// </summary>
		public Task InstallFirmware(string networkUri, UpdateItem item)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Dispatches on UpdateType, which must be present or a KeyNotFoundException is thrown; any
		/// other value does nothing.
		/// </summary>
		public async Task ExtendedStep(UpdateItem updateItem, string userGuid)
        {
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(updateItem.Metadata);

            if (metadata["UpdateType"] == "FusionUpdate")
            {
                await FusionUpdate();
            }
            else if (metadata["UpdateType"] == "Delete")
            {
                var path = metadata["Destination"];
                ProgressCallback(string.Format("Deleting {0}...", path), ProgressValues.ShowSpinner, null);
                await ProteusDeleteItem(path);
                ProgressCallback(string.Format("File deleted."), null, null);
            }
            return;
        }

        public Task FinishUpdate()
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Marks the update complete, then watches for a disconnect. Only when that watch completes
        /// successfully are the communicator cleaned up and the detector told. The watch is not
        /// awaited, so Cleanup returns before the disconnect happens.
        /// </summary>
        public async Task Cleanup()
        {
            var dc = this.Connector;
            dc.communicator.UpdateComplete();
            Detector.WatchForConnectionChange(Enums.ConnectedState.Disconnected)
                    .ContinueWith(result =>
                    {
                        if (result.Status == TaskStatus.RanToCompletion)
                        {
                            dc.communicator.Cleanup(true);
                            Detector.OnDeviceDisconnection(dc);
                        }
                    });
        }

        /// <summary>
        /// Copies the cached IDs into the connector's targets before PerformUpdate reads its target
        /// paths. PerformUpdate runs synchronously on the calling thread, so the returned task
        /// completes only after flashing, and the result is always true.
        /// </summary>
        public async Task<bool> FusionUpdate()
        {
            var dc = Connector;

            dc.FirmwareIDTarget = FirmID_CalID[0];
            dc.CalibrationIDTarget = FirmID_CalID[1];

            PerformUpdate();

            return true;
        }

        /// <summary>
        /// Replaces the token and republishes it to the session so other users of the session see
        /// the new value.
        /// </summary>
        public async Task RenewToken()
        {
            this.Token = await TokenFactory();
            this.SessionToken.Token = this.Token;
        }

        /// <summary>
        /// Runs the five steps in order: download firmware, download calibration, send firmware,
        /// send calibration, then restore settings and reset. A cancelled firmware download skips
        /// everything, including SetUpdateComplete. A cancelled calibration download skips flashing
        /// and SetUpdateComplete but still finalizes. Only a DeviceAccess/NotSupported
        /// ProteusCmdException becomes a user-facing error; any other ProteusCmdException is rethrown.
        /// </summary>
        protected void PerformUpdate()
        {
            var main = Connector;

            FileTransferDownload1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(fileTransferDownload1_ProgressChanged);
            try
            {
                ProgressTitle = "Step 1 of 5: Downloading firmware from the Internet";
                PercentComplete = 0;
                ProgressCallback("Downloading firmware", 0, ProgressTitle);
                var MS_FW = new MemoryStream();
                if (Download(main.FirmwareIDTargetPath, 0, ref MS_FW))
                {
                    ProgressTitle = "Step 2 of 5: Downloading calibration from the Internet";
                    PercentComplete = 0;
                    ProgressCallback("Downloading Calibration", 0, ProgressTitle);
                    var MS_CAL = new MemoryStream();
                    if (Download(main.CalibrationIDTargetPath, 0, ref MS_CAL))
                    {
                        ProgressTitle = "Step 3 of 5: Preparing and transferring firmware";
                        PercentComplete = 0;
                        ProgressCallback("Preparing Firmware", 0, ProgressTitle);
                        // Firmware must go before calibration, and the step 4 title set next is
                        // the exact text Main_OverallProgressReportEvent looks for to move to step
                        // 5.
                        workerUploadFirmwareCalibration_DoWork(ref MS_FW, IsFirmware: true);

                        ProgressTitle = "Step 4 of 5: Clearing calibration";
                        PercentComplete = 0;
                        ProgressCallback("Clearing Calibration", 0, ProgressTitle);
                        workerUploadFirmwareCalibration_DoWork(ref MS_CAL, IsFirmware: false);
                        main.Log("Firmware and Calibration");
                        // Runs only when the make-stock writer is set: it restores settings, sets
                        // the programming-interrupted flag and then clears the writer; the two
                        // failures are only logged.
                        if (main.communicator.IsMakeStockWriterSet())
                        {
                            if (main.communicator.RestoreSettings())
                            {
                                main.Log("Settings restored");
                            }
                            else
                            {
                                main.Log("Tried to restore settings, but failed.  This is usually caused by blank settings.");
                            }

                            if (main.communicator.SetProgrammingInterruptedFlag())
                            {
                                main.Log("Set ProgrammingInterruptedFlag");
                            }
                            else
                            {
                                main.Log("Tried to set the WriteStock flag, but failed.  This is usually caused by blank settings.");
                            }

                            main.communicator.ClearMakeStockWriter();
                        }
                        if (main.communicator.IsResetNecessary)
                        {
                            bool pass = false;
                            var HeaderText = "Please wait while Ignition restarts the device and prepares it for use.  The device may display a blank screen while the upgrade process takes place.";
                            var MessageText = "DO NOT DISCONNECT THE DEVICE UNTIL IGNITION PROMPTS YOU TO";
                            ProgressCallback(HeaderText, ProgressValues.HideProgress, MessageText);
                            try
                            {
                                // Any exception from the reset counts as a failed reset.
                                pass = main.communicator.ResetDevice(60000);
                            }
                            catch
                            {
                                pass = false;
                            }
                            // Makes up to two unplug-and-reconnect rounds. Example: the reset
                            // fails, so pass is false, the user is prompted and the wait has no
                            // timeout; a reconnect sets pass true, and the second round prompts
                            // again only if IsUnplugResetNecessary is still true, this time
                            // waiting up to 60000.
                            for (int i = 0; i < 2; i++)
                            {
                                if (pass == false || main.communicator.IsUnplugResetNecessary == true)
                                {
                                    HeaderText = "It may take several seconds for the screen of your device to come back on after it is reconnected.";
                                    MessageText = "PLEASE DISCONNECT THE DEVICE, THEN RECONNECT TO FINISH THE UPDATE";
                                    ProgressCallback(HeaderText, ProgressValues.HideProgress, MessageText);
                                    if (i > 0)
                                    {
                                        HeaderText += "\nIgnition cannot reset your device. (Attempt # " + i + ")";
                                    }
                                    SystemSounds.Beep.Play();

                                    try
                                    {
                                        pass = main.communicator.WaitForDeviceReconnect(pass == false ? null : (int?)60000);
                                    }
                                    catch
                                    {
                                        pass = false;
                                    }
                                }
                            }
                        }
                        main.SetUpdateComplete();
                    }

                    ProgressCallback("Finalizing...", 100, null);
                    // Holds the "Finalizing..." message for five seconds before the streams are
                    // closed.
                    Thread.Sleep(5000);

                    MS_CAL.Close();
                    MS_FW.Close();
                    SubTitle = "";
                    this.LastTask = "";
                }

            }
            catch (ProteusCmdException ex)
            {
                if (ex.Category == ProteusCmdErrorCategory.DeviceAccess && ex.Error == ProteusCmdError.NotSupported)
                {
                    throw new ShowErrorException("The device may be in demo mode and/or still connected to the vehicle.  If connected to the vehicle, please disconnect the device from the vehicle and the computer then reconnect the device to the computer and reopen Fusion.  If in demo mode, please disconnect and reconnect the device making sure to avoid pressing a button or touching the screen then reopen Fusion.", ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Downloads into ms synchronously, with hash verification, and returns true unless the
        /// transfer was left with a cancellation pending.
        /// </summary>
        private bool Download(string filename, long offset, ref MemoryStream ms)
        {
            FileTransferDownload1.AutoSetChunkSize = true;
            FileTransferDownload1.RemoteFileName = filename;
            FileTransferDownload1.LocalSaveFolder = "Data";
            FileTransferDownload1.IncludeHashVerification = true;
            FileTransferDownload1.RunWorkerSync(ref ms);
            return !FileTransferDownload1.CancellationPending;
        }

        /// <summary>
        /// An encrypted S19 format sends the stream as is, whatever IsFirmware is. Otherwise
        /// firmware and calibration are sent as encrypted bin files with different start offsets
        /// and key bytes. A false return or an exception is logged and rethrown wrapping the cause,
        /// so a false return gives "Unable to update firmware: Unable to update firmware".
        /// </summary>
        private void workerUploadFirmwareCalibration_DoWork(ref MemoryStream ms, bool IsFirmware)
        {
            var main = this.Connector;


            if (main.communicator.IsFileFormatEncryptedS19)
            {
                main.communicator.SendEncryptedS19File(ref ms);
                return;
            }

            if (IsFirmware)
            {
                try
                {
                    // Handoff 111052 - Utilities: Default Font Size - Included start offset parameter for legacy binaries to the last two and latest encrypted bin goes through the old path.
                    if (!main.communicator.SendEncryptedBinFile(ref ms, 24576u, encrypt_key: (byte)0x46))
                    {
                        throw new Exception("Unable to update firmware");
                    }

                }
                catch (Exception ex)
                {
                    main.Log("Unable to update firmware" + " - " + ex.Message);
                    throw new Exception("Unable to update firmware" + ": " + ex.Message, ex);
                }
            }
            else
            {
                try
                {
                    if (!main.communicator.SendEncryptedBinFile(ref ms, 0, encrypt_key: (byte)0x43))
                    {
                        throw new Exception("Unable to update calibration");
                    }

                }
                catch (Exception ex)
                {
                    main.Log("Unable to update calibration" + " - " + ex.Message);
                    throw new Exception("Unable to update calibration" + ": " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool, so exceptions reach the caller through the returned task. It
        /// splits the path like the other file operations and starts from the root. A failed delete
        /// throws the same directory message as a failed directory change.
        /// </summary>
        protected Task ProteusDeleteItem(string path)
        {
            return Task.Run(() =>
            {
                var deviceDirectory = GetDevicePath(path)[0];

                var filePath = deviceDirectory;
                if (!String.IsNullOrEmpty(GetDevicePath(path)[1]))
                {
                    filePath = GetDevicePath(path)[1];
                }

                var communicator = this.Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;

                if (communicator != null)
                {
                    communicator.ChangeDirectory(@"\");

                    this.UseOverallProgress = false;
                    this.ProgressTitle = $"Deleting {Path.GetFileName(filePath) }";

                    if (!communicator.ChangeDirectory(deviceDirectory))
                    {
                        throw new ShowErrorException("Device Directory Error.\nPlease follow the instructions provided by technical support.\nUnable to change directories to " + deviceDirectory + ".", null);
                    }

                    if (!communicator.DeleteFile(filePath))
                    {
                        throw new ShowErrorException("Device Directory Error.\nPlease follow the instructions provided by technical support.\nUnable to change directories to " + deviceDirectory + ".", null);
                    }

                    this.ProgressTitle = $"Delete complete for {Path.GetFileNameWithoutExtension(filePath)}";
                }
            });
        }

        /// <summary>
        /// The first overall event whose status is not "Please wait..." while the step 4 title is
        /// showing advances the title to step 5 with a zero-percent line. The event's task, with
        /// "@@@" removed, becomes SubTitle with a " : " separator when it is not blank, and the
        /// event is then forwarded with FromOverall set.
        /// </summary>
        void Main_OverallProgressReportEvent(object sender, DeviceConnector.ProgressReportEventArgs e)
        {
            UseOverallProgress = true;

            if (e.status != "Please wait..." && this.ProgressTitle == "Step 4 of 5: Clearing calibration")
            {
                this.ProgressTitle = "Step 5 of 5: Uploading calibration";
                ProgressCallback("Uploading calibration", 0, ProgressTitle);
            }
            PercentComplete = e.percentComplete;
            SubTitle = e.task.Replace("@@@", "");
            if (!string.IsNullOrWhiteSpace(SubTitle))
                SubTitle += " : ";
            FromOverall = true;
            Main_ProgressReportEvent(sender, e);
        }

        void Main_ProgressReportEvent(object sender, DeviceConnector.ProgressReportEventArgs e)
        {
            var task = e.task == null ? "" : e.task.Replace("@@@", "");

            if (FromOverall)
                task = LastTask;
            else
                LastTask = task;

            if (string.IsNullOrWhiteSpace(task))
                SubTitle = SubTitle.Replace(" : ", "");
            else if (!string.IsNullOrWhiteSpace(SubTitle) && SubTitle.IndexOf(":") == -1)
                SubTitle += " : ";

            ProgressCallback($"@@@{SubTitle}{task}", e.percentComplete, ProgressTitle);
            FromOverall = false;
        }

        /// <summary>
        /// Forwards downloader progress with an empty status, keeping the current step title.
        /// </summary>
        void fileTransferDownload1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            ProgressCallback("", e.ProgressPercentage, ProgressTitle);
        }

        /// <summary>
        /// Removes the progress handlers that GetDeviceState added to the shared connector.
        /// </summary>
        public void Dispose()
        {
            Connector.OverallProgressReportEvent -= OverallProgressHandler;
            Connector.ProgressReportEvent -= ProgressHandler;
        }
    }
}
