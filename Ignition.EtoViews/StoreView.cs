/*
 * Hosts the store web page. SetModel takes a StoreViewModel, has it Instantiate its browser at
 * once, and defers placing the browser's content until LoadComplete. After the content is placed,
 * it calls OnViewLoaded.
 */
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;
using System;

namespace Ignition.EtoViews
{
    public class StoreView : Panel, IIgnitionView
    {
        protected StoreViewModel ViewModel;

        public StoreView()
        {
        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
            ViewModel = newModel as StoreViewModel;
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
        /// The cast only succeeds for this assembly's WebBrowser, whose GetContent wraps its
        /// WebView in a table control.
        /// </summary>
        private void InitializeComponent()
        {
            var browser = ViewModel.Browser as Ignition.EtoViews.WebBrowser;
            Content = browser.GetContent() as Control;
        }
    }
}
