/*
 * Root view model for the page. The constructor builds the main browser view model and, only if
 * that reports an OK state, an entity search tree wired to this class's selection and reload
 * handlers. Selecting a non-server entity clears the browser, initializes the credential service,
 * and opens the web page of the video unit resolved from that entity; any other selection just
 * clears the page. lastSelectedEntityGuid stops repeated opens for the same entity. Handlers
 * return early once the object is disposed, and errors in handlers or in construction after the
 * null-engine check go to the tracker instead of being thrown.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper;
using SDKHelper.UI.EntityTree.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DeviceAssistant.UI.ViewModels
{
    /// <summary>
    /// Root page view model for Device Assistant.
    /// Owns the entity search tree and the main browser view model, then routes entity selection to the browser.
    /// </summary>
    public sealed class DeviceAssistantMainVM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Kept so that a selected entity can be resolved to its video unit.
        /// </summary>
        private readonly IEngine engine;
        private bool disposed;
        private EntityTreePlusSearchVM? entityTreeViewModel;
        /// <summary>
        /// Guid of the last entity whose page was requested. It is reset to null after any
        /// non-device selection, so choosing the same device again afterwards reopens its page.
        /// </summary>
        private Guid? lastSelectedEntityGuid;

        // raised when any observable property value changes.
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Gets the entity search/tree view model.</summary>
        public EntityTreePlusSearchVM? EntityTreeViewModel
        {
            get => entityTreeViewModel;
            // Moves the selection and reload subscriptions from the old tree to the new one, so
            // only the current tree drives the browser; assigning the same instance again does
            // nothing.
            private set
            {
                if (!ReferenceEquals(entityTreeViewModel, value))
                {
                    if (entityTreeViewModel != null)
                    {
                        entityTreeViewModel.ItemSelectionChanged -= OnEntityItemSelectionChanged;
                        entityTreeViewModel.ReloadContentRequested -= OnReloadContentRequested;
                    }

                    entityTreeViewModel = value;

                    if (entityTreeViewModel != null)
                    {
                        entityTreeViewModel.ItemSelectionChanged += OnEntityItemSelectionChanged;
                        entityTreeViewModel.ReloadContentRequested += OnReloadContentRequested;
                    }

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>Gets the main browser view model.</summary>
        public MainBrowserVM MainBrowserViewModel { get; }

        public DeviceAssistantMainVM(IEngine engine)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            // These locals let the catch dispose whatever was built before the failure.
            MainBrowserVM? mainBrowserVm = null;
            EntityTreePlusSearchVM? entityTreeVm = null;
            try
            {
                // Initialize main browser content
                mainBrowserVm = new MainBrowserVM(engine, false);
                MainBrowserViewModel = mainBrowserVm;
                // When the browser is not in an OK state, no tree is built, so EntityTreeViewModel
                // stays null and no selection can reach the browser.
                if (MainBrowserViewModel.IsOkState)
                {
                    entityTreeVm = new EntityTreePlusSearchVM();
                    entityTreeVm.InitializeWithSearch(engine);
                    // Items are selected rather than checked, and the reload control raises
                    // ReloadContentRequested, which is handled by OnReloadContentRequested.
                    entityTreeVm.IsCheckable = false;
                    entityTreeVm.IsReloadContentVisible = true;
                    // Assigning through the property subscribes both handlers and raises
                    // PropertyChanged.
                    EntityTreeViewModel = entityTreeVm;
                }
            }
            catch (Exception exception)
            {
                // A null engine never reaches this catch, because it throws before the try block.
                // What a property already exposes is left for Dispose to release, so no disposed
                // view model stays bound and none is disposed twice.
                if (entityTreeVm != EntityTreeViewModel)
                {
                    entityTreeVm?.Dispose();
                }

                if (mainBrowserVm != MainBrowserViewModel)
                {
                    mainBrowserVm?.Dispose();
                }
                Tracker.Instance.TrackException(exception, "Error initializing DeviceAssistantPageVM");
            }
        }

        /// <summary>Disposes page-owned entity tree and browser resources.</summary>
        public void Dispose()
        {
            // Repeat calls return at once.
            if (disposed)
            {
                return;
            }

            if (entityTreeViewModel != null)
            {
                // Handlers are detached before the tree is disposed, so no event from it reaches
                // this object afterwards.
                entityTreeViewModel.ItemSelectionChanged -= OnEntityItemSelectionChanged;
                entityTreeViewModel.ReloadContentRequested -= OnReloadContentRequested;
                entityTreeViewModel.Dispose();
                entityTreeViewModel = null;
            }

            // MainBrowserViewModel is null when the MainBrowserVM constructor threw, because the
            // error was caught.
            MainBrowserViewModel?.Dispose();

            disposed = true;
            GC.SuppressFinalize(this);
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reloads the current embedded browser page.
        /// </summary>
        private void OnReloadContentRequested(object? sender, EntityItemEventArgs e)
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // Either link may be null, in which case nothing is reloaded.
                MainBrowserViewModel?.EmbeddedBrowserViewModel?.RefreshBrowser();
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackException(exception, "Failed to reload browser content");
            }
        }

        /// <summary>
        /// Launches the device's web corresponding page.
        /// </summary>
        private void OnEntityItemSelectionChanged(object? sender, EntityItemEventArgs e)
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // Only a selected, non-virtual item whose entity exists and is not a server counts
                // as a device; deselection, virtual nodes and servers take the else branch.
                var entityItem = e.Item;

                // Are we selecting a device?
                if (entityItem != null && entityItem.IsSelected && !entityItem.IsVirtualNode
                    && entityItem.Entity != null && entityItem.Entity.EntityType != Genetec.Sdk.EntityType.Server)
                {
                    // Track last selection to avoid refreshing on every event
                    var currentEntityGuid = entityItem.Guid;
                    // For example, selecting camera A opens its page, a second event for A does
                    // nothing, selecting B replaces the page, and selecting a server clears the
                    // guid, so choosing A again reopens it.
                    if (lastSelectedEntityGuid != currentEntityGuid)
                    {
                        lastSelectedEntityGuid = currentEntityGuid;

                        // Need to reset current browserVM
                        MainBrowserViewModel.ClearDeviceWebPage();

                        // Initialize the credential service (once)
                        if (MainBrowserViewModel.InitializeCredentialService())
                        {
                            // Get the unit associated with the entity
                            var unit = EntityHelper.GetVideoUnitFromEntity(entityItem.Entity, engine);
                            // The guid is recorded before this point, so if credential
                            // initialization fails or no unit is found, the page stays cleared and
                            // the same entity is not retried until a different selection comes in
                            // between.
                            if (unit != null)
                            {
                                Tracker.Instance.TrackEvent("Open Web Page", "DeviceName", unit.Name);
                                MainBrowserViewModel.OpenDeviceWebPage(unit);
                            }
                        }
                    }
                }
                else
                {
                    // Non-device selections clear the page and still initialize the credential
                    // service, whose result is ignored here.
                    lastSelectedEntityGuid = null;
                    MainBrowserViewModel.ClearDeviceWebPage();
                    MainBrowserViewModel.InitializeCredentialService();
                }
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackException(exception, "Error handling entity selection");
            }
        }
    }
}
