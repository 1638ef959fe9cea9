/*
 * Hosts the dealer key web page. The model's browser is created in SetModel, and its table-wrapped
 * WebView becomes Content on LoadComplete. After that, the model's OnViewLoaded runs.
 */
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;
using System;

namespace Ignition.EtoViews
{
    public class UserGetDealerKeyView : Panel, IIgnitionView
    {
        protected UserGetDealerKeyViewModel ViewModel;

        public UserGetDealerKeyView()
        {
        }

        public void SetModel(object newModel)
        {
            // SetModel expects a UserGetDealerKeyViewModel; any other object leaves ViewModel
            // null, and the Instantiate call on the next line then throws.
            DataContext = newModel;
            ViewModel = newModel as UserGetDealerKeyViewModel;
            ViewModel.Instantiate();

            // NOTE - A View control cannot be set as content until after it is loaded onto
            // a Form. Thus, the LoadComplete event is relied upon to actually instantiate
            // this View component. This requires that Instantiate be invoked before
            // this event ever fires, otherwise there will be no content to display.
            LoadComplete += (object sender, EventArgs e) => 
            {
                this.InitializeComponent();
                this.ViewModel.OnViewLoaded();
            };
        }

        /// <summary>
        /// Content is replaced by the table that WebBrowser.GetContent builds around its WebView.
        /// </summary>
        private void InitializeComponent()
        {
            var browser = ViewModel.Browser as Ignition.EtoViews.WebBrowser;
            Content = browser.GetContent() as Control;
        }
    }
}
