/*
 * Runs one update session against a device mounted as a removable volume, using the device's
 * eeprom JSON files and the update service. Device state is read from eeprom.json, with
 * eeprom_generic.json merged over it, and kept in a cache; identity properties such as serial, SKU
 * and VIN are derived from that cache on first use and kept until ClearDeviceStateCache resets
 * them. GetDeviceState sends that state and the checksums to the service, StartUpdate stores and
 * may reorder the installation, and UploadFile, InstallFile, InstallFirmware and ExtendedStep each
 * advance a shared step counter that drives progress text. Waits for a device reboot create
 * ResumeSignal, and Resume later completes it from update.err or update.aok. OnCreated must supply
 * the callbacks before any progress, view or session-info call.
 */
#pragma warning disable CS0168

#region Using

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common;
using Common.Interfaces;
using NonWindowsCommon;
using Ignition.Core.Exceptions;
using Ignition.Core.Extensions;
using Ignition.Core.Interfaces;
using Ignition.Core.Models;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Models;


#endregion

namespace Ignition.Core.Communication.F5
{
   /// <summary>
   /// The IDisposable side only ejects the volume; there are no unmanaged resources released here.
   /// </summary>
   public class F5Broker : IDeviceBroker, IDisposable
   {
      #region Private Fields

      /// <summary>
      /// Backing fields for the lazily derived properties below, where null means not read yet;
      /// ClearDeviceStateCache sets them back to null so the next access re-reads the eeprom.
      /// </summary>
      private string _Firmware;
      private string _Sku;
      private string _VinLock;
      private string _TuneLevel;
      private string _OemConnected;
      private string _VinConnected;

      /// <summary>
      /// Placeholder values that mean no vehicle is locked; a Locked_Vehicle value equal to one of
      /// these after lowercasing makes the property fall back to Last_Connected_Vehicle.
      /// </summary>
      private static readonly string[] EmptyWords = new[] { "none", "empty", "unknown", "blank" };

      #endregion

      /// <summary>
      /// Created in the constructor and given the platform broker; UpdateDetails uses it to read
      /// the endpoint name from the registry.
      /// </summary>
      protected IEndpointConfig EndpointManager { get; set; }

      #region Public Properties

      public string SerialNumber
      {
         get
         {
            if ( _SerialNumber == null )
            {
               string serialNumber = null;

               try
               {
                  serialNumber = GetEepromValue( "Serial_Number" );

                  // A missing Serial_Number throws outside production mode but becomes "0" in
                  // production mode, where the eeprom may not be filled in yet.
                  if ( serialNumber == null )
                  {
                    if (!IgnitionSettings.IsProductionMode)
                    {
                      throw new Exception("Device serial number cannot be determined.");
                    }
                    else
                    {
                        serialNumber = "0";
                    }
                  }
               }
               catch ( Exception e )
               {
                  // The exception thrown just above is also caught here, so outside production
                  // mode the caller gets a wrapper whose inner exception carries the same message.
                  throw new Exception( "Device serial number cannot be determined.", e );
               }

               _SerialNumber = serialNumber;
            }
            
            // Runs on every get, including cached ones, so the session token always carries the
            // serial that is currently cached.
            SessionToken.SerialNumber = _SerialNumber;

            return _SerialNumber;
         }
      }

      public string Firmware
      {
         get
         {
            if ( _Firmware == null )
            {
              string firmwareVersion = GetEepromValue("Firmware");

              // In production mode a missing value becomes an empty string, which is not null and
              // is therefore cached, so the eeprom is not read again for it until the cache is
              // cleared.
              if (firmwareVersion == null)
              {
                if (!IgnitionSettings.IsProductionMode)
                {
                  throw new Exception("Device firmware cannot be determined.");
                }
                else
                {
                    firmwareVersion = "";
                }
              }

              _Firmware = firmwareVersion;
            }

            return _Firmware;
         }
      }

      public string Sku
      {
         get
         {
            if ( _Sku == null )
            {
               string sku = null;

               try
               {
                 // In production mode the SKU comes from the SKU chosen for production rather than
                 // from the device, so a blank device still reports the SKU being built.
                 if ( IgnitionSettings.IsProductionMode )
                 {
                   sku = RootViewModel.SkuToProduce.DisplayName;
                 }
                 else
                 {
                   sku = GetEepromValue( "SKU_Number" );
                 }

               }
               catch ( Exception e )
               {
                  throw new Exception( "Device SKU cannot be determined.", e );
               }

               // Unlike serial and firmware, a missing SKU throws in both modes.
               if ( sku == null )
               {
                  throw new Exception( "Device SKU cannot be determined." );
               }

               _Sku = sku;
            }

            return _Sku;
         }
      }

      public string VinLock
      {
         get
         {
            if ( _VinLock != null )
            {
               return _VinLock;
            }

            string vinLock = null;
            vinLock = GetEepromValue( "Prog_Status" );

            // An empty string marks the value as read-but-absent, so later gets return it from the
            // cache.
            if ( vinLock == null )
            {
               vinLock = "";
            }

            _VinLock = vinLock;

            return _VinLock;
         }
      }

      public string TuneLevel
      {
         get
         {
            if ( _TuneLevel != null )
            {
               return _TuneLevel;
            }
            string tuneLevel = null;
            // Each entry's Value is used as an eeprom key, and only the entries whose key is
            // present are kept.
            var tuningLevels =
               EepromStates.TuningLevelName.Where( oemKeyPair => GetEepromValue( oemKeyPair.Value ) != null );

            // Every present key overwrites tuneLevel, so the last present key in TuningLevelName
            // order wins; each kept key is looked up twice, once in the filter and once here.
            foreach ( KeyValuePair<string, string> oem in tuningLevels )
            {
               tuneLevel = GetEepromValue( oem.Value );
            }

            if ( tuneLevel == null )
            {
               tuneLevel = "";
            }

            _TuneLevel = tuneLevel;

            return _TuneLevel;
         }
      }

