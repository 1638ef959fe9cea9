/*
 * Drives an update session for a removable-drive device: it reads the drive's info.xml to work out
 * the platform, serial number and SKU, reports that state as JSON, and carries out each update
 * step. Files ending in .itf are not copied one by one. They are appended to a local scratch file
 * behind a 20-byte header, and when space runs short or the update finishes, that file is written
 * to the drive as a numbered .itfg group. The broker then waits for the device to reboot and
 * reconnect, and Resume ends that wait. Other step types copy, read, upload or delete files
 * directly under the drive root, create folders, or show prompts. Callbacks from OnCreated and the
 * installation from StartUpdate must be in place before the step methods run, because they read
 * both.
 */
using Common;
using Common.Interfaces;
using Ignition.Core.Exceptions;
using Ignition.Core.Extensions;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using NonWindowsCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Ignition.Core.Utilities;

namespace Ignition.Core.Communication.Lorsatix
{
    public class LorsatixBroker : IDeviceBroker, IDisposable
    {
        /// <summary>
        /// Placeholders: {0} is the serial number, {1} a file name, {2} a timestamp formatted as
        /// yyyyMMdd_HHmmss, and {3} a trailing name or suffix, which becomes "runtime.zip" in
        /// ZipRuntimeFiles.
        /// </summary>
        public const string FILE_UPLOAD_MASK = "userFiles/{0}/{2:yyyyMMdd_HHmmss}/{1}{3}";

        /// <summary>
        /// Supplied by OnCreated. ProgressCallback, SetViewHandler and SetSessionInfo all read it,
        /// so any step method called before OnCreated would dereference null.
        /// </summary>
        private CallbackBag Callbacks;
        private IgnitionMainViewModel RootViewModel;
        private Installation CurrentInstallation;
        /// <summary>
        /// One-based count of the steps started in the current installation. ExtendedStep,
        /// InstallFile and UploadFile each increment it before computing progress text and
        /// percentages.
        /// </summary>
        private int _StepIndex;
        private readonly TaskUpdateServiceConsumer Updates;
        /// <summary>
        /// Increased by the count that DeleteItem returns. Unlike the counters below,
        /// CleanupFileCache does not reset it.
        /// </summary>
        protected int FilesDeleted;
        private TaskDataServiceConsumer TaskServices;
        /// <summary>
        /// FilesCopied, FilesUploaded, FoldersCreated and FileCacheByteCount are all zeroed by
        /// CleanupFileCache, so after a mid-update flush they count only work done since that
        /// flush. FilesCopied also goes into the .itfg header at offset 16.
        /// </summary>
        private int FilesCopied;
        private int FilesUploaded;
        private int FoldersCreated;
        private int FileCacheByteCount;
        /// <summary>
        /// Numbers each .itfg written in this broker's lifetime. It is incremented before the name
        /// is built, so the first group is named group_update1.itfg.
        /// </summary>
        private int ITFGCount;
        /// <summary>
        /// Device paths that UploadFile could not read and that were not marked as allowed to be
        /// missing.
        /// </summary>
        private List<string> FilesNotFound;
        private ISessionToken SessionToken;
        private bool _gotToCleanup;
        /// <summary>
        /// Lazily parsed info.xml. Null means the next access to DeviceStateCache reads the drive
        /// again and sets Platform afresh.
        /// </summary>
        private XmlDocument _DeviceStateCache;
        /// <summary>
        /// _SerialNumber and _Sku are memoized by their properties and cleared together with the
        /// XML cache, so they are recomputed after a reconnect.
        /// </summary>
        private string _SerialNumber;
        private string _Sku;

        public Platforms Platform { get; set; }

        /// <summary>
        /// True only while the broker is waiting on ResumeSignal, that is, during a reboot prompt
        /// or WaitForReconnect. It lets outside code tell an expected disconnect from a failure.
        /// </summary>
        public bool IsExpectedToReconnect { get; private set; }

        /// <summary>
        /// The setter silently ignores values above the installation's item count. For example,
        /// with 4 items, the step after 4 leaves StepIndex at 4. It reads
        /// CurrentInstallation.Items, so StartUpdate must have set the installation first.
        /// </summary>
        private int StepIndex
        {
            get { return _StepIndex; }
            set
            {
                // Equal to Count is allowed, because the last step's index equals the number of
                // items.
                if (value <= CurrentInstallation.Items.Count)
                {
                    _StepIndex = value;
                }
            }
        }

        protected IEndpointConfig EndpointManager { get; set; }

        protected IApplicationSettingsReader SettingsReader { get; set; }

        protected IUpdate UpdateI { get; set; }

        protected ILog Logger { get; set; }

        public VolumeDetails Drive { get; set; }

        /// <summary>
        /// Drive.Name is used as the root directory, so for a drive named E:\ this is E:\info.xml.
        /// </summary>
        private string InfoXmlPath => Path.Combine(Drive.Name, "info.xml");

        public string Token { get; private set; }

        public ProgressDelegate ProgressCallback
        {
            get { return Callbacks.Progress; }
        }

        /// <summary>
        /// Recreated before each reboot wait. Resume completes it with null on success or with the
        /// exception it caught, and the waiting code rethrows a non-null result.
        /// </summary>
        private TaskCompletionSource<Exception> ResumeSignal { get; set; }

        private IPlatformBroker Platformer { get; set; }

        /// <summary>
        /// Local scratch file holding the .itfg header followed by the appended .itf payloads. It
        /// is recreated by InitializeFileCache after each flush.
        /// </summary>
        private Stream FileCacheStream { get; set; }

        private BinaryWriter FileCacheWriter { get; set; }

        /// <summary>
        /// Replaced in the constructor with a call to the handshake, so RenewToken obtains a new
        /// token the same way the constructor did.
        /// </summary>
        private Func<Task<string>> TokenFactory = () => null;

        /// <summary>
        /// Obtains a token synchronously and copies it into the shared session token. It replaces
        /// TaskServices' progress callback with one that does nothing, and opens the scratch cache
        /// right away, so a broker always holds an open scratch file until it is disposed.
        /// </summary>
        public LorsatixBroker(VolumeDetails drive, TaskDataServiceConsumer taskServices, IHandshaking handershake, IgnitionMainViewModel rootViewModel, IApplicationSettingsReader settingsReader, IUpdate update, ILog logger, IPlatformBroker platformer, ISessionToken sessionToken)
        {
            Platformer = platformer;
            TokenFactory = () => Task.FromResult(handershake.NewToken("Lorsatix"));
            RootViewModel = rootViewModel;
            Drive = drive;
            TaskServices = taskServices;
            // Blocks on the factory's task. The factory wraps a synchronous call in
            // Task.FromResult, so the result is already available.
            Token = TokenFactory().Result;
            SessionToken = sessionToken;
            sessionToken.Token = Token;
            SettingsReader = settingsReader;
            UpdateI = update;
            Logger = logger;
            FilesNotFound = new List<string>();
            Platform = Platforms.None;
            Updates = new TaskUpdateServiceConsumer(UpdateI, logger);
            // Two discard parameters, so progress reported by the data service is dropped rather
            // than forwarded to the UI.
            TaskServices.ProgressCallback = (_, __) => { };
            FilesDeleted = 0;
            EndpointManager = new EndpointConfigManager();
            EndpointManager.SetPlatformer(Platformer);
            // Truncates or creates the scratch file and writes its 20-byte placeholder header
            // before any .itf data is appended.
            InitializeFileCache();
            ITFGCount = 0;
        }

