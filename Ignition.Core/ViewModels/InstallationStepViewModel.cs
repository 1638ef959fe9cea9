using Ignition.Core.Interfaces;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The progress screen of an installation step: a title, a message and either a bar or a
    /// spinner.
    /// </summary>
    public class InstallationStepViewModel : PropertyChangedBase, IShowsProgress
    {
        private string _Title;
        private string _Message;
        private int _Progress;
        private bool _IsSpinnerVisible;
        private bool _IsProgressVisible = true;

        public string Title { get => _Title; set => Set(ref _Title, value); }
        public string Message { get => _Message; set => Set(ref _Message, value); }
        public int Progress { get => _Progress; set => Set(ref _Progress, value); }
        public bool IsSpinnerVisible { get => _IsSpinnerVisible; set => Set(ref _IsSpinnerVisible, value); }
        public bool IsProgressVisible { get => _IsProgressVisible; set => Set(ref _IsProgressVisible, value); }
    }
}
