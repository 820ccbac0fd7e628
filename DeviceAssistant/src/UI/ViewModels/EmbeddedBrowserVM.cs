/*
 * Drives a WebView2 browser for one device page at a time. The view hands its CoreWebView2 to
 * WebViewNavigator, and OpenWebPageAsync then records the address and credential and navigates
 * once a navigator exists. Handlers answer the browser's certificate, login, popup and completion
 * events. The last opened address is the origin against which certificate errors and login
 * challenges are judged. One TaskCompletionSource lets an early open wait for the navigator, for
 * an initialization failure or for disposal. Popups from PopupWebViewFactory get the same handlers
 * and so follow the same rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Telvonex.LoggerRegistryConfig;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceAssistant.UI;
using Microsoft.Web.WebView2.Core;
using SDKHelper.RequestManager.Credential;

namespace DeviceAssistant.UI.ViewModels
{
    public sealed class EmbeddedBrowserVM : ObservableObject, IDisposable
    {
        private bool embeddedBrowserAvailable;
        /// <summary>
        /// Serializes login challenges from the page and its popups, so each one reads and fills
        /// cachedCredential in turn.
        /// </summary>
        private readonly SemaphoreSlim authSemaphore = new SemaphoreSlim(1, 1);
        private bool showTitleBar;
        private bool isLoading;
        private CoreWebView2 webViewNavigator;
        private CredentialInfo cachedCredential;
        /// <summary>
        /// Completed only once: by the first non-null navigator, by
        /// NotifyWebViewInitializationFailed with an exception, or as cancelled by Dispose. Later
        /// Try* calls have no effect. RunContinuationsAsynchronously keeps an awaiting open from
        /// running inline inside the call that completes the task.
        /// </summary>
        private TaskCompletionSource<CoreWebView2> webViewReadyTcs = new TaskCompletionSource<CoreWebView2>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Empty means no device page is open. In that state RefreshBrowser does nothing, and
        /// IsSelectedDeviceOrigin rejects every request because the address fails Uri.TryCreate.
        /// </summary>
        private string currentBrowserUri = string.Empty;
        private bool disposed;

        public EmbeddedBrowserVM()
        {
            // Within this class the flag is set to true only here.
            // NotifyWebViewInitializationFailed or a null navigator in OpenWebPageAsync can later
            // turn it off.
            this.EmbeddedBrowserAvailable = this.IsCompatibleWebView2BrowserAvailable(out var version);
            Tracker.Instance.TrackEvent("Initialize Browser", new Dictionary<string, string>
            {
                { "EmbeddedBrowser", this.EmbeddedBrowserAvailable.ToString() },
                { "EmbeddedBrowserVersion", version }
            });
            this.ShowTitleBar = false;
            this.IsLoading = false;
        }

        public event EventHandler PopupWindowsCloseRequested;

        public Func<Task<CredentialInfo>> PasswordRequestHandler { get; set; }

        public Func<CoreWebView2WindowFeatures, Task<CoreWebView2>> PopupWebViewFactory { get; set; }

        public CoreWebView2 WebViewNavigator
        {
            get => this.webViewNavigator;
            // Moves the four handlers from the previous navigator to the new one, so only one view
            // reports to this model; setting null only detaches. After disposal the setter is
            // ignored, so the model never subscribes again.
            set
            {
                if (this.disposed)
                {
                    return;
                }

                if (this.webViewNavigator != null)
                {
                    this.webViewNavigator.ServerCertificateErrorDetected -= this.WebView_ServerCertificateErrorDetected;
                    this.webViewNavigator.BasicAuthenticationRequested -= this.WebViewNavigator_BasicAuthenticationRequested;
                    this.webViewNavigator.NavigationCompleted -= this.WebViewNavigator_NavigationCompleted;
                    this.webViewNavigator.NewWindowRequested -= this.WebViewNavigator_NewWindowRequested;
                }

                this.webViewNavigator = value;
                if (this.webViewNavigator != null)
                {
                    this.webViewNavigator.ServerCertificateErrorDetected += this.WebView_ServerCertificateErrorDetected;
                    this.webViewNavigator.BasicAuthenticationRequested += this.WebViewNavigator_BasicAuthenticationRequested;
                    this.webViewNavigator.NavigationCompleted += this.WebViewNavigator_NavigationCompleted;
                    this.webViewNavigator.NewWindowRequested += this.WebViewNavigator_NewWindowRequested;
                    // Releases an OpenWebPageAsync waiting in WaitForWebViewNavigatorAsync. From
                    // the second navigator on this has no effect, and opens read the property
                    // directly instead.
                    this.webViewReadyTcs.TrySetResult(this.webViewNavigator);
                }
            }
        }

        public bool EmbeddedBrowserAvailable
        {
            get => this.embeddedBrowserAvailable;
            set => SetProperty(ref this.embeddedBrowserAvailable, value);
        }

        public bool ShowTitleBar { get => this.showTitleBar; set => SetProperty(ref this.showTitleBar, value); }

        /// <summary>
        /// OpenWebPageAsync sets it to true. It goes back to false on NavigationCompleted from the
        /// main navigator, on ResetLoading, and on every failure or unavailable path.
        /// </summary>
        public bool IsLoading { get => this.isLoading; private set => SetProperty(ref this.isLoading, value); }

        public ICommand RefreshBrowserCommand => new RelayCommand(this.RefreshBrowser);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Asks popups for the old device to close and drops the cached credential, so that
        /// credential cannot answer challenges from whatever is opened next. Emptying the address
        /// also makes every later certificate error and challenge fail the origin check.
        /// </summary>
        public void ClearWebPage()
        {
            if (this.disposed)
            {
                return;
            }

            this.cachedCredential = null;
            this.PopupWindowsCloseRequested?.Invoke(this, EventArgs.Empty);

            this.WebViewNavigator?.Stop();
            this.WebViewNavigator?.Navigate("about:blank");
            this.currentBrowserUri = string.Empty;
            this.ShowTitleBar = false;
        }

        public void ResetLoading()
        {
            this.IsLoading = false;
        }

        /// <summary>
        /// Faults the ready task so that a pending OpenWebPageAsync throws instead of waiting for a
        /// navigator that will never arrive. A null exception is replaced, so the task always
        /// carries one.
        /// </summary>
        public void NotifyWebViewInitializationFailed(Exception exception)
        {
            if (this.disposed)
            {
                return;
            }

            this.EmbeddedBrowserAvailable = false;
            this.ShowTitleBar = false;
            this.IsLoading = false;
            this.webViewReadyTcs.TrySetException(exception
                ?? new InvalidOperationException("WebView2 initialization failed before a navigator was created."));
        }

        /// <summary>
        /// The credential and address are stored before the availability check. The origin rules
        /// and RefreshBrowser therefore refer to this page even when navigation cannot start.
        /// </summary>
        public async Task OpenWebPageAsync(string uri, CredentialInfo credential)
        {
            if (this.disposed)
            {
                return;
            }

            this.cachedCredential = credential;
            this.currentBrowserUri = uri;
            if (!this.EmbeddedBrowserAvailable)
            {
                this.ShowTitleBar = false;
                this.IsLoading = false;
                return;
            }

            this.IsLoading = true;
            try
            {
                // Waits when the view has not supplied a navigator yet. ConfigureAwait(true)
                // resumes on the captured context, so the bound properties below change there. A
                // null result comes only from disposal during the wait.
                var navigator = this.WebViewNavigator ?? await this.WaitForWebViewNavigatorAsync().ConfigureAwait(true);
                if (navigator == null)
                {
                    this.EmbeddedBrowserAvailable = false;
                    this.ShowTitleBar = false;
                    this.IsLoading = false;
                    return;
                }

                // Navigates to the field rather than the parameter, so if a later OpenWebPageAsync
                // changed the address during the wait, the newest address is loaded. IsLoading
                // stays true until NavigationCompleted.
                navigator.Navigate(this.currentBrowserUri);
                this.ShowTitleBar = true;
            }
            catch
            {
                // Resets the flags before passing the exception to the caller, for example the
                // initialization exception faulted into webViewReadyTcs.
                this.IsLoading = false;
                this.ShowTitleBar = false;
                throw;
            }
        }

        /// <summary>
        /// Stops any load in progress and reloads the last opened address; IsLoading is not
        /// changed.
        /// </summary>
        public void RefreshBrowser()
        {
            if (!string.IsNullOrEmpty(this.currentBrowserUri))
            {
                this.WebViewNavigator?.Stop();
                this.WebViewNavigator?.Navigate(this.currentBrowserUri);
            }
        }

        /// <summary>
        /// Raises the popup close request while the handlers are still attached, then detaches from
        /// the navigator so its later events no longer reach this model.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.PopupWindowsCloseRequested?.Invoke(this, EventArgs.Empty);
                this.PopupWindowsCloseRequested = null;
                this.PopupWebViewFactory = null;
                this.authSemaphore.Dispose();

                if (this.webViewNavigator != null)
                {
                    this.webViewNavigator.ServerCertificateErrorDetected -= this.WebView_ServerCertificateErrorDetected;
                    this.webViewNavigator.BasicAuthenticationRequested -= this.WebViewNavigator_BasicAuthenticationRequested;
                    this.webViewNavigator.NavigationCompleted -= this.WebViewNavigator_NavigationCompleted;
                    this.webViewNavigator.NewWindowRequested -= this.WebViewNavigator_NewWindowRequested;
                }

                this.PasswordRequestHandler = null;
            }

            this.disposed = true;
            // Cancelled once disposed is set, so an open still waiting for the web view ends as
            // the disposed wait that it handles.
            this.webViewReadyTcs.TrySetCanceled();
        }

        /// <summary>
        /// Turns the cancellation made by Dispose into a null result. A fault from
        /// NotifyWebViewInitializationFailed still propagates to OpenWebPageAsync.
        /// </summary>
        private async Task<CoreWebView2> WaitForWebViewNavigatorAsync()
        {
            try
            {
                return await this.webViewReadyTcs.Task.ConfigureAwait(true);
            }
            catch (TaskCanceledException) when (this.disposed)
            {
                return null;
            }
        }

        // ------------------------------
        // Event handlers
        // ------------------------------

        private void WebViewNavigator_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    // Apply theme to localStorage
                    if (sender is CoreWebView2 webView)
                    {
                        // Not awaited, so the handler does not wait for the script. The script's
                        // own try/catch keeps pages that deny storage access from raising errors.
                        _ = webView.ExecuteScriptAsync("try { localStorage.setItem('theme', 'dark'); } catch(e) {}");
                    }
                }
            }
            finally
            {
                // Popups share this handler, so only completions from the current main navigator
                // end the loading state. Because this is in finally, a failed navigation ends it
                // too.
                if (ReferenceEquals(sender, this.webViewNavigator))
                {
                    this.IsLoading = false;
                }
            }
        }

        /// <summary>
        /// After disposal the request is marked handled and no window is supplied, so nothing
        /// opens. Without a factory the request is left unhandled, so WebView2 applies its default
        /// handling.
        /// </summary>
        private void WebViewNavigator_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (this.disposed)
            {
                e.Handled = true;
                return;
            }

            // Read once into a local, so a Dispose that clears the property during popup setup
            // cannot change the factory this call uses.
            var popupWebViewFactory = this.PopupWebViewFactory;
            if (popupWebViewFactory == null)
            {
                return;
            }

            // WebView2 pauses the navigation that requested a popup until we either provide
            // a new window or defer the decision. Creating/navigating the popup must not
            // mutate this shared VM.
            _ = this.OpenPopupWindowAsync(e, popupWebViewFactory);
        }

        private async Task OpenPopupWindowAsync(
            CoreWebView2NewWindowRequestedEventArgs args,
            Func<CoreWebView2WindowFeatures, Task<CoreWebView2>> popupWebViewFactory)
        {
            // The deferral keeps the opening page paused until the popup's WebView exists. The
            // finally completes it on every path, so the opener always resumes.
            var deferral = args.GetDeferral();
            try
            {
                args.Handled = true;
                Log.Debug($"NewWindowRequested, opening {args.Uri} in a popup window");
                var popupWebView = await popupWebViewFactory(args.WindowFeatures).ConfigureAwait(true);
                // The popup gets this model's handlers. Its certificate errors and challenges are
                // judged against the same device origin and credential, and its own popups go
                // through the factory again.
                popupWebView.ServerCertificateErrorDetected += this.WebView_ServerCertificateErrorDetected;
                popupWebView.BasicAuthenticationRequested += this.WebViewNavigator_BasicAuthenticationRequested;
                popupWebView.NavigationCompleted += this.WebViewNavigator_NavigationCompleted;
                popupWebView.NewWindowRequested += this.WebViewNavigator_NewWindowRequested;
                // Handing WebView2 this view makes the requested page load in the popup the
                // factory created.
                args.NewWindow = popupWebView;
            }
            catch (OperationCanceledException)
            {
                // A cancelled factory is only logged. Any other failure is reported, and in both
                // cases the opener resumes without a popup.
                Log.Debug("Popup window closed before its WebView was initialized.");
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Open Popup Window Failed");
            }
            finally
            {
                deferral.Complete();
            }
        }

        private void WebViewNavigator_BasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            // Only the scheme, host and port of the opened device page may ask for credentials.
            // Challenges from any other origin, or after disposal, are cancelled at once without a
            // deferral.
            if (this.disposed || !IsSelectedDeviceOrigin(args.Uri))
            {
                Log.Debug($"Cancelling authentication outside the selected device origin url {args?.Uri}.");
                args.Cancel = true;
                return;
            }

            // Not awaited. The async method takes a deferral first, so WebView2 waits for its
            // answer.
            _ = this.HandleBasicAuthenticationRequestedAsync(sender, args);
        }

        private async Task HandleBasicAuthenticationRequestedAsync(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();
            // Taken after the deferral, so a queued challenge keeps its request paused while it
            // waits its turn.
            await this.authSemaphore.WaitAsync();
            try
            {
                var uri = new Uri(args.Uri);
                if (uri.Scheme == Uri.UriSchemeHttp && !args.Challenge.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug("No Digest authentication found");
                    args.Cancel = true;
                    return;
                }

                // The credential from OpenWebPageAsync is used first. Once it has been cleared,
                // PasswordRequestHandler fetches a new one, which is cached for any challenges
                // queued behind this one.
                if (this.cachedCredential == null && this.PasswordRequestHandler != null)
                {
                    Log.Info("await PasswordRequestHandler.Invoke uri "+args.Uri+"  Challenge "+args.Challenge);
                    this.cachedCredential = await this.PasswordRequestHandler();
                }

                // Only an Active credential is sent; a null result or any other state falls
                // through to cancelling the challenge.
                if (this.cachedCredential != null &&
                    this.cachedCredential.CredentialsState == CredentialsState.Active)
                {
                    args.Response.UserName = this.cachedCredential.UserName;
                    args.Response.Password = this.cachedCredential.Password;
                    return;
                }

                Log.Debug("Failed to retrieve credentials or handler not set. Cancelling authentication.");
                args.Cancel = true;
                return;
            }
            catch (Exception ex)
            {
                // Any failure, including a cancelled credential fetch from the handler, cancels
                // the challenge so it does not stay unanswered.
                args.Cancel = true;
                Tracker.Instance.TrackException(ex, nameof(HandleBasicAuthenticationRequestedAsync));
                return;
            }
            finally
            {
                deferral.Complete();
                this.authSemaphore.Release();

                // Cleanup cached credential when semaphore is free (last operation completed)
                if (this.authSemaphore.CurrentCount == 1)
                {
                    // After this, a later challenge, such as a repeat after the device rejects the
                    // credential, goes back to PasswordRequestHandler instead of reusing the old
                    // credential.
                    this.cachedCredential = null;
                }
            }
        }

        private void WebView_ServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            // Certificate errors are let through only for the selected device origin. Everything
            // else is cancelled, including any error after ClearWebPage has emptied the address.
            if (IsSelectedDeviceOrigin(e.RequestUri))
            {
                e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                return;
            }

            Log.Debug($"Rejecting certificate error outside the selected device origin url {e?.RequestUri}.");
            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        }

        private bool IsSelectedDeviceOrigin(string requestUri)
        {
            if (Uri.TryCreate(this.currentBrowserUri, UriKind.Absolute, out var selectedUri) &&
                Uri.TryCreate(requestUri, UriKind.Absolute, out var requestedUri) &&
                (selectedUri.Scheme == Uri.UriSchemeHttp || selectedUri.Scheme == Uri.UriSchemeHttps) &&
                string.Equals(selectedUri.Scheme, requestedUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(selectedUri.IdnHost, requestedUri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
                selectedUri.Port == requestedUri.Port)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when no runtime is installed or when the major version is below 100. For
        /// example, "130.0.2849.56" parses to major 130 and passes. Other exceptions, such as a
        /// version text that cannot be parsed, propagate to the constructor.
        /// </summary>
        private bool IsCompatibleWebView2BrowserAvailable(out string version)
        {
            version = string.Empty;

            try
            {
                version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // A prerelease runtime follows its number with its channel, as in
                // "120.0.2210.7 beta", so only the number is parsed.
                var parsedVersion = Version.Parse(version.Split(' ')[0]);
                if (parsedVersion != null)
                {
                    return parsedVersion.Major >= 100;
                }
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Log.Debug("No WebView2 runtime available");
                return false;
            }

            return true;
        }
    }
}
