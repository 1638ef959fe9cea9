/*
 * Ties device detection to update sessions shown in a sessions grid, and decides what the user
 * sees as each session finishes. Construction reads persisted registration state, builds the
 * logout menu item and starts a background update check. In production mode it loads the
 * producible SKUs and waits for a SKU choice before registering detectors; otherwise it registers
 * them at once. Each detector's Connect event creates an UpdateSession wired to
 * OnPackageCompleted, and its Disconnect event removes or fails that session.
 * OnPackageCompletedAsync then shows a failure, registers the user, reruns the session, opens the
 * store or shows a recap, with UI changes sent through Dispatch.
 */
using Common;
using Common.Interfaces;
using Ignition.Core.Communication;
using Ignition.Core.Communication.Generic;
using Ignition.Core.Exceptions;
using Ignition.Core.Extensions;
using Ignition.Core.Interfaces;
using Ignition.Core.Models;
using Ignition.Core.Utilities;
using NonWindowsCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Faults;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Timers;
using System.Reactive.Linq;

namespace Ignition.Core.ViewModels
{

    /// <summary>
    /// With the NonShared creation policy, each import of this export receives its own new
    /// instance.
    /// </summary>
    [Export(typeof(IgnitionMainViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class IgnitionMainViewModel : PropertyChangedBase
    {
        /// <summary>
        /// View name passed to ViewRequest when the persisted or forced startup mode is MODE_DSDL;
        /// whatever object the listener returns becomes PrimaryContent.
        /// </summary>
        private const string SPECIAL_VIEW_DSDL = "TrinityViewModel";

        private object _PrimaryContent;
        private GearMenuViewModel _MenuViewModel;

        private object _UpdateVm;
        private object _DeviceInfo;

        private string _ApplicationName;
        private string _BuildConfig;
        private bool _IsDealerLoggedIn;
        private string _EndpointConfig;
        /// <summary>
        /// Filled only in production mode, from the query made in the constructor.
        /// </summary>
        private List<ProductionSku> _ProducibleSkus;
        private List<string> _ProducibleVariants;
        private ProductionSku _SkuToProduce;
        private string _VariantToProduce;

        public event ViewRequestDelegate ViewRequest;

        #region Properties and Backing Fields
        /// <summary>
        /// Holds either SessionsGrid or the view returned by ViewRequest, and is always assigned
        /// through Platformer.AsyncInvokeUI in SetupLayout.
        /// </summary>
        public object PrimaryContent
        {
            get
            {
                return this._PrimaryContent;
            }
            set
            {
                this._PrimaryContent = value;
                NotifyOfPropertyChange(() => PrimaryContent);
            }
        }
        public SessionsGridViewModel SessionsGrid { get; private set; }
        public GearMenuViewModel MenuViewModel
        {
            get
            {
                return _MenuViewModel;
            }
            set
            {
                _MenuViewModel = value;
                NotifyOfPropertyChange(() => MenuViewModel);
            }
        }

        public object UpdateVm
        {
            get { return _UpdateVm; }
            set
            {
                _UpdateVm = value;
                NotifyOfPropertyChange(() => UpdateVm);
            }
        }
        public object DeviceInfo
        {
            get { return _DeviceInfo; }
            set
            {
                _DeviceInfo = value;
                NotifyOfPropertyChange(() => DeviceInfo);
            }
        }

        public string ApplicationName
        {
            get
            {
                return _ApplicationName;
            }
            set
            {
                _ApplicationName = value;
                NotifyOfPropertyChange(() => ApplicationName);
            }
        }

        public string BuildConfig
        {
            get
            {
                return _BuildConfig;
            }
            set
            {
                _BuildConfig = value;
                NotifyOfPropertyChange(() => BuildConfig);
            }
        }

        public bool IsDealerLoggedIn
        {
            get
            {
                return _IsDealerLoggedIn;
            }
            set
            {
                _IsDealerLoggedIn = value;
                NotifyOfPropertyChange(() => IsDealerLoggedIn);
            }
        }
        /// <summary>
        /// These read-through properties query IgnitionSettings on every get and raise no change
        /// notification of their own.
        /// </summary>
        public bool IsProductionMode
        {
            get
            {
                return IgnitionSettings.IsProductionMode;
            }
        }
        public bool IsDalnenorDirectConnection
        {
            get
            {
                return IgnitionSettings.IsDalnenorDirectConnect;
            }
        }
        public bool NotDalnenorDirectConnection
        {
            get
            {
                return !IgnitionSettings.IsDalnenorDirectConnect;
            }
        }
        /// <summary>
        /// The getter reads IgnitionSettings.GetEndpointConfig rather than _EndpointConfig, so the
        /// setter's visible effect is the notification that makes bindings read the getter again,
        /// as EndpointChange does after saving a new value.
        /// </summary>
        public string EndpointConfig
        {
            get
            {
                return IgnitionSettings.GetEndpointConfig;
            }
            set
            {
                _EndpointConfig = value;
                NotifyOfPropertyChange(() => EndpointConfig);
            }
        }

        public bool IsStagingClient
        {
            get
            {
                return IgnitionSettings.IsStagingClient;
            }
        }

        public List<ProductionSku> ProducibleSkus
        {
            get
            {
                return _ProducibleSkus;
            }
            set
            {
                _ProducibleSkus = value;
                NotifyOfPropertyChange(() => ProducibleSkus);
            }
        }

        public List<string> ProducibleVariants
        {
            get
            {
                return _ProducibleVariants;
            }
            set
            {
                _ProducibleVariants = value;
                NotifyOfPropertyChange(() => ProducibleVariants);
            }
        }

        /// <summary>
        /// In production mode, setting this raises PropertyChanged, which the constructor's handler
        /// turns into a RegisterDetectors call; only the first call does any work.
        /// </summary>
        public ProductionSku SkuToProduce
        {
            get
            {
                return _SkuToProduce;
            }
            set
            {
                _SkuToProduce = value;
                NotifyOfPropertyChange(() => SkuToProduce);
            }
        }

        public string VariantToProduce
        {
            get
            {
                return _VariantToProduce;
            }
            set
            {
                _VariantToProduce = value;
                NotifyOfPropertyChange(() => VariantToProduce);
            }
        }
        #endregion

        #region Properties without Backing Fields
        protected ILog Logger { get; set; }
        protected IDI Di { get; set; }
        protected IApplicationSettingsReader SettingsReader { get; set; }
        protected IEndpointConfig EndpointManager { get; set; }
        protected IUpdate UpdateI { get; set; }
        protected MenuItem LogoutMenuItem { get; set; }
        protected IDataService Data { get; set; }
        protected IProcess ProcessLayer { get; set; }
        protected IPlatformBroker Platformer { get; set; }
        protected IAsyncStub Async { get; set; }
        public string UserGuid { get; private set; }
        /// <summary>
        /// When true, a newly connected device's session starts executing at once; SetupLayout sets
        /// it false for MODE_DSDL and true for every other mode.
        /// </summary>
        public bool BeginUpdatingOnConnect { get; set; } = true;
        #endregion

        #region Private Variables 
        /// <summary>
        /// Guard that lets RegisterDetectors run its body at most once, even though SkuToProduce
        /// may be set many times.
        /// </summary>
        private bool AreDetectorsRegistered { get; set; }
        /// <summary>
        /// Replaced inside RegisterDetectors by a reordered list, which the process-exit handler
        /// later walks.
        /// </summary>
        private IEnumerable<IDeviceDetector> DeviceDetectors;
        #endregion

        // Primarily for view-testing so that the ctor can be called
        // House rules - do not call default ctor in using code.
        private IgnitionMainViewModel() { }

        /// <summary>
        /// The order matters: UserGuid is resolved before the logout item's IsEnabled initializer
        /// reads it. SessionsGrid is assigned last; the logout action and detector event handlers
        /// read it only when they later run.
        /// </summary>
        [ImportingConstructor]
        public IgnitionMainViewModel(IUpdate updater, ILog logger, IDI di, IApplicationSettingsReader settingsReader, IEndpointConfig endpointManager, GearMenuViewModel gearMenuViewModel, IDataService dataService, [ImportMany]IEnumerable<IDeviceDetector> deviceDetectors, IPlatformBroker platformBroker, IProcess process, IAsyncStub async)
        {
            DeviceDetectors = deviceDetectors;
            Platformer = platformBroker;
            ProcessLayer = process;
            Async = async;
            UpdateI = updater;
            Logger = logger;
            Di = di;
            SettingsReader = settingsReader;
            EndpointManager = endpointManager;
            Data = dataService;

            // show available updates on the menu
            softwareUpdater = Platformer.GetSoftwareUpdateService();

            // The same service object is the menu's update binding and the source of the
            // UpdateInfo handed to each session when a device connects.
            UpdateVm = softwareUpdater;

            //in the background, trigger software update service to look for updates
            softwareUpdater.CheckForUpdates();

            ApplicationName = Platformer.ApplicationName;
            BuildConfig = SettingsReader.GetSetting("UpdaterProfile");

            // A ProductionGuid from settings takes precedence over the persisted UserGuid; when
            // neither exists, UserGuid stays null and the logout item starts disabled.
            var productionGuid = IgnitionSettings.ProductionGuid;
            if (productionGuid != null)
            {
                UserGuid = productionGuid;
            }
            else
            {
                // loads from persistent storage    
                UserGuid = Platformer.GetPersistentSetting("Software\\Ignition\\Registration\\UserGuid");
            }

            // Dealer login is inferred only from whether the persisted key holds non-whitespace
            // text; the key's value is not otherwise used here.
            if (string.IsNullOrWhiteSpace(Platformer.GetPersistentSetting("Software\\Ignition\\Registration\\DealerIdentificationKey")))
            {
                IsDealerLoggedIn = false;
            }
            else
            {
                IsDealerLoggedIn = true;
            }

            // The logout action deletes the persisted guid, clears the in-memory copy, disables
            // itself through the sender, and clears the menu's user fields. It captures the user
            // name before clearing it so the message can still name who was logged out.
            LogoutMenuItem = new MenuItem((s, a) =>
            {
                Platformer.DeletePersistentSettings("Software\\Ignition\\Registration\\UserGuid");
                // "wipes our memory"      
                UserGuid = null;
                (s as MenuItem).IsEnabled = false;
                var lastUser = this.MenuViewModel.UserName;
                this.MenuViewModel.UserName = null;
                this.MenuViewModel.UserGuid = null;
                var message = $"{lastUser} has been logged out. Please disconnect and reconnect your device to initiate registration.";

                Action<PromptUserViewModel> viewOkClicked = (PromptUserViewModel self) =>
                {
                    SessionsGrid.SelectedViewModel = new ConnectDeviceViewModel();
                };

                // Clicking OK on the prompt replaces it with a ConnectDeviceViewModel.
                SessionsGrid.SelectedViewModel = new PromptUserViewModel("Logged Out", message, "OK", viewOkClicked);
            })
            {
                Title = "Logout",
                IsEnabled = this.UserGuid != null
            };

            // With no user, the item keeps its disabled state and shows this hint instead of
            // "Logout".
            if (this.UserGuid == null)
            {
                LogoutMenuItem.Title = "(Connect device to log in)";
            }

            // The gear menu is initialized with the logout item as its only entry.
            gearMenuViewModel.InitializeMenu(new[] { LogoutMenuItem });
            MenuViewModel = gearMenuViewModel;

            if (IgnitionSettings.IsProductionMode)
            {
                // The response must be a JSON object whose "Result" member holds an array; each
                // element becomes one ProductionSku. For example, {"Result":[{...},{...}]} gives a
                // two-element list. A response without that shape throws out of the constructor.
                ProducibleSkus = ((JObject)JsonConvert.DeserializeObject(Data.Query(Di.New<IHandshaking>().NewToken("F5"), JsonConvert.SerializeObject(new { extraRequestType = "F5" }))))["Result"].Children().Select(jr => jr.ToObject<ProductionSku>()).ToList();

                // Detector registration waits for a SKU choice in production mode.
                PropertyChanged += (_, args) =>
                {
                    switch (args.PropertyName)
                    {
                        case nameof(SkuToProduce):
                            RegisterDetectors();
                            break;
                    }
                };
            }
            else
            {
                RegisterDetectors();
            }

            SessionsGrid = Di.New<SessionsGridViewModel>();
        }

        /// <summary>
        /// A missing or unparseable persisted mode falls back to MODE_IGNITION. Passing forceMode
        /// equal to the current mode returns early without touching the layout. For example,
        /// persisted MODE_DSDL plus a non-production connect calls this with MODE_IGNITION: it
        /// saves "MODE_IGNITION", shows the grid and turns on BeginUpdatingOnConnect; the next
        /// connect then returns early.
        /// </summary>
        public void SetupLayout(StartupModes? forceMode = null)
        {
            var currentMode = Enum.TryParse<StartupModes>(Platformer.GetPersistentSetting("Software\\Ignition\\StartupMode"), out var mode) ? mode : StartupModes.MODE_IGNITION;

            if (forceMode != null)
            {
                if (currentMode == forceMode.Value)
                    return;

                currentMode = forceMode.Value;
                Platformer.SavePersistentSetting("Software\\Ignition\\StartupMode", System.Enum.GetName(typeof(StartupModes), currentMode));
            }

            switch (currentMode)
            {
                case StartupModes.MODE_DSDL:
                    // With no ViewRequest subscriber, tvm is null and PrimaryContent is set to
                    // null.
                    var tvm = ViewRequest?.Invoke(SPECIAL_VIEW_DSDL, SessionsGrid);
                    BeginUpdatingOnConnect = false;
                    Platformer.AsyncInvokeUI(() => PrimaryContent = tvm);
                    break;

                default:
                    BeginUpdatingOnConnect = true;
                    Platformer.AsyncInvokeUI(() => PrimaryContent = SessionsGrid);
                    break;
            };
        }

        /// <summary>
        /// Places the GenericDetector last in DeviceDetectors, after every other detector, then
        /// starts each detector and attaches its Connect and Disconnect handlers.
        /// </summary>
        protected void RegisterDetectors()
        {
            if (AreDetectorsRegistered)
                return;
            this.AreDetectorsRegistered = true;
            var genericDetector = DeviceDetectors.Where(d => d is GenericDetector).FirstOrDefault();
            var rest = DeviceDetectors.Where(d => !(d is GenericDetector)).ToList();

            rest.Add(genericDetector);
            DeviceDetectors = rest;

            foreach (var detector in DeviceDetectors)
            {
                // Startup receives this view model before the handlers are attached.
                detector.Startup(this);
                detector.Connect += dev =>
                    {
                        // Outside production mode, a connect switches the layout back to the
                        // sessions grid. That switch runs synchronously, so BeginUpdatingOnConnect
                        // is already true when the dispatched block below reads it.
                        if (!IgnitionSettings.IsProductionMode)
                            SetupLayout(StartupModes.MODE_IGNITION);

                        Dispatch(() =>
                        {
                            // The session is built and satisfied, then wired with
                            // OnPackageCompleted as its completion callback, and added to the grid
                            // together with the current UserGuid.
                            var sess = Di.New<UpdateSession>();
                            var logger = Di.One<Common.Interfaces.ILog>();
                            Di.Satisfy(sess);
                            sess.WireEvents(dev, OnPackageCompleted, sess);
                            SessionsGrid.Add(sess);
                            SessionsGrid.UserGuid = UserGuid;
                            // Execution runs on the thread pool with the current UserGuid and the
                            // UpdateInfo from the software update service.
                            if (BeginUpdatingOnConnect)
                                Task.Run(() => sess.Execute(UserGuid, false, true, softwareUpdater.UpdateInfo));
                        });
                    };
                // The session is matched by comparing its Device to the disconnected one with ==.
                // An executing session keeps its grid entry and shows a failure view whose OK
                // removes it; any other session is removed at once.
                detector.Disconnect += dev =>
                {
                    var session = SessionsGrid.Sessions.FirstOrDefault(ss => ss.Device == dev);
                    if (session != null && session.IsExecuting)
                    {
                        session.ViewModel = new InstallationFailedViewModel((InstallationFailedViewModel _) => SessionsGrid.RemoveByDeviceBroker(dev)) { Synopsis = "Device was disconnected unexpectedly" };
                    }
                    else
                    {
                        SessionsGrid.RemoveByDeviceBroker(dev);
                    }
                };
            }

            // On process exit, Shutdown is called on each detector in the reordered list.
            ProcessLayer.OnExit(exitCode =>
            {
                // Simply calling Dispose() on remaining active detectors is not guaranteed
                // as application process is not always completed in time.
                // Manually calling down the call stack to do a proper shutdown is safer.
                foreach (var detector in DeviceDetectors)
                    detector.Shutdown();
            });
        }

        /// <summary>
        /// The title defaults to context and the message to the exception text, or an empty string
        /// when ex is null. For a FaultException&lt;UpdateFault&gt;, the fault's Message becomes
        /// the title and Detail.Exception becomes the message.
        /// </summary>
        public void DisplayErrorFromUnstartedSession(Exception ex, string context = "An error occurred with this update session")
        {
            var title = context;
            var message = ex?.Message ?? "";

            if (ex is FaultException<UpdateFault> f)
            {
                title = f.Message;
                message = f.Detail.Exception;
            }

            // Declared null first so the OK callback captures the variable and sees the session
            // assigned below when it runs.
            UpdateSession thisSession = null;
            var vm = new InstallationFailedViewModel((InstallationFailedViewModel _) => SessionsGrid.Remove(thisSession))
            {
                Synopsis = title,
                Message = message
            };

            // This session has no device; it exists only to carry the failure view in the grid.
            thisSession = new UpdateSession(null, Logger, MenuViewModel, null, Platformer) { ViewModel = vm }; // **hacky**

            Dispatch(() =>
            {
                SessionsGrid.Add(thisSession);
            });
        }

        /// <summary>
        /// Every grid and view change in this class goes through here so that it runs on the UI
        /// thread.
        /// </summary>
        protected void Dispatch(Action a)
        {
            Platformer.AsyncInvokeUI(a);
        }

        private void WritePatch(byte[] buffer, string patch, int offset)
        {
            // Patch is a string so that we can just copy and pase the 
            // PExplorer all view string of the chosen keypress echo
            // snapshot and past it in here as the patch.
            patch = patch.Replace("-", "").Replace(" ", "");

            // Now convert the string segments "A0" to a byte
            Buffer.BlockCopy(
                Enumerable.Range(0, patch.Length)             // Series of indexes of all characters in the string
                .Where(x => x % 2 == 0)                       // Take only every other character index (to get all segments)
                .Select(x => Convert.ToByte(patch.Substring(x, 2), 16)) // Select the segment, converting to a byte from a 16 bit (hex) number
                .ToArray(),                                  // Result into an array
                0,                                           // Start position in the source
                buffer,                                      // Write to the supplied buffer
                offset,                                      // Start writing at this offset
                patch.Length / 2                             // Write this many bytes
            );
        }

        /// <summary>
        /// Synchronous wrapper for the callback passed to WireEvents. It blocks the calling thread
        /// until the async handler finishes, including while a failure view waits for OK. GetResult
        /// rethrows the original exception rather than an AggregateException.
        /// </summary>
        private void OnPackageCompleted(object sender, PackageCompletedArgs args)
        {
            try
            {
                OnPackageCompletedAsync(sender, args).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Branches are checked in order: an exception, then registration, then an additional
        /// update, then the store, then the final recap. Only the first match runs.
        /// </summary>
        private async Task OnPackageCompletedAsync(object sender, PackageCompletedArgs args)
        {
            // Null if the sender is not an UpdateSession.
            var session = sender as UpdateSession;

            if (args.Exception != null)
            {
                var synopsis = new StringBuilder();
                var stackTrace = "Please try again!";
                var message = "";

                // See if the exception we are hapenning is a custom fualt exception that the web server has told us
                // about.
                if (args.Exception is FaultException<UpdateFault> f)
                {
                    // For a server fault, Detail.Exception starts both the synopsis and the detail
                    // text, and Reason becomes the message.
                    synopsis.AppendFormat("{0}", f.Detail.Exception);

                    message = f.Reason.ToString();
                    stackTrace = f.Detail.Exception;
                    // see if we got any stack trace info from the exception
                    if (f.Detail.StackTraces != null)
                        stackTrace += string.Format(string.Join("\r\n\r\n", f.Detail.StackTraces)); // careful, won't work if Detail.StackTraces has more "{}" segments than Detail.StackTraces.Length!
                }
                else
                {
                    // First item pushed onto the call stack is added up front
                    // prior to walking the exception chain.
                    var e = args.Exception;
                    // The outermost exception supplies the message and first stack trace; inner
                    // exceptions then add to both texts. For outer A with inner B and inner C,
                    // message is "A", synopsis is "B\r\n -> C\r\n", and the stack traces of A, B
                    // and C are joined by blank lines. With no inner exception the synopsis stays
                    // empty.
                    stackTrace = e.StackTrace;
                    message = e.Message;
                    e = e.InnerException;

                    var addArrows = true;
                    while (e != null)
                    {
                        stackTrace += "\r\n\r\n" + e.StackTrace;
                        synopsis.AppendFormat("{1}{0}\r\n", e.Message, addArrows ? "" : " -> ");
                        e = e.InnerException;
                        addArrows = false;
                    }
                }

                // Get customer support message appropriate to the sku plugged in
                // In the event of dealer login bugs, we need a generic message.
                IDictionary<string, JToken> message_result = null;
                // Support text is looked up by the device's SKU; any failure, including a null
                // session, leaves message_result null.
                try
                {
                    message_result = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(Data.Query(null, JsonConvert.SerializeObject(new { sku = session.Device.Sku })));
                }
                catch { /* really! Just skip it as we alrady have a safety message. */ }

                // Falls back to a generic message after trying to log a warning; a failure of that
                // log call is ignored as well.
                if (message_result == null)
                {
                    // A device that could not be read has no serial number either; the failure is shown all the same.
                    try { UpdateI.Log(JsonConvert.SerializeObject(new { Message = "Technical support information not available to ignition. (deviceSpecs record missing or connection error).", JobController = session.Device.SerialNumber, LogType = "warning" })); }
                    catch { }
                    // The fallback has the same two keys, Message and PhoneNumber, that the code
                    // below reads.
                    message_result = (IDictionary<string, JToken>)JsonConvert.DeserializeObject("{ \"Message\" : \"Please call technical support.\", \"PhoneNumber\" : \"(555) 010-0199\" }");
                }

                var instruct = "Disconnect your device, click OK, and reconnect to retry";
                // Ordinary failures get the support message and phone number appended. A
                // FileSizeException message is expected to hold "::": for "Too large::Free space"
                // the message becomes "Too large" and the instructions "Free space". Continue and
                // cancellation exceptions carry no stack trace.
                if (!(args.Exception is CustomerCancellationException) && !(args.Exception is FileSizeException) && !(args.Exception is ContinueUpdateException))
                {
                    message = message + "\n" + message_result["Message"].Value<string>() + "\n" + message_result["PhoneNumber"].Value<string>();
                }
                else if (args.Exception is FileSizeException)
                {
                    instruct = message.Remove(0, message.IndexOf("::") + 2);
                    message = message.Remove(message.IndexOf("::"));
                }
                else if (args.Exception is ContinueUpdateException)
                {
                    instruct = "Click OK to continue the update";
                    stackTrace = string.Empty;
                }
                else
                {
                    // don't provide stack trace... user hasn't made a mistake it.. they just cancelled
                    stackTrace = string.Empty;
                }
                Trace.WriteLine("Installation failed.");
                Trace.WriteLine($"Synopsis: {synopsis.ToString()}");
                Trace.WriteLine($"Message: {stackTrace}");

                var synopsisString = synopsis.ToString();

                // Kills the device in the list without deleting it so that the session can still see the specs
                SessionCleanup(session);

                // Arguments are positional: the view's Synopsis receives message and its Message
                // receives the built synopsis text. The call waits for the user's click.
                var shown = await ShowInstallationFailedVM(session, message, synopsisString, stackTrace, instruct);

                // The session is disconnected only when OK was clicked.
                if (shown == true)
                    DoDisconnect(session);
            }
            else if (args.NeedsToRegister)
            {
                // Ask the user to log into the registration service.
                var guid = await Platformer.RegisterUserAsync(session, args.UpdateId);
                // The new guid is saved under the same key the constructor reads and logout
                // deletes, and the session is executed again with it.
                Platformer.SavePersistentSetting("Software\\Ignition\\Registration\\UserGuid", guid);
                UserGuid = guid;
                LogoutMenuItem.IsEnabled = true;

                Task.Run(() => session.Execute(guid, true, true, null));
            }
            else if (args.NeedsAdditionalUpdate)
            {
                // Reruns with the stored UserGuid.
                Task.Run(() => session.Execute(UserGuid, false, true, null)); // must not use args.UpdateId !!
            }
            else if (args.ShowStore && !IgnitionSettings.IsProductionMode && !IgnitionSettings.IsDalnenorDirectConnect)
            {
                // Opening the store is not awaited. In production or direct-connect mode a
                // ShowStore result skips this branch and reaches the recap below.
                Platformer.ShowStoreAsync(session, args.Purchases, args.Purchased);
            }
            else if (!args.NeedsAdditionalUpdate)
            {
                // this code is executed when we get to the end of the process.  It is the exact opposite of 
                // the NeedsAdditionalUpdate case but feels better here as an else case.
                var actionValues = Enum.GetNames(typeof(DeviceActions));
                // The actions list holds every DeviceActions value. In each non-blank step, every
                // occurrence of a value's ToGerund text is replaced by its ToPastTense text, and
                // the steps are joined with CRLF.
                var actions = actionValues.Select(n => (DeviceActions)Enum.Parse(typeof(DeviceActions), n));
                var recaps = session.StepHistory.Where(n => !String.IsNullOrWhiteSpace(n)).Select(n =>
                {
                    var result = n;
                    foreach (var a in actions)
                    {
                        result = result.Replace(a.ToGerund(), a.ToPastTense());
                    }
                    return result;
                });
                var recap = string.Join("\r\n", recaps);

                // Always replaced by one of the three branches below.
                Action<string> okAction = _ => { };

                SessionCleanup(session);

                if (args.ShowStore)
                {
                    // In production or direct-connect mode with ShowStore set, OK opens the URL
                    // passed to it instead of disconnecting.
                    okAction = url => { Process.Start(url); };
                }
                else if (IgnitionSettings.IsProductionMode == true)
                {
                    okAction = _ => { DoDisconnect(session); };
                }
                else
                {
                    // Outside production mode and without the store, OK ends the process with code
                    // 0.
                    okAction = _ => { System.Environment.Exit(0); };
                }

                await ShowNoUpdatesVM(session, recap, args.Notes, args.Errors, okAction);
            }
        }

        /// <summary>
        /// On the UI thread, disposes the device of the session found by device while the grid
        /// holds that session locked. The session stays in the grid so its specs remain visible.
        /// </summary>
        private void SessionCleanup(UpdateSession session)
        {
            Dispatch(() =>
            {
                UpdateSession s;
                using (SessionsGrid.LockSessionByDeviceBroker(session.Device, out s))
                {
                    s.Device.Dispose();
                }
            });
        }

        /// <summary>
        /// Removes the session, then ends the process only when not in production mode, the profile
        /// is not "Debug" and the device is not a GenericBroker. For example, a non-Debug profile
        /// outside production with an ordinary device exits with code 0.
        /// </summary>
        private void DoDisconnect(UpdateSession session)
        {
            Dispatch(() =>
            {
                SessionsGrid.RemoveByDeviceBroker(session.Device);
                var isProduction = IgnitionSettings.IsProductionMode;

                var debugmode = SettingsReader.GetSetting("UpdaterProfile") == "Debug";

                // We need to see all error logs in debug mode.  Also this allows us 
                // to pull new configs in Ixravo mode when we need to.
                if (debugmode)
                    isProduction = true;

                // When doing generic mode, never shut down because thats our method of
                // doing fully fledged testing!
                if (session.Device is GenericBroker)
                    isProduction = true;

                if (!isProduction)
                {
                    ProcessLayer.Exit(0);
                }
            });
        }

        /// <summary>
        /// Sets the recap view and returns true at once without awaiting; errors are joined with
        /// newlines, or become empty when null.
        /// </summary>
        private async Task<bool> ShowNoUpdatesVM(UpdateSession session, string recap, String[] notes, String[] errors, Action<string> okAction)
        {
            session.ViewModel = new NoUpdatesViewModel(okAction)
            { History = recap, Notes = notes, Errors = errors != null ? String.Join(System.Environment.NewLine, errors) : "" };
            return true;
        }

        /// <summary>
        /// Completes when the view's callback adds its okClicked value to signal; FirstAsync yields
        /// that first value.
        /// </summary>
        private async Task<bool> ShowInstallationFailedVM(UpdateSession session, string synopsis, string message, string stackTrace, string instruct)
        {
            var signal = new SimpleRxList<bool>();
            session.ViewModel = new InstallationFailedViewModel((self) => signal.Add(self.okClicked))
            {
                Synopsis = synopsis,
                Message = message,
                Detail = stackTrace,
                Instructions = instruct
            };

            return await signal.FirstAsync();
        }

        /// <summary>
        /// Moves the persisted endpoint one step: Debug to Staging, and Staging to Live. From Live
        /// it goes back to the UpdaterProfile setting, but only when that setting is Staging or
        /// Debug; any other value stays as it is. For example, Live with profile "Debug" gives
        /// "Debug".
        /// </summary>
        public string EndpointChange()
        {
            var currentKeyValue = EndpointManager.GetRegistryItemFromKey("Software\\Ignition\\Registration\\EndpointConfig");
            var settingValue = SettingsReader.GetSetting("UpdaterProfile");
            var endpointPicker = currentKeyValue;

            if (currentKeyValue.Equals("Debug"))
            {
                endpointPicker = "Staging";
            }
            else if (currentKeyValue.Equals("Staging"))
            {
                endpointPicker = "Live";
            }
            // use settings to determine where to come back in to 
            else if (currentKeyValue.Equals("Live") && settingValue.Equals("Staging"))
            {
                endpointPicker = "Staging";
            }
            else if (currentKeyValue.Equals("Live") && settingValue.Equals("Debug"))
            {
                endpointPicker = "Debug";
            }

            EndpointManager.SaveRegistryItemByKey("Software\\Ignition\\Registration\\EndpointConfig", endpointPicker);

            // Raises the change notification so bindings read the new endpoint.
            EndpointConfig = endpointPicker;
            return endpointPicker;
        }

        /// <summary>
        /// Assigned once in the constructor; its UpdateInfo is read again on each device connect.
        /// </summary>
        private ISoftwareUpdateService softwareUpdater;
    }
}