      public string OemConnected
      {
         get
         {
            if ( _OemConnected != null )
            {
               return _OemConnected;
            }

            string oem = null;
            oem = GetEepromValue( "Locked_Vehicle", "OEM" );
            // Example: Locked_Vehicle.OEM of "None" lowercases to "none", so
            // Last_Connected_Vehicle.OEM is used; if that is missing, "None" is kept by the
            // null-coalescing fallback.
            if ( oem != null && EmptyWords.Contains( oem.ToLower() ) )
            {
               oem = GetEepromValue( "Last_Connected_Vehicle", "OEM" ) ?? oem;
            }

            if ( oem == null )
            {
               oem = "";
            }

            _OemConnected = oem;

            return _OemConnected;
         }
      }

      public string VinConnected
      {
         get
         {
            if ( _VinConnected != null )
            {
               return _VinConnected;
            }

            string vin = null;
            vin = GetEepromValue( "Locked_Vehicle", "VIN" );
            // The VIN check also trims, so a value such as " none " counts as a placeholder here,
            // while the OEM check above does not trim.
            if ( vin != null && EmptyWords.Contains( vin.ToLower().Trim() ) )
            {
               vin = GetEepromValue( "Last_Connected_Vehicle", "VIN" ) ?? vin;
            }

            if ( vin == null )
            {
               vin = "";
            }
            _VinConnected = vin;

            return _VinConnected;
         }
      }

      /// <summary>
      /// Obtained from the handshake in the constructor and replaced by RenewToken; every service
      /// download and upload passes it.
      /// </summary>
      public string Token { get; private set; }

      /// <summary>
      /// These three forward to the bag given to OnCreated and are null before that call.
      /// </summary>
      public ProgressDelegate ProgressCallback
      {
         get { return Callbacks.Progress; }
      }

      public GenericViewHandlerDelegate SetViewHandler
      {
         get { return Callbacks.SetView; }
      }

      public ViewHandlerDelegate SetSessionInfo
      {
         get { return Callbacks.SetSessionInfo; }
      }

      /// <summary>
      /// Set by Cleanup; NeedExceptionCleanup reports the same flag.
      /// </summary>
      public bool GotToCleanup
      {
         get { return _gotToCleanup; }
         set { _gotToCleanup = value; }
      }

      public bool NeedExceptionCleanup
      {
         get { return GotToCleanup; }
      }

      /// <summary>
      /// True while a reboot wait is in progress; Resume sets it back to false.
      /// </summary>
      public bool IsExpectedToReconnect { get; private set; }

      #endregion

      protected IApplicationSettingsReader SettingsReader { get; set; }

      protected IUpdate UpdateI { get; set; }

      protected ILog Logger { get; set; }

      #region Private Properties

      /// <summary>
      /// Drive.Name is the root prefix for every device path built in this class.
      /// </summary>
      public VolumeDetails Drive { get; set; }

      /// <summary>
      /// Built once in the constructor from Drive.Name.
      /// </summary>
      private string EepromPath { get; set; }
      private string GenericEepromPath { get; set; }

      private string ChecksumsPath { get; set; }

      private IPlatformBroker Platformer { get; set; }

      /// <summary>
      /// Builds a fresh view model on each access from the cached eeprom values and the current
      /// installation, so callers push it with SetSessionInfo whenever the state changes.
      /// </summary>
      private F5SessionInfoViewModel UpdateDetails
      {
         get
         {
            var deviceInfoData = new Dictionary<string, string>();

            // Each key is looked up as "<key>_Version", for example "APP_Version"; a missing key
            // stores null.
            var deviceInfoKeys = new[] { "IAP", "APP", "VID", "DB" };
            foreach ( var infoKey in deviceInfoKeys )
            {
               deviceInfoData[infoKey] = GetEepromValue( infoKey + "_Version" );
            }

            string firmware = GetEepromValue( "Firmware" );
            // When the firmware name does not mention iap or vehicleid, it is folded into APP; for
            // example "Main_Firmware" loses "firmware", becomes "Main ", trims to "Main", and with
            // APP "1.2" gives "Main r1.2".
            if ( !string.IsNullOrWhiteSpace( firmware ) && !Regex.IsMatch( firmware, "iap|vehicleid", RegexOptions.IgnoreCase ) )
            {
               firmware = Regex.Replace( firmware, "firmware", String.Empty, RegexOptions.IgnoreCase );
               firmware = firmware.Replace( "_", " " ).Trim();
               deviceInfoData["APP"] = firmware + " r" + deviceInfoData["APP"];
            }

            // Each entry becomes "KEY:value " with "None" shown as "--", for example "VID:-- ".
            var deviceInfo = deviceInfoData.Aggregate( "", ( str, kv ) => str + kv.Key + ":" + ( kv.Value == "None" ? "--" : kv.Value ) + " " );

            var packageName = "";
            var packageDesc = "";

            if ( CurrentInstallation != null )
            {
               // The count uses a plain text match, so it only finds items whose metadata contains
               // "UpdateType":"File" exactly as written, with no spaces.
               var filesToCopy = CurrentInstallation.Items
                                                    .Where( i => i.Metadata.Contains( "\"UpdateType\":\"File\"" ) )
                                                    .ToList()
                                                    .Count;

               packageName = $"{CurrentInstallation.Package} ({filesToCopy} files)";
               packageDesc = $"{filesToCopy} files, {CurrentInstallation.Items.Count} total update tasks)";
            }

           // When the endpoint name exists and is not "Staging", the package name is cut to
           // "Package" plus the text from the first " r"; for example "Tune r12 (3 files)" becomes
           // "Package r12 (3 files)".
           var endpoint = EndpointManager.GetRegistryItemFromKey(@"Software\Ignition\Registration\EndpointConfig");
           if (endpoint != "Staging")
           {
             // A name without " r" is left unchanged, and so is any name when the registry value
             // is missing.
             if (packageName != null && packageName != "" && endpoint != null)
             {
                int substringIndex = packageName.IndexOf(" r");
                if (substringIndex >= 0)
                {
                  packageName = packageName.Substring(substringIndex, packageName.Length - substringIndex);
                  packageName = packageName.Insert(0, "Package");
                }
             }
           }


            // Until StartUpdate has stored an installation, both package fields show "Waiting...".
            return new F5SessionInfoViewModel()
            {
               SessionInfoMinimized = false,
               Details = deviceInfo,
               PackageName = CurrentInstallation == null ? "Waiting..." : packageName,
               PackageDescription = CurrentInstallation == null ? "Waiting..." : packageDesc,
               SerialNumber = SerialNumber,
               Sku = Sku,
               TuneLevel = TuneLevel,
               VinConnected = VinConnected,
               VinLock = VinLock,
               OemConnected = OemConnected,
            };
         }
      }

