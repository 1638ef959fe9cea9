/*
 * Once loaded, hands the view model a wrapper around the WebBrowser control, then calls
 * Instantiate and OnViewLoaded, so the browser is in place before either runs.
 */
using System.Windows;
using Ignition.Components;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;

namespace Ignition.Views
{
    public partial class GenericWebView
    {
        public GenericWebView()
        {
            InitializeComponent();
            Loaded += (s, a) =>
            {
                if (DataContext != null)
                {
                    var vm = DataContext as WebViewModelBase;
                    vm.Browser = new WindowsWebBrowser(Browser);
                    vm.Instantiate();
                    vm.OnViewLoaded();
                }
            };
        }
    }
}
