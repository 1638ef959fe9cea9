/*
 * Drives one update session for a device through the shared DeviceConnector instance.
 * GetDeviceState boots and checks the device, reads its file list, settings and versions, and
 * returns them as JSON. StartUpdate reads the server's reply and asks the user whether to go on;
 * UploadFile, InstallFile and ExtendedStep then move single files between the device and the task
 * service, and Cleanup waits for the device to be disconnected. Reading NeedsFusionUpdate fills
 * FirmID_CalID, which FusionUpdate needs before PerformUpdate runs its five steps. Progress from
 * connector events and the download component is merged in shared title fields and sent to the
 * callbacks that OnCreated must supply first.
 */
using Caliburn.Micro;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Interfaces;
using Ignition.Core.Telemetry.Events;
using Ignition.Core.Utilities;
using Ignition.Core.Utilities.Interfaces;
using Ignition.Core.ViewModels;
using Kjs.AppLife.Update.Controller;
using MXZipLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Models;
using ProteusCommand;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Ignition.Communication.Proteus
{
    [Export(typeof(IDeviceBroker))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FusionBroker : IDeviceBroker, IDisposable
    {
        #region Member Variables
        
        #region private

        /// <summary>
        /// One download component is reused for both firmware and calibration; each Download call
        /// rewrites its settings.
        /// </summary>
        private EdgeDeviceLibrary.FileTransferDownload FileTransferDownload1 = new EdgeDeviceLibrary.FileTransferDownload();
        private EdgeDeviceLibrary.FileTransferUpload FileTransferUpload1 = new EdgeDeviceLibrary.FileTransferUpload();
        /// <summary>
        /// Set in GetDeviceState from IsUpdateEnabledForDevice. NeedsFusionUpdate is true only if
        /// this is set and FirmID_CalID is filled.
        /// </summary>
        private bool CanUpdate;
        /// <summary>
        /// Two elements filled by NeedsFusionUpdate: index 0 becomes the connector's firmware
        /// target and index 1 its calibration target in FusionUpdate.
        /// </summary>
        private long[] FirmID_CalID;
        private Common.AsyncManualResetEvent ResumeSignal;
        private TaskDataServiceConsumer TaskServices;
        /// <summary>
        /// Replaced in the constructor by a handshake call, and called again by RenewToken.
        /// </summary>
        private Func<Task<string>> TokenFactory = () => Task.FromResult("");
        private Common.Interfaces.ILog Logger;

        #endregion
        #region Progress

        /// <summary>
        /// ProgressTitle is the heading passed with most progress reports. SubTitle and LastTask
        /// carry the connector's task text from one event to the next and are cleared at the end of
        /// GetDeviceState and PerformUpdate.
        /// </summary>
        private string ProgressTitle, SubTitle = "", LastTask = "";
        /// <summary>
        /// Kept in fields so that the same handlers can be detached again in GetDeviceState and
        /// Dispose.
        /// </summary>
        private EdgeDeviceLibrary.DeviceConnector.ProgressReportEventHandler ProgressHandler, OverallProgressHandler;
        private int PercentComplete = 0;
        private CallbackBag Callbacks;
        private bool UseOverallProgress = false;
        /// <summary>
        /// Tells Main_ProgressReportEvent that the overall handler called it, so it reuses LastTask
        /// instead of the event's own task text. It is reset at the end of every such call.
        /// </summary>
        private bool FromOverall = false;

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Read live from the shared connector, so these values follow whatever device the
        /// connector currently holds.
        /// </summary>
        public string SerialNumber { get { return Connector.SerialNumber; } }
        public string Sku { get { return Connector.Sku; } }
        public bool IsExpectedToReconnect { get; protected set; }

        #region Public
        /// <summary>
        /// Virtual so that a subclass can supply another connector; by default every read returns
        /// the library's shared instance.
        /// </summary>
        public virtual EdgeDeviceLibrary.DeviceConnector Connector
        {
            get
            {
                return EdgeDeviceLibrary.DeviceConnector.Instance();
            }
        }
        public string BootloaderVersionString { get; set; }
        public ProteusCommand.PlatformTypes PlatformType { get; set; }
        public string FPGAVersionString { get; set; }
        public string FirmwareVersionString { get; set; }
        public string MSP430VersionString { get; set; }
        public string CalibrationVersionString { get; set; }
        public string FileListString { get; set; }
        public string CalibrationDescription { get; set; }
        /// <summary>
        /// These forward to the CallbackBag given to OnCreated and need it to be set before any of
        /// them is read.
        /// </summary>
        public ProgressDelegate ProgressCallback { get { return Callbacks.Progress; } }
        public GenericViewHandlerDelegate SetViewHandler { get { return Callbacks.SetView; } }
        public ViewHandlerDelegate SetSessionInfo { get { return Callbacks.SetSessionInfo; } }
        public XmlDocument GenSettingsXml { get; set; }
        public string Vin { get; set; }
        public string Token { get; private set; }

        #endregion

        #region internal
        
        [Import]
        FusionDetector Detector { get; set; }

        #endregion

        #endregion
        
        /// <summary>
        /// Gets the first token by blocking on TokenFactory's already completed task. The task
        /// service's two-argument progress is routed into ProgressCallback with no title; the
        /// lambda reads ProgressCallback only when it is invoked, so OnCreated only has to run
        /// before the first report.
        /// </summary>
        public FusionBroker(TaskDataServiceConsumer taskServices, IHandshaking handershake, Common.Interfaces.ILog logger)
        {
            Logger = logger;
            TokenFactory = () => Task.FromResult(handershake.NewToken("Phoenix"));
            ResumeSignal = new Common.AsyncManualResetEvent();
            TaskServices = taskServices;
            Token = TokenFactory().Result;
            
            TaskServices.ProgressCallback = (s, i) => ProgressCallback(s, i, null);
        }

        /// <summary>
        /// Must be called before any method that reports progress or shows a view.
        /// </summary>
        public void OnCreated(CallbackBag callbacks)
        {
            Callbacks = callbacks;
        }
        
        public async Task Resume()
        {
        }

        /// <summary>
        /// Runs the connection sequence in a fixed order: reboot, verify the bootloader, check the
        /// part number, run server commands, read the file list and settings, check update
        /// permission, ask for a VIN if the device needs one, and collect versions. Every failing
        /// check throws ShowErrorException, which ends the session with that message.
        /// </summary>
        public async Task<String> GetDeviceState()
        {
            SetSessionInfo(UpdateDetails);

            // Both conditions below compare constants and are always true, so both blocks always
            // run.
            const bool Working = true;
            const bool Done = false;

            var dc = Connector;
            dc.Log("Device Update Starting");
            dc.communicator.DisplayDeviceMessage("Updating. Do not disconnect!");

            if (Working == true)
            {
                ProgressCallback("Booting Device...", ProgressValues.ShowSpinner, null);
                if (dc.communicator != null)
                {
                    // The device is rebooted only when its bootloader reports version 2.6 or
                    // newer; an older one goes straight to setting the platform type.
                    if (dc.communicator.GetBootLoaderVersionDouble(dc.communicator.GetBootloaderVersionString()) >= 2.6)
                    {
                        dc.communicator.RebootDevice(true);

                    }
                    dc.SetPlatformType();
                }
            }
            if (Working != Done)
            {
                ProgressCallback($@"Connected...", ProgressValues.ShowSpinner, null);
            }

            // On a failed verification, the part number decides what is logged. An empty part
            // number logs E1, but that exception is caught by the inner catch, which logs E2, so
            // the user sees the generic bootloader message. An error while reading the part number
            // also gives E2, and otherwise E3 is logged.
            try
            {
                dc.communicator.VerifyBootloader();
            }
            catch (Exception ex)
            {
                try
                {
                    if (dc.communicator.GetPartNumber() == String.Empty)
                    {
                        dc.Log("Boot Loader Error - E1");
                        throw new Exceptions.ShowErrorException("Device Connection Error.\nPlease follow the instructions provided by technical support.\nProduct Part Number not set.");
                    }
                }
                catch (Exception ex2)
                {
                    dc.Log($@"Boot Loader Error - E2 : {ex.Message} :: {ex2.Message}");
                    throw new Exceptions.ShowErrorException($@"Boot Loader Error Please follow the instructions provided by technical support.");
                }
                dc.Log("Boot Loader Error - E3 : " + ex.Message);
                throw new Exceptions.ShowErrorException($@"Boot Loader Error Please follow the instructions provided by technical support.");
            }

            // Checked again once verification succeeds; an empty part number stops the session
            // here.
            string partnum = dc.communicator.GetPartNumber();
            if (partnum.Length == 0)
            {
                dc.Log("Device Connection Error");
                throw new Exceptions.ShowErrorException("Device Connection Error.\nPlease follow the instructions provided by technical support.\nProduct Part Number not set.");
            }

            ProgressCallback($@"Connected ... {partnum}.", ProgressValues.ShowSpinner, null);
            ProgressTitle = "Please wait as we upload files from your device";
            ProgressHandler = new EdgeDeviceLibrary.DeviceConnector.ProgressReportEventHandler(Main_ProgressReportEvent);
            OverallProgressHandler = new EdgeDeviceLibrary.DeviceConnector.ProgressReportEventHandler(Main_OverallProgressReportEvent);
            // Delegates are equal when target and method match, so removing these new instances
            // detaches handlers this broker attached on an earlier call. That leaves exactly one
            // of each.
            dc.OverallProgressReportEvent -= OverallProgressHandler;
            dc.ProgressReportEvent -= ProgressHandler;
            dc.OverallProgressReportEvent += OverallProgressHandler;
            dc.ProgressReportEvent += ProgressHandler;
            ProgressTitle = "Please wait as we upload files from your device";
            ProgressCallback("Performing tasks requested by Technical Support.\nPlease wait....", ProgressValues.ShowSpinner, null);

            // If the device had server-side commands to run, the session stops after them with a
            // message and no update.
            if (dc.DoServerCommands())
            {
                dc.Log("Server Commands Completed - Stopping Update Process");
                throw new Exceptions.ShowErrorException("Server Command Completed\nPlease follow the instructions provided by technical support.");
            }


            // The file list is written into memory, rewound to the start and read back as text.
            using (MemoryStream ms = new MemoryStream())
            {
                dc.communicator.UploadFileList(ms);
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader rdr = new StreamReader(ms))
                {
                    FileListString = rdr.ReadToEnd();
                }
            }

            // The archived critical files are read only for a Proteus communicator. A failure here
            // is just logged, and if the XML below then fails to load, the settings fall back to
            // an empty root element.
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    var proteus = dc.communicator as EdgeDeviceLibrary.Communicator.Proteus;
                    if (proteus != null)
                    {
                        proteus.UploadFiles(dc.communicator.GetCriticalFilesList(), EdgeDeviceLibrary.Communicator.UploadListType.ArchivesOnly, ms);
                    }
                }
                catch (Exception ex)
                { 
                    Logger.Warn(ex.ToString()); 
                }

                ms.Seek(0, SeekOrigin.Begin);
                this.GenSettingsXml = new XmlDocument();
                try
                {
                    this.GenSettingsXml.Load(ms);

                    XmlNodeList nodes = GenSettingsXml.GetElementsByTagName("currentvin");
                    // The VIN is taken only when there is exactly one currentvin element with
                    // exactly one attribute; otherwise Vin keeps its earlier value.
                    if (nodes != null && nodes.Count == 1 && nodes[0].Attributes != null && nodes[0].Attributes.Count == 1)
                    {
                        this.Vin = nodes[0].Attributes[0].Value;
                    }
                }
                catch
                {
                    GenSettingsXml.LoadXml("<root></root>");
                }
            }

            ProgressTitle = "Please wait as we check for updates for your device.\n(this may take a few minutes)";
            ProgressCallback("Checking", ProgressValues.ShowSpinner, ProgressTitle);

            // Any message from the device stops the session. It is shown as an unavailability
            // error when updates are disabled, and as information even when they are enabled.
            CanUpdate = dc.communicator.IsUpdateEnabledForDevice(out string message);

            if (!string.IsNullOrEmpty(message))
            {
                if (!CanUpdate)
                {
                    throw new Exceptions.ShowErrorException($@"Update Is Currently Unavailable For This Product
{message}");
                }
                throw new Exceptions.ShowErrorException($@"Information:
{message}");
            }

            // Both flags are read before the VIN prompt and are reported in the returned JSON.
            bool isProgrammingInterrupted = dc.communicator.IsProgrammingInterrupted();
            bool isProgrammedToLevel = dc.communicator.IsProgrammedToLevel();

            EdgeDeviceLibrary.Communicator.VINFormat userInputVINFormat;

            //// check if User Input VIN
            if (dc.communicator.NeedsUserInputVIN(out userInputVINFormat))
            {
                // Waits until the user submits the VIN screen; an empty answer is not saved.
                var answer = await AskUserForVIN(userInputVINFormat);
                if (!String.IsNullOrEmpty(answer))
                {
                    dc.communicator.SaveUserVIN(answer);
                }
            }

            // Stored on the broker so that UpdateDetails and the later update steps can read them.
            BootloaderVersionString = dc.communicator.GetBootloaderVersionString();
            PlatformType = dc.communicator.PlatformType;

            // These keys form the returned JSON. The version, file list and settings keys are
            // added only for a Proteus communicator.
            Dictionary<string, object> ob = new Dictionary<string, object>();
            ob.Add("Sku", Sku);
            ob.Add("SerialNumber", SerialNumber);
            ob.Add("PlatformType", PlatformType);
            ob.Add("IsProgrammingInterrupted", isProgrammingInterrupted);
            ob.Add("IsProgrammedToLevel", isProgrammedToLevel);

            var cdc = dc.communicator as EdgeDeviceLibrary.Communicator.Proteus;
            
            if (cdc != null)
            {
                FPGAVersionString = cdc.FPGAVersionString;
                FirmwareVersionString = cdc.FirmwareVersionString;
                MSP430VersionString = cdc.MSP430VersionString;
                CalibrationVersionString = cdc.CalibrationVersionString;

                ob.Add("FPGAVersion", FPGAVersionString);
                ob.Add("FirmwareVersion", FirmwareVersionString);
                ob.Add("MSP430Version", MSP430VersionString);
                ob.Add("CalibrationVersion", CalibrationVersionString);

                ob.Add("FileList", FileListString);

                ob.Add("GeneralSettings", GenSettingsXml);
            }

            ProgressTitle = "Please Wait...";

            // Sent again so that the session panel shows the version strings read above.
            SetSessionInfo(UpdateDetails);
            SubTitle = "";
            LastTask = "";

            return JsonConvert.SerializeObject(ob);
        }
        
        /// <summary>
        /// Decides from the installation metadata whether to update: UpToDate true means no update,
        /// while false or a missing key means update. A FusionUpdate item forces an update when
        /// NeedsFusionUpdate holds; otherwise the first such item is dropped. The user must confirm
        /// an update, and declining throws CustomerCancellationException. With nothing to update,
        /// the stock files are checked and the method returns false.
        /// </summary>
        public async Task<bool> StartUpdate(Installation installationObject)
        {
            SetSessionInfo(UpdateDetails);

            // The metadata must be a JSON object, because Json.NET returns a JObject for one and
            // JObject implements this dictionary; any other JSON makes the cast throw.
            IDictionary<string, Newtonsoft.Json.Linq.JToken> e = (IDictionary<string, Newtonsoft.Json.Linq.JToken>)JsonConvert.DeserializeObject(installationObject.Metadata);

            Newtonsoft.Json.Linq.JToken val;
            bool runUpdate = false;

            if (e.TryGetValue("UpToDate", out val))
            {
                runUpdate = !val.Value<bool>();
            }
            else
            {
                //There was an error parsing firmware package, or firmware metadata
                runUpdate = true;
            }

            if (installationObject.Items != null)
            { 
                if (installationObject.Items.Any(i => i.Metadata.Contains("FusionUpdate")))
                {
                    // Reading this property queries the device, fills FirmID_CalID, and throws if
                    // either id is zero.
                    if (NeedsFusionUpdate)
                    {
                        runUpdate = true;
                    }
                    else
                    {
                        // Only the first item whose metadata contains FusionUpdate is removed.
                        var fusionUpdate = installationObject.Items.Select(i => i).Where(i => i.Metadata.Contains("FusionUpdate")).FirstOrDefault();
                        if (fusionUpdate != null)
                        {
                            installationObject.Items.Remove(fusionUpdate);
                        }
                    }
                }
            }

            if (runUpdate)
            {
                Ignition.Utilities.PromptUser userPrompt = new Ignition.Utilities.PromptUser(SetViewHandler);
                runUpdate = await userPrompt.PromptUserYesNo(@"Updates are available for this device. This process can take a while. During the download from our computers you will be able to cancel, but once the update starts sending files to your device you will have to allow it to complete. That part of the process can take 30 minutes or more. Would you like to update now?", "YesContinueNoExit", "Update Now?");
                if (!runUpdate)
                {
                    throw new Exceptions.CustomerCancellationException("Update cancelled");
                }
            }
            else
            {//Agreement already confirmed
                var proteus = Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;
                if (proteus != null)
                {
                    proteus.ChangeToActiveStockFolder();
                    new FusionChecksumValidation(SetViewHandler).ValidateStockFiles();
                }
            }
            return runUpdate;
        }

        /// <summary>
        /// Shows the VIN screen and completes with the first VIN that the screen's callback adds to
        /// the list, so the task stays pending until the user submits.
        /// </summary>
        protected async Task<string> AskUserForVIN(EdgeDeviceLibrary.Communicator.VINFormat vinFormat)
        {
            Common.SimpleRxList<string> signal = new Common.SimpleRxList<string>();

            SetViewHandler(new Ignition.ViewModels.GetVinViewModel(vinFormat, (self) =>
            {
                signal.Add(self.VIN);
            }));

            return await signal.FirstAsync();
        }

        /// <summary>
        /// Reads one file from the device and sends it to the task service; nothing happens when
        /// the communicator is not a Proteus. The [vin] placeholder in the id is replaced with the
        /// VIN read in GetDeviceState. Text after a '|' in What becomes the title: "UploadFC|Saving
        /// config" gives the task UploadFC and the title Saving config.
        /// </summary>
        public async Task UploadFile(string deviceFileId, string networkUrl, UpdateItem item, string userGuid)
        {
            var namedItem = item as NamedUpdateItem;

            deviceFileId = deviceFileId.Replace("[vin]", Vin);

            // An empty index 1 means the path had no dot, and then the directory name also serves
            // as the file name.
            var directoryName = GetDevicePath(deviceFileId)[0];
            var fileName = directoryName;
            if (!String.IsNullOrEmpty(GetDevicePath(deviceFileId)[1]))
            {
                fileName = GetDevicePath(deviceFileId)[1];
            }


            //example of meta object
            //{"ErrorMessage":"There was an error reading configuration file Uploads\\fconfigs\\tow configuration.xml","What":"UploadFC","UpdateType":"Upload","FileMask":".*"}

            var requestObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);

            // Built up front so that every read failure below throws the same exception, using the
            // metadata's ErrorMessage when it is present.
            Exceptions.ShowErrorException readError = requestObject.ContainsKey("ErrorMessage") ?
                new Exceptions.ShowErrorException(requestObject["ErrorMessage"]) :
                new Exceptions.ShowErrorException("File Read Error.\nUnable to read the file " + deviceFileId + ".");

            // What is required; if the key is missing, the lookup throws KeyNotFoundException.
            var task = requestObject["What"];

            var title = "Uploading";
            var descriptionBar = task.IndexOf('|');

            if (descriptionBar != -1)
            {
                title = task.Substring(descriptionBar + 1);
                task = task.Substring(0, descriptionBar);
            }

            var proteus = Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;

            if (proteus != null)
            {

                // The directory is entered from the root with a leading slash, and a failure
                // throws the prepared read error.
                if (!proteus.ChangeDirectory(@"/" + directoryName))
                {
                    throw readError;
                }

                var length = (proteus.FATGetFileAddressOrLength(fileName)) / 48;

                UseOverallProgress = false;
                ProgressTitle = title + " " + Path.GetFileNameWithoutExtension(fileName);

                byte[] data;
                // A false result and null data both throw the prepared read error.
                if (proteus.ReadFile(fileName, length, out data))
                {
                    ProgressTitle = "Uploading complete for " + Path.GetFileNameWithoutExtension(fileName);
                    if (data != null)
                    {
                        // The item must be a NamedUpdateItem, because its Identifier is read here.
                        await TaskServices.UploadFile(Token, data, namedItem.Identifier, task, userGuid, this.SerialNumber);
                    }
                    else
                    {
                        throw readError;
                    }
                }
                else
                {
                    throw readError;
                }
            }
        }

        /// <summary>
        /// Downloads the file first. Then, for a Proteus communicator, it returns to the root,
        /// enters the target directory and writes the file, throwing ShowErrorException if either
        /// step fails.
        /// </summary>
        public async Task InstallFile(string networkUri, string deviceFileId, UpdateItem item)
        {
            var requestObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);

            var ms = await TaskServices.DownloadFile(Token, networkUri);

            var directoryName = GetDevicePath(deviceFileId)[0];
            var fileName = directoryName;
            if (!String.IsNullOrEmpty(GetDevicePath(deviceFileId)[1]))
            {
                fileName = GetDevicePath(deviceFileId)[1];
            }

            var proteus = Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;

            if (proteus != null)
            {
                proteus.ChangeDirectory(@"\");
                UseOverallProgress = false;
                ProgressTitle = "Installing " + Path.GetFileNameWithoutExtension(fileName);

                if (!proteus.ChangeDirectory(directoryName))
                {
                    throw new Exceptions.ShowErrorException("Device Directory Error.\nPlease follow the instructions provided by technical support.\n" +
                        "Unable to change directories to " + directoryName + ".");
                }

                if (!proteus.WriteFile(fileName, ms.File))
                {
                    throw new Exceptions.ShowErrorException("Device Write File Error.\nPlease follow the instructions provided by technical support.\n" +
                        "Unable to write file " + deviceFileId + ".");
                }

                ProgressTitle = "Installation complete for " + Path.GetFileNameWithoutExtension(fileName);
            }
        }

        /// <summary>
        /// When the path contains a dot, it is split at the last backslash, or at the last slash if
        /// there is none: "Uploads\fconfigs\a.xml" gives "Uploads\fconfigs" and "a.xml". Without a
        /// dot, the whole path is the directory and index 1 stays null. A dotted path must contain
        /// a separator, because with none Substring gets -1 and throws.
        /// </summary>
        public string[] GetDevicePath(string path)
        {
            string[] result = null;
            if (path.Contains('.'))
            {
                result = new string[2];
                int seperator = path.LastIndexOf('\\');
                if (seperator == -1)
                {
                    seperator = path.LastIndexOf('/');
                }
                result[0] = path.Substring(0, seperator);
                result[1] = path.Substring(seperator + 1);
            }
            else
            {
                result = new string[2];
                result[0] = path;
            }
            return result;
        }

        /// <summary>
        /// Dispatches on the metadata's UpdateType: FusionUpdate runs the firmware and calibration
        /// update, and Delete removes the Destination path from the device. Any other type does
        /// nothing, and a missing UpdateType makes the lookup throw.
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
                var destination = metadata["Destination"];

                ProgressCallback($"Deleting {destination}...", ProgressValues.ShowSpinner, null);

                await ProteusDeleteItem(destination);

                ProgressCallback($"File deleted.", null, null);
            }
            
        }

        /// <summary>
        /// No final step is needed, so this returns a task that has already completed.
        /// </summary>
        public Task FinishUpdate()
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Tells the device that the update is complete and returns without waiting. When the
        /// detector later reports the disconnection and that wait completes normally, the
        /// communicator is cleaned up and the detector is told the device left; a faulted or
        /// cancelled wait skips both.
        /// </summary>
        public async Task Cleanup()
        {
            var dc = Connector;
            dc.communicator.UpdateComplete();

            //After the server and power cycle, disconnect the device.  This will
            //prevent the user from disconnecting it and causing a corrupt device.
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


        #region Phoenix

        /// <summary>
        /// Fixed values; the setter ignores what it is given.
        /// </summary>
        public bool GotToCleanup { get { return false; } set { } }
        public bool NeedExceptionCleanup { get { return false; } }

        /// <summary>
        /// Each read asks the device for target firmware and calibration ids, using the versions
        /// read in GetDeviceState, and stores them for FusionUpdate. It throws when either id is
        /// zero, and it is true only when ids came back and CanUpdate is set.
        /// </summary>
        public bool NeedsFusionUpdate
        {
            get
            {
                var dc = Connector;
                FirmID_CalID = dc.communicator.GetUpdateFirmwareAndCalibrationIDs(SerialNumber, FirmwareVersionString, CalibrationVersionString);

                if (FirmID_CalID != null)
                {
                    if (FirmID_CalID[0] == 0 || FirmID_CalID[1] == 0)
                    {
                        throw new Ignition.Exceptions.ShowErrorException("Current firmware and calibration id's are zero for this device - " + dc.communicator.GetPartNumber());
                    }
                }

                return (FirmID_CalID != null && CanUpdate);
            }
        }

        /// <summary>
        /// FirmID_CalID must already be filled by a read of NeedsFusionUpdate. The update runs
        /// synchronously inside this call, and the method returns true whenever PerformUpdate does
        /// not throw.
        /// </summary>
        public async Task<bool> FusionUpdate()
        {
            var dc = Connector;
            dc.FirmwareIDTarget = FirmID_CalID[0];
            dc.CalibrationIDTarget = FirmID_CalID[1];
            PerformUpdate();

            return true;
        }


        #region private

        /// <summary>
        /// Builds a new snapshot on each read, so the panel shows the values as they are at that
        /// moment.
        /// </summary>
        ProteusSessionInfoViewModel UpdateDetails
        {
            get
            {
                return new ProteusSessionInfoViewModel
                {
                    SessionInfoMinimized = false,
                    CalVersion = this.CalibrationVersionString,
                    FwVersion = this.FirmwareVersionString,
                    CalDesc = this.CalibrationDescription,
                    SerialNumber = this.SerialNumber,
                    Sku = this.Sku
                };
            }
        }
        
        /// <summary>
        /// Downloads firmware and then calibration, sends each to the device, restores settings if
        /// the device asks, resets the device when needed and marks the update complete. If a
        /// download is cancelled, the later steps and the final report are skipped with no error. A
        /// ProteusCmdException for access denied in the S19 function becomes a message about demo
        /// mode or a vehicle connection; any other exception is rethrown.
        /// </summary>
        protected void PerformUpdate()
        {
            var dc = Connector;
            // Download progress from the transfer component is reported under the current
            // ProgressTitle.
            FileTransferDownload1.ProgressChanged += new ProgressChangedEventHandler(fileTransferDownload1_ProgressChanged);
            try
            {
                ProgressTitle = "Step 1 of 5: Downloading firmware from the Internet";
                PercentComplete = 0;
                ProgressCallback("Downloading firmware", 0, ProgressTitle);
                MemoryStream ms = new MemoryStream();
                if (Download(dc.FirmwareIDTargetPath, 0, ref ms))
                {
                    ProgressTitle = "Step 2 of 5: Downloading calibration from the Internet";
                    PercentComplete = 0;
                    ProgressCallback("Downloading Calibration", 0, ProgressTitle);
                    MemoryStream cal = new MemoryStream();
                    if (Download(dc.CalibrationIDTargetPath, 0, ref cal))
                    {
                        ProgressTitle = "Step 3 of 5: Preparing and transferring firmware";
                        PercentComplete = 0;
                        ProgressCallback("Preparing Firmware", 0, ProgressTitle);
                        // The same helper sends both streams and picks the firmware or the
                        // calibration values by its flag. The step 5 title is set by the overall
                        // progress handler once the calibration send starts reporting.
                        workerUploadFirmwareCalibration_DoWork(ref ms, true);
                        ProgressTitle = "Step 4 of 5: Clearing calibration";
                        PercentComplete = 0;
                        ProgressCallback("Clearing Calibration", 0, ProgressTitle);
                        workerUploadFirmwareCalibration_DoWork(ref cal, false);

                        dc.Log("Firmware and Calibration");

                        //After updating firmware and calibration, check if the device wants to have its
                        //settings restored.
                        if(dc.communicator.IsMakeStockWriterSet())
                        {
                            // Both results are only logged; neither failure stops the update.
                            if(dc.communicator.RestoreSettings())
                            {
                                dc.Log("Settings restored");
                            }
                            else
                            {
                                dc.Log("Tried to restore settings, but failed.  This is usually caused by blank settings.");
                            }

                            if(dc.communicator.SetProgrammingInterruptedFlag())
                            {
                                dc.Log("Set ProgrammingInterruptedFlag");
                            }
                            else
                            {
                                dc.Log("Tried to set the WriteStock flag, but failed.  This is usually caused by blank settings.");
                            }

                            //Do this whether or not the restore settings was successful.  This preserves the original
                            //error message and how it's handled.
                            dc.communicator.ClearMakeStockWriter();
                        }

                        // Tries a reset with a 60-second limit; a failure or an exception counts
                        // as false.
                        if (dc.communicator.IsResetNecessary)
                        {
                            bool reset_device_result = false;
                            string message = "Please wait while Ignition restarts the device and prepares it for use.  The device may display a blank screen while the upgrade process takes place.";
                            string subheader = "DO NOT DISCONNECT THE DEVICE UNTIL IGNITION PROMPTS YOU TO";
                            ProgressCallback(message, ProgressValues.HideProgress, subheader);

                            try
                            {
                                //Give the device 60 seconds to respond
                                reset_device_result = dc.communicator.ResetDevice(60000);
                            }
                            catch (Exception )
                            {
                                reset_device_result = false;
                            }

                            // Asks the user to unplug and reconnect at most twice. A round runs
                            // while the reset has failed or the device still needs an unplug
                            // reset. After a failed reset the reconnect wait has no limit, and
                            // after a successful one it gets 60 seconds.
                            for (int i = 0; i < 2; i++)
                            {
                                if (reset_device_result == false || dc.communicator.IsUnplugResetNecessary)
                                {
                                    message = "It may take several seconds for the screen of your device to come back on after it is reconnected.";
                                    subheader = "PLEASE DISCONNECT THE DEVICE, THEN RECONNECT TO FINISH THE UPDATE";
                                    ProgressCallback(message, ProgressValues.HideProgress, subheader);

                                    if (i > 0)
                                    {
                                        message += "\nIgnition cannot reset your device. (Attempt # "+i+")";
                                    }
                                    System.Media.SystemSounds.Beep.Play();
                                    
                                    try
                                    {
                                        reset_device_result = dc.communicator.WaitForDeviceReconnect(reset_device_result ? 60000 : (int?)null);

                                    }
                                    catch
                                    {
                                        reset_device_result = false;
                                    }
                                }
                            }
                        }
                        // Reached whatever the reset outcome, as long as both downloads succeeded.
                        dc.SetUpdateComplete();
                    }

                    ProgressCallback("Finalizing...", 100, null);

                    // Keeps the Finalizing message on screen for five seconds by blocking the
                    // calling thread.
                    System.Threading.Thread.Sleep(5000);
                    cal.Close();
                    ms.Close();

                    SubTitle = "";
                    LastTask = "";
                }
            }
            catch (ProteusCmdException pe)
            {
                if (pe.Category == ProteusCmdErrorCategory.FunctionS19 && pe.Error == ProteusCmdErrors.RestClientAccessDenied)
                {
                    throw new Exceptions.ShowErrorException(
                    "The device may be in demo mode and/or still connected to the vehicle.  If connected to the vehicle, please disconnect the device from the vehicle and the computer then reconnect the device to the computer and reopen Fusion.  If in demo mode, please disconnect and reconnect the device making sure to avoid pressing a button or touching the screen then reopen Fusion.", pe);
                }
                throw;
            }
        }

        /// <summary>
        /// Downloads into the given stream synchronously, with hash verification and Data as the
        /// local folder, and returns false only when the transfer was cancelled.
        /// </summary>
        private bool Download(string filename, long offset, ref MemoryStream ms)
        {
            FileTransferDownload1.AutoSetChunkSize = true;
            FileTransferDownload1.RemoteFileName = filename;
            FileTransferDownload1.LocalSaveFolder = "Data";
            FileTransferDownload1.IncludeHashVerification = true;
            FileTransferDownload1.RunWorkerSync(ref ms);
            return (FileTransferDownload1.CancellationPending) ? false : true;
        }

        /// <summary>
        /// On an encrypted S19 device the stream is sent as it is. Otherwise firmware and
        /// calibration are each sent as an encrypted binary with their own pair of fixed values,
        /// and a false result or any exception is logged and rethrown as an Exception whose message
        /// names firmware or calibration.
        /// </summary>
        private void workerUploadFirmwareCalibration_DoWork(ref MemoryStream ms, bool IsFirmware)
        {
            var dc = Connector;
            if (dc.communicator.IsFileFormatEncryptedS19 == true)
            {
                dc.communicator.SendEncryptedS19File(ref ms);
            }
            else
            {
                if (IsFirmware)
                {
                    try
                    {
                        if (!dc.communicator.SendEncryptedBinFile(ref ms, 0x6000, 0x46))
                        {
                            throw new Exception("Unable to update firmware");
                        }
                    }
                    catch (Exception ex)
                    {
                        dc.Log("Unable to update firmware - " + ex.Message);
                        throw new Exception("Unable to update firmware: " + ex.Message, ex);
                    }
                }
                else
                {
                    try
                    {
                        if (!dc.communicator.SendEncryptedBinFile(ref ms, 0x0, 0x43))
                        {
                            throw new Exception("Unable to update calibration");
                        }
                    }
                    catch (Exception ex)
                    {
                        dc.Log("Unable to update calibration - " + ex.Message);
                        throw new Exception("Unable to update calibration: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool: splits the path, returns to the root, enters the directory and
        /// deletes the file. It throws ShowErrorException if entering or deleting fails, and the
        /// awaiting caller receives that exception through the returned task.
        /// </summary>
        protected Task ProteusDeleteItem(string path)
        {
            return Task.Run(() =>
            {
                var directoryName = GetDevicePath(path)[0];
                var fileName = directoryName;
                if (!String.IsNullOrEmpty(GetDevicePath(path)[1]))
                {
                    fileName = GetDevicePath(path)[1];
                }

                var proteus = Connector.communicator as EdgeDeviceLibrary.Communicator.Proteus;

                if (proteus != null)
                {
                    proteus.ChangeDirectory(@"\");

                    UseOverallProgress = false;
                    ProgressTitle = "Deleting " + Path.GetFileName(fileName);

                    if (!proteus.ChangeDirectory(directoryName))
                    {
                        throw new Exceptions.ShowErrorException("Device Directory Error.\nPlease follow the instructions provided by technical support.\n" +
                            "Unable to change directories to " + directoryName + ".");
                    }

                    if (!proteus.DeleteFile(fileName))
                    {
                        throw new Exceptions.ShowErrorException("Device Directory Error.\nPlease follow the instructions provided by technical support.\n" +
                            "Unable to change directories to " + directoryName + ".");
                    }

                    ProgressTitle = "Delete complete for " + Path.GetFileNameWithoutExtension(fileName);
                }
            });
        }

        #endregion
        #region progress

        /// <summary>
        /// Any status other than Please wait... while step 4 is showing moves the title to step 5.
        /// The task text, with @@@ stripped, becomes SubTitle and gets " : " when not blank, so
        /// "Writing@@@" gives "Writing : ". The detail handler then runs with FromOverall set.
        /// Unlike in the detail handler, e.task must not be null here.
        /// </summary>
        void Main_OverallProgressReportEvent(object sender, EdgeDeviceLibrary.DeviceConnector.ProgressReportEventArgs e)
        {
            UseOverallProgress = true;

            if (e.status != "Please wait...")
            {
                if (ProgressTitle == "Step 4 of 5: Clearing calibration")
                {
                    ProgressTitle = "Step 5 of 5: Uploading calibration";
                    ProgressCallback("Uploading calibration", 0, ProgressTitle);
                }
            }

            PercentComplete = e.percentComplete;
            SubTitle = e.task.Replace("@@@", "");
            if (!String.IsNullOrWhiteSpace(SubTitle))
            {
                SubTitle += " : ";
            }
            FromOverall = true;
            Main_ProgressReportEvent(sender, e);
        }

        void Main_ProgressReportEvent(object sender, EdgeDeviceLibrary.DeviceConnector.ProgressReportEventArgs e)
        {
            var updatedTask = e.task != null ? e.task.Replace("@@@", "") : "";
            if (FromOverall)
            {
                updatedTask = LastTask;
            }
            else
            {
                LastTask = updatedTask;
            }

            if (String.IsNullOrWhiteSpace(updatedTask))
            {
                SubTitle = SubTitle.Replace(" : ", "");
            }
            else if (!String.IsNullOrWhiteSpace(SubTitle) && SubTitle.IndexOf(":") == -1)
            {
                SubTitle += " : ";
            }

            ProgressCallback("@@@" + SubTitle + updatedTask, e.percentComplete, ProgressTitle);

            FromOverall = false;
        }

        /// <summary>
        /// Transfer progress carries no message text, only the percentage and the current title.
        /// </summary>
        void fileTransferDownload1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            ProgressCallback("", e.ProgressPercentage, ProgressTitle);
        }

        #endregion

        /// <summary>
        /// Detaches the handlers attached in GetDeviceState. The connector is a shared instance, so
        /// otherwise its events would keep a reference to this broker and keep calling it.
        /// </summary>
        public void Dispose()
        {
            Connector.OverallProgressReportEvent -= OverallProgressHandler;
            Connector.ProgressReportEvent -= ProgressHandler;
        }

        /// <summary>
        /// Replaces Token with a new one from the handshake; later task service calls use the new
        /// token.
        /// </summary>
        public async Task RenewToken()
        {
            Token = await TokenFactory();
        }

        #endregion
    }
}
