using System;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The screen that ends a session with nothing left to install: the recap of what was done,
    /// the service's notes and any errors. OK runs the given action with the page to open, if any.
    /// </summary>
    public class NoUpdatesViewModel : PropertyChangedBase
    {
        private readonly Action<string> OkAction;
        private string _History;
        private string[] _Notes;
        private string _Errors;

        public NoUpdatesViewModel(Action<string> okAction)
        {
            OkAction = okAction;
        }

        public string History { get => _History; set => Set(ref _History, value); }
        public string Errors { get => _Errors; set => Set(ref _Errors, value); }
        public string Url { get; set; }

        public string[] Notes
        {
            get => _Notes;
            set
            {
                Set(ref _Notes, value);
                NotifyOfPropertyChange(nameof(Message));
            }
        }

        public string Message => Notes == null ? "" : string.Join(Environment.NewLine, Notes);

        public void OkButton()
        {
            OkAction(Url);
        }
    }
}
