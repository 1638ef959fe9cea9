/*
 * Identifies a product's SKU, renames the SD card of the chosen drive to the drive name mapped to
 * that SKU, then calls TrySaveGcfAndWipeDrive on it. The constructor gets a session token, reusing
 * the shared one unless it reads "UNSET", and loads the SKU maps from the task service. OnCreated
 * must run before GetDeviceState, because the prompts read their view handler from the callback
 * bag it stores. GetDeviceState tries the SKU found from firmware first and otherwise asks the
 * user for a drive and a device type. It never returns a string: a finished rename throws
 * ContinueUpdateException and a refusal throws CustomerCancellationException.
 */
using Common;
using Common.Interfaces;
using Common.Logging;
using Ignition.Core.Exceptions;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using Newtonsoft.Json;
using PrivoVik;
using PrivoVik.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using IPlatformBroker = Ignition.Core.IPlatformBroker;
using System.Text.RegularExpressions;
using Ignition.Core.Interfaces;
using NonWindowsCommon;

namespace Ignition.Core.Communication.Generic
{
    public class GenericBroker : BrokerBase, IDeviceBroker
    {
        public string QueryResult;

        private List<Dictionary<string,string>> SkuMapArray;

        public Dictionary<string,string> SkuNameMap;

        public Dictionary<string,string> FirmwareSkuMap;

        public Dictionary<string,string> SkuToDriveNameMap;

        public int FilesDeleted;

        public List<string> FilesNotFound;

        private ISessionToken SessionToken;

        private IgnitionMainViewModel RootViewModel;

        private TaskDataServiceConsumer TaskServices;

        /// <summary>
        /// Cleared after GetDeviceState has renamed the card; Eject reads it to skip ejecting that
        /// card.
        /// </summary>
        public bool SafeToEject = true;

        protected IEndpointConfig EndpointManager
        {
            get;
            set;
        }

        public IEnumerable<VolumeDetails> PotentialDrives
        {
            get;
            private set;
        }

        protected IApplicationSettingsReader SettingsReader { get; set; }
        protected IUpdate UpdateI { get; set; }
        protected ILog Logger { get; set; }

        public GenericBroker(IEnumerable<VolumeDetails> drives, TaskDataServiceConsumer taskServices, IHandshaking handershake, IgnitionMainViewModel rootViewModel, IApplicationSettingsReader settingsReader, IUpdate update, ILog logger, IPlatformBroker platformer, ISessionToken sessionToken)
        {
            Platformer = platformer;

            // The factory wraps the synchronous NewToken call in an already completed task.
            TokenFactory = () => Task.FromResult(handershake.NewToken("F5"));
            // Blocks on the factory only when the shared token is still "UNSET"; writing the
            // result back lets later brokers given the same session token reuse it.
            Token = sessionToken.Token.Equals("UNSET") ? TokenFactory().Result : sessionToken.Token;
            sessionToken.Token = Token;

            SessionToken = sessionToken;

            RootViewModel = rootViewModel;

            Drive = null;

            TaskServices = taskServices;

            // Blocks until the query ends; the reply must be a JSON list of string dictionaries,
            // and one with fewer than four entries makes the indexing below throw
            // ArgumentOutOfRangeException.
            QueryResult = TaskServices.Query(Token, "{'PritatiaSkuInformation':'true'}").Result;
            SkuMapArray = JsonConvert.DeserializeObject<List<Dictionary<string,string>>>(QueryResult);
            // Entries 0, 2 and 3 serve as the firmware, display-name and drive-name maps.
            FirmwareSkuMap = SkuMapArray[0];
            SkuNameMap = SkuMapArray[2];
            SkuToDriveNameMap = SkuMapArray[3];

            EndpointManager = new NonWindowsCommon.EndpointConfigManager();
            // Platformer is assigned first in the constructor so the endpoint manager receives it
            // here.
            EndpointManager.SetPlatformer(Platformer);

            // A no-op handler, so progress reported by the task service is dropped.
            TaskServices.ProgressCallback = (x, y) => { };

            SettingsReader = settingsReader;
            UpdateI = update;
            Logger = logger;


            FilesDeleted = 0;
            FilesNotFound = new List<string>();
            PotentialDrives = drives;
        }
        
        /// <summary>
        /// These three read the bag stored by OnCreated; before that call Callbacks is null and
        /// reading them throws NullReferenceException.
        /// </summary>
        public ProgressDelegate ProgressCallback
        {
            get
            {
                return Callbacks.Progress;
            }
        }

        public ViewHandlerDelegate SetSessionInfo
        {
            get
            {
                return Callbacks.SetSessionInfo;
            }
        }
        public GenericViewHandlerDelegate SetViewHandler
        {
            get
            {
                return Callbacks.SetView;
            }
        }

        public string SerialNumber { get; }

        public VolumeDetails Drive { get; set; }

        public string Sku { get; }
        public string Family { get; set; }



        public string Token { get; set; }


        CallbackBag Callbacks;

        public void OnCreated(CallbackBag callbacks)
        {
            Callbacks = callbacks;
        }

