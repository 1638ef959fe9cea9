/*
 * Holds the text of the failed-update screen. When OK is pressed, it records the click and hands
 * itself to the caller's action.
 */
using System;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The screen that reports a failed update; OK runs the given action.
    /// </summary>
    public class InstallationFailedViewModel : PropertyChangedBase
    {
        private readonly Action<InstallationFailedViewModel> OkAction;
        private string _Synopsis;
        private string _Message;
        private string _Detail;
        private string _Instructions;

        public InstallationFailedViewModel(Action<InstallationFailedViewModel> okAction)
        {
            OkAction = okAction;
        }

        public string Synopsis { get => _Synopsis; set => Set(ref _Synopsis, value); }
        public string Message { get => _Message; set => Set(ref _Message, value); }
        public string Detail { get => _Detail; set => Set(ref _Detail, value); }
        public string Instructions { get => _Instructions; set => Set(ref _Instructions, value); }

        /// <summary>
        /// Only OkButton sets this, and nothing resets it.
        /// </summary>
        public bool okClicked { get; private set; }

        public void OkButton()
        {
            // Set before the action runs, so the action already sees the click.
            okClicked = true;
            OkAction(this);
        }
    }
}