        /// <summary>
        /// Called when the device comes back. It clears cached device data so the next read reloads
        /// info.xml from the reconnected drive, then releases whichever wait, ExtendedStep's reboot
        /// prompt or WaitForReconnect, is awaiting ResumeSignal.
        /// </summary>
        public async Task Resume()
        {
            try
            {
                ClearDeviceStateCache();
                // TrySetResult does nothing if the signal is already completed, so repeated Resume
                // calls do not throw for that reason.
                ResumeSignal.TrySetResult(null);
            }
            catch (Exception e)
            {
                ResumeSignal.TrySetResult(e);
            }
        }

        public bool GotToCleanup
        {
            get { return _gotToCleanup; }
            set { _gotToCleanup = value; }
        }

        /// <summary>
        /// True once Cleanup has run, because it simply mirrors GotToCleanup.
        /// </summary>
        public bool NeedExceptionCleanup
        {
            get { return GotToCleanup; }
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
        /// The first read loads info.xml by blocking on GetInfoXml and then sets Platform. It
        /// returns i1 when tool_info/main exists. Otherwise it uses the tool_info platform
        /// attribute, falling back to the volume label, in lower case. Any name other than the five
        /// listed throws, so any caller that touches the cache can fail on an unknown device.
        /// </summary>
        private XmlDocument DeviceStateCache
        {
            get
            {
                if (_DeviceStateCache == null)
                {
                    // The field is assigned before the lookups below, so GetInfoXmlElementList and
                    // GetInfoXmlXPath re-enter this getter, find the field non-null and return it
                    // without recursing again.
                    _DeviceStateCache = GetInfoXml().Result;
                    // GetInfoXmlElementList returns null when nothing matches, so a non-null
                    // result means at least one tool_info/main element exists.
                    if (GetInfoXmlElementList("tool_info", "main") != null)
                    {
                        Platform = Platforms.i1;
                    }
                    else
                    {
                        XmlNodeList platformNodes = GetInfoXmlXPath("tool_info/@platform");
                        // The volume label is the fallback used when info.xml carries no platform
                        // attribute, for example a drive labelled "I2" with an empty info.xml
                        // gives "i2".
                        string platformName = Drive.VolumeLabel.ToLower();
                        if (platformNodes != null && platformNodes.Count > 0)
                        {
                            // An attribute node's Value is its text. The ?? keeps the label if the
                            // value is null.
                            platformName = platformNodes[0].Value?.ToLower() ?? platformName;
                        }
                        if (platformName == "t2")
                        {
                            Platform = Platforms.t2;
                        }
                        else if (platformName == "i3")
                        {
                            Platform = Platforms.i3;
                        }
                        else if (platformName == "i2")
                        {
                            Platform = Platforms.i2;
                        }
                        else if (platformName == "chimera")
                        {
                            Platform = Platforms.chimera;
                        }
                        else if (platformName == "cerberus")
                        {
                            Platform = Platforms.cerberus;
                        }
                        else
                        {
                            // Thrown from inside the getter, so the message reaches whichever
                            // caller first touched DeviceStateCache, such as SerialNumber or
                            // GetDeviceState.
                            throw new Exception("Unrecognized BriteZo device. Please contact customer support");
                        }
                    }
                }
                return _DeviceStateCache;
            }
            set
            {
                _DeviceStateCache = value;
            }
        }

        /// <summary>
        /// Forces the next access to reload info.xml, re-detect the platform and recompute serial
        /// number and SKU.
        /// </summary>
        public void ClearDeviceStateCache()
        {
            _DeviceStateCache = null;
            _SerialNumber = null;
            _Sku = null;
        }

        public string GetInfoXmlElement(params string[] keys)
        {
            string result = null;
            XmlDocument document = DeviceStateCache;
            if (document != null)
            {
                string xpath = "";
                foreach (string key in keys)
                {
                    // For example, ("tool_info", "registration", "@sn") becomes
                    // "/tool_info/registration/@sn".
                    xpath += string.Format("/{0}", key);
                }
                XmlNodeList nodes = document.SelectNodes(xpath);
                // An empty XmlDocument, returned when info.xml could not be read, matches nothing
                // and so also yields null here.
                if (nodes.Count == 1)
                {
                    result = nodes[0].Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs an XPath given as-is, which may be relative to the document node. It returns null
        /// instead of an empty list when nothing matches.
        /// </summary>
        public XmlNodeList GetInfoXmlXPath(string xpath)
        {
            XmlNodeList result = null;
            XmlDocument document = DeviceStateCache;
            if (document != null)
            {
                XmlNodeList nodes = document.SelectNodes(xpath);
                if (nodes.Count > 0)
                {
                    result = nodes;
                }
            }
            return result;
        }

        /// <summary>
        /// Same path building as GetInfoXmlElement, but it returns every match, or null when there
        /// are none, so callers test for null rather than Count.
        /// </summary>
        public XmlNodeList GetInfoXmlElementList(params string[] keys)
        {
            XmlNodeList result = null;
            XmlDocument document = DeviceStateCache;
            if (document != null)
            {
                string xpath = "";
                foreach (string key in keys)
                {
                    xpath += string.Format("/{0}", key);
                }
                XmlNodeList nodes = document.SelectNodes(xpath);
                if (nodes.Count > 0)
                {
                    result = nodes;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true and the converted attribute only for a node whose "name" attribute equals
        /// the name given. The check for at least two attributes means the node must have both
        /// "name" and the requested attribute.
        /// </summary>
        public bool GetXmlElementListAttributeValue<T>(XmlNode node, string name, string attribute, out T value)
        {
            bool found = false;
            value = default(T);
            // CompareTo is a culture-sensitive comparison, and 0 means the strings compare as
            // equal.
            if (node.Attributes.Count >= 2 && node.Attributes["name"] != null && node.Attributes["name"].Value.CompareTo(name) == 0 && node.Attributes[attribute] != null)
            {
                // Convert.ChangeType throws for text that does not convert to T, for example "abc"
                // as int, and that exception is not caught here.
                value = (T)Convert.ChangeType(node.Attributes[attribute].Value, typeof(T));
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Returns the first node in list order whose name matches. The out value stays default(T)
        /// when none match.
        /// </summary>
        public bool GetXmlElementListAttributeValue<T>(XmlNodeList nodeList, string name, string attribute, out T value)
        {
            bool found = false;
            value = default(T);
            foreach (XmlNode node in nodeList)
            {
                if (GetXmlElementListAttributeValue<T>(node, name, attribute, out value))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Builds the document with whitespace preserved, so OuterXml later sent in GetDeviceState
        /// keeps the device's original layout.
        /// </summary>
        protected async Task<XmlDocument> GetInfoXml()
        {
            XmlDocument result = new XmlDocument { PreserveWhitespace = true };
            string text = await LorsatixComponent.ReadTextFile(InfoXmlPath);
            // A null read leaves the document empty instead of throwing. EnsureValidInfoXml then
            // sees no child nodes.
            if (text != null)
            {
                result.LoadXml(text);
            }
            return result;
        }

        /// <summary>
        /// In production mode an empty info.xml counts as valid. Otherwise it needs at least one
        /// child node. Reading DeviceStateCache can also throw for an unknown platform.
        /// </summary>
        protected bool EnsureValidInfoXml()
        {
            return DeviceStateCache.HasChildNodes || IgnitionSettings.IsProductionMode;
        }

        public string SerialNumber
        {
            get
            {
                if (_SerialNumber == null)
                {
                    string serialNumber = null;
                    try
                    {
                        serialNumber = GetInfoXmlElement("tool_info", "registration", "@sn");
                        if (serialNumber == null)
                        {
                            if (!IgnitionSettings.IsProductionMode)
                            {
                                // This throw lands in the catch below, so callers see the outer
                                // exception with this one as its inner exception.
                                throw new Exception("Device serial number cannot be determined.");
                            }
                            serialNumber = "0";
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Device serial number cannot be determined.", e);
                    }
                    _SerialNumber = serialNumber;
                }
                // Runs on every get, so the session token is refreshed again after
                // ClearDeviceStateCache resets the cached value.
                SessionToken.SerialNumber = _SerialNumber;
                return _SerialNumber;
            }
        }

        /// <summary>
        /// Chooses the attribute path by Platform, which must already be set by a read of
        /// DeviceStateCache. A missing value throws. Cerberus SKUs are kept raw, and others are
        /// prefixed with the platform name.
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
                        if (Platform == Platforms.i1)
                        {
                            sku = GetInfoXmlElement("tool_info", "oem", "@tool_oem");
                        }
                        else if (Platform == Platforms.cerberus)
                        {
                            sku = GetInfoXmlElement("tool_info", "@sku");
                        }
                        else
                        {
                            sku = GetInfoXmlElement("tool_info", "registration", "@tool_oem");
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Device SKU cannot be determined.", e);
                    }
                    if (sku == null)
                    {
                        throw new Exception("Device SKU cannot be determined.");
                    }
                    if (Platform == Platforms.cerberus)
                    {
                        _Sku = sku;
                    }
                    else
                    {
                        // Example: platform i2 and attribute "X1" give "I2_X1". Chimera gives
                        // "CHIMERA_X1", which Replace turns into "I3_X1".
                        _Sku = (Platform.ToString().ToUpper() + "_" + sku).Replace("CHIMERA", "I3");
                    }
                }
                return _Sku;
            }
        }

        /// <summary>
        /// Rebuilt on each read from the current info.xml and installation. It collects version
        /// strings into a dictionary whose keys depend on the platform layout, then turns a chosen
        /// subset into a one-line summary for the session panel. It also reads SerialNumber and
        /// Sku, so it can throw when they cannot be determined.
        /// </summary>
        private LorsatixSessionInfoViewModel UpdateDetails
        {
            get
            {
                Dictionary<string, string> versions = new Dictionary<string, string>();
                if (Platform == Platforms.i1)
                {
                    versions["sw_rev"] = GetInfoXmlElement("tool_info", "main", "@sw_rev");
                    versions["svn"] = GetInfoXmlElement("tool_info", "main", "@svn");
                    versions["dbnames"] = GetInfoXmlElement("tool_info", "system_db", "@info");
                    versions["dtc"] = GetInfoXmlElement("tool_info", "system_db", "@dtc");
                    versions["vin"] = GetInfoXmlElement("tool_info", "system_db", "@vin");
                    versions["info"] = GetInfoXmlElement("tool_info", "system_db", "@info");
                    XmlNodeList databases = GetInfoXmlElementList("tool_info", "db");
                    if (databases != null)
                    {
                        foreach (XmlNode database in databases)
                        {
                            // Keys are built from the manufacturer, such as "GM-tune" or "GM-pid".
                            // A later database with the same manufacturer overwrites the earlier
                            // value.
                            if (database.Attributes["tune"] != null && database.Attributes["tune"].Value != null)
                            {
                                versions[database.Attributes["mfr"].Value + "-tune"] = database.Attributes["tune"].Value;
                            }
                            if (database.Attributes["pid"] != null && database.Attributes["pid"].Value != null)
                            {
                                versions[database.Attributes["mfr"].Value + "-pid"] = database.Attributes["pid"].Value;
                            }
                        }
                    }
                }
                else
                {
                    XmlNodeList applications = GetInfoXmlElementList("tool_info", "applications", "application");
                    if (applications != null)
                    {
                        foreach (XmlNode application in applications)
                        {
                            if (application.Attributes.Count > 0 && application.Attributes["name"] != null && application.Attributes["rev"] != null)
                            {
                                // The "gui" application is stored as "application-gui", so it is
                                // kept apart from the "databases-gui" key set below.
                                string key = application.Attributes["name"].Value == "gui" ? "application-gui" : application.Attributes["name"].Value;
                                versions[key] = application.Attributes["rev"].Value;
                            }
                        }
                    }
                    XmlNodeList databases = GetInfoXmlElementList("tool_info", "databases", "database");
                    if (databases != null)
                    {
                        versions["dbnames"] = GetInfoXmlElement("tool_info", "databases", "@dbnames");
                        versions["dtc"] = GetInfoXmlElement("tool_info", "databases", "@dtc");
                        versions["vin"] = GetInfoXmlElement("tool_info", "databases", "@vin");
                        versions["databases-gui"] = GetInfoXmlElement("tool_info", "databases", "@gui");
                        foreach (XmlNode database in databases)
                        {
                            if (database.Attributes.Count > 0 && database.Attributes["mfr"] != null)
                            {
                                if (database.Attributes["tune"] != null)
                                {
                                    versions[database.Attributes["mfr"].Value + "-tune"] = database.Attributes["tune"].Value;
                                }
                                if (database.Attributes["pid"] != null)
                                {
                                    versions[database.Attributes["mfr"].Value + "-pid"] = database.Attributes["pid"].Value;
                                }
                            }
                        }
                    }
                    versions["system-rev"] = GetInfoXmlElement("tool_info", "system", "@rev");
                    versions["system-config"] = GetInfoXmlElement("tool_info", "system", "@config");
                }

                // Only keys listed in IsHighPriorityVersion appear. Each pair is written as
                // key:value plus a space, and "None" is shown as "--", so {dtc: "5", vin: "None"}
                // yields "dtc:5 vin:-- ".
                string details = versions
                    .Where(i => IsHighPriorityVersion(i.Key))
                    .Aggregate("", (str, kv) => str + string.Format("{0}:{1}{2}", kv.Key, kv.Value == "None" ? "--" : kv.Value, " "));
                string packageName = "";
                string packageDescription = "";
                if (CurrentInstallation != null)
                {
                    // Counts items by matching compact JSON text, so metadata serialized with a
                    // space after the colon would not be counted as a file.
                    int fileCount = CurrentInstallation.Items
                        .Where(i => i.Metadata.Contains("\"UpdateType\":\"File\""))
                        .ToList()
                        .Count;
                    packageName = string.Format("{0} ({1} files)", CurrentInstallation.Package, fileCount);
                    packageDescription = string.Format("{0} files, {1} total update tasks)", fileCount, CurrentInstallation.Items.Count);
                }
                string endpoint = EndpointManager.GetRegistryItemFromKey("Software\\Ignition\\Registration\\EndpointConfig");
                // The shortening applies only when the registry endpoint is set and is not
                // "Staging".
                if (endpoint != "Staging" && packageName != null && packageName != "" && endpoint != null)
                {
                    // Example: "Pkg r12 (3 files)" has " r" at index 3, so the substring is " r12
                    // (3 files)" and the result is "Package r12 (3 files)". Without " r" the name
                    // is left unchanged.
                    int revisionIndex = packageName.IndexOf(" r");
                    if (revisionIndex >= 0)
                    {
                        packageName = packageName.Substring(revisionIndex, packageName.Length - revisionIndex);
                        packageName = packageName.Insert(0, "Package");
                    }
                }
                // Before StartUpdate sets an installation, both package fields read "Waiting...".
                return new LorsatixSessionInfoViewModel(Platformer, versions)
                {
                    SessionInfoMinimized = false,
                    Details = details,
                    PackageName = CurrentInstallation == null ? "Waiting..." : packageName,
                    PackageDescription = CurrentInstallation == null ? "Waiting..." : packageDescription,
                    SerialNumber = SerialNumber,
                    Sku = Sku,
                    TuneLevel = "",
                    VinConnected = "",
                    VinLock = "",
                    OemConnected = ""
                };
            }
        }

        /// <summary>
        /// Only these keys go into the Details summary, while the view model still receives the
        /// full dictionary.
        /// </summary>
        private bool IsHighPriorityVersion(string key)
        {
            return new string[] { "vehicle", "dbnames", "dtc", "vin", "databases-gui", "DCX-tune", "FORD-tune", "GM-tune" }.Contains(key);
        }

        /// <summary>
        /// Resets the batch counters, closes the current scratch file and starts a new one with a
        /// fresh header. It is called after each flushed .itfg and from Cleanup, so the scratch
        /// stream is never left closed.
        /// </summary>
        public void CleanupFileCache()
        {
            FilesCopied = 0;
            FilesUploaded = 0;
            FoldersCreated = 0;
            FileCacheByteCount = 0;
            // The writer is disposed before the stream is closed, so any buffered bytes are
            // flushed first.
            FileCacheWriter.Dispose();
            FileCacheStream.Close();
            FileCacheStream.Dispose();
            InitializeFileCache();
        }

        /// <summary>
        /// Completes synchronously. Setting GotToCleanup is what makes NeedExceptionCleanup report
        /// true afterwards.
        /// </summary>
        public Task Cleanup()
        {
            ClearDeviceStateCache();
            CleanupFileCache();
            GotToCleanup = true;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Do custom update
        /// </summary>
        /// <param name="updateItem"></param>
        /// <param name="userGuid"></param>
        /// <returns></returns>
        public Task ExtendedStep(UpdateItem updateItem, string userGuid)
        {
            // Advances the step counter before the work is queued, so progress text reflects this
            // step. Metadata["UpdateType"] then selects folder creation, deletion or a prompt, and
            // any other value throws NotImplementedException. Missing required metadata keys throw
            // KeyNotFoundException from inside the task.
            StepIndex++;
            // The whole step runs on a pool thread, and its exceptions surface to whoever awaits
            // the returned task.
            return Task.Run(async () =>
            {
                Dictionary<string, string> metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(updateItem.Metadata);
                if (metadata["UpdateType"] == "NewFolder")
                {
                    // Example: step 3 of 12 gives (int)(100 × 0.25) = 25.
                    int percentComplete = (int)(100f * ((float)StepIndex / CurrentInstallation.Items.Count));
                    ProgressCallback("@@@Creating new folder", percentComplete, null);
                    await LorsatixComponent.NewFolder(CombineDevicePath(metadata["NewFolderPath"]));
                    FoldersCreated++;
                }
                else if (metadata["UpdateType"] == "Delete")
                {
                    int percentComplete = (int)(100f * ((float)StepIndex / CurrentInstallation.Items.Count));
                    string destination = metadata["Destination"];
                    // A dot after the last slash means a file. "a/b/c.txt" has slash 3 and dot 5,
                    // so it is a file. "a.b/c" has slash 3 and dot 1, so it is a folder. With
                    // neither character, both indexes are -1, so it is treated as a folder.
                    bool isFile = destination.LastIndexOf('/') < destination.LastIndexOf('.');
                    string message = string.Format("@@@{0} {1} ({2}/{3})", DeviceActions.Delete.ToGerund(), isFile ? "file" : "folder", StepIndex, CurrentInstallation.Items.Count);
                    ProgressCallback(message, percentComplete, null);
                    FilesDeleted += await LorsatixComponent.DeleteItem(CombineDevicePath(destination), isFile);
                }
                else if (metadata["UpdateType"] == "Prompt")
                {
                    string message = metadata["Message"];
                    // PromptType is optional and defaults to "Ok". Message and Title are required.
                    string promptType = metadata.ContainsKey("PromptType") ? metadata["PromptType"] : "Ok";
                    string title = metadata["Title"];
                    TimeSpan breakOutDuration = PromptUser.BreakOutDuration(metadata);
                    // A reboot notice does not return until Resume is called, in the same way as
                    // WaitForReconnect. The previous view returned by SetViewHandler is restored
                    // afterwards.
                    if (promptType == "RebootNotification")
                    {
                        var vm = new ConnectDeviceViewModel();
                        vm.UpdateText = message;
                        vm.Title = title;
                        var currentVm = SetViewHandler(vm);
                        IsExpectedToReconnect = true;
                        // The signal must exist before IsExpectedToReconnect is observed and
                        // Resume is called, or Resume would find the previous or a null signal.
                        ResumeSignal = new TaskCompletionSource<Exception>();
                        var failure = await ResumeSignal.Task;
                        IsExpectedToReconnect = false;
                        if (failure != null)
                        {
                            throw failure;
                        }
                        // After the reboot, info.xml may differ, so cached values are dropped
                        // before the session panel is rebuilt.
                        ClearDeviceStateCache();
                        SetSessionInfo(UpdateDetails);
                        SetViewHandler(currentVm);
                    }
                    else
                    {
                        var prompt = new PromptUser(SetViewHandler);
                        bool accepted = await prompt.PromptUserYesNo(message, promptType, title, breakOutDuration);
                        // Cancels when a YesContinueNoExit or Waiting prompt is declined, or when
                        // an OkExit prompt is accepted. Every other combination continues.
                        if ((promptType == "YesContinueNoExit" && !accepted) || (promptType == "OkExit" && accepted) || (promptType == "Waiting" && !accepted))
                        {
                            throw new CustomerCancellationException("Update Cancelled", null);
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
        /// Flushes any pending .itf data as a final group and waits for the device to return. It
        /// then reports a summary of the counters, any Notes in the installation metadata, and
        /// marks the session Installed.
        /// </summary>
        public async Task FinishUpdate()
        {
            // A zero byte count means no .itf file is waiting in the scratch cache, so no group is
            // written and no reboot is awaited.
            if (FileCacheByteCount > 0)
            {
                await WriteItfg();
                await WaitForReconnect();
            }
            string[] results = new string[]
            {
                FilesCopied > 0 ? string.Format("{0} files copied", FilesCopied) : null,
                FoldersCreated > 0 ? string.Format("{0} folders created", FoldersCreated) : null,
                FilesUploaded > 0 ? string.Format("{0} files uploaded", FilesUploaded) : null,
                FilesDeleted > 0 ? string.Format("{0} files deleted", FilesDeleted) : null
            }.Where(x => x != null).ToArray();
            string summary = string.Join(", ", results);
            string message = "Completing operation.\n(this could take up to a few minutes...)";
            if (!string.IsNullOrWhiteSpace(summary))
            {
                message = message + ": " + summary;
            }
            JToken notesToken;
            // Installation metadata is parsed untyped, giving a JObject that implements
            // IDictionary<string, JToken>, so TryGetValue can look up "Notes".
            if (CurrentInstallation != null && !string.IsNullOrWhiteSpace(CurrentInstallation.Metadata) && (JsonConvert.DeserializeObject(CurrentInstallation.Metadata) as IDictionary<string, JToken>).TryGetValue("Notes", out notesToken))
            {
                // Notes is read as a sequence of strings, one per line, for example ["a","b"]
                // becomes "a" and "b" on separate lines.
                string notes = string.Join(Environment.NewLine, notesToken.Values<string>());
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    ProgressCallback(notes, null, null);
                }
            }
            ProgressCallback(message, null, null);
            // Rebuilt after the flush and reconnect, so the version list reflects the updated
            // info.xml.
            LorsatixSessionInfoViewModel details = UpdateDetails;
            details.CurrentStatus = "Installed";
            SetSessionInfo(details);
        }

        /// <summary>
        /// Outside production mode it first polls once a second until info.xml has content. It then
        /// produces a JSON object with Sku, SerialNumber, an AvailableSpace value, the raw info.xml
        /// and, where found, the updater version, and refreshes the session panel.
        /// </summary>
        public async Task<string> GetDeviceState()
        {
            ClearDeviceStateCache();
            // Production mode skips the loop entirely, and EnsureValidInfoXml would accept an
            // empty document there anyway.
            bool validatingEeprom = !IgnitionSettings.IsProductionMode;
            while (validatingEeprom)
            {
                try
                {
                    // Reading DeviceStateCache here also detects the platform, which is where
                    // unknown devices throw and reach the catch below.
                    if (EnsureValidInfoXml())
                    {
                        validatingEeprom = false;
                    }
                    else
                    {
                        // Read info.xml afresh on the next pass, once the device has written it
                        ClearDeviceStateCache();
                        await Task.Delay(1000);
                    }
                }
                catch (Exception e)
                {
                    Logger.ExceptionReport(e, "info.xml parsing error.");
                    // On a parse or detection failure, the raw text is read again so that a serial
                    // number can still be pulled out and the content logged.
                    string infoXml = await LorsatixComponent.ReadTextFile(InfoXmlPath);
                    string[] files = new string[] { infoXml };
                    string serialNumber = "0";
                    // Accepts the serial in either quote style, for example sn='A1' or sn="A1".
                    // Without a match, "0" is reported.
                    Match singleQuoted = Regex.Match(infoXml, "sn='(\\w+)'");
                    Match doubleQuoted = Regex.Match(infoXml, "sn=\"(\\w+)\"");
                    if (singleQuoted.Success)
                    {
                        serialNumber = singleQuoted.Groups[1].Value;
                    }
                    else if (doubleQuoted.Success)
                    {
                        serialNumber = doubleQuoted.Groups[1].Value;
                    }
                    UpdateI.Log(JsonConvert.SerializeObject(new
                    {
                        SerialNumber = serialNumber,
                        Message = "This device state failed parsing",
                        Files = files,
                        Status = "failure"
                    }));
                    // Rethrows after logging, so callers still see the original failure.
                    throw;
                }
            }
            return await Task.Factory.StartNew(() =>
            {
                Dictionary<string, object> state = new Dictionary<string, object>();
                IDictionary<string, JToken> deviceState = new Dictionary<string, JToken>();
                // Production runs are tagged with "0" and the tag of the SKU chosen in the main
                // view model.
                if (IgnitionSettings.IsProductionMode)
                {
                    state.Add("Tags", new string[] { "0", RootViewModel.SkuToProduce.Tag });
                    state.Add("ProductionMode", "true");
                }
                deviceState["info.xml"] = "";
                try
                {
                    // If the cache cannot be read, the info.xml entry stays as the empty string
                    // set just above.
                    deviceState["info.xml"] = DeviceStateCache.OuterXml;
                }
                catch
                {
                }
                state.Add("Sku", Sku);
                state.Add("SerialNumber", SerialNumber);
                // Below 110,000,000 bytes the exact free space is sent; at or above it only "Good"
                // is sent.
                if (Drive.AvailableSpace < 110000000L)
                {
                    state.Add("AvailableSpace", Drive.AvailableSpace.ToString());
                }
                else
                {
                    state.Add("AvailableSpace", "Good");
                }
                state.Add("DeviceState", deviceState);
                // These platforms keep the updater version file on the device drive itself. Others
                // look for a separate CD-ROM drive whose name matches the regex. Newlines are
                // stripped, so "1.2\n" is sent as "1.2".
                if (Platform == Platforms.i2 || Platform == Platforms.i3 || Platform == Platforms.t2 || Platform == Platforms.chimera || Platform == Platforms.cerberus)
                {
                    string updaterVersion = LorsatixComponent.ReadTextFile(Path.Combine(Drive.Name, "Updater/version.txt")).Result?.Replace("\n", "");
                    state.Add("UpdaterVersion", updaterVersion ?? "");
                }
                else
                {
                    // When no such drive is found, UpdaterVersion is left out of the state instead
                    // of being sent empty.
                    VolumeDetails updaterDrive = Platformer.FindDeviceDrives(new Regex("(Britezo)$"), DriveType.CDRom).FirstOrDefault();
                    if (updaterDrive != null)
                    {
                        string updaterVersion = LorsatixComponent.ReadTextFile(Path.Combine(updaterDrive.Name, "version.txt")).Result?.Replace("\n", "");
                        state.Add("UpdaterVersion", updaterVersion ?? "");
                    }
                }
                // Runs inside the factory task, so the session panel is updated from a pool
                // thread.
                SetSessionInfo(UpdateDetails);
                return JsonConvert.SerializeObject(state);
            });
        }

        /// <summary>
        /// Downloads the item, then takes one of three paths. Files ending in .itf are appended to
        /// the scratch cache and grouped into .itfg files. An .itf larger than the usable space
        /// throws with a listing of the drive. Every other file is written straight to its path
        /// under the drive root.
        /// </summary>
        public async Task InstallFile(string networkUri, string deviceFileId, UpdateItem item)
        {
            StepIndex++;
            NamedUpdateItem namedItem = item as NamedUpdateItem;
            Dictionary<string, string> metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(namedItem.Metadata);
            string itemKind = "Files";
            string updateMessage = string.Format("@@@{0} {1} ({2}/{3})", DeviceActions.Download.ToGerund(), itemKind, StepIndex, CurrentInstallation.Items.Count);
            ProgressCallback(updateMessage, ProgressValues.ShowSpinner, null);
            StreamResult fileData = await TaskServices.GetDownloadStreamAsync(Token, namedItem.Identifier);
            // The regex is case-insensitive and anchored to the end, so "a/B.ITF" matches but
            // "a.itf.bak" does not.
            if (Regex.IsMatch(deviceFileId, ITF_FILE_REGX))
            {
                // Keeps 5,000,000 bytes in reserve. With 30,000,000 free, a download counts as too
                // large above 25,000,000 bytes.
                long usableSpace = Drive.AvailableSpace - 5000000L;
                bool tooLarge = fileData.Length > usableSpace;
                // A config overlay marked "ToLarge" is always flushed as a group on its own,
                // whether it fits alongside the pending data or not.
                if (deviceFileId.Contains("config_overlay") && metadata.ContainsKey("ToLarge") && !tooLarge)
                {
                    // If it fits with what is already cached, it joins that group and the whole
                    // group is written. Otherwise the else branch first writes the pending group,
                    // then the overlay alone, with a reboot after each.
                    if (FileCacheByteCount + fileData.Length < usableSpace)
                    {
                        LorsatixComponent.StreamTransfer(fileData.Stream, FileCacheWriter, fileData.Length, pct => ProgressCallback(updateMessage, pct, null));
                        FileCacheByteCount += fileData.Length;
                        FilesCopied++;
                        await WriteItfg();
                        await WaitForReconnect();
                        CleanupFileCache();
                    }
                    else
                    {
                        // When the cache is empty, FileCacheByteCount is 0, so the sum equals the
                        // overlay size, which already fits, and this branch is not reached.
                        await WriteItfg();
                        await WaitForReconnect();
                        CleanupFileCache();
                        LorsatixComponent.StreamTransfer(fileData.Stream, FileCacheWriter, fileData.Length, pct => ProgressCallback(updateMessage, pct, null));
                        FileCacheByteCount += fileData.Length;
                        FilesCopied++;
                        await WriteItfg();
                        await WaitForReconnect();
                        CleanupFileCache();
                    }
                }
                else if (!tooLarge)
                {
                    // Flushes the current group first when adding this file would exceed usable
                    // space. Example: 20 MB cached, a 10 MB file and 25 MB usable gives 30 > 25,
                    // so the 20 MB group is written, then the file starts a new group.
                    if (FileCacheByteCount + fileData.Length > usableSpace)
                    {
                        await WriteItfg();
                        await WaitForReconnect();
                        CleanupFileCache();
                    }
                    LorsatixComponent.StreamTransfer(fileData.Stream, FileCacheWriter, fileData.Length, pct => ProgressCallback(updateMessage, pct, null));
                    FileCacheByteCount += fileData.Length;
                    FilesCopied++;
                }
                else
                {
                    // The message lists the drive's top-level files and folders to help explain
                    // the lack of space.
                    string filesOnDevice = string.Join(",", Directory.GetFiles(Drive.Path));
                    filesOnDevice += string.Join(",", Directory.GetDirectories(Drive.Path));
                    throw new Exception(string.Format("Not enough room on device for update file {0}. File size: {1}. Available space: {2}, Drive space: {3}, Files On Device: {4}", deviceFileId, fileData.Length, Drive.AvailableSpace, Drive.TotalSpace, filesOnDevice));
                }
            }
            else
            {
                // NaturalizePath is applied first, so the separator checks below see the host's
                // path style.
                deviceFileId = Platformer.NaturalizePath(deviceFileId);
                // A leading separator is removed because Path.Combine discards its first argument
                // when the second is rooted, which would write outside Drive.Name.
                if (deviceFileId.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.CurrentCulture) || deviceFileId.StartsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.CurrentCulture))
                {
                    deviceFileId = deviceFileId.Substring(1);
                }
                string filePath = CombineDevicePath(deviceFileId);
                // CombineDevicePath throws before any write if the path resolves outside the drive
                // root.
                await LorsatixComponent.WriteStream(fileData.Stream, filePath);
            }
        }

        public Task InstallFirmware(string networkUri, UpdateItem item)
        {
            throw new NotSupportedException("Firmware installation is not supported for this device.");
        }

        /// <summary>
        /// Must be called before any step method, because the progress, view and session delegates
        /// are all read from this bag.
        /// </summary>
        public void OnCreated(CallbackBag callbacks)
        {
            Callbacks = callbacks;
        }

        /// <summary>
        /// Updates both the broker's Token and the shared session token, so later service calls use
        /// the new value.
        /// </summary>
        public async Task RenewToken()
        {
            Token = await TokenFactory();
            SessionToken.Token = Token;
        }

        /// <summary>
        /// Records the installation and resets the step counter. When the device is not up to date,
        /// not in production mode, not registering and this is the first session run, it reorders
        /// the items: critical ones first, then a yes/no prompt, then the rest. Declining the
        /// prompt throws CustomerCancellationException in ExtendedStep.
        /// </summary>
        public async Task<bool> StartUpdate(Installation installationObject)
        {
            CurrentInstallation = installationObject;
            StepIndex = 0;
            SetSessionInfo(UpdateDetails);
            IDictionary<string, JToken> metadata = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(installationObject.Metadata);
            // A missing or false "UpToDate" counts as not up to date.
            bool upToDate = metadata.TryGetValue("UpToDate", out JToken upToDateToken)
                && upToDateToken.Value<bool>();
            bool registerDevice = metadata.ContainsKey("Register") && metadata["Register"].Value<bool>();
            // Metadata must contain "SessionExecutionCount" on this path, or the indexer below
            // throws KeyNotFoundException.
            if (!upToDate && !IgnitionSettings.IsProductionMode && !registerDevice)
            {
                // Critical items are installed first, then the user is asked before the remaining items are installed.
                var missedCriticalVersionItems = installationObject.Items
                    .Where(item =>
                    {
                        var itemMetadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);
                        return itemMetadata.ContainsKey("IsCritical") && bool.TryParse(itemMetadata["IsCritical"], out bool isCritical) && isCritical;
                    });
                // Get a list of all the items that aren't critical versions.
                var nonCriticalVersionItems = installationObject.Items.Except(missedCriticalVersionItems);
                // Only a count of exactly 1 triggers the reordering, so later runs in a session
                // keep the original order.
                int count = metadata["SessionExecutionCount"].Value<int>();
                // With no non-critical items, there is nothing to ask about and the list is left
                // as it is.
                if (nonCriticalVersionItems.Any() && count == 1)
                {
                    // ToList evaluates the deferred queries over the old list before Items is
                    // replaced. Example: [C1, N1, N2] with C1 critical becomes [C1, prompt, N1,
                    // N2].
                    installationObject.Items = missedCriticalVersionItems.Concat(new UpdateItem[] {
                                new NamedUpdateItem
                                {
                                    Identifier = "",
                                    Metadata = JsonConvert.SerializeObject(new {
                                        UpdateType = "Prompt", Message = "Updates are available for your device. Do you want to install them now?", PromptType = "YesContinueNoExit", Title = "Update Now?"
                                    })
                                }
                            }).Concat(nonCriticalVersionItems).ToList();
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the five runtime files with the highest numeric suffix from the drive's runtime
        /// folder into a temp folder and returns them as bytes from ReadFolder. It returns null
        /// when the folder is absent or empty, and returns null after logging any exception.
        /// </summary>
        public async Task<byte[]> ZipRuntimeFiles()
        {
            try
            {
                // Create temp directory
                string tempPath = Path.Combine(Path.GetTempPath(), "runtime_temp");
                string runtimePath = Path.Combine(Drive.Name, "runtime");
                // Returns null when there is nothing to package, and UploadFile then treats it
                // like a missing file.
                if (Directory.Exists(runtimePath) && Directory.GetFiles(runtimePath).Length > 0)
                {
                    // Delete temp directory if one exists
                    if (Directory.Exists(Path.Combine(Path.GetTempPath(), "runtime_temp")))
                    {
                        Directory.Delete(Path.Combine(Path.GetTempPath(), "runtime_temp"), true);
                    }
                    // Wait a second before creating it again (fix to directory not found error)
                    await Task.Delay(1000);
                    // Create byte[] for zip
                    byte[] zipBytes = null;
                    // Create and populate list of files
                    string[] files = (from file in Directory.GetFiles(runtimePath) where file.Remove(0, file.LastIndexOf('\\')).Contains("runtime") select file).ToArray();
                    List<int> fileDate = new List<int>();
                    foreach (string file in files)
                    {
                        // The number between the last underscore and the last dot is parsed.
                        // "runtime_42.log" gives 42. A name without that shape makes int.Parse or
                        // Substring throw, which the outer catch turns into a null result.
                        int extIndex = file.LastIndexOf('.'), datIndex = file.LastIndexOf('_') + 1;
                        string date = file.Substring(datIndex, extIndex - datIndex);
                        fileDate.Add(int.Parse(date));
                    }
                    // Sort then keep the 5 most recent dates
                    fileDate = (from p in fileDate orderby p descending select p).ToList();
                    // After the descending sort, this keeps the five largest numbers. For example,
                    // 9, 7, 5, 3, 2, 1 becomes 9, 7, 5, 3, 2.
                    if (fileDate.Count > 5) { fileDate.RemoveRange(5, fileDate.Count - 5); }
                    string extractLocation = "";
                    // Fetching the 5 Specified Runtime Files
                    Directory.CreateDirectory(tempPath);
                    foreach (int date in fileDate)
                    {
                        // Picks the first file whose text from the last underscore on contains the
                        // number as text. "_42" is matched by 42 but also by 4.
                        string fullPath = files.FirstOrDefault(x => x.Remove(0, x.LastIndexOf("_")).Contains(date.ToString()));
                        // Index 2 of the backslash split is used as the file name. For
                        // "E:\runtime\runtime_42.log" the parts are "E:", "runtime" and
                        // "runtime_42.log".
                        string[] parsePath = fullPath.Split('\\');
                        string destination = Path.Combine(tempPath, parsePath[2]);
                        // Copy Files
                        if (File.Exists(fullPath))
                        {
                            File.Copy(fullPath, destination);
                        }
                    }
                    // Read/Compress Folder
                    zipBytes = await LorsatixComponent.ReadFolder(tempPath, extractLocation);
                    // Create Log
                    if (zipBytes != null)
                    {
                        string log = string.Format(FILE_UPLOAD_MASK, SerialNumber, "", DateTime.Now, "runtime.zip");
                    }
                    // Delete Temp Directory
                    Directory.Delete(tempPath, true);
                    return zipBytes;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                // Failures are logged and reported as null, not thrown, so an upload step
                // continues and records the file as not found.
                Logger.ExceptionReport(e, "Runtime file upload.");
                return null;
            }
        }

        /// <summary>
        /// Reads data from the device in one of three ways: a folder archive when ArchiveFilePath
        /// is present, runtime.zip through ZipRuntimeFiles, or a single binary file. It then
        /// uploads it and updates FilesUploaded or FilesNotFound. Metadata must contain "What",
        /// which is used as the progress label and upload description.
        /// </summary>
        public async Task UploadFile(string deviceFileId, string networkUrl, UpdateItem item, string userGuid)
        {
            StepIndex++;
            NamedUpdateItem nItem = item as NamedUpdateItem;
            Dictionary<string, string> metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(nItem.Metadata);

            // When this key is present, the read always goes through ReadFolder, whatever
            // deviceFileId was passed.
            bool useArchiveFile = metadata.ContainsKey("ArchiveFilePath");
            string archiveFileName = null;
            if (useArchiveFile)
            {
                archiveFileName = metadata["ArchiveFilePath"];
            }
            // Create the message for upload file
            string what = metadata["What"];
            // Capitalizes only the first character, so "logs" becomes "Logs". An empty "What"
            // makes the indexer throw.
            what = $"{Char.ToUpper(what[0])}{what.Substring(1)}";
            string message = string.Format("@@@{0} {1} ({2}/{3})", DeviceActions.Read.ToGerund(), what, StepIndex, CurrentInstallation.Items.Count);
            int percentComplete = (int)(100f * ((float)StepIndex / CurrentInstallation.Items.Count));
            ProgressCallback(message, percentComplete, null);
            byte[] file = null;
            if (useArchiveFile)
            {
                // Make zip file from archive file name specified
                if (archiveFileName == "Cerb/.zip")
                {
                    // Hardcoded whitelist
                    StringBuilder accumeratedFileNames = new StringBuilder();
                    var whitelist = new string[] { "info", "tunes", "logs", "runtime" };
                    // Accumled files and folders out of the drive folder
                    var files = Directory.GetFiles(Path.Combine(new string[] { Drive.Name })).Where(s => whitelist.Contains(Path.GetFileNameWithoutExtension(s))).ToArray();
                    var folders = Directory.GetDirectories(Path.Combine(new string[] { Drive.Name })).Where(b => whitelist.Contains(Path.GetFileNameWithoutExtension(b))).ToArray();
                    // Add files found to the string
                    foreach (var fileName in files)
                    {
                        // Paths are made relative by cutting off the drive name. With drive "E:\",
                        // "E:\logs" becomes "logs", and the joined list looks like
                        // "info.xml,logs,".
                        accumeratedFileNames.Append(fileName.Substring(Drive.Name.Length));
                        accumeratedFileNames.Append(",");
                    }
                    foreach (var path in folders)
                    {
                        accumeratedFileNames.Append(path.Substring(Drive.Name.Length));
                        accumeratedFileNames.Append(",");
                    }
                    // remove the last added ,
                    accumeratedFileNames.Length = accumeratedFileNames.Length - 1;
                    // The comma-separated list replaces deviceFileId and is passed to ReadFolder
                    // as the selection of entries to pack.
                    deviceFileId = accumeratedFileNames.ToString();
                }
                // For other archive names, deviceFileId is passed through to ReadFolder unchanged.
                file = await LorsatixComponent.ReadFolder(Drive.Name, deviceFileId);
            }
            else if (deviceFileId == "runtime.zip")
            {
                // The id is rewritten to "runtime\runtime.zip" on Windows, so a failure is
                // recorded under that path.
                deviceFileId = Path.Combine("runtime", deviceFileId);
                file = await ZipRuntimeFiles();
            }
            else
            {
                file = await LorsatixComponent.ReadBinaryFile(CombineDevicePath(deviceFileId));
            }
            // Upload when the file exists, or when missing files must still be reported
            if (file != null || (metadata.ContainsKey("NoFailWarning") && metadata["NoFailWarning"].Equals("false")))
            {
                // Try to upload file data
                await TaskServices.UploadFile(Token, file, nItem.Identifier, what, userGuid, SerialNumber);
            }

            // A missing file is recorded unless NoFailWarning is present with a value other than
            // "false". For example, NoFailWarning "true" means the file is neither uploaded nor
            // recorded, while "false" means both: an upload of null data and an entry in
            // FilesNotFound.
            if (file == null)
            {
                // Only add to file not found in those 2 mentioned cases
                if (!metadata.ContainsKey("NoFailWarning") || (metadata.ContainsKey("NoFailWarning") && metadata["NoFailWarning"].Equals("false")))
                {
                    FilesNotFound.Add(deviceFileId);
                }
            }
            else
            {
                FilesUploaded++;
            }
        }

        /// <summary>
        /// Closes the scratch stream but does not delete scratch.file. The next broker's
        /// InitializeFileCache truncates it.
        /// </summary>
        public void Dispose()
        {
            FileCacheWriter.Dispose();
            FileCacheStream.Close();
            FileCacheStream.Dispose();
        }

        /// <summary>
        /// Shows an install notice and blocks until Resume completes ResumeSignal. On i2, after two
        /// minutes it switches the notice to a reconnect hint. It then reloads device data,
        /// refreshes free space from the re-mounted drive and restores the previous view.
        /// </summary>
        private async Task WaitForReconnect()
        {
            var vm = new ConnectDeviceViewModel();
            vm.UpdateText = "Your update is now being installed, please follow the instructions displayed on your device.";
            vm.Title = "INSTALLING UPDATES";
            var currentVm = SetViewHandler(vm);
            IsExpectedToReconnect = true;
            // Created before the wait begins so that Resume, called once the device returns,
            // completes this signal.
            ResumeSignal = new TaskCompletionSource<Exception>();
            var source = new CancellationTokenSource();
            // Not awaited: it only changes the shown text if the wait lasts two minutes.
            // Cancelling the token ends the delay early once the device is back.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMinutes(2), source.Token);
                if (Platform == Platforms.i2)
                {
                    vm.ImagePath = "LorsatixDisclaimer.png";
                    vm.UpdateText = "If the screen below is displayed, please disconnect and then reconnect your device";
                }
            });

            Logger.Diag("Common.Program", "Beginning wait for user to reboot device");
            // Resume passes null on success or an exception, which is rethrown below after the
            // reconnect flag is cleared.
            var failure = await ResumeSignal.Task;
            // Stops the two-minute timer so the i2 hint does not appear after the device has
            // already returned.
            source.Cancel();
            IsExpectedToReconnect = false;
            Logger.Diag("Common.Program", "Wait for reboot finished; continuing update");
            if (failure != null)
            {
                throw failure;
            }
            ClearDeviceStateCache();
            // The drive may come back with a numbered label. With label "UPD", both "UPD" and "UPD
            // 2" match. Only AvailableSpace is copied; Drive.Name stays the same.
            var newDrive = Platformer.FindDeviceDrives(new Regex($@"({Drive.VolumeLabel}) ?(\d+)?$"), DriveType.Removable).FirstOrDefault();
            if (newDrive != null)
            {
                Drive.AvailableSpace = newDrive.AvailableSpace;
            }
            SetSessionInfo(UpdateDetails);
            SetViewHandler(currentVm);
        }

        /// <summary>
        /// Completes the header in place: total length at offset 8, file count at 16, then a CRC32
        /// over the whole group, complemented, stored at 12. It then copies the scratch file to the
        /// drive as the next numbered .itfg and asks the platform to eject the drive so the device
        /// can install it.
        /// </summary>
        private async Task WriteItfg()
        {
            // The total includes the header. 1,000 payload bytes give 1,020.
            FileCacheStream.Seek(8, SeekOrigin.Begin);
            FileCacheWriter.Write(BitConverter.GetBytes(FileCacheByteCount + HEADER_LENGTH));
            // Offset 16 is the last of the three zeroed ints written by InitializeFileCache.
            FileCacheStream.Seek(16, SeekOrigin.Begin);
            FileCacheWriter.Write(BitConverter.GetBytes(FilesCopied));
            FileCacheStream.Seek(0, SeekOrigin.Begin);
            // The CRC is computed while bytes 12 to 15 still hold the zero from
            // InitializeFileCache, so the stored CRC covers a header with that field zeroed.
            uint CRC = ~Common.CRCStream.CRC32(FileCacheStream, FileCacheByteCount + HEADER_LENGTH);
            FileCacheStream.Seek(12, SeekOrigin.Begin);
            FileCacheWriter.Write(BitConverter.GetBytes(CRC));
            ITFGCount += 1;
            // With ITFGCount 2, the name becomes "group_update2.itfg". Replace changes the single
            // dot in the base name.
            await LorsatixComponent.WriteFile(FileCacheStream, Path.Combine(Drive.Name, ITFG_FILENAME.Replace(".", ITFGCount.ToString() + ".")), p => ProgressCallback("Writing updates to device", p, null));
            try
            {
                // Eject failures are ignored. The update still goes on to wait for the reconnect.
                Platformer.EjectRemovableMedia(Drive.Name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns Drive.Name joined with a relative path, or throws UnauthorizedAccessException
        /// when the resolved full path lies outside the drive root. For example, "../x" is rejected
        /// while "a/b" is accepted. Comparison ignores case and trailing separators.
        /// </summary>
        private string CombineDevicePath(string relativePath)
        {
            string combined = Path.Combine(Drive.Name, relativePath);
            // An empty drive name resolves against the current directory. Trimming separators
            // makes "E:\" and "E:" compare the same way.
            string root = Path.GetFullPath(string.IsNullOrEmpty(Drive.Name) ? "." : Drive.Name)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Requiring a separator after the root stops a sibling such as "E:\data2" from passing
            // as being inside "E:\data".
            if (!string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(string.Format("Path '{0}' is outside the device drive.", relativePath));
            }
            return combined;
        }

        /// <summary>
        /// FileMode.Create truncates any earlier scratch.file. The header is 8 ASCII identifier
        /// bytes followed by three 4-byte zeros, which WriteItfg later fills with the total length,
        /// the CRC and the file count. Payloads are appended after byte 20.
        /// </summary>
        private void InitializeFileCache()
        {
            var tempPath = Path.Combine(Path.GetTempPath(), "Ignition");
            Directory.CreateDirectory(tempPath);
            // Every broker uses this fixed path in the temp folder, so two brokers in one process
            // share and truncate the same file.
            FileCacheStream = File.Open(Path.Combine(tempPath, "scratch.file"), FileMode.Create);
            FileCacheWriter = new BinaryWriter(FileCacheStream);
            // The identifier string has 8 ASCII characters, so the three ints start at offsets 8,
            // 12 and 16.
            FileCacheWriter.Write(Encoding.ASCII.GetBytes(ITFG_IDENTIFIER));

            FileCacheWriter.Write(BitConverter.GetBytes(0));
            FileCacheWriter.Write(BitConverter.GetBytes(0));
            FileCacheWriter.Write(BitConverter.GetBytes(0));
        }

        /// <summary>
        /// The magic written at the start of every .itfg group.
        /// </summary>
        private static string ITFG_IDENTIFIER = "ITFG0000";
        /// <summary>
        /// The base name. WriteItfg inserts the group counter before the dot.
        /// </summary>
        private static string ITFG_FILENAME = "group_update.itfg";
        /// <summary>
        /// Matches device ids ending in ".itf" in any letter case, which selects the batched
        /// install path in InstallFile.
        /// </summary>
        private static string ITF_FILE_REGX = @"(?i).*?\.itf$";
        /// <summary>
        /// 8 identifier bytes plus three 4-byte ints. WriteItfg adds it to the payload size for
        /// both the stored length and the CRC span.
        /// </summary>
        private static int HEADER_LENGTH = 20;

        /// <summary>
        /// None is set in the constructor and stays until DeviceStateCache is first read. That read
        /// assigns i1, i2, i3, t2, chimera or cerberus.
        /// </summary>
        public enum Platforms
        {
            None,
            i1,
            i2,
            i3,
            t1,
            t2,
            chimera,
            cerberus
        }
    }
}