      // Tracks which "step" the plugin is currently on
      // Used for status reporting in UpdateDetails
      private int _StepIndex;

      /// <summary>
      /// The setter reads CurrentInstallation, so it may only be used after StartUpdate; values
      /// above the item count are ignored, so with 5 items and StepIndex at 5 an increment leaves
      /// it at 5.
      /// </summary>
      private int StepIndex
      {
         get
         {
            return _StepIndex;
         }
         set
         {
            if ( value <= CurrentInstallation.Items.Count )
            {
               _StepIndex = value;
            }
         }
      }

      // This is used to cause Resume to finish if it's waiting
      private TaskCompletionSource<Exception> ResumeSignal { get; set; }

      #endregion

      #region Private Fields

      /// <summary>
      /// Counters and the not-found list below are only ever added to in this class and are
      /// reported by FinishUpdate.
      /// </summary>
      private string _SerialNumber;
      private bool IsCleanedUp;
      /// <summary>
      /// Only set in production mode, by StartUpdate; InstallFile throws if it is still empty
      /// there.
      /// </summary>
      private string CacheFolderPath;
      private int FilesCopied;
      protected int FilesDeleted;
      private int FilesUploaded;
      private int FoldersCreated;
      /// <summary>
      /// Holds the device ids of files whose read returned null during UploadFile.
      /// </summary>
      private List<string> FilesNotFound;
      private bool _gotToCleanup;
      private CallbackBag Callbacks;
      private IDictionary<string, JToken> _DeviceStateCache;

      /// <summary>
      /// Starts as a factory that returns no task; the constructor replaces it before its first
      /// use.
      /// </summary>
      private Func<Task<string>> TokenFactory = () => null;

      /// <summary>
      /// The first read blocks on GetCombinedEeprom, which reads the files synchronously; setting
      /// the field to null makes the next read load them again.
      /// </summary>
      private IDictionary<string, JToken> DeviceStateCache
      {
         get { return _DeviceStateCache != null ? _DeviceStateCache : ( _DeviceStateCache = GetCombinedEeprom().Result ); }
         set { _DeviceStateCache = value; }
      }

      private IgnitionMainViewModel RootViewModel;

      private TaskDataServiceConsumer TaskServices;
      private Installation CurrentInstallation;

      private ISessionToken SessionToken;

      #endregion

      /// <summary>
      /// Order matters here: TokenFactory is assigned before Token is fetched from it, and the
      /// fetch blocks until the handshake returns.
      /// </summary>
      public F5Broker( VolumeDetails drive, TaskDataServiceConsumer taskServices, IHandshaking handershake,
                      IgnitionMainViewModel rootViewModel, IApplicationSettingsReader settingsReader, IUpdate update, ILog logger, IPlatformBroker platformer, ISessionToken sessionToken )
      {
         Platformer = platformer;
         TokenFactory = () => Task.FromResult( handershake.NewToken( "F5" ) );
         RootViewModel = rootViewModel;
         Drive = drive;
         TaskServices = taskServices;
         Token = TokenFactory().Result;
         SessionToken = sessionToken;
         sessionToken.Token = Token;
         SettingsReader = settingsReader;
         UpdateI = update;
         Logger = logger;

         // The eeprom and checksum files sit at fixed locations under the volume root.
         EepromPath = Drive.Name + @"/DeviceInfo/Eeprom/eeprom.json";
         GenericEepromPath = Drive.Name + @"/DeviceInfo/Eeprom/eeprom_generic.json";
         ChecksumsPath = Drive.Name + @"/DeviceInfo/checksums.json";
         FilesNotFound = new List<string>();

         EndpointManager = new EndpointConfigManager();
         EndpointManager.SetPlatformer( Platformer );

         // Replaces the task service's progress callback with one that does nothing, so only this
         // broker's own progress messages reach the user.
         TaskServices.ProgressCallback = ( _, __ ) => { };
         FilesDeleted = 0;
      }

      /// <summary>
      /// Must run before any method that shows a view, reports progress or pushes session info.
      /// </summary>
      public void OnCreated( CallbackBag callbacks )
      {
         Callbacks = callbacks;
      }

      /// <summary>
      /// Clears the cache first so the state sent to the service comes from the files as they are
      /// now.
      /// </summary>
      public async Task<string> GetDeviceState()
      {
         ClearDeviceStateCache();
         // Production mode skips validation entirely; otherwise the loop repeats until
         // EnsureValidEeprom succeeds, and each failed round blocks in another reboot wait.
         bool valid = IgnitionSettings.IsProductionMode;
         while ( !valid )
         {
            if ( EnsureValidEeprom() )
            {
               valid = true;
              // A device whose eeprom says BuildInProduction "true" is treated as still carrying
              // production data outside production mode, so its eeprom.json is deleted and a
              // reboot is requested; valid stays true, so the loop still ends after this.
              if (!IgnitionSettings.IsProductionMode && DeviceStateCache.ContainsKey("BuildInProduction"))
              {
                if (DeviceStateCache["BuildInProduction"].Value<string>() == "true")
                {
                  File.Delete(EepromPath);
                  RequestReboot();
                }
              }
            }
            else
            {
               RequestReboot();
            }
         }

         // The rest runs on a thread-pool task, and the checksum read inside it blocks that task
         // until it finishes.
         return await Task.Factory.StartNew( () =>
         {
            var serviceData = new Dictionary<string, object>();
            IDictionary<string, JToken> eepromDeviceState = new Dictionary<string, JToken>();
            // Production mode sends an empty device state and tags "0" plus the tag of the SKU
            // being built, instead of the eeprom contents.
            if ( IgnitionSettings.IsProductionMode )
            {
               serviceData.Add( "Tags", new[] { "0", RootViewModel.SkuToProduce.Tag } );
               serviceData.Add( "ProductionMode", "true" );
            }
            else
            {
               // This is the cache dictionary itself, not a copy, so adding "Checksums" below also
               // puts that key into the cached device state.
               eepromDeviceState = DeviceStateCache;
            }

            serviceData.Add( "Sku", Sku );
            serviceData.Add( "SerialNumber", SerialNumber );
            // A missing or whitespace-only checksums file leaves the state without a Checksums
            // entry.
            var checksums = F5Component.ReadTextFile( ChecksumsPath ).Result;
            if ( !string.IsNullOrWhiteSpace( checksums ) )
            {
               try
               {
                  // Any parse failure is logged with the raw file text and then thrown as
                  // ChecksumsReadError, which faults the task that GetDeviceState returns.
                  var parsedChecksums = JsonConvert.DeserializeObject( checksums ) as JToken;
                  if ( eepromDeviceState.ContainsKey( "Checksums" ) )
                     eepromDeviceState["Checksums"] = parsedChecksums;
                  else
                     eepromDeviceState.Add( "Checksums", parsedChecksums );
               }
               catch ( Exception ex )
               {
                  // Oh boy, a parse exception - customer freaking out about it!!
                  var logDetails = new[] { "Exception: " + ex, "checksums.json: " + checksums };

                  UpdateI.Log(JsonConvert.SerializeObject(new
                    SimpleMessageClass(SerialNumber, "This device checksums file failed parsing. Customer may see no activity on plugging in device.", logDetails, "failure")));

                  throw new ChecksumsReadError( checksums, "Read checksums failed", ex );
               }
            }

            serviceData.Add( "DeviceState", eepromDeviceState );

            // Pushes the refreshed session info before handing back the JSON.
            SetSessionInfo( UpdateDetails );
            return JsonConvert.SerializeObject( serviceData );
         } );
      }

