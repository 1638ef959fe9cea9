/*
 * Runs one update cycle for the running application through an AppLife UpdateController and
 * exposes its progress as bindable Version and UpdateInfo text. CheckForUpdates creates a fresh
 * TaskCompletionSource and then starts an asynchronous check; if an earlier update failed, it asks
 * the user first. The check-completed handler starts a download, and the download-completed
 * handler tries to apply it. Every path ends in OnUpdateComplete, which fills UpdateInfo, disposes
 * the controller and completes the shared task. Callers therefore await the returned Task<bool>
 * rather than listening to the controller's events.
 */
using Caliburn.Micro;
using Common.Interfaces;
using Ignition.Core.Interfaces;
using Kjs.AppLife.Update.Controller;
using Resources.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows;

namespace Ignition.ViewModels
{
    /// <summary>
    /// The software update service.
    /// </summary>
    [Export]
    public class SoftwareUpdateViewModel : PropertyChangedBase, ISoftwareUpdateService
    {
        #region Data Members

        /// <summary>
        /// The version information for the software update.
        /// </summary>
        private string _Version;

        /// <summary>
        /// Update informaton for the last software update.
        /// </summary>
        private List<string> _UpdateInfo;

        /// <summary>
        /// The updater object.
        /// </summary>
        protected UpdateController Updater;

        /// <summary>
        /// This task completionsource is used to wait for the result of the update operation.
        /// </summary>
        private TaskCompletionSource<bool> Tcs;

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the version information of the software update
        /// </summary>
        public string Version
        {
            get
            {
                return _Version;
            }
            set
            {
                // Besides a version number, this holds the status text for each stage of the
                // cycle, so setting it raises a change notification for any bound view.
                _Version = value;
                NotifyOfPropertyChange(() => Version);
            }
        }

        /// <summary>
        /// The update information for the last software upate.
        /// </summary>
        public List<string> UpdateInfo
        {
            get
            {
                return _UpdateInfo;
            }
            set
            {
                // The list is replaced as a whole rather than edited in place, since only the
                // assignment raises the change notification.
                _UpdateInfo = value;
                NotifyOfPropertyChange(() => UpdateInfo);
            }
        }

        /// <summary>
        /// Logger for this service
        /// </summary>
        protected ILog Logger { get; set; }

