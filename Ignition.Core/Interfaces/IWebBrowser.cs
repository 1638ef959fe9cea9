using Ignition.Core.ViewModels;
using System;

namespace Ignition.Core.Interfaces
{
    public interface IWebBrowser
    {
        /// <summary>
        /// Callback to execute when the view contents are available
        /// </summary>
        Action ViewLoaded { get; set; }

        /// <summary>
        /// Whether or not the view has been created
        /// </summary>
        Boolean IsReady { get; }

        /// <summary>
        /// Callback to execute when an address is loading
        /// </summary>
        Action<String,String> DocumentLoading { get; set; }

        /// <summary>
        /// Create the underlying view (if necessary)
        /// </summary>
        void Instantiate();

        /// <summary>
        /// Return the control for use as the window's content
        /// </summary>
        /// <returns></returns>
        object GetContent();

        /// <summary>
        /// Navigate to a given address
        /// </summary>
        /// <param name="url"></param>
        void Navigate(String url);
    }

    public delegate void WebsiteFinishedDelegate(object result);
    public interface IWebViewModel
    {
        event WebsiteFinishedDelegate WebsiteWorkFinished;

        String Address { get; }
    }
}
