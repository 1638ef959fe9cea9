/*
 * PritatiaBroker runs an update of a removable drive, identified by its volume root Drive.Name.
 * The constructor obtains a session token, and GetDeviceState reports firmware (read from
 * VersionNumber.txt on the drive) and a SKU resolved through a server query; both are cached until
 * ClearDeviceStateCache runs. StartUpdate stores the installation, which InstallFile and
 * ExtendedStep then share. It may also reorder the items around a confirmation prompt. Each of
 * those steps advances StepIndex for progress and writes, creates or deletes paths kept under the
 * drive by EnsureInsideFolder. OnCreated must come before any progress or session-info call, and
 * StartUpdate must come before steps because StepIndex reads CurrentInstallation. FinishUpdate,
 * Cleanup and Dispose/Eject close the session.
 */
using Ignition.Core.Extensions;
using Ignition.Core.Interfaces;
using Ignition.Core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Compression;

namespace Ignition.Core.Communication.Pritatia
{
    public class PritatiaBroker : BrokerBase, IDeviceBroker, IDisposable
    {
        private Common.Interfaces.ISessionToken SessionToken;
        public string Token { get; set; }
        public string SerialNumber { get { return "One"; } }

        private IPlatformBroker Platformer { get; set; }
        public VolumeDetails Drive { get; set; }

        private string _Sku;
        private string _Firmware;
        /// <summary>
        /// Lazily resolved SKU. The firmware-based lookup is tried first, and the drive label map
        /// is the fallback. If nothing matches, the value stays null and every later read repeats
        /// the server query.
        /// </summary>
        public string Sku
        {
            get
            {
                // lazy loaded
                if (this._Sku == null)
                {
                    // Blocks the calling thread on the query; the response is indexed as a JSON
                    // array of at least three string maps: SKU map, drive-label-to-SKU map,
                    // SKU-to-new-name map.
                    var returnValue = TaskServices.Query(this.Token, $"{{'PritatiaSkuInformation':'true'}}").Result;
                    List<Dictionary<string, string>> deserializedReturn = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(returnValue);
                    var skuMap = deserializedReturn[0];
                    var driveLabelMap = deserializedReturn[1];
                    var renameMap = deserializedReturn[2];
                    this._Sku = FindSkuFromFirmware(Drive, this._Sku, skuMap);
                    // Only the last path segment of the volume label is used as the lookup key,
                    // e.g. a label of "X\\LABEL" looks up "LABEL".
                    var label = Path.GetFileName(Drive.VolumeLabel);
                    if (((this._Sku == null)) && driveLabelMap.ContainsKey(label))
                    {
                        this._Sku = driveLabelMap[label];
                    }

                    // A resolved SKU listed in the rename map causes RenameDrive to run while this
                    // getter is being read.
                    if (this._Sku != null && renameMap.ContainsKey(this._Sku))
                    {
                        RenameDrive(Drive, renameMap[this._Sku]);
                    }
                }

                return this._Sku;
            }
        }

        /// <summary>
        /// Cached firmware string. Outside production mode an undeterminable version throws. In
        /// production it is cached as "", so it is not retried until ClearDeviceStateCache.
        /// </summary>
        public string Firmware
        {
            get
            {
                if (this._Firmware == null)
                {
                    // GetFirmwareVersion returns null only when the drive root is not an existing
                    // directory; a missing version file yields "NeedsUpdate" instead.
                    var ver = GetFirmwareVersion(Drive.Name).Result;
                    if (ver == null)
                    {
                        if (!IgnitionSettings.IsProductionMode)
                        {
                            throw new Exception("Device firmware cannot be determined.");
                        }
                        ver = "";
                    }

                    this._Firmware = ver;
                }

                return this._Firmware;
            }
        }

        private Ignition.Core.Interfaces.CallbackBag Callbacks;
        private Ignition.Core.ViewModels.IgnitionMainViewModel RootViewModel;


        /// <summary>
        /// These forward to Callbacks, which stays null until OnCreated, so using them earlier
        /// throws NullReferenceException.
        /// </summary>
        public ProgressDelegate ProgressCallback { get { return this.Callbacks.Progress; } }
        public ViewHandlerDelegate SetSessionInfo { get { return this.Callbacks.SetSessionInfo; } }
        public GenericViewHandlerDelegate SetViewHandler { get { return this.Callbacks.SetView; } }

