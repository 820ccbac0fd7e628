/*
 * Top-level window that hosts one WebView2 for a popup opened by the embedded browser. The caller
 * shows the window, then awaits InitializeWebViewAsync with the environment it already uses, and
 * receives the window's CoreWebView2. From then on, a page close request closes the window and the
 * page title becomes the window title. OnClosed detaches both handlers and disposes the WebView2
 * control along with the window.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using Microsoft.Web.WebView2.Core;
using SDKHelper;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;

using ImageConverter = SDKHelper.ImageConverter;

namespace DeviceAssistant.UI.Views
{
    /// <summary>
    /// Code-behind for <see cref="BrowserPopupWindow"/>.
    /// Wires up the WebView2 control and provides access to the underlying CoreWebView2 so that popups opened by the embedded browser run in the same browser environment.
    /// </summary>
    public partial class BrowserPopupWindow : Window
    {
        /// <summary>
        /// Loaded once when the type is first used and shared by every popup window.
        /// </summary>
        private static readonly ImageSource DeviceAssistantIcon = LoadDeviceAssistantIcon();

        private CoreWebView2? coreWebView;

        public BrowserPopupWindow()
        {
            InitializeComponent();
            Icon = DeviceAssistantIcon;
        }

        /// <summary>
        /// Until this completes, coreWebView is null and neither handler is attached, so closing
        /// the window early only disposes the control.
        /// </summary>
        public async Task<CoreWebView2> InitializeWebViewAsync(CoreWebView2Environment environment)
        {
            await webView.EnsureCoreWebView2Async(environment);

            coreWebView = webView.CoreWebView2;
            coreWebView.WindowCloseRequested += CoreWebView_WindowCloseRequested;
            coreWebView.DocumentTitleChanged += CoreWebView_DocumentTitleChanged;

            return coreWebView;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (coreWebView != null)
            {
                coreWebView.WindowCloseRequested -= CoreWebView_WindowCloseRequested;
                coreWebView.DocumentTitleChanged -= CoreWebView_DocumentTitleChanged;
                coreWebView = null;
            }

            // Ensure WebView2 is disposed with the window so that releasing the browser
            // view detaches the WebView2 control.
            webView.Dispose();

            base.OnClosed(e);
        }

        /// <summary>
        /// Loads the Device Assistant branded window icon.
        /// </summary>
        private static ImageSource LoadDeviceAssistantIcon()
        {
            // The using statement disposes the resource bitmap once it has been converted; only
            // the returned ImageSource is kept.
            using var bitmap = Properties.Resources.telvonex_device_assistant_for_genetec_64px;
            return bitmap.ConvertBitmapToImageSource();
        }

        private void CoreWebView_WindowCloseRequested(object? sender, object e)
        {
            // Raised when the page asks to close its window. Close runs OnClosed, whose Closed
            // event also lets EmbeddedBrowser drop this window from its list.
            Close();
        }

        private void CoreWebView_DocumentTitleChanged(object? sender, object e)
        {
            // Yields an empty title when the document has none, or after OnClosed has cleared
            // coreWebView.
            Title = coreWebView?.DocumentTitle ?? string.Empty;
        }
    }
}
