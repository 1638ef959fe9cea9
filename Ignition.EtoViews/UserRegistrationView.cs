/*
 * Hosts the user sign-up web page. SetModel stores the UserRegistrationViewModel and has it create
 * its browser immediately. The LoadComplete handler later places the browser control as Content
 * and then notifies the model.
 */
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;
using System;

namespace Ignition.EtoViews
{
    public class UserRegistrationView : Panel, IIgnitionView
    {
        protected UserRegistrationViewModel ViewModel;

        public UserRegistrationView()
        {
        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
            ViewModel = newModel as UserRegistrationViewModel;
            ViewModel.Instantiate();

            // NOTE - A View control cannot be set as content until after it is loaded onto
            // a Form. Thus, the LoadComplete event is relied upon to actually instantiate
            // this View component. This requires that Instantiate be invoked before
            // this event ever fires, otherwise there will be no content to display.
            LoadComplete += (object sender, EventArgs e) =>
            {
                // Content is set first, so OnViewLoaded is only called once the browser control
                // has been placed in this panel.
                this.InitializeComponent();
                this.ViewModel.OnViewLoaded();
            };
        }

        /// <summary>
        /// The browser must be the Eto WebBrowser, and its WebView must already exist from
        /// Instantiate.
        /// </summary>
        private void InitializeComponent()
        {
            var browser = ViewModel.Browser as Ignition.EtoViews.WebBrowser;
            Content = browser.GetContent() as Control;
        }
    }
}