        public List<string> FilesNotFound;

        public bool GotToCleanup
        {
            get { return this._gotToCleanup; }
            set { this._gotToCleanup = value; }
        }
        private bool _gotToCleanup;

        /// <summary>
        /// True once Cleanup has run, since it mirrors GotToCleanup.
        /// </summary>
        public bool NeedExceptionCleanup { get { return this.GotToCleanup; } }
        public bool IsExpectedToReconnect { get; private set; }

        protected Common.Interfaces.IApplicationSettingsReader SettingsReader { get; set; }
        protected PrivoVik.IUpdate UpdateI { get; set; }
        protected Common.Interfaces.ILog Logger { get; set; }
        protected Common.Interfaces.IEndpointConfig EndpointManager { get; set; }

        private TaskDataServiceConsumer TaskServices;

        private System.Threading.Tasks.TaskCompletionSource<Exception> ResumeSignal { get; set; }

        /// <summary>
        /// Placeholder factory; the constructor replaces it before first use.
        /// </summary>
        Func<System.Threading.Tasks.Task<string>> TokenFactory = () => null;

        /// <summary>
        /// Order matters: the token is created synchronously from the handshake before it is copied
        /// into the shared session token. The endpoint manager is built here rather than injected,
        /// then bound to the same platform broker.
        /// </summary>
        public PritatiaBroker(VolumeDetails drive, TaskDataServiceConsumer taskServices, PrivoVik.IHandshaking handershake, Ignition.Core.ViewModels.IgnitionMainViewModel rootViewModel,
            Common.Interfaces.IApplicationSettingsReader settingsReader, IUpdate update, Common.Interfaces.ILog logger, IPlatformBroker platformer,
            Common.Interfaces.ISessionToken sessionToken)
        {
            this.Platformer = platformer;

            this.TokenFactory = delegate () { return Task.FromResult(handershake.NewToken("Pritatia")); };

            this.RootViewModel = rootViewModel;
            this.Drive = drive;
            this.TaskServices = taskServices;
            this.Token = this.TokenFactory().Result;
            this.SessionToken = sessionToken;
            sessionToken.Token = this.Token;
            this.SettingsReader = settingsReader;
            this.UpdateI = update;
            this.Logger = logger;
            this.FilesNotFound = new List<string>();
            this.EndpointManager = new NonWindowsCommon.EndpointConfigManager();
            this.EndpointManager.SetPlatformer(this.Platformer);

            // Silences the task service's own progress reporting, so progress reaches the UI only
            // through ProgressCallback.
            TaskServices.ProgressCallback = (_, __) => { };
            this.FilesDeleted = 0;
        }

        /// <summary>
        /// Builds the session panel data on each read. Reading it also reads Sku, which may trigger
        /// the server query.
        /// </summary>
        private ViewModels.PritatiaSessionInfoViewModel UpdateDetails
        {
            get
            {
                string name = "";
                string description = "";
                if (this.CurrentInstallation != null)
                {
                    // Counts items whose metadata text contains exactly "UpdateType":"File" with
                    // no whitespace. Example: 3 such items among 5 gives name "Foo r12 (3 files)"
                    // and description "3 files, 5 total update tasks)".
                    var fileCount = this.CurrentInstallation.Items.Where((i) => i.Metadata.Contains("\"UpdateType\":\"File\"")).ToList().Count;
                    name = $"{this.CurrentInstallation.Package} ({fileCount} files)";
                    description = $"{fileCount} files, {this.CurrentInstallation.Items.Count} total update tasks)";
                }
                var environment = EndpointManager.GetRegistryItemFromKey(@"Software\Ignition\Registration\EndpointConfig");
                // For a non-null environment other than "Staging", the name is shortened from its
                // first " r" onward and prefixed with "Package".
                if(environment != "Staging" && name != null && name != "" && environment != null)
                {
                    int packageNameEndIndex = name.IndexOf(" r");
                    if(packageNameEndIndex >= 0)
                    {
                        // Example: "Foo r12 (3 files)" has " r" at index 3, keeps " r12 (3
                        // files)", and becomes "Package r12 (3 files)".
                        name = name.Substring(packageNameEndIndex, name.Length - packageNameEndIndex);
                        name = name.Insert(0, "Package");
                    }
                }
                return new ViewModels.PritatiaSessionInfoViewModel()
                {
                    SessionInfoMinimized = false,
                    Details = string.Empty,
                    PackageName = this.CurrentInstallation == null ? "Waiting..." : name,
                    PackageDescription = this.CurrentInstallation == null ? "Waiting..." : description,
                    SerialNumber = this.SerialNumber,
                    Sku = this.Sku
                };
            }
        }

