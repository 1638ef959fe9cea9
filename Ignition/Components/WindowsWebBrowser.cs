/*
 * Wraps a WPF WebBrowser behind IWebBrowser and exports it through MEF. With the parameterless
 * constructor no browser is held, so IsReady is false and Navigate does nothing. Setting
 * DocumentLoading attaches or detaches the Navigating handler, which passes each target's path and
 * query to the callback. ViewLoaded is only stored here.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using System.Windows.Navigation;
using IWebBrowser = Ignition.Core.Interfaces.IWebBrowser;

namespace Ignition.Components
{
    [Export(typeof(IWebBrowser))]
    partial class WindowsWebBrowser : IWebBrowser
    {
        private Action _ViewLoaded;
        private Action<string, string> _DocumentLoading;
        private WebBrowser Browser { get; set; }

        public Action ViewLoaded
        {
            get { return _ViewLoaded; }
            set { _ViewLoaded = value; }
        }

        public Action<string, string> DocumentLoading
        {
            get { return _DocumentLoading; }
            set
            {
                _DocumentLoading = value;
                // A callback set while no browser exists is stored, but no handler is attached.
                if (Browser != null)
                {
                    Browser.Navigating -= BrowserNavigating;
                    if (_DocumentLoading != null)
                        Browser.Navigating += BrowserNavigating;
                }
            }
        }

        public bool IsReady => Browser != null;

        public WindowsWebBrowser() { }

        public WindowsWebBrowser(WebBrowser browser)
        {
            Browser = browser;
        }

        public void Navigate(string url)
        {
            if (Browser != null)
            {
                // new Uri throws on a relative or malformed string.
                Browser.Navigate(new Uri(url));
            }
        }

        private void BrowserNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // For a target with path /a/b and query ?x=1, this passes "/a/b" and "?x=1".
            DocumentLoading?.Invoke(e.Uri.AbsolutePath, e.Uri.Query);
        }

        public void Instantiate()
        {
        }
    }
}
