/*
 * Hosts the view model's embedded browser: SetModel prepares the model, and the browser control
 * becomes Content once the panel loads.
 */
using Ignition.Core.ViewModels;
using Eto.Forms;
using WebViewModelBase = Ignition.Core.ViewModels.WebViewModelBase;

namespace Ignition.EtoViews
{
    public class GenericWebView : Panel, IIgnitionView
    {
        protected GenericWebViewModel ViewModel;

        public GenericWebView()
        {

        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
            // The model must be a GenericWebViewModel; otherwise ViewModel is null and Instantiate
            // throws.
            ViewModel = newModel as GenericWebViewModel;
            ViewModel.Instantiate();

            this.LoadComplete += (sender,e) => {
                InitializeComponent();
                ViewModel.OnViewLoaded();
            };
        }

        private void InitializeComponent()
        {
            Content = (ViewModel.Browser as WebBrowser).GetContent() as Control;
        }
    }
}