        public void OnCreated(Ignition.Core.Interfaces.CallbackBag callbacks)
        {
            this.Callbacks = callbacks;
        }

        /// <summary>
        /// Clears the cache first so Firmware and Sku are re-read, then builds
        /// {"Sku":…,"SerialNumber":…,"DeviceState":{"Firmware":…}} on a pool thread and also pushes
        /// fresh session info.
        /// </summary>
        public async Task<string> GetDeviceState()
        {
            this.ClearDeviceStateCache();
            return await Task.Factory.StartNew(() =>
            {
                var jObject = new Dictionary<string, dynamic>();
                var deviceState = new Dictionary<string, JToken>();

                // Firmware is read before Sku, so a firmware failure outside production mode
                // throws before any server query.
                deviceState.Add("Firmware", this.Firmware);
                jObject.Add("Sku", this.Sku);
                jObject.Add("SerialNumber", this.SerialNumber);
                jObject.Add("DeviceState", deviceState);
                this.SetSessionInfo(this.UpdateDetails);
                return JsonConvert.SerializeObject(jObject);
            });
        }

        private int FilesCopied;
        private int FilesUploaded;

        private int FoldersCreated;
        public int FilesDeleted;

        PrivoVik.Installation CurrentInstallation;

        private int _StepIndex;
        /// <summary>
        /// Setter ignores values above the item count, which keeps progress at or below 100
        /// percent. It dereferences CurrentInstallation, so StartUpdate must run first.
        /// </summary>
        private int StepIndex
        {
            get { return this._StepIndex; }
            set { if (value <= CurrentInstallation.Items.Count) this._StepIndex = value; }
        }

        /// <summary>
        /// Set only in production mode, where downloaded files are cached per package.
        /// </summary>
        private string CacheFolderPath;

        /// <summary>
        /// Always returns true. In production mode it creates
        /// CommonApplicationData\\Ignition\\&lt;Package&gt; as the download cache before any
        /// InstallFile call.
        /// </summary>
        public async Task<bool> StartUpdate(Installation installationObject)
        {
            CurrentInstallation = installationObject;
            StepIndex = 0;
            if (IgnitionSettings.IsProductionMode)
            {
                CacheFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ignition", installationObject.Package);
                Directory.CreateDirectory(CacheFolderPath);
            }
            this.SetSessionInfo(this.UpdateDetails);

            var metadata = JsonConvert.DeserializeObject(installationObject.Metadata);
            // Installation metadata must deserialize to a JSON object; otherwise metaDict is null
            // and the lookups below throw.
            var metaDict = metadata as IDictionary<string, JToken>;

            bool upToDate = metaDict.TryGetValue("UpToDate", out var upToDateVal) && upToDateVal.Value<bool>();

            var doRegister = metaDict.ContainsKey("Register") && metaDict["Register"].Value<bool>();
            // Reordering happens only when the device is not up to date, not in production mode,
            // and not registering.
            if (!upToDate && !IgnitionSettings.IsProductionMode && !doRegister)
            {
                // Deferred query: an item is critical only when its IsCritical value parses as a
                // boolean true, e.g. "true" or "True".
                var criticalUpdates = installationObject.Items.Where((ii) =>
                {
                    var itemMetaDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(ii.Metadata);
                    var isCritical = false;
                    return (itemMetaDict.ContainsKey("IsCritical") && bool.TryParse(itemMetaDict["IsCritical"], out isCritical)) && isCritical;
                });

                var nonCriticalUpdates = installationObject.Items.Except(criticalUpdates);

                if(nonCriticalUpdates.Any())
                {
                    var newUpdateItems = new NamedUpdateItem[0];
                    string promptType;

                    // A confirmation prompt is inserted unless the first non-critical item's
                    // PromptType is "OkExit". Example: [A critical, B, C] becomes [A, prompt, B,
                    // C].
                    if (!JsonConvert.DeserializeObject<Dictionary<string, string>>(nonCriticalUpdates.First().Metadata).TryGetValue("PromptType", out promptType) || promptType != "OkExit")
                    {
                        newUpdateItems = new[] { new NamedUpdateItem() { Identifier = "", Metadata = JsonConvert.SerializeObject(new
                        {
                            UpdateType = "Prompt",
                            Message = "Updates are available for your device. Do you want to install them now?",
                            PromptType = "YesContinueNoExit",
                            Title = "Update Now?",
                            Duration = UpdateSession.DO_ONE_TIME
                        }) } };
                    }

                            // ToList evaluates the deferred queries, which read the old Items,
                            // before Items is replaced.
                            installationObject.Items = criticalUpdates.Concat(newUpdateItems).Concat(nonCriticalUpdates).ToList();
                }
            }

            return true;
        }

