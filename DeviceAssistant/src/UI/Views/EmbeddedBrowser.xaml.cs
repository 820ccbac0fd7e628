/*
 * User control that creates its WebView2 on first load and, once the core is ready, gives the view
 * model a navigator, a popup factory and a close-all hook. The main view and every popup created
 * through CreatePopupWebViewAsync share one environment with a user data folder under the local
 * application data folder. Open popups are tracked in popupWindows from creation until their
 * Closed event, so a view-model request can close all of them at once. Initialization failures are
 * passed to the view model and to the tracker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Telvonex.ApplicationTracking;
using DeviceAssistant.UI.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace DeviceAssistant.UI.Views
{
    /// <summary>
    /// Interaction logic for EmbeddedBrowser.xaml
    /// </summary>
    public partial class EmbeddedBrowser : UserControl
    {
        /// <summary>
        /// Set as soon as initialization starts, so a later Loaded event, such as after the control
        /// is re-added to the visual tree, does not start it again.
        /// </summary>
        private bool webview2Initialized;
        /// <summary>
        /// Created by InitializeWebViewAsync and reused for every popup. CreatePopupWebViewAsync
        /// relies on it being set, which holds because the popup factory is only handed out after a
        /// core was created with this environment.
        /// </summary>
        private CoreWebView2Environment? webView2Environment;
        /// <summary>
        /// Popups currently open: each is added before Show and removed in PopupWindow_Closed.
        /// </summary>
        private readonly List<BrowserPopupWindow> popupWindows = new List<BrowserPopupWindow>();

        /// <summary>
        /// The view model is the DataContext, bound from MainBrowser's EmbeddedBrowserViewModel; it
        /// is null until that binding supplies one.
        /// </summary>
        internal EmbeddedBrowserVM? ViewModel
        {
            get => DataContext as EmbeddedBrowserVM;
            set => DataContext = value;
        }

        /// <summary>
        /// Initializes a new instance of the EmbeddedBrowser class.
        /// </summary>
        public EmbeddedBrowser()
        {
            InitializeComponent();
            // In the designer, Loaded is never hooked, so WebView2 is never started.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += EmbeddedBrowser_Loaded;
            }
        }

        private void EmbeddedBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            if (!webview2Initialized)
            {
                // With no view model yet, or a view model reporting the browser unavailable,
                // nothing starts and the flag stays false, so a later Loaded can try again.
                if (ViewModel?.EmbeddedBrowserAvailable ?? false)
                {
                    // The task is handed to Track with a name instead of being awaited, so the
                    // Loaded handler returns immediately.
                    InitializeWebViewAsync().Track(TrackerFactory.Instance, "Start Webview2");
                    webview2Initialized = true;
                }
            }
        }

        private async Task InitializeWebViewAsync()
        {
            // Subscribed before EnsureCoreWebView2Async so that the completion event cannot be
            // missed.
            webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

            // Create WebView2 environment with proper data folder
            var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                           @"\Telvonex Communications\DeviceAssistant\BrowserData";
            // A null browser folder selects the installed WebView2 runtime; the fixed data folder
            // keeps browser data such as cookies and cache between runs.
            webView2Environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);

            await webView.EnsureCoreWebView2Async(webView2Environment);
        }

        /// <summary>
        /// Bridges popup windows to <see cref="EmbeddedBrowserVM"/>.
        /// The WebView2 lifecycle lives here, but embedded-browser navigation and popup policy live in the VM.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Only a successful initialization with a live core wires the view model; the
            // navigator is set after the popup factory and close hook are in place.
            if (e.IsSuccess && webView.CoreWebView2 is not null)
            {
                ViewModel!.PopupWebViewFactory = CreatePopupWebViewAsync;
                ViewModel!.PopupWindowsCloseRequested += ViewModel_PopupWindowsCloseRequested;
                ViewModel!.WebViewNavigator = webView.CoreWebView2;
                return;
            }

            // A failure reported without an exception still gets one, so the view model and the
            // tracker always receive a non-null error.
            var initializationException = e.InitializationException ??
                                          new InvalidOperationException("WebView2 initialization completed without creating CoreWebView2.");
            ViewModel?.NotifyWebViewInitializationFailed(initializationException);
            TrackerFactory.Instance.TrackError("Webview2 initialization error", initializationException);
        }

        /// <summary>
        /// Creates a popup window sharing the same WebView2 environment for a new-window request,
        /// sized from the requested window features when given.
        /// </summary>
        private async Task<CoreWebView2> CreatePopupWebViewAsync(CoreWebView2WindowFeatures windowFeatures)
        {
            var popupWindow = new BrowserPopupWindow()
            {
                Owner = Window.GetWindow(this),
            };

            // The requested size is applied only when both width and height are positive;
            // otherwise the window keeps its default size. For example, features of 800 by 600 set
            // Width 800 and Height 600.
            if (windowFeatures.HasSize && windowFeatures.Width > 0 && windowFeatures.Height > 0)
            {
                popupWindow.Width = windowFeatures.Width;
                popupWindow.Height = windowFeatures.Height;
            }

            // Closed is hooked and the window is recorded before Show, so a close during
            // initialization still removes it from popupWindows.
            popupWindow.Closed += PopupWindow_Closed;
            popupWindows.Add(popupWindow);
            popupWindow.Show();

            try
            {
                return await popupWindow.InitializeWebViewAsync(webView2Environment!);
            }
            catch (Exception ex) when (!popupWindows.Contains(popupWindow))
            {
                throw new OperationCanceledException("Popup window closed during initialization.", ex);
            }
            catch
            {
                popupWindow.Close();
                throw;
            }
        }

        private void ViewModel_PopupWindowsCloseRequested(object? sender, EventArgs e)
        {
            // Iterates over a copy, because each Close raises Closed, which removes that window
            // from popupWindows.
            foreach (var popupWindow in popupWindows.ToList())
            {
                popupWindow.Close();
            }
        }

        private void PopupWindow_Closed(object? sender, EventArgs e)
        {
            // Only BrowserPopupWindow instances are subscribed to this handler, so the cast holds.
            var popupWindow = (BrowserPopupWindow)sender!;
            popupWindow.Closed -= PopupWindow_Closed;
            popupWindows.Remove(popupWindow);
        }
    }
}
