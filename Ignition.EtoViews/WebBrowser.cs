/*
 * Eto implementation of IWebBrowser, exported to MEF as one shared instance. Instantiate creates
 * the WebView on the UI thread, and GetContent wraps it in a 1024×768 table for a view to show.
 * Navigate and DocumentLoading act on the WebView only once it exists, and IsReady reports whether
 * it does.
 */
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core.Interfaces;
using System;
using System.ComponentModel.Composition;

namespace Ignition.EtoViews
{
    [Export(typeof(IWebBrowser))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class WebBrowser : IWebBrowser
    {
        public WebView WebView;

        private Action _viewLoaded;
        /// <summary>
        /// Receives the path and query string of each page the WebView starts loading.
        /// </summary>
        private Action<string, string> _documentLoading;

        public WebBrowser() : base() { }



        public Action ViewLoaded
        {
            get => _viewLoaded;
            set => _viewLoaded = value;
        }
        public bool IsReady => WebView != null;
        public Action<string, string> DocumentLoading
        {
            get => _documentLoading;
            set
            {
                _documentLoading = value;
                // The handler is attached only if WebView already exists, so set this after
                // Instantiate; a value set earlier is stored but never wired to the WebView.
                if (WebView != null)
                {
                    if (_documentLoading != null)
                        WebView.DocumentLoading += OnDocumentLoading;
                    else
                        WebView.DocumentLoading -= OnDocumentLoading;
                }
            }
        }

        private void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
        {
            if (DocumentLoading != null)
                DocumentLoading(e.Uri.AbsolutePath, e.Uri.Query);
        }

        public void Instantiate()
        {
            // Invoke runs the constructor on the UI thread and returns after it finishes, so
            // WebView is set by the time Instantiate returns.
            Application.Instance.Invoke(() =>
            {
                WebView = new WebView();
            });
        }

        public object GetContent()
        {
            var table = new TableLayout();
            table.ClientSize = new Size(1024, 768);

            table.Rows.Add(new TableRow
                            {
                                ScaleHeight = true,
                                Cells = {
                                    new TableCell(WebView, true)
                                }
                            });
            return table;
        }

        /// <summary>
        /// Does nothing until Instantiate has run; a malformed url throws UriFormatException from
        /// the Uri constructor.
        /// </summary>
        public void Navigate(string url) {
            if (WebView != null)
                WebView.Url = new Uri(url);
        }
    }
}
