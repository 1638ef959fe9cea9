using System.ComponentModel.Composition;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The screen that asks for a device to be connected or acted on.
    /// </summary>
    [Export(typeof(ConnectDeviceViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ConnectDeviceViewModel : PropertyChangedBase
    {
        private string _Title = "CONNECT DEVICE";
        private string _UpdateText = "Connect your device to check for updates";
        private string _ImagePath;

        public string Title { get => _Title; set => Set(ref _Title, value); }
        public string UpdateText { get => _UpdateText; set => Set(ref _UpdateText, value); }
        public string ImagePath { get => _ImagePath; set => Set(ref _ImagePath, value); }
    }
}