        public async Task<string> GetDeviceState()
        {
            Tuple<string, string> skuFromFirmware = FindSkuFromFirmware(PotentialDrives, null, FirmwareSkuMap);
            String skuNameFromFirmware = null;

            if(skuFromFirmware != null)
            {
                skuNameFromFirmware = skuFromFirmware.Item1;  // The SKU
                // Lists every drive through the ".*" pattern and keeps the one whose Name equals
                // the tuple's second item; Drive stays null when none matches.
                Drive = Platformer.FindDeviceDrives(new Regex(@".*")).FirstOrDefault(d => d.Name == skuFromFirmware.Item2);  // The mapping the SKU resolved to
            }

            String renameToSku = null;

            PromptUser prompter = new PromptUser(SetViewHandler);

            // The prompt path runs both when no SKU came back and when the SKU has no entry in
            // SkuToDriveNameMap.
            if(skuNameFromFirmware == null || !SkuToDriveNameMap.ContainsKey(skuNameFromFirmware)) // We didn't resolve a firmware SKU
            {

                // Build an array of drive descriptions to show the user to select the drive they want to use
                List<string> devicesAvailable = new List<string>();
                foreach (VolumeDetails d in PotentialDrives)
                {
                    devicesAvailable.Add(d.Name);
                }
                string[] driveDescriptions = devicesAvailable.ToArray();

                string selectedDevice = await prompter.ChooseDrive(driveDescriptions);
                // The name picked from PotentialDrives is looked up again among all drives to get
                // the current VolumeDetails.
                Drive = Platformer.FindDeviceDrives(new Regex(@".*")).Where(d => d.Name == selectedDevice).FirstOrDefault();

                // Now prompt the for the device type
                string[] deviceList = SkuNameMap.Keys.ToArray();

                // The offered types are SkuNameMap keys, yet the lookup in RenameDrive's call
                // below uses SkuToDriveNameMap, so a key missing there throws
                // KeyNotFoundException.
                string deviceSelected = await prompter.ShowRenameDrive(Drive.Name, deviceList);

                // The prompter's "ERROR" result is treated as the user backing out.
                if(deviceSelected == "ERROR")
                {
                    throw new CustomerCancellationException("User cancelled update", null);
                }

                renameToSku = deviceSelected;

                RenameDrive(Drive, SkuToDriveNameMap[deviceSelected]);
            }
            else
            {
                Object[] messageArgs = { "It appears that your product is a ", skuNameFromFirmware, ". The SD card in the ", Drive.Name, " drive will be renamed in order to get updates.\n\nThis will cause ALL other files on the SD card to be deleted. Do you want to continue?" };
                
                string displayQuestion = String.Concat(messageArgs);
                string displayTitle = "Rename SD Card";
                   
                // Answering No stops everything before any rename happens.
                if (!await prompter.PromptUserYesNo(displayQuestion, "YesContinueNoExit", displayTitle))
                {
                    throw new CustomerCancellationException("User cancelled update.", null);
                }

                renameToSku = skuNameFromFirmware;
                

                RenameDrive(Drive, SkuToDriveNameMap[renameToSku]);
            }

            TrySaveGcfAndWipeDrive(Drive, renameToSku);   
            // Cleared only after rename and wipe have returned, so an exception thrown by either
            // leaves ejection enabled.
            SafeToEject = false;
            throw new ContinueUpdateException("SD Card Successfully Renamed.");
        }

        public async Task<bool> StartUpdate(Installation installationObject)
        {
            throw new NotImplementedException();
        }

        public async Task UploadFile(string deviceFileId, string networkUrl, UpdateItem item, string userGuid)
        {
            throw new NotImplementedException();
        }

        public async Task InstallFile(string networkUri, string deviceFileId, UpdateItem item)
        {
            return;
        }

        public async Task InstallFirmware(string networkUri, UpdateItem item)
        {
            return;
        }

        public Task ExtendedStep(UpdateItem updateItem, string userGuid)
        {
            throw new NotImplementedException();
        }

        public Task FinishUpdate()
        {
            throw new NotImplementedException();
        }

        public Task Cleanup()
        {
            return Task.FromResult(0);
        }


        public Task RenewToken()
        {
            throw new NotImplementedException();
        }

        public Task Resume()
        {
            throw new NotImplementedException();
        }


        bool _gotToCleanup = false;

        /// <summary>
        /// Eject's task is not awaited, so Dispose returns before the delayed ejection runs.
        /// </summary>
        public void Dispose()
        {
            Eject();
        }

        public Task Eject()
        {
            // SafeToEject is read when Eject is called, not after the delay, so clearing it later
            // does not stop an eject already scheduled.
            bool SkipEject = false;
            
            if(!SafeToEject)
            {
                SkipEject = true;
            }

            // After a 1.5 second delay the card is ejected, but only outside production mode;
            // AggregateException and Win32Exception are swallowed, while any other exception
            // faults the returned task.
            return Task.Delay(1500).ContinueWith(_ =>
            {
                try
                {
                    if (!IgnitionSettings.IsProductionMode && !SkipEject)
                    {
                        Platformer.EjectRemovableMedia(Drive.Name);
                    }
                }
                catch (AggregateException) { }
                catch (System.ComponentModel.Win32Exception) { }
            });
        }

        public bool GotToCleanup { get => _gotToCleanup; set => _gotToCleanup = value; }
        /// <summary>
        /// Mirrors GotToCleanup, which stays false until a caller sets it.
        /// </summary>
        public bool NeedExceptionCleanup { get => GotToCleanup; }
        public bool IsExpectedToReconnect
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        public IPlatformBroker Platformer { get; }
        public Func<Task<string>> TokenFactory { get; }
    }
}
