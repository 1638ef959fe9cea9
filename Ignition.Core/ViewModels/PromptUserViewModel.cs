using System;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// A question for the user. Yes runs the ok action; No, offered only when there is a no
    /// action, runs that one. While waiting, the screen shows progress and Cancel instead of Yes.
    /// </summary>
    public class PromptUserViewModel : PropertyChangedBase
    {
        private readonly Action<PromptUserViewModel> OkAction;
        private readonly Action<PromptUserViewModel> NoAction;
        private bool _IsWaiting;

        public PromptUserViewModel(string title, string message, string okText, Action<PromptUserViewModel> ok, Action<PromptUserViewModel> no = null)
        {
            Title = title;
            Message = message;
            OkText = okText;
            OkAction = ok;
            NoAction = no;
        }

        public string Title { get; }
        public string Message { get; }
        public string OkText { get; }
        public bool ShowNo => NoAction != null;
        public bool IsWaiting { get => _IsWaiting; set => Set(ref _IsWaiting, value); }

        public void Affirmative()
        {
            OkAction?.Invoke(this);
        }

        public void Negative()
        {
            NoAction?.Invoke(this);
        }
    }
}