        public async Task UploadFile(string deviceFileId, string networkUrl, UpdateItem item, string userGuid)
        {
            throw new NotImplementedException();
        }

        private readonly System.Text.Encoding entryNameEncoding;

        /// <summary>
        /// Advances the step, downloads or loads the item's bytes, resolves a target path under the
        /// drive, and writes it. It then handles CopyTo recursion and .zip expansion, and counts
        /// one copied file per call.
        /// </summary>
        public async Task InstallFile(string networkUri, string deviceFileId, UpdateItem item)
        {
            this.StepIndex += 1;
            // Assumes the item is a NamedUpdateItem with string-valued JSON metadata.
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>((item as NamedUpdateItem).Metadata);
            var type = "Files";
            var installMessage = $"@@@{ActionsExtensions.ToGerund(DeviceActions.Download)} and {ActionsExtensions.ToGerund(DeviceActions.Install)} {type} ({this.StepIndex}/{this.CurrentInstallation.Items.Count})";
            // Example: step 3 of 8 gives 100 × 0.375 = 37 after truncation.
            var percent = (int)(100.0f * ((float)(this.StepIndex) / (float)this.CurrentInstallation.Items.Count));
            this.ProgressCallback(installMessage, percent);

            DataResult file = null;
            deviceFileId = Platformer.NaturalizePath(deviceFileId);
            if (IgnitionSettings.IsProductionMode)
            {
                if (string.IsNullOrWhiteSpace(this.CacheFolderPath))
                {
                    throw new ArgumentNullException("Production Mode Cache Folder Path is Not Set");
                }
                // Leading separators are trimmed so Path.Combine does not treat the id as rooted
                // and drop the cache folder. EnsureInsideFolder rejects ids that climb out with
                // "..".
                string filePath = EnsureInsideFolder(CacheFolderPath, Path.Combine(CacheFolderPath, deviceFileId.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                if (File.Exists(filePath))
                {
                    // A cache hit skips the download entirely; a miss downloads and stores the
                    // bytes for later runs of the same package.
                    file = new DataResult() { File = File.ReadAllBytes(filePath) };
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    file = await TaskServices.DownloadFile(Token, (item as NamedUpdateItem).Identifier);
                    File.WriteAllBytes(filePath, file.File);
                }
            }
            else
            {
                file = await TaskServices.DownloadFile(Token, (item as NamedUpdateItem).Identifier);
            }
            // Only one leading separator is removed, so the combine with Drive.Name below keeps
            // the drive root.
            if (deviceFileId.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()) || deviceFileId.StartsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
            {
                deviceFileId = deviceFileId.Substring(1);
            }
            string path = System.IO.Path.Combine(Drive.Name, deviceFileId);
            // CopyAs renames the file within its folder. Example: "a/b.bin" with CopyAs "c.bin"
            // becomes <drive>\\a\\c.bin. The key is removed and written back so the CopyTo
            // recursion does not rename again.
            if (metadata.TryGetValue("CopyAs", out var copyAs))
            {
                metadata.Remove("CopyAs");
                item.Metadata = JsonConvert.SerializeObject(metadata);
                copyAs = Platformer.NaturalizePath(copyAs);

                var folder = Path.GetDirectoryName(path);
                path = Path.Combine(folder, copyAs);
            }

            // A path that left the drive, such as a rooted CopyAs, has its root stripped and is
            // rebuilt under Drive.Name.
            if (path.StartsWith(Drive.Name) == false)
            {
                path = Path.Combine(Drive.Name, Path.GetDirectoryName(path.Replace(Path.GetPathRoot(path), "")), Path.GetFileName(path));
            }
            path = EnsureInsideFolder(Drive.Name, path);
            await F5.F5Component.WriteFile(file.File, path);

            // CopyTo is removed before recursing so the nested call does not recurse again. The
            // decrement offsets the nested call's increment, so both writes report the same step.
            // FilesCopied still counts both.
            if (metadata.TryGetValue("CopyTo", out var copyTo))
            {
                metadata.Remove("CopyTo");
                item.Metadata = JsonConvert.SerializeObject(metadata);

                this.StepIndex -= 1;
                await this.InstallFile(networkUri, copyTo, item);
            }

            // The comparison is case-sensitive: only a lowercase ".zip" extension triggers
            // TrySaveGcfAndWipeDrive, extraction into the drive root, and flattening.
            if(Path.GetExtension(path).Equals(".zip"))
            {
                TrySaveGcfAndWipeDrive(Drive, path);
                ZipFile.ExtractToDirectory(path, Drive.Name, entryNameEncoding);
                File.Delete(path);
                // The first subdirectory of the drive root is treated as the archive's top-level
                // folder whose contents are moved up.
                var extractInner = new DirectoryInfo(Directory.GetDirectories(Drive.Name).FirstOrDefault());
                foreach (System.IO.FileInfo fi in extractInner.GetFiles())
                {
                    // Skip this file if it already exists
                    if(File.Exists(Path.Combine(Drive.Name, fi.Name)))
                    {
                        continue;
                    }
                    fi.MoveTo(Path.Combine(Drive.Name, fi.Name));
                }
                foreach (System.IO.DirectoryInfo di in extractInner.GetDirectories())
                {
                    // Skip this directory if it already exists
                    if(Directory.Exists(Path.Combine(Drive.Name, di.Name)))
                    {
                        continue;
                    }
                    di.MoveTo(Path.Combine(Drive.Name, di.Name));
                }
                // Entries skipped as duplicates are deleted together with the emptied top-level
                // folder.
                extractInner.Delete(true);

                // Restore GCF files and remove temp folder
                var pritatiaFolderPath = Directory.GetDirectories(Drive.Name, "PRITATIA").FirstOrDefault();
                var gcfTempDir = SAVED_GCF_FOLDER;
                if(Directory.Exists(gcfTempDir)) 
                {
                    var gcfTemp = new DirectoryInfo(gcfTempDir);
                    foreach(var gcfFile in gcfTemp.GetFiles())
                    {
                        // CopyTo without overwrite throws if the destination already has a file of
                        // that name.
                        gcfFile.CopyTo(System.IO.Path.Combine(CheckForTuneFiles(pritatiaFolderPath), gcfFile.Name));
                    }
                    Directory.Delete(gcfTempDir, true);
                }
            }

		    this.FilesCopied += 1;
	    }

        public async Task InstallFirmware(string networkUri, UpdateItem item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// StepIndex is incremented synchronously, before the task starts. Unsupported step types
        /// throw inside the task, so the error appears when the task is awaited.
        /// </summary>
        public Task ExtendedStep(UpdateItem updateItem, string userGuid)
        {
            this.StepIndex += 1;
            return Task.Run(async () =>
            {
                var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(updateItem.Metadata);
                if (metadata["UpdateType"] == "NewFolder")
                {
                    var stepMessage = "@@@Creating new folder";
                    var percent = (int)(100.0f * ((float)(StepIndex) / (float)CurrentInstallation.Items.Count));
                    ProgressCallback(stepMessage, percent);

                    string folderPath = this.Platformer.NaturalizePath(metadata["NewFolderPath"]);
                    Directory.CreateDirectory(EnsureInsideFolder(Drive.Name, Path.Combine(Drive.Name, folderPath)));
                    this.FoldersCreated += 1;
                }
                else if (metadata["UpdateType"] == "Delete")
                {
                    var percent = (int)(100.0f * ((float)(StepIndex) / (float)CurrentInstallation.Items.Count));

                    string destinationPath = metadata["Destination"];

                    // A dot after the last '/' marks a file. "dir/f.txt" has '/' at 3 and '.' at
                    // 5, so it is a file; "dir/sub" and "a.b/c" count as folders. Backslashes are
                    // not considered.
                    bool isFile = destinationPath.LastIndexOf('/') < destinationPath.LastIndexOf('.');

                    var stepMessage = $"@@@{ActionsExtensions.ToGerund(DeviceActions.Delete)} {(isFile ? "file" : "folder")} ({this.StepIndex}/{this.CurrentInstallation.Items.Count})";
                    this.ProgressCallback(stepMessage, percent);

                    var destination = EnsureInsideFolder(Drive.Name, Path.Combine(Drive.Name, this.Platformer.NaturalizePath(destinationPath)));

                    // DeleteItem's returned count is added, so one folder step can add several
                    // deletions.
                    this.FilesDeleted += await F5.F5Component.DeleteItem(destination, isFile);
                }
                else if (metadata["UpdateType"] == "Prompt")
                {
                    string message = metadata["Message"];
                    // PromptType defaults to "Ok". Message and Title are required, and a missing
                    // key throws KeyNotFoundException.
                    string promptType = metadata.ContainsKey("PromptType") ? metadata["PromptType"] : "Ok";
                    string title = metadata["Title"];
                    var breakOutDuration = PromptUser.BreakOutDuration(metadata);

                    // A reboot notification shows no prompt. In production mode it does nothing;
                    // otherwise it refreshes cached state and session info.
                    if (promptType == "RebootNotification")
                    {
                        if (IgnitionSettings.IsProductionMode)
                        {
                            return;
                        }
                        this.ClearDeviceStateCache();
                        this.SetSessionInfo(this.UpdateDetails);
                    }
                    else
                    {
                        var prompter = new PromptUser(this.SetViewHandler);
                        var result = await prompter.PromptUserYesNo(message, promptType, title, breakOutDuration);
                        // By this point, "Ok" promptTypes will have prompted the user
                        if ((promptType == "YesContinueNoExit" && result == false) ||
                            (promptType == "OkExit" && result == true) ||
                            (promptType == "Waiting" && result == false))
                        {
                            throw new Exceptions.CustomerCancellationException($"Update Cancelled", null);
                        }
                    }
                }
                else
                {
                    throw new NotImplementedException($"Step type '{metadata["UpdateType"]}' isn't supported.");
                }
            });
        }

        /// <summary>
        /// Example: 3 copied and 2 deleted gives "Completing operation.\n(this could take up to a
        /// few minutes...): 3 files copied, 2 files deleted". Zero counters are left out.
        /// </summary>
        public Task FinishUpdate()
        {
            string[] filesAndFolders = (new[] {
                this.FilesCopied > 0 ? $"{this.FilesCopied} files copied" : null
                , this.FoldersCreated > 0 ? $"{this.FoldersCreated} folders created" : null
                , this.FilesUploaded > 0 ? $"{this.FilesUploaded} files uploaded" : null
                , this.FilesDeleted > 0 ? $"{this.FilesDeleted} files deleted" : null
            }).Where((x) => x != null).ToArray();

            string notFoundDetails = "";
            if (this.FilesNotFound.Count > 0)
            {
                // One missing file "x" yields "\n\nAttempted to read 1 file, but it was not
                // found:\n-> x"; two or more use the plural wording.
                notFoundDetails = "\n\nAttempted to read " + this.FilesNotFound.Count + " file" + (this.FilesNotFound.Count > 1 ? "s" : "") + ", but " + (this.FilesNotFound.Count > 1 ? "they were" : "it was") + " not found:\n-> ";
                notFoundDetails += string.Join("\n-> ", this.FilesNotFound);
            }

            string details = string.Join(", ", filesAndFolders) + (notFoundDetails);
            string message = "Completing operation.\n(this could take up to a few minutes...)";
            if (!string.IsNullOrWhiteSpace(details))
            {
                message += ": " + details;
            }

            // Release notes come from a "Notes" array in the installation metadata, joined with
            // newlines and sent before the summary with no percentage.
            if (CurrentInstallation != null && !string.IsNullOrWhiteSpace(CurrentInstallation.Metadata) && JsonConvert.DeserializeObject(CurrentInstallation.Metadata) is IDictionary<string, JToken> metaData && metaData.TryGetValue("Notes", out var val))
            {
                string releaseNotes = string.Join(System.Environment.NewLine, val.Values<string>());
                if (!string.IsNullOrWhiteSpace(releaseNotes))
                {
                    ProgressCallback(releaseNotes, null);
                }
            }

            ProgressCallback(message, null);

            var sessionInfo = this.UpdateDetails;
            sessionInfo.CurrentStatus = "Installed";
            this.SetSessionInfo(sessionInfo);

            return Task.FromResult(0);
        }

        /// <summary>
        /// Marks cleanup as reached, so NeedExceptionCleanup becomes true, and forces device state
        /// to be re-read next time.
        /// </summary>
        public Task Cleanup()
        {
            this.ClearDeviceStateCache();
            this.GotToCleanup = true;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Returns null for a missing drive root; otherwise reads VersionNumber.txt on a pool
        /// thread and maps a null read to "NeedsUpdate".
        /// </summary>
        private static async Task<string> GetFirmwareVersion(string path)
        {
            if (!Directory.Exists(path))
                return null;

            return await Task.Run<string>(() =>
            {
                string fullpath = Path.Combine(path, "VersionNumber.txt");
                string ver = F5.F5Component.ReadTextFile(fullpath).Result;
                if (ver == null)
                    ver = "NeedsUpdate";
                return ver;
            });
        }

        public Task RenewToken()
        {
            throw new NotImplementedException();
        }

        public Task Resume()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The next Sku or Firmware read recomputes the value, including the server query and any
        /// drive rename.
        /// </summary>
        public void ClearDeviceStateCache()
        {
            this._Sku = null;
            this._Firmware = null;
        }

        /// <summary>
        /// Both paths are resolved to absolute form and compared case-insensitively; the caller's
        /// original path is returned unchanged. Example: base C:\\c\\p and C:\\c\\p\\..\\q\\f
        /// resolves to C:\\c\\q\\f and throws IOException. The appended separator also rejects
        /// C:\\c\\p2\\f.
        /// </summary>
        private static string EnsureInsideFolder(string baseFolder, string path)
        {
            // An empty or null base folder means the current directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            var fullPath = Path.GetFullPath(path);
            var basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), basePath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"Path '{path}' is outside of '{baseFolder}'.");
            }
            return path;
        }



        /// <summary>
        /// Eject's task is not awaited, so Dispose returns before the delayed eject runs.
        /// </summary>
        public void Dispose()
        {
            this.Eject();
        }
        public System.Threading.Tasks.Task Eject()
        {
            // A missing or unparseable Ignition.F5.NoEject setting counts as false, so ejecting
            // stays enabled.
            var skipEjectValue = this.SettingsReader.GetSetting("Ignition.F5.NoEject");
            var skipEject = false;
            if (!Boolean.TryParse(skipEjectValue ?? "false", out skipEject))
            {
                skipEject = false;
            }
            // After a 1.5 second delay the drive is ejected unless in production mode or disabled
            // by setting. AggregateException and Win32Exception are swallowed.
            return Task.Delay(1500).ContinueWith((_) =>
            {
                try
                {
                    if (!IgnitionSettings.IsProductionMode && !skipEject)
                        this.Platformer.EjectRemovableMedia(Drive.Name);
                    
                }
                catch (AggregateException)
                {
                    return;
                }
                catch (Win32Exception)
                {
                }
            });
        }
    }
}