      /// <summary>
      /// Stores the installation for the step methods and may reorder its items so that a
      /// confirmation prompt runs before the optional items; it always returns true.
      /// </summary>
      public async Task<bool> StartUpdate( Installation installationObject )
      {
         CurrentInstallation = installationObject;
         // Resets the step counter; 0 never exceeds the item count, so the guarded setter always
         // accepts it.
         StepIndex = 0;

         // Make a cache folder for the update data
         if ( IgnitionSettings.IsProductionMode )
         {
            // The production cache folder is CommonApplicationData/Ignition/<package>, which lets
            // InstallFile reuse files already downloaded for the same package.
            CacheFolderPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "Ignition", installationObject.Package );
            Directory.CreateDirectory( CacheFolderPath );
         }

         SetSessionInfo( UpdateDetails );

         // The installation metadata must be a JSON object; UpToDate and Register default to false
         // when absent.
         IDictionary<string, JToken> installationMetadata = JsonConvert.DeserializeObject( installationObject.Metadata ) as IDictionary<string, JToken>;
         JToken upToDate;
         bool isUpToDate = ( installationMetadata.TryGetValue( "UpToDate", out upToDate ) && ( bool ) upToDate );
         bool doesRegister = ( installationMetadata.ContainsKey( "Register" ) && ( bool ) installationMetadata["Register"] );
         // The prompt is only added for real updates outside production mode.
         if ( !isUpToDate && !IgnitionSettings.IsProductionMode && !doesRegister ) // exclude registration updates, or we'll do this twice per PC
         {
            // An item is critical only when its IsCritical value parses as true; a missing or
            // unparsable value counts as not critical.
            var criticalItems = installationObject.Items.Where( ii =>
               {
                  var itemMetadata = JsonConvert.DeserializeObject<Dictionary<string, string>>( ii.Metadata );
                  bool isItemCritical = false;
                  return itemMetadata.ContainsKey( "IsCritical" ) && bool.TryParse( itemMetadata["IsCritical"], out isItemCritical ) && isItemCritical;
               } );

            // The other items keep their original relative order.
            var normalItems = installationObject.Items.Except( criticalItems );
            if ( normalItems.Any() )
            {
               NamedUpdateItem[] promptUpdateItem = new NamedUpdateItem[0];
               string promptType;
               // No prompt is added when the first normal item is itself an OkExit prompt; a
               // missing PromptType still gets one.
               if ( !JsonConvert.DeserializeObject<Dictionary<string, string>>( normalItems.First().Metadata ).TryGetValue( "PromptType", out promptType ) || promptType != "OkExit" )
               {
                  promptUpdateItem = new[] { new NamedUpdateItem() { Identifier = "", Metadata = JsonConvert.SerializeObject( new
                  {
                    UpdateType = "Prompt",
                    Message = "Updates are available for your device. Do you want to install them now?",
                    PromptType = "YesContinueNoExit",
                    Title = "Update Now?",
                    UserData = UpdateSession.DO_ONE_TIME
                  } ) } };
               }

               // For example, items [A critical, B, C] become [A, prompt, B, C]; ToList evaluates
               // the lazy queries before Items is replaced.
               installationObject.Items = criticalItems.Concat( promptUpdateItem ).Concat( normalItems ).ToList();
            }
         }

         return true;
      }

      /// <summary>
      /// Reads one file or folder from the device and uploads it under the item's identifier, with
      /// progress based on the step counter.
      /// </summary>
      public async Task UploadFile( string deviceFileId, string networkUrl, UpdateItem item, string userGuid )
      {
         StepIndex++;

         // Get the metadata
         NamedUpdateItem nItem = item as NamedUpdateItem;
         var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>( nItem.Metadata );
         string archiveFilePath = null;

         if ( metadata.ContainsKey( "ArchiveFilePath" ) )
         {
            archiveFilePath = metadata["ArchiveFilePath"];
         }

         // "What" must be present and non-empty, since its first character is upper-cased for the
         // progress text.
         var what = metadata["What"];
         what = Char.ToUpper( what[0] ) + what.Substring( 1 );

         string message = string.Format( "@@@{0} {1} ({2}/{3})",
            DeviceActions.Read.ToGerund(), what, StepIndex, CurrentInstallation.Items.Count );

         // Example: step 3 of 8 gives 100 × 0.375 = 37.5, truncated to 37.
         int percentDone = ( int ) ( 100 * ( ( float ) StepIndex / ( float ) CurrentInstallation.Items.Count ) );
         ProgressCallback( message, percentDone );

         byte[] file;
         // The mere presence of ArchiveFilePath switches to reading the whole folder named by the
         // device id; its value is not used for the read.
         if ( archiveFilePath != null )
         {
            file = await F5Component.ReadFolder( Drive.Name, deviceFileId );
         }
         else
         {
            file = await F5Component.ReadBinaryFile( ResolveWithinFolder( Drive.Name, deviceFileId ) );
         }

         // The upload is attempted even when the read returned null; a null read is then recorded
         // as not found rather than counted as uploaded.
         await TaskServices.UploadFile( Token, file, nItem.Identifier, what, userGuid, SerialNumber );

         if ( file == null )
         {
            FilesNotFound.Add( deviceFileId );
         }
         else
         {
            FilesUploaded++;
         }
      }