        /// <summary>
        /// Settings service to call into to retrieve settings values.
        /// </summary>
        protected IApplicationSettingsReader SettingsReader { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// SoftwareUpdateService factory method.
        /// </summary>
        /// <param name="resources">Resoure Provider object</param>
        /// <param name="logger">Logging service instance</param>
        /// <param name="settings">Settings instance</param>
        [ImportingConstructor]
        public SoftwareUpdateViewModel(IResourceProvider resources, ILog logger, IApplicationSettingsReader settings)
        {
            SettingsReader = settings;

            // The update location, application id and public key token come from resources;
            // ApplicationID must parse as a Guid, or the constructor throws.
            string updaterUrl = resources.Get<string>("UpdateLocation");
            settings.GetSetting("UpdaterProfile");

            // The controller takes the host assembly's version as the current version and launches
            // the update with the ShellTrustedLaunch elevation type.
            Updater = new UpdateController()
            {
                ApplicationId = new Guid(resources.Get<string>("ApplicationID")),
                PublicKeyToken = resources.Get<string>("PublicKeyToken"),
                UpdateLocation = updaterUrl,
                UseHostAssemblyVersion = true,
                ElevationType = UpdateElevationType.ShellTrustedLaunch,
            };

            Logger = logger;
        }
        #endregion

        #region Actions
        /// <summary>
        /// The function checks for software updates.
        /// </summary>
        public Task<bool> CheckForUpdates()
        {
            // A new completion source is made per call; the task returned at the end is completed
            // only through OnUpdateComplete.
            Tcs = new TaskCompletionSource<bool>();

            Version = "Checking for software updates...";

            // The last update record is read before any check, so its outcome can decide below
            // whether to check at once or ask the user first.
            var localUpdate = Updater.ReadLastUpdateInformation();
            // The handler is attached before either CheckForUpdateAsync call, so the completion
            // event has a listener when it fires.
            Updater.CheckForUpdateCompleted += (sender, args) =>
            {
                bool available = false;

                // Either caught exception leaves available false, so the cycle ends as "no update"
                // with a result of false rather than a faulted task.
                try
                {
                    available = args.Result;
                }
                catch (System.InvalidOperationException)
                {
                    // GetUpdateInformation was called while another asynchronous operation is pending
                }
                catch (System.Reflection.TargetInvocationException)
                {
                    // For some reason when the process is killed, this event gets raised and args.Result is thrown in a TargetInvocationException
                }

                if (available)
                {
                    Version = "Updates found. Downloading update... ";

                    try
                    {
                        // The download dialog is shown before the asynchronous download starts,
                        // and the completion handler continues the cycle from there.
                        Updater.ShowDownloadUpdateDialog();
                        Updater.DownloadUpdateAsync();
                        Updater.DownloadUpdateCompleted += this.Updater_DownloadUpdateCompleted;
                    }
                    catch (ObjectDisposedException e)
                    {
                        Logger.Warn("Update object has been disposed.\n\t{0}\n\tStack Trace:{1}", e.Message, e.StackTrace);
                        // Each of these failures is logged and then ends the task faulted with the
                        // caught exception.
                        OnUpdateComplete(false, false, e);
                    }
                    catch (InvalidOperationException e)
                    {
                        Logger.Warn("Download update is an invalid operation.\n\t{0}\n\tLocation:\t\t{1}\n\tStack Trace:{2}"
                            , e.Message, Updater.UpdateLocation, e.StackTrace);
                        OnUpdateComplete(false, false, e);
                    }
                    catch (DownloadException e)
                    {
                        Logger.Warn("Update could not be downloaded.\n\t{0}\n\tLocation:\t\t{1}\n\tStack Trace:{2}"
                            , e.Message, Updater.UpdateLocation, e.StackTrace);
                        OnUpdateComplete(false, false, e);
                    }
                }
                else
                {
                    // When no update is found, the task completes with false.
                    OnUpdateComplete(false);
                }
            };

            // Only try to check for updates if there wasn't a FAILURE previously.
            if (localUpdate == null || localUpdate.Result == UpdateResult.Success)
            {
                // With no earlier update record, or a successful one, this goes straight to the
                // check. Any other recorded result prompts first, and answering No completes the
                // task with false without contacting the update location.
                Updater.CheckForUpdateAsync();
            }
            else if (MessageBox.Show("The last time Ignition tried to update, it was unsuccessful. Would you like to try again?",
                "Proceed with Update?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Updater.CheckForUpdateAsync();
            }
            else
            {
                OnUpdateComplete(false);
            }

            // The task is returned at once and finishes later, when an event handler or the branch
            // above calls OnUpdateComplete.
            return Tcs.Task;
        }

        /// <summary>
        /// The part of the update that executes after any update events are finished running.
        /// Must be called in ALL update paths.
        /// </summary>
        /// <param name="updateApplied"> sets the result of the task to indicate if an update was applied</param>
        /// <param name="canceled">determines if the task should end in a cancellation</param>
        /// <param name="error">determines if the task should end in an error</param>
        protected void OnUpdateComplete(bool updateApplied, bool canceled = false, Exception error = null)
        {
            // This runs on every path, including failures, so the status text reads "Up to date"
            // plus the controller's version whatever the outcome.
            Version = "Up to date. Version: " + Updater?.Version?.ToString();
            // Each entry falls back to a "Missing ..." text when the controller or the last update
            // record lacks the value; the record is read again for each entry.
            UpdateInfo = new List<string> 
            {
                Updater?.UpdateLocation ?? "Missing UpdateLocation",
                Updater?.ReadLastUpdateInformation()?.StartingVersion?.ToString() ?? "Missing StartingVersion",
                Updater?.ReadLastUpdateInformation()?.UpdateVersion?.ToString() ?? "Missing UpdateVersion",
                Updater?.ReadLastUpdateInformation()?.CompletedTime.ToString() ?? "Missing CompletedTime"
            };
            // Disposing the controller here ends this instance's update cycle.
            Updater.Dispose();

            // Precedence is error, then cancellation, then result. For example, a download
            // completed with Cancelled true and no Error ends in TrySetCanceled. The Try calls
            // leave an already completed task unchanged.
            if (error != null)
            {
                Tcs.TrySetException(error);
            }
            else if (canceled)
            {
                Tcs.TrySetCanceled();
            }
            else
            {
                Tcs.TrySetResult(updateApplied);
            }
        }

        /// <summary>
        /// This method is called when the software update is complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Updater_DownloadUpdateCompleted(object sender, AsyncCompletedEventArgs args)
        {
            // This stays false unless ApplyUpdate returns true, so every logged failure below
            // completes the task with false.
            bool updateApplied = false;

            // A download error is only logged here; it reaches the task through args.Error at the
            // end.
            if (args.Error != null)
            {
                Logger.Warn("An error occurred while downloading the update.\n\t{0}", args.Error.Message);
            }
            else
            {
                try
                {
                    Version = "Applying update...";

                    // With these options the updater shows its progress and restarts the
                    // application after updating; a return of true means the update was applied.
                    if (Updater.ApplyUpdate(ApplyUpdateOptions.RestartApplicationAfterUpdating
                        | ApplyUpdateOptions.ShowUpdateApplicationStatus))
                    {
                        updateApplied = true;
                    }
                    else
                    {
                        Logger.Warn("Software could not be updated.\n\tLocation:\t\t{0}\n\tCurrent Version:\t{1}"
                            , Updater.UpdateLocation, Updater.Version.ToString());
                    }
                }
                catch (ValidationException e)
                {
                    Logger.Warn("Could not validate update.\n\t{0}\n\tStack Trace:{1}", e.Message, e.StackTrace);
                }
                catch (UpdateException e)
                {
                    Logger.Warn("Could not update application.\n\t{0}\n\tStack Trace:{1}", e.Message, e.StackTrace);
                }
                catch (InstanceShutdownException e)
                {
                    Logger.Warn("Update instance shutdown while applying update.\n\t{0}\n\tStack Trace:{1}", e.Message, e.StackTrace);
                }
                catch (InvalidOperationException e)
                {
                    Logger.Warn("Could not apply update.\n\t{0}\n\tStack Trace:{1}", e.Message, e.StackTrace);
                }
                catch (Exception e)
                {
                    // The general catch comes last, so the specific update exceptions above keep
                    // their own log text.
                    Logger.Warn("Unknown exception occurred while applying update.\n\t{0}\n\tStack Trace:{1}", e.Message, e.StackTrace);
                }
            }

            // Only the download's own cancellation and error are passed on, so an exception caught
            // while applying yields a result of false rather than a faulted task.
            OnUpdateComplete(updateApplied, args.Cancelled, args.Error);
        }
        #endregion
    }
}
