using System;
using System.Linq;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// Asks the user to pick one of a list; OK hands the pick (the first entry if none was made)
    /// to the given action.
    /// </summary>
    public class ChooseDriveViewModel : PropertyChangedBase
    {
        private readonly Action<ChooseDriveViewModel> OkAction;

        public ChooseDriveViewModel(string[] choices, Action<ChooseDriveViewModel> okAction)
        {
            DriveSelection = choices;
            OkAction = okAction;
            Result = choices.FirstOrDefault();
        }

        public string Title { get; protected set; } = "Which drive is your SD card?";
        public string[] DriveSelection { get; }
        public string Result { get; private set; }

        public void SetResult(string choice)
        {
            Result = choice;
        }

        public void Ok()
        {
            OkAction(this);
        }
    }

    /// <summary>
    /// Asks which device a drive belongs to, so that it can be named for that device.
    /// </summary>
    public class RenameDriveViewModel : ChooseDriveViewModel
    {
        public RenameDriveViewModel(string driveDescription, string[] devices, Action<ChooseDriveViewModel> okAction)
            : base(devices, okAction)
        {
            Title = $"Which device is the SD card {driveDescription} for? It will be renamed for it, and ALL other files on it will be deleted.";
        }
    }
}