      /// <summary>
      /// Downloads one file and writes it to the device, honouring CopyAs to rename it and CopyTo
      /// to write a second copy.
      /// </summary>
      public async Task InstallFile( string networkUri, string deviceFileId, UpdateItem item )
      {
         StepIndex++;
         string type = "Files";
         var nItem = item as NamedUpdateItem;
         var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(nItem.Metadata);

        string message = string.Format( "@@@{0} and {1} {2} ({3}/{4})",
            DeviceActions.Download.ToGerund(), DeviceActions.Install.ToGerund(), type, StepIndex, CurrentInstallation.Items.Count );

         int percentDone = ( int ) ( 100 * ( ( float ) StepIndex / ( float ) CurrentInstallation.Items.Count ) );
         ProgressCallback( message, percentDone );

         DataResult result = null;

         deviceFileId = Platformer.NaturalizePath( deviceFileId );
         // A leading separator is removed so that Path.Combine below treats the id as relative to
         // the drive rather than as a rooted path.
         if ( deviceFileId.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) 
              || deviceFileId.StartsWith( System.IO.Path.AltDirectorySeparatorChar.ToString() ) )
         {
            deviceFileId = deviceFileId.Substring( 1 );
         }

         if ( IgnitionSettings.IsProductionMode )
         {
            if ( string.IsNullOrWhiteSpace( CacheFolderPath ) )
            {
               throw new ArgumentNullException( "Production Mode Cache Folder Path is Not Set" );
            }

            string filePath = ResolveWithinFolder( CacheFolderPath, deviceFileId );
            // A file already cached for this package is reused, except checksums.json, which is
            // always downloaded again.
            if ( File.Exists( filePath ) && !filePath.Contains("checksums.json"))
            {
               // Save a network call
               result = new DataResult();
               result.File = File.ReadAllBytes( filePath );
            }
            else
            {
               // The download is written to the cache so later runs of the same package can read
               // it from disk.
               Directory.CreateDirectory( Path.GetDirectoryName( filePath ) );
               result = await TaskServices.DownloadFile( Token, nItem.Identifier );
               File.WriteAllBytes( filePath, result.File );
            }
         }
         else
         {
            result = await TaskServices.DownloadFile( Token, nItem.Identifier );
         }


         // Write the file to the device
         var savePath = System.IO.Path.Combine( Drive.Name, deviceFileId );
         string copyAsFileName = null;
         // CopyAs keeps the target folder but changes the file name; the key is removed from the
         // item's metadata so the CopyTo pass below does not rename its copy as well.
         if ( metadata.TryGetValue( "CopyAs", out copyAsFileName ) )
         {
            metadata.Remove( "CopyAs" );
            item.Metadata = JsonConvert.SerializeObject( metadata );
            copyAsFileName = Platformer.NaturalizePath( copyAsFileName );
            savePath = System.IO.Path.Combine( Path.GetDirectoryName( savePath ), copyAsFileName );
         }

         // If CopyAs produced a path outside the drive, its root is stripped and the rest is
         // rebuilt under the drive.
         if ( !savePath.StartsWith( Drive.Name ) )
         {
            savePath = System.IO.Path.Combine( Drive.Name, Path.GetDirectoryName( savePath.Replace( Path.GetPathRoot( savePath ), "" ) ), Path.GetFileName( savePath ) );
         }

         // Throws if the final path would leave the drive, for example through ".." segments.
         savePath = ResolveWithinFolder( Drive.Name, savePath );
         
         await F5Component.WriteFile( result.File, savePath );

         string copyToFileName = null;
         if ( metadata.TryGetValue( "CopyTo", out copyToFileName ) )
         {
            metadata.Remove( "CopyTo" );
            item.Metadata = JsonConvert.SerializeObject( metadata );
            // The decrement cancels the increment the recursive call makes, so the second copy
            // does not use up a step; the file is downloaded again for that copy.
            StepIndex--;
            await InstallFile( networkUri, copyToFileName, item );
         }

