using System;

namespace Ignition.Core.Utilities
{
    /// <summary>
    /// One entry of the gear menu; executing it calls its handler with the item as sender.
    /// </summary>
    public class MenuItem : PropertyChangedBase
    {
        private readonly EventHandler Handler;
        private string _Title;
        private string _Tooltip;
        private bool _IsEnabled = true;

        public MenuItem(EventHandler handler)
        {
            Handler = handler;
        }

        public string Title { get => _Title; set => Set(ref _Title, value); }
        public string Tooltip { get => _Tooltip; set => Set(ref _Tooltip, value); }
        public bool IsEnabled { get => _IsEnabled; set => Set(ref _IsEnabled, value); }

        public void Execute(EventArgs args)
        {
            if (IsEnabled)
                Handler(this, args);
        }
    }
}
