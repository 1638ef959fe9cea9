using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Ignition.Core.Interfaces;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// A web page shown in the window through the program's browser. The model follows every page
    /// the browser loads; when the page that ends its work loads (its path ends with
    /// WebsiteDoneTriggerPage), it raises WebsiteWorkFinished with the result read from that
    /// page's address.
    /// </summary>
    public abstract class WebViewModelBase : PropertyChangedBase, IWebViewModel
    {
        public event WebsiteFinishedDelegate WebsiteWorkFinished;

        [Import]
        public IWebBrowser Browser { get; set; }

        public string Address { get; private set; }

        public string WebsiteDoneTriggerPage { get; set; }

        public void Instantiate()
        {
            Browser.Instantiate();
            Browser.DocumentLoading = OnDocumentLoading;
        }

        public void OnViewLoaded()
        {
            Browser.Navigate(Address);
        }

        /// <summary>
        /// Sets the page to show; the browser goes there once the view has loaded.
        /// </summary>
        public void Navigate(string url)
        {
            Address = url;
        }

        public void Navigate(string url, Dictionary<string, string> query)
        {
            Navigate(url + "?" + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? ""))));
        }

        protected virtual object ResultOf(string query)
        {
            return query;
        }

        protected static string QueryValue(string query, string key)
        {
            return query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && Uri.UnescapeDataString(p[0]) == key)
                .Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault();
        }

        private void OnDocumentLoading(string path, string query)
        {
            if (WebsiteDoneTriggerPage != null && path.EndsWith(WebsiteDoneTriggerPage, StringComparison.OrdinalIgnoreCase))
            {
                WebsiteWorkFinished?.Invoke(ResultOf(query));
            }
        }
    }

    /// <summary>
    /// The registration page; its result is the new user's id.
    /// </summary>
    [Export(typeof(UserRegistrationViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UserRegistrationViewModel : WebViewModelBase
    {
        public UserRegistrationViewModel()
        {
            WebsiteDoneTriggerPage = "/Registered";
        }

        protected override object ResultOf(string query) => QueryValue(query, "userGuid");
    }

    /// <summary>
    /// The dealer key page; its result is the dealer's key.
    /// </summary>
    public class UserGetDealerKeyViewModel : WebViewModelBase
    {
        public UserGetDealerKeyViewModel()
        {
            WebsiteDoneTriggerPage = "/DealerKeyIssued";
        }

        protected override object ResultOf(string query) => QueryValue(query, "dealerKey");
    }

    /// <summary>
    /// The store page; it is done when the user closes it.
    /// </summary>
    [Export(typeof(StoreViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class StoreViewModel : WebViewModelBase
    {
        public StoreViewModel()
        {
            WebsiteDoneTriggerPage = "/StoreClosed";
        }

        public bool ShowUpdateAgainButton { get; set; }
    }

    /// <summary>
    /// Any page, done at the page the caller names.
    /// </summary>
    [Export(typeof(GenericWebViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GenericWebViewModel : WebViewModelBase
    {
    }
}