         // Runs once per call, so an item with CopyTo adds two to the copied count.
         FilesCopied++;
      }

      /// <summary>
      /// Installs the file named by the Filename key through InstallFile and handles CopyTo again
      /// here.
      /// </summary>
      public async Task InstallFirmware( string networkUri, UpdateItem item )
      {
         var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>( item.Metadata );
        // Filename is required; a missing key throws KeyNotFoundException.
        await InstallFile( networkUri, metadata["Filename"].ToString(), item );

         string copyToFileName = null;
         // This reads the metadata parsed before InstallFile ran, and this call does not roll back
         // the step counter.
         if ( metadata.TryGetValue( "CopyTo", out copyToFileName ) )
         {
            metadata.Remove( "CopyTo" );
            item.Metadata = JsonConvert.SerializeObject( metadata );
            await InstallFile( networkUri, copyToFileName, item );
         }
      }

      /// <summary>
      /// Handles the non-file steps: creating a folder, deleting a file or folder, and showing
      /// prompts.
      /// </summary>
      public Task ExtendedStep( UpdateItem updateItem, string userGuid)
      {
         // The counter advances before the task starts, so the step is counted even if the task
         // later fails.
         StepIndex++;
         return Task.Run(async () =>
         {
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(updateItem.Metadata);
            # region NewFolder
            if ( metadata["UpdateType"] == "NewFolder" )
            {
               int percentDone = ( int ) ( 100 * ( ( float ) StepIndex / ( float ) CurrentInstallation.Items.Count ) );
               ProgressCallback( "@@@Creating new folder", percentDone );
               // The folder path is confined to the drive before it is created.
               string path = Platformer.NaturalizePath( metadata["NewFolderPath"] );
               Directory.CreateDirectory( ResolveWithinFolder( Drive.Name, path ) );
               FoldersCreated++;
            }
            # endregion
            # region Delete
            else if ( metadata["UpdateType"] == "Delete" )
            {
               int percentDone = ( int ) ( 100 * ( ( float ) StepIndex / ( float ) CurrentInstallation.Items.Count ) );
               string deletePath = metadata["Destination"];

               // A path counts as a file when its last '.' comes after its last '/';
               // "/maps/data.bin" is a file, while "/v1.2/folder" and "/folder" are folders.
               bool isFile = deletePath.LastIndexOf( '/' ) < deletePath.LastIndexOf( '.' );
               
               string message = string.Format( "@@@{0} {1} ({2}/{3})", DeviceActions.Delete.ToGerund(),
                  isFile ? "file" : "folder", StepIndex, CurrentInstallation.Items.Count );
               
               ProgressCallback( message, percentDone );

               string path = ResolveWithinFolder( Drive.Name, Platformer.NaturalizePath( deletePath ) );
               // DeleteItem returns a number that is added to the deleted count reported by
               // FinishUpdate.
               FilesDeleted += await F5Component.DeleteItem( path, isFile );
            }
            # endregion
            # region Prompt
            else if ( metadata["UpdateType"] == "Prompt" )
            {
               string message = metadata["Message"];
               // A missing PromptType means a plain "Ok" prompt.
               string promptType = metadata.ContainsKey( "PromptType" ) ? metadata["PromptType"] : "Ok";
               string title = metadata["Title"];
               TimeSpan breakoutTimeout = PromptUser.BreakOutDuration( metadata );

               if ( promptType == "RebootNotification" ) // new flow F5 Rebootless part 1 of 2 where we are preparing the app to expect to disconnect and check back for a /update.aok or /update.err
               {
                  File.Delete( System.IO.Path.Combine( Drive.Name, "update.aok" ) ); // erase signals for the first signal from our standard design usage
                  File.Delete( System.IO.Path.Combine( Drive.Name, "update.err" ) );

                  // Production mode clears the signal files but does not wait for a reboot.
                  if ( IgnitionSettings.IsProductionMode )
                  {
                     return;
                  }
                  var connectDevice = new ConnectDeviceViewModel();
                  connectDevice.UpdateText = "Press the OK button on your device for 3 seconds in order to finish the update process.";
                  connectDevice.Title = "REBOOT DEVICE";
                  object currentVm = SetViewHandler( connectDevice );
                  // Set before the wait starts so the host treats the coming disconnect as
                  // expected; Resume completes the signal once the device reconnects.
                  IsExpectedToReconnect = true;
                  ResumeSignal = new TaskCompletionSource<Exception>();
                  Logger.Diag( "Common.Program", "Beginning wait for user to reboot device" );
                  var exception = await ResumeSignal.Task;
                  Logger.Diag( "Common.Program", "Wait for reboot finished; continuing update" );
                  // An exception passed in by Resume, such as the text of update.err, fails this
                  // step.
                  if ( exception != null )
                  {
                     throw exception;
                  }

                  // The device may have rewritten its eeprom during the reboot, so the cache is
                  // cleared before the session info is rebuilt and the previous view is restored.
                  ClearDeviceStateCache();
                  SetSessionInfo( UpdateDetails );
                  SetViewHandler( currentVm );
               }
               else
               {
                  var promptUser = new PromptUser(SetViewHandler);
                  var promptResult = await promptUser.PromptUserYesNo(message, promptType, title, breakoutTimeout);

                  // For OkExit a true result cancels; for YesContinueNoExit and Waiting a false
                  // result cancels.
                  if ((promptType == "YesContinueNoExit" && !promptResult) ||
                      (promptType == "OkExit" && promptResult) ||
                      (promptType == "Waiting" && !promptResult))
                  {
                     // Result of 'No' indicates we wish to exit update, abort
                     throw new CustomerCancellationException("Update Cancelled");
                  }
               }
            }
            # endregion
            else
            {
               throw new NotImplementedException( "Step type '" + metadata["UpdateType"] + "' isn't supported." );
            }
         } );
      }

      /// <summary>
      /// Ejects the volume after a 1.5 second delay unless production mode or the NoEject setting
      /// prevents it.
      /// </summary>
      public Task Eject()
      {
         var skipEject = false;
         // A missing setting counts as "false", and an unparsable value also leaves eject enabled.
         if ( !bool.TryParse( SettingsReader.GetSetting( "Ignition.F5.NoEject" ) ?? "false", out skipEject ) )
         {
            skipEject = false;
         }

         return Task.Delay( 1500 ).ContinueWith( _ =>
            {
               try
               {
                  // Only these two exception types are swallowed; any other exception faults the
                  // returned task.
                  if ( !IgnitionSettings.IsProductionMode && !skipEject ) // Do not eject if production mode or if setting is set!
                  {
                     Platformer.EjectRemovableMedia( Drive.Name );
                  }
               }
               catch ( AggregateException )
               {
                  // Nothing to do - disposal is on a best-effort basis
               }
               catch ( Win32Exception )
               {
                  // Nothing to do - eject failed, but the update has not
               }
            }
         );
      }

      /// <summary>
      /// Reports a summary of the session counters and any installation notes, then marks the
      /// session info as installed.
      /// </summary>
      public Task FinishUpdate()
      {
         // Zero counters are dropped; for example 3 copied and 1 uploaded gives "3 files copied, 1
         // files uploaded".
         string[] operations = new[]
         {
            FilesCopied > 0 ? string.Format( "{0} files copied", FilesCopied ) : null,
            FoldersCreated > 0 ? string.Format( "{0} folders created", FoldersCreated ) : null,
            FilesUploaded > 0 ? string.Format( "{0} files uploaded", FilesUploaded ) : null,
            FilesDeleted > 0 ? string.Format( "{0} files deleted", FilesDeleted ) : null
         }.Where( x => x != null ).ToArray();

         string filesNotFound = "";
         // The not-found list is appended on new lines, each id prefixed by "-> ", with singular
         // or plural wording set by the count.
         if ( FilesNotFound.Count > 0 )
         {
            filesNotFound =
                  "\n\n" +
                  "Attempted to read " + FilesNotFound.Count +
                  " file" + ( FilesNotFound.Count > 1 ? "s" : "" ) +
                  ", but " + ( FilesNotFound.Count > 1 ? "they were" : "it was" ) + " not found:\n-> " +
                  String.Join( "\n-> ", FilesNotFound );
         }

         string operationSummary = String.Join( ", ", operations ) + filesNotFound;

         string doneMessage = "Completing operation.\n(this could take up to a few minutes...)";

        // With nothing to report, the message stays as the plain "Completing operation" text.
        if ( !String.IsNullOrWhiteSpace( operationSummary ) )
         {
            doneMessage += ": " + operationSummary;
         }

         JToken notesToken;
         // Notes must be an array of strings in the installation metadata; they are joined by new
         // lines and shown before the done message.
         if ( CurrentInstallation != null && !string.IsNullOrWhiteSpace( CurrentInstallation.Metadata ) )
         {
            var metaDataDictionary = JsonConvert.DeserializeObject( CurrentInstallation.Metadata ) as IDictionary<string, JToken>;
            if ( metaDataDictionary.TryGetValue("Notes", out notesToken ) )
            {
                var notes = String.Join( Environment.NewLine, notesToken.Values<string>() );
                if ( !string.IsNullOrWhiteSpace( notes ) )
                {
                    ProgressCallback( notes, null );
                }
            }
        }

         // A null percentage is passed for these final messages.
         ProgressCallback( doneMessage, null );
         var data = UpdateDetails;
         data.CurrentStatus = "Installed";
         SetSessionInfo( data );

         return Task.FromResult( 0 ); // it does not need to do anything
      }

      /// <summary>
      /// Only clears the cached state and records that cleanup ran.
      /// </summary>
      public Task Cleanup()
      {
         ClearDeviceStateCache();
         GotToCleanup = true;
         return Task.FromResult( 0 );
      }

      /// <summary>
      /// Called when the device comes back after a reboot; it turns update.err or update.aok into
      /// the result of the pending wait.
      /// </summary>
      public async Task Resume()
      {
         try
         {
            // Clears the cache so values read after the reboot come from the device's new eeprom.
            ClearDeviceStateCache();

            string message = "";

            string errorFilePath = System.IO.Path.Combine( Drive.Name, "update.err" );
            string successFilePath = System.IO.Path.Combine( Drive.Name, "update.aok" );
            // The error file wins when present: its text becomes the exception passed to the
            // waiting code, which rethrows it.
            if ( File.Exists( errorFilePath ) )
            {
               message = await F5Component.ReadTextFile( errorFilePath );
               IsExpectedToReconnect = false;
               throw new Exception( message );
            }

            // The success file's text is only logged; its absence still lets the wait finish
            // normally.
            if ( File.Exists( successFilePath ) )
            {
               message = await F5Component.ReadTextFile( successFilePath );

               UpdateI.Log( JsonConvert.SerializeObject( new
                  SimpleMessageClass( message, SerialNumber, "success" ) ) );
            }
            IsExpectedToReconnect = false;
            // ResumeSignal must already exist from a reboot wait; TrySetResult means a second
            // Resume for the same wait has no effect.
            ResumeSignal.TrySetResult( null );
         }
         catch ( Exception e )
         {
            ResumeSignal.TrySetResult( e );
         }

      }

      /// <summary>
      /// Walks the cached device state through nested keys and returns the last one as a string, or
      /// null when any key is missing; at least one key is required.
      /// </summary>
      protected string GetEepromValue( params string[] keys )
      {
         string result = null;
         JToken current = null;
         var dict = DeviceStateCache;
         // Every key except the last must name a nested object; for ("Locked_Vehicle", "VIN") it
         // steps into Locked_Vehicle and then reads VIN.
         foreach ( var key in keys.Take( keys.Length - 1 ) )
         {
            if ( !dict.TryGetValue( key, out current ) )
            {
               return null;
            }

            // An intermediate value that is not a JSON object fails this cast and throws.
            dict = ( IDictionary<string, JToken> ) current;
         }

         if ( dict != null && dict.TryGetValue( keys[keys.Length - 1], out current ) )
         {
            result = current.Value<string>();
         }

         return result;
      }

      /// <summary>
      /// Resets the eeprom cache and all eight lazily derived values; counters, the token and
      /// ResumeSignal are left as they are.
      /// </summary>
      public void ClearDeviceStateCache()
      {
         _DeviceStateCache = null;
         _SerialNumber = null;
         _Sku = null;
         _Firmware = null;
         _VinLock = null;
         _TuneLevel = null;
         _OemConnected = null;
         _VinConnected = null;
      }

      /// <summary>
      /// Gets a new token from the handshake and copies it into the session token, so both stay in
      /// step.
      /// </summary>
      public async Task RenewToken()
      {
         Token = await TokenFactory();
         SessionToken.Token = Token;
      }

      #region Private Methods

      /// <summary>
      /// Returns the full path of relativePath under baseFolder and throws
      /// UnauthorizedAccessException if it resolves anywhere else.
      /// </summary>
      private static string ResolveWithinFolder( string baseFolder, string relativePath )
      {
         string basePath = Path.GetFullPath( baseFolder );
         // A path that already starts with the full base path is used as given; any other has its
         // leading separators trimmed and is combined with the base.
         string fullPath = Path.GetFullPath( relativePath.StartsWith( basePath ) ? relativePath : Path.Combine( basePath, relativePath.TrimStart( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) ) );
         // Adding the trailing separator stops a sibling such as "C:\cache\pkg2" from passing as
         // inside "C:\cache\pkg".
         string prefix = basePath.EndsWith( Path.DirectorySeparatorChar.ToString() ) ? basePath : basePath + Path.DirectorySeparatorChar;
         // Example: base "C:\cache\pkg" with "..\other\f.bin" resolves to "C:\cache\other\f.bin"
         // and throws; the base folder itself is allowed.
         if ( !fullPath.StartsWith( prefix, StringComparison.OrdinalIgnoreCase ) && !string.Equals( fullPath, basePath, StringComparison.OrdinalIgnoreCase ) )
         {
            throw new UnauthorizedAccessException( "Path '" + relativePath + "' is outside of '" + baseFolder + "'." );
         }

         return fullPath;
      }

      /// <summary>
      /// Merges eeprom.json with eeprom_generic.json, with generic values overriding keys of the
      /// same name.
      /// </summary>
      protected async Task<IDictionary<string, JToken>> GetCombinedEeprom()
      {
         // Starts from an empty JSON object, so when both files are missing the result has no keys
         // and EnsureValidEeprom treats it as invalid.
         IDictionary<string, JToken> result = JsonConvert.DeserializeObject("{}") as IDictionary<string, JToken>;

         var deviceStateString = await F5Component.ReadTextFile( EepromPath );
         var genericDeviceStateString = await F5Component.ReadTextFile( GenericEepromPath );
         try
         {
            if ( deviceStateString != null )
            {
               result = JsonConvert.DeserializeObject( deviceStateString ) as IDictionary<string, JToken>;
            }
            
            // Example: eeprom {"Firmware":"X","Serial_Number":"A"} with generic {"Firmware":"Y"}
            // gives Firmware "Y" and Serial_Number "A".
            if (genericDeviceStateString != null)
            {
              (JsonConvert.DeserializeObject(genericDeviceStateString) as IDictionary<string, JToken>).ForEach(kv =>
              {
                result[kv.Key] = kv.Value;
              });
            }
         }
         catch ( Exception ex )
         {
            // Oh boy, a parse exception - customer freaking out about it!!
            string serialNumber = "0";
            // On a parse failure the serial is taken from the raw text by pattern, from
            // eeprom.json first and then the generic file, and stays "0" when neither matches.
            bool exceptionFoundSerialNumber = false;
            var logDetails = new[] { "Exception: " + ex, "eeprom.json: " + deviceStateString, "eeprom_generic.json: " + genericDeviceStateString };
            if ( deviceStateString != null )
            {
               var matchFile = Regex.Match(deviceStateString, @"Serial_Number['""]\s*?:\s*?['""](\w+)");
               if (matchFile.Success)
               {
                 serialNumber = matchFile.Groups[1].Value;
                 exceptionFoundSerialNumber = true;
               }
            }

            if ((!exceptionFoundSerialNumber && genericDeviceStateString != null))
            {
              var matchGen = Regex.Match(genericDeviceStateString, @"Serial_Number['""]\s*?:\s*?['""](\w+)");
              if (matchGen.Success)
              {
                serialNumber = matchGen.Groups[1].Value;
              }
            }

            UpdateI.Log(JsonConvert.SerializeObject(new
                    SimpleMessageClass(serialNumber, "This device state failed parsing. Customer may see no activity on plugging in device.", logDetails, "failure")));

            // The reboot wait blocks here, and afterwards whatever was merged before the failure
            // is returned.
            RequestReboot();
         }

         return result;
      }

      /// <summary>
      /// Tries up to three times; the state counts as valid when it has at least one key or when in
      /// production mode.
      /// </summary>
      protected bool EnsureValidEeprom()
      {
         int remainingAttempts = 3;
         bool result = false;
         while ( !result && remainingAttempts > 0 )
         {
           // Each failed check blocks in a reboot wait and uses up one attempt, and false is
           // returned after the third.
           result = DeviceStateCache.Keys.Count > 0 || IgnitionSettings.IsProductionMode;
           if ( !result )
            {
               RequestReboot();
               remainingAttempts--;
            }
         }

         return result;
      }

      /// <summary>
      /// Moves a file aside to the first free numbered name, so earlier backups are never
      /// overwritten.
      /// </summary>
      void RenameVersionedFile( string filePath )
      {
         int i = 1;
         // Example: with eeprom_1.json already present, eeprom.json is copied to eeprom_2.json.
         while (
            File.Exists(
               System.IO.Path.Combine(
                  new[] {
                        Path.GetDirectoryName( filePath ),
                            String.Format( "{0}_{1}{2}",
                        Path.GetFileNameWithoutExtension( filePath ),
                        i,
                        Path.GetExtension( filePath ) ) } ) ) )
         {
            i++;
         }

         // Copying and then deleting leaves the original path empty, so the next read does not
         // load the same file again.
         File.Copy( filePath,
               System.IO.Path.Combine(
                  new[] {
                        Path.GetDirectoryName( filePath ),
                            String.Format( "{0}_{1}{2}",
                        Path.GetFileNameWithoutExtension( filePath ),
                        i,
                        Path.GetExtension( filePath ) ) } ) );
         File.Delete( filePath );
      }
      
      /// <summary>
      /// Shows a reboot prompt and blocks the calling thread until Resume completes the signal,
      /// then restores the previous view.
      /// </summary>
      private void RequestReboot( string message = null )
      {
         // The current eeprom.json is moved aside first, so the state read after the reboot comes
         // from whatever the device writes next.
         if ( File.Exists(EepromPath))
         {
            RenameVersionedFile( EepromPath );
         }
          
         var connectDevice = new ConnectDeviceViewModel();
         connectDevice.UpdateText = message ?? "Read eeprom failed. In order to correct this problem press and hold the OK button on your F5 device until it reboots.";
         connectDevice.Title = "REBOOT DEVICE";
         object currentVm = SetViewHandler( connectDevice );
         // The reconnect flag and the new signal must be set before blocking so that Resume has a
         // wait to complete.
         IsExpectedToReconnect = true;

         // This pauses the update and waits for the user to reboot the device (not load)
         ResumeSignal = new TaskCompletionSource<Exception>();

         // Result gives back the exception object Resume supplied, or null, so it is thrown as
         // itself rather than wrapped in an AggregateException.
         var exception = ResumeSignal.Task.Result;
         if ( exception != null )
         {
            throw exception;
         }

         SetViewHandler( currentVm );
      }

      #endregion

      #region IDisposable Implementation

      /// <summary>
      /// The task from Eject is not awaited, so Dispose returns before the delay and the eject have
      /// run.
      /// </summary>
      public void Dispose()
      {
         Eject();
      }

      #endregion
   }
}
