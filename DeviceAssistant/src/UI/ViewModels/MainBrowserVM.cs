/*
 * Decides what the device pane shows for a selected video unit. It owns one EmbeddedBrowserVM and
 * gets the unit's credential from a PluginCredentialCoordinator. It maps unit state, runtime
 * availability and credential results onto IsOkState, ErrorMessage and IsUnitOffline. Each
 * selection runs OpenDeviceWebPageAsync: it cancels the previous operation, fetches a credential
 * and hands the unit's HTTPS address and credential to the browser model. Later login challenges
 * return through OnPasswordRequestAsync for the same unit. IsLoading joins a selection flag with
 * the browser's own loading flag, which takes over once navigation starts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Telvonex.LoggerRegistryConfig;
using SDKHelper.RequestManager.Credential;
using SDKHelper.Services;
using DeviceAssistant.UI;

namespace DeviceAssistant.UI.ViewModels
{
    // --------------------------------------------------------------------
    // MAIN VIEW MODEL
    // --------------------------------------------------------------------

    /// <summary>
    /// The main view model for the DeviceAssistant plugin, managing the embedded browser,
    /// license checks, and device-specific logic for video units.
    /// </summary>
    public sealed class MainBrowserVM : INotifyPropertyChanged, IDisposable
    {
        // ------------------------------
        // Fields
        // ------------------------------
        private readonly IEngine engine;
        /// <summary>
        /// Created with OnServerInfoReceived as its callback, so results it reports later update
        /// the same error state that InitializeCredentialService sets.
        /// </summary>
        private readonly PluginCredentialCoordinator pluginCredentialCoordinator;
        private bool disposed;
        private bool isInitialized;
        private VideoUnit currentlySelectedItem;
        /// <summary>
        /// One token source per selection. It is replaced by each OpenDeviceWebPageAsync and
        /// cancelled by ClearDeviceWebPage and Dispose, and OnPasswordRequestAsync borrows its
        /// token.
        /// </summary>
        private CancellationTokenSource currentOperationCts;

        // State management flags set via SetState
        private bool isOkState;
        private string errorMessage;
        private bool isServerPluginAvailable;
        private EmbeddedBrowserVM embeddedBrowserViewModel;
        private bool isUnitOffline;
        /// <summary>
        /// True from the start of a selection until the browser starts loading or the selection
        /// ends; it is one half of IsLoading.
        /// </summary>
        private bool isSelectionLoading;

        // ------------------------------
        // Constructor
        // ------------------------------

        public MainBrowserVM(IEngine engine, bool isConfigPage = false)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            this.pluginCredentialCoordinator = new PluginCredentialCoordinator(
                engine,
                Tracker.Instance,
                this.OnServerInfoReceived);

            // With isConfigPage true, the browser model is not created and the credential service
            // is not initialized until the caller invokes Initialize.
            if (!isConfigPage)
            {
                this.Initialize();
            }
        }

        // ------------------------------
        // Events and Properties
        // ------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notice shown when Security Center overwrites device-level settings that DeviceAssistant sets.
        /// </summary>
        public string SecurityCenterOverwritesNotice => Properties.Resources.SecurityCenterOverwritesNotice;

        public bool IsOkState
        {
            get => this.isOkState;
            private set
            {
                if (this.isOkState != value)
                {
                    this.isOkState = value;

                    if (this.isOkState)
                    {
                        // Clear error message when state changes to OK, removing obsolete messages
                        this.ErrorMessage = string.Empty;
                    }

                    // Notify UI that computed properties have likely changed
                    this.OnPropertyChanged(nameof(IsLoading));
                    this.OnPropertyChanged(nameof(IsOkState));
                }
            }
        }

        /// <summary>
        /// False in any error state, whatever the flags say. For example, during a credential fetch
        /// isSelectionLoading makes it true. Once Navigate starts, the browser's IsLoading takes
        /// over, and NavigationCompleted ends it.
        /// </summary>
        public bool IsLoading => this.IsOkState && (this.isSelectionLoading || this.EmbeddedBrowserViewModel?.IsLoading == true);

        public string ErrorMessage
        {
            get => this.errorMessage;
            private set
            {
                if (this.errorMessage != value)
                {
                    this.errorMessage = value;
                    this.OnPropertyChanged(nameof(this.ErrorMessage));
                }
            }
        }

        public bool IsServerPluginAvailable
        {
            get => this.isServerPluginAvailable;
            private set
            {
                if (this.isServerPluginAvailable != value)
                {
                    this.isServerPluginAvailable = value;
                    this.OnPropertyChanged(nameof(this.IsServerPluginAvailable));
                }
            }
        }

        public EmbeddedBrowserVM EmbeddedBrowserViewModel
        {
            get => this.embeddedBrowserViewModel;
            private set
            {
                // Moves the PropertyChanged subscription to the new instance, so only the current
                // browser model's loading changes reach IsLoading.
                if (!ReferenceEquals(this.embeddedBrowserViewModel, value))
                {
                    if (this.embeddedBrowserViewModel != null)
                    {
                        this.embeddedBrowserViewModel.PropertyChanged -= OnEmbeddedBrowserPropertyChanged;
                    }

                    this.embeddedBrowserViewModel = value;

                    if (this.embeddedBrowserViewModel != null)
                    {
                        this.embeddedBrowserViewModel.PropertyChanged += OnEmbeddedBrowserPropertyChanged;
                    }

                    this.OnPropertyChanged(nameof(EmbeddedBrowserViewModel));
                    this.OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public bool IsUnitOffline
        {
            get => this.isUnitOffline;
            private set
            {
                if (this.isUnitOffline != value)
                {
                    this.isUnitOffline = value;
                    this.OnPropertyChanged(nameof(this.IsUnitOffline));
                }
            }
        }

        // ------------------------------
        // Initialization and State Control Methods
        // ------------------------------

        public void Initialize()
        {
            // Creates the browser model, then validates the credential service. isInitialized is
            // set even when validation fails, so a later retry has to call
            // InitializeCredentialService directly.
            if (this.disposed || this.isInitialized)
            {
                return;
            }

            this.InitializeEmbeddedBrowser();
            this.InitializeCredentialService();
            this.isInitialized = true;
        }

        public bool InitializeCredentialService()
        {
            if (this.disposed)
            {
                return false;
            }

            // On failure the result's message becomes ErrorMessage and the server plugin is marked
            // unavailable. On success only IsOkState is set; IsServerPluginAvailable waits for
            // OnServerInfoReceived.
            if (!this.pluginCredentialCoordinator.TryInitialize(out var validationResult))
            {
                this.ApplyValidationFailure(validationResult);
                return false;
            }

            this.IsOkState = true;
            return true;
        }

        public void ClearDeviceWebPage()
        {
            // Does nothing until the server plugin has been reported available.
            if (this.disposed || !this.IsServerPluginAvailable)
            {
                return;
            }

            this.ErrorMessage = string.Empty;
            this.IsOkState = true;
            this.IsUnitOffline = false;

            // Cancels first, so a credential fetch still running cannot open a page after the
            // clear. Its finally then leaves isSelectionLoading to the reset below.
            this.CancelCurrentOperation();
            this.SetSelectionLoading(false);
            this.EmbeddedBrowserViewModel?.ClearWebPage();
            this.EmbeddedBrowserViewModel?.ResetLoading();
        }

        /// <summary>
        /// Not awaited; OpenDeviceWebPageAsync catches all of its own exceptions.
        /// </summary>
        public void OpenDeviceWebPage(VideoUnit videoUnit)
        {
            if (this.disposed || videoUnit == null)
            {
                return;
            }

            _ = this.OpenDeviceWebPageAsync(videoUnit);
        }

        public async Task OpenDeviceWebPageAsync(VideoUnit videoUnit)
        {
            if (this.disposed || videoUnit == null)
            {
                return;
            }

            // Cancelling the previous token stops that selection's fetch and keeps its finally
            // from clearing the loading flag this call is about to set.
            this.CancelCurrentOperation();
            this.currentOperationCts = new CancellationTokenSource();
            var cancellationToken = this.currentOperationCts.Token;

            try
            {
                this.SetSelectionLoading(true);

                if (videoUnit.IsOnline)
                {
                    this.IsUnitOffline = false;
                    cancellationToken.ThrowIfCancellationRequested();
                    if (this.EmbeddedBrowserViewModel?.EmbeddedBrowserAvailable == true)
                    {
                        this.IsOkState = true;
                        // Blanks the previous device's page and credential before the new fetch.
                        // currentlySelectedItem is set before the await so that
                        // OnPasswordRequestAsync renews credentials for this unit.
                        this.EmbeddedBrowserViewModel.ClearWebPage();
                        this.currentlySelectedItem = videoUnit;
                        await this.HandleEntitySelectionAsync(videoUnit, cancellationToken).ConfigureAwait(true);
                    }
                    else
                    {
                        // The browser model reports no usable WebView2 runtime or a failed
                        // initialization, so an error replaces the page.
                        this.IsOkState = false;
                        this.ErrorMessage = Properties.Resources.WebView2RuntimeMissing;
                    }
                }
                else
                {
                    // An offline unit is not contacted. The error state also makes IsLoading false
                    // right away.
                    this.IsOkState = false;
                    this.IsUnitOffline = true;
                    this.ErrorMessage = Properties.Resources.VideoUnitOffline;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Operation cancelled for video unit " + videoUnit.Name);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, $"{nameof(this.OpenDeviceWebPageAsync)} failed");
            }
            finally
            {
                // A cancelled call leaves the flag to whoever cancelled it: the next selection,
                // which is loading now, or ClearDeviceWebPage, which clears it itself.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.SetSelectionLoading(false);
                }
            }
        }

        // ------------------------------
        // IDisposable Implementation
        // ------------------------------

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Cancels the selection in progress before the browser model it uses is disposed
                // below.
                this.CancelCurrentOperation();

                if (this.embeddedBrowserViewModel != null)
                {
                    this.embeddedBrowserViewModel.PropertyChanged -= OnEmbeddedBrowserPropertyChanged;
                    this.embeddedBrowserViewModel.PasswordRequestHandler = null;
                    this.embeddedBrowserViewModel.Dispose();
                    this.embeddedBrowserViewModel = null;
                }

                this.currentlySelectedItem = null;
            }

            this.pluginCredentialCoordinator.Dispose();

            this.disposed = true;
        }

        // ------------------------------
        // Private Helpers
        // ------------------------------

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // After disposal no PropertyChanged is raised.
            if (!this.disposed)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void SetSelectionLoading(bool isLoading)
        {
            // Raises IsLoading only on a real change, since the flag itself is not a bound
            // property.
            if (this.isSelectionLoading != isLoading)
            {
                this.isSelectionLoading = isLoading;
                this.OnPropertyChanged(nameof(IsLoading));
            }
        }

        private void OnServerInfoReceived(PluginCredentialValidationResult validationResult)
        {
            if (validationResult == null)
            {
                return;
            }

            // A valid result only marks the server plugin available. It does not restore
            // IsOkState, which initialization, a clear or a new selection set.
            if (!validationResult.IsValid)
            {
                this.ApplyValidationFailure(validationResult);
                return;
            }

            this.IsServerPluginAvailable = true;
        }

        private void ApplyValidationFailure(PluginCredentialValidationResult validationResult)
        {
            // Ignores null and valid results, so callers can pass any result.
            if (validationResult == null || validationResult.IsValid)
            {
                return;
            }

            this.ErrorMessage = validationResult.ErrorMessage;
            this.IsOkState = false;
            this.IsServerPluginAvailable = false;
        }

        // ------------------------------
        // Embedded Browser Initialization
        // ------------------------------
        private void InitializeEmbeddedBrowser()
        {
            if (this.EmbeddedBrowserViewModel == null)
            {
                this.EmbeddedBrowserViewModel = new EmbeddedBrowserVM();
                // The browser model calls this when a page asks for credentials and its cached
                // credential has been cleared.
                this.EmbeddedBrowserViewModel.PasswordRequestHandler = this.OnPasswordRequestAsync;
            }
        }

        private void OnEmbeddedBrowserPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.disposed)
            {
                return;
            }

            if (e.PropertyName == nameof(EmbeddedBrowserVM.IsLoading))
            {
                // Once the browser reports loading, the selection flag is dropped, so IsLoading
                // then follows the browser alone.
                if (this.EmbeddedBrowserViewModel?.IsLoading == true)
                {
                    this.SetSelectionLoading(false);
                }

                OnPropertyChanged(nameof(IsLoading));
            }
        }

        // ------------------------------
        // Entity Selection and Credential Handling
        // ------------------------------
        private async Task HandleEntitySelectionAsync(VideoUnit videoUnit, CancellationToken cancellationToken)
        {
            if (this.disposed || videoUnit == null || this.pluginCredentialCoordinator == null)
            {
                return;
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The token lets a newer selection or a clear abandon the fetch. The checks after
                // the await drop the result if that happened or if the model was disposed
                // meanwhile.
                var credential = await this.pluginCredentialCoordinator.CredentialService.GetCredentialForItemAsync(videoUnit.Guid, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                if (this.disposed)
                {
                    return;
                }

                // An Active credential opens the unit's HTTPS address, and the browser model
                // caches it for the device's login challenge. AdministratorRequired shows a
                // permission message; null or any other state shows a communication error.
                if (credential != null && credential.CredentialsState == CredentialsState.Active)
                {
                    var uriString = SDKHelper.Devices.DeviceUtils.GetVideoUnitHTTPSAddress(videoUnit);

                    // An empty address or a missing browser model ends the selection without any
                    // error message.
                    if (!string.IsNullOrEmpty(uriString) && this.EmbeddedBrowserViewModel != null)
                    {
                        Log.Info($"Opening web page for {videoUnit.Name}, Guid {videoUnit.Guid} at {uriString}");
                        // Exceptions from opening, such as a failed WebView2 initialization, land
                        // in the general catch below and show a communication error.
                        await this.EmbeddedBrowserViewModel.OpenWebPageAsync(uriString, credential);
                        return;
                    }
                }
                else
                {
                    if (credential != null && credential.CredentialsState == CredentialsState.AdministratorRequired)
                    {
                        this.ErrorMessage = Properties.Resources.LicensePermissionDenied;
                    }
                    else
                    {
                        this.ErrorMessage = Properties.Resources.CommunicationError;
                    }

                    this.IsOkState = false;
                    Log.Info($"Credentials could not be fetched for {videoUnit.Name}, Guid {videoUnit.Guid}");
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Operation cancelled for video unit " + videoUnit.Name);
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Properties.Resources.CommunicationError;
                this.IsOkState = false;
                Tracker.Instance.TrackException(ex, $"{nameof(this.HandleEntitySelectionAsync)} failed");
            }
        }

        /// <summary>
        /// Uses the current selection's token, so switching units cancels a renewal in flight. That
        /// cancellation reaches the browser's challenge handler as an exception, and the handler
        /// cancels the challenge.
        /// </summary>
        private async Task<CredentialInfo> OnPasswordRequestAsync()
        {
            if (this.disposed || this.currentlySelectedItem == null || this.pluginCredentialCoordinator.CredentialService == null)
            {
                return null;
            }

            Log.Debug($"OnPasswordRequest {this.currentlySelectedItem.Guid}");

            var cancellationToken = this.currentOperationCts?.Token ?? CancellationToken.None;
            var credential = await this.pluginCredentialCoordinator.CredentialService.GetCredentialForItemAsync(this.currentlySelectedItem.Guid, cancellationToken);

            if (this.disposed)
            {
                return null;
            }

            // An inactive credential is still returned. The browser model sends only Active ones,
            // so here it only sets the error.
            if (credential == null || credential.CredentialsState != CredentialsState.Active)
            {
                this.ErrorMessage = Properties.Resources.CredentialRenewalFailed;
                this.IsOkState = false;
            }

            return credential;
        }

        /// <summary>
        /// Disposes and forgets the source after cancelling. Tokens already handed out still report
        /// cancellation, and that is what the finally in OpenDeviceWebPageAsync checks.
        /// </summary>
        private void CancelCurrentOperation()
        {
            if (this.currentOperationCts != null)
            {
                this.currentOperationCts.Cancel();
                this.currentOperationCts.Dispose();
                this.currentOperationCts = null;
            }
        }
    }
}
