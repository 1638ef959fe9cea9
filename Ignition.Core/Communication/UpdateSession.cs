using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Common.Interfaces;
using Ignition.Core.Extensions;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Models;

namespace Ignition.Core.Communication
{
    /// <summary>
    /// One device's update: asks the update service what the device needs, has the device's broker
    /// install it item by item, reports the result to the service and raises PackageCompleted.
    /// The screens the broker asks for become ViewModel and InfoViewModel; their changes are
    /// announced on the UI thread.
    /// </summary>
    [Export(typeof(UpdateSession))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdateSession : PropertyChangedBase
    {
        /// <summary>
        /// Marks an item (a prompt) that is run in a session's first execution only.
        /// </summary>
        public const string DO_ONE_TIME = "DO_ONE_TIME";

        private object _ViewModel;
        private SessionInfoViewModel _InfoViewModel;
        private readonly List<string> _StepHistory = new List<string>();
        private object Sender;
        private int ExecutionCount;
        private string UserGuid;

        protected IUpdate UpdateI { get; }
        protected ILog Logger { get; }
        protected GearMenuViewModel Menu { get; }
        protected IPlatformBroker Platformer { get; }

        public event PackageCompletedDelegate PackageCompleted;

        /// <summary>
        /// The data service is part of the shape the program constructs sessions with; the session
        /// itself does not query it.
        /// </summary>
        [ImportingConstructor]
        public UpdateSession(IUpdate updater, ILog logger, GearMenuViewModel menu, IDataService data, IPlatformBroker platformer)
        {
            UpdateI = updater;
            Logger = logger;
            Menu = menu;
            Platformer = platformer;
        }

        public IDeviceBroker Device { get; private set; }

        public bool IsExecuting { get; private set; }

        public IEnumerable<string> StepHistory => _StepHistory;

        public object ViewModel
        {
            get => _ViewModel;
            set
            {
                _ViewModel = value;
                Platformer.AsyncInvokeUI(() => NotifyOfPropertyChange(nameof(ViewModel)));
            }
        }

        public SessionInfoViewModel InfoViewModel
        {
            get => _InfoViewModel;
            set
            {
                _InfoViewModel = value;
                Platformer.AsyncInvokeUI(() => NotifyOfPropertyChange(nameof(InfoViewModel)));
            }
        }

        /// <summary>
        /// Ties the session to its device: the broker gets the session's callbacks, and the
        /// completion is raised with the given sender.
        /// </summary>
        public void WireEvents(IDeviceBroker device, PackageCompletedDelegate onCompleted, object sender)
        {
            Device = device;
            Sender = sender;
            PackageCompleted += onCompleted;
            device.OnCreated(new CallbackBag
            {
                Progress = OnProgress,
                SetView = view => { var old = ViewModel; ViewModel = view; return old; },
                SetSessionInfo = info => { var old = InfoViewModel; InfoViewModel = info; return old; },
            });
        }

        /// <summary>
        /// Runs one installation for the user (the last one given when null). A new user starts the
        /// session afresh and is shown in the gear menu. Items marked DO_ONE_TIME run in the first
        /// execution only. The completion carries what the service's metadata asks for next, or
        /// the exception that ended the run.
        /// </summary>
        public async Task Execute(string userGuid, bool isNewUser, bool sendReceipt, List<string> updateInfo)
        {
            UserGuid = userGuid ?? UserGuid;
            if (isNewUser)
            {
                Menu.UserGuid = UserGuid;
                ExecutionCount = 0;
            }
            IsExecuting = true;
            ExecutionCount++;
            Device.GotToCleanup = false;
            var consumer = new TaskUpdateServiceConsumer(UpdateI, Logger);
            var args = new PackageCompletedArgs();
            Installation installation = null;
            ViewModel = new CheckUpdatesViewModel { Title = "Checking for updates", Message = "Reading your device...", IsSpinnerVisible = true, IsProgressVisible = false };

            try
            {
                var state = JsonConvert.DeserializeObject<JObject>(await Device.GetDeviceState());
                state["UserGuid"] = UserGuid;
                installation = await consumer.Retrieve(Device.Token, state.ToString(Formatting.None), updateInfo);

                var metadata = JsonConvert.DeserializeObject<JObject>(installation.Metadata);
                metadata["SessionExecutionCount"] = ExecutionCount;
                installation.Metadata = metadata.ToString(Formatting.None);
                Logger.Diag(LoggingCategories.PACKAGE_METADATA, "{0}", installation.Metadata);
                ReadMetadata(metadata, installation, args);

                if (await Device.StartUpdate(installation))
                {
                    foreach (var item in installation.Items.ToList())
                    {
                        if (ExecutionCount > 1 && item.Metadata.Contains(DO_ONE_TIME))
                            continue;
                        await RunItem(item as NamedUpdateItem);
                    }
                    await Device.FinishUpdate();
                }
            }
            catch (Exception e)
            {
                args.Exception = e is AggregateException a ? a.Flatten().InnerException : e;
                await Try(() => consumer.UploadExceptionReport(Device.SerialNumber, args.Exception));
            }

            if (sendReceipt)
                await Try(() => consumer.SendReceiptToServer(Device.Token, installation?.InstallationId, args.Addons, Device.Sku, Device.SerialNumber, args.Exception));

            if (args.Exception == null || Device.NeedExceptionCleanup)
                await Try(() => Device.Cleanup());

            IsExecuting = false;
            PackageCompleted?.Invoke(Sender, args);
        }

        private Task RunItem(NamedUpdateItem item)
        {
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Metadata);
            metadata.TryGetValue("Destination", out var destination);
            switch (metadata["UpdateType"])
            {
                case "File":
                    return Device.InstallFile(item.Identifier, destination, item);
                case "Upload":
                    return Device.UploadFile(destination, item.Identifier, item, UserGuid);
                case "Firmware":
                    return Device.InstallFirmware(item.Identifier, item);
                default:
                    return Device.ExtendedStep(item, UserGuid);
            }
        }

        private void ReadMetadata(JObject metadata, Installation installation, PackageCompletedArgs args)
        {
            args.NeedsToRegister = metadata.Value<bool?>("Register") ?? false;
            args.ShowStore = metadata.Value<bool?>("ShowStore") ?? false;
            args.GetDealerKey = metadata.Value<bool?>("GetDealerKey") ?? false;
            args.UpdateId = metadata.Value<string>("UpdateId");
            args.Addons = metadata.Value<string>("Addons");
            args.Notes = metadata["Notes"]?.Values<string>().ToArray();
            args.Errors = metadata["Errors"]?.Values<string>().ToArray();
            args.Purchases = metadata["Purchases"]?.Values<string>().ToArray() ?? new string[0];
            args.Purchased = metadata["Purchased"]?.Values<string>().ToArray() ?? new string[0];
            args.NeedsAdditionalUpdate = installation.Step != null && installation.Step.Length > 1 && installation.Step[0] < installation.Step[1];
            var userName = metadata.Value<string>("UserName");
            if (userName != null)
                Platformer.AsyncInvokeUI(() => Menu.UserName = userName);
        }

        /// <summary>
        /// Step lines ("@@@" first) go to the step history, once however often a step reports its
        /// progress; the text, percentage (or spinner, or no bar) and title go to the progress
        /// screen.
        /// </summary>
        private void OnProgress(string stepName, int? progress, string title)
        {
            if (stepName != null && stepName.StartsWith("@@@"))
            {
                stepName = stepName.Substring(3);
                lock (_StepHistory)
                    if (_StepHistory.LastOrDefault() != stepName)
                        _StepHistory.Add(stepName);
            }

            InstallationStepViewModel step;
            lock (_StepHistory)
            {
                step = ViewModel as InstallationStepViewModel;
                if (step == null || step is CheckUpdatesViewModel)
                {
                    step = new InstallationStepViewModel { Title = "Installing updates" };
                    ViewModel = step;
                }
            }

            Platformer.AsyncInvokeUI(() =>
            {
                if (stepName != null)
                    step.Message = stepName;
                if (title != null)
                    step.Title = title;
                if (progress == ProgressValues.ShowSpinner || progress == ProgressValues.HideProgress)
                {
                    step.IsSpinnerVisible = progress == ProgressValues.ShowSpinner;
                    step.IsProgressVisible = false;
                }
                else if (progress != null)
                {
                    step.IsSpinnerVisible = false;
                    step.IsProgressVisible = true;
                    step.Progress = progress.Value;
                }
            });
        }

        private async Task Try(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                Logger.Warn("Update session step failed: {0}", e.Message);
            }
        }
    }
}
