/*
 * Main view model that links a checkable entity tree to the ACAP view model through one shared
 * SelectedEntities collection. On every tree selection change, it walks the tree for checked
 * camera and dome camera items and syncs the collection. It removes only items that are visible
 * but unchecked, so choices hidden by a search survive. When search mode ends, the current
 * selection is merged into the tree's pending checked GUIDs, and entities deleted in the system
 * are removed from the collection on the UI thread. Dispose detaches every handler and disposes
 * both child view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Genetec.Collections.Generic;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.UI.Services;
using SDKHelper.UI.EntityTree.ViewModels;

namespace MultiDeviceConfiguration.UI.ViewModels
{
    public sealed class MultiDeviceConfigurationMainVM : INotifyPropertyChanged, IDisposable
    {
        private readonly IEngine engine;
        private bool disposed;
        private EntityTreePlusSearchVM entityTreeViewModel;
        private ACAPVM acapViewModel;

        /// <summary>
        /// Builds ACAPVM first, passing it the same SelectedEntities instance, then builds the
        /// tree. Both properties are assigned before InitializeWithSearch, so the SelectionChanged
        /// handler is attached before devices load. Errors are tracked, not thrown, which can leave
        /// a partly built object.
        /// </summary>
        public MultiDeviceConfigurationMainVM(IEngine engine)
        {
            if (engine == null)
            {
                throw new ArgumentNullException(nameof(engine));
            }

            this.engine = engine;

            // Initialize collections
            SelectedEntities = new ObservableCollection<EntityItemVM>();

            // Initialize sub-ViewModels
            EntityTreePlusSearchVM entityTreeSearch = null;
            ACAPVM acap = null;

            try
            {
                acap = new ACAPVM(
                    engine,
                    SelectedEntities,
                    new AcapDeviceService(),
                    new TelvonexEventActionService(engine, new EventActionFactory(engine)));

                entityTreeSearch = new EntityTreePlusSearchVM();
                entityTreeSearch.IsCheckable = true;
                entityTreeSearch.SyncSiblingCamerasOnCheck = true;

                EntityTreeViewModel = entityTreeSearch;
                ACAPViewModel = acap;

                // Load devices after selection handling is ready
                entityTreeSearch.InitializeWithSearch(engine);

                // Subscribed last; Dispose removes it.
                engine.EntitiesRemoved += OnEntitiesRemoved;
            }
            catch (Exception ex)
            {
                // As with acap below, a tree that EntityTreeViewModel already holds is left for
                // Dispose to release.
                if (entityTreeSearch != entityTreeViewModel)
                {
                    entityTreeSearch?.Dispose();
                }

                // Once ACAPViewModel holds acap, it is left for Dispose to release. Only an
                // instance that was never assigned is disposed here.
                if (acap != null && acap != acapViewModel)
                {
                    acap.Dispose();
                }

                Tracker.Instance.TrackException(ex, "Error initializing MultiDeviceConfigurationMainVM");
            }
        }

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setter moves both handlers from the old tree to the new one, so only the current
        /// tree drives the selection.
        /// </summary>
        public EntityTreePlusSearchVM EntityTreeViewModel
        {
            get => entityTreeViewModel;
            private set
            {
                if (entityTreeViewModel != value)
                {
                    if (entityTreeViewModel != null)
                    {
                        entityTreeViewModel.SelectionChanged -= OnEntityItemCheckedChanged;
                        entityTreeViewModel.SearchModeExiting -= OnSearchModeExiting;
                    }

                    entityTreeViewModel = value;

                    if (entityTreeViewModel != null)
                    {
                        entityTreeViewModel.SelectionChanged += OnEntityItemCheckedChanged;
                        entityTreeViewModel.SearchModeExiting += OnSearchModeExiting;
                    }

                    OnPropertyChanged(nameof(EntityTreeViewModel));
                }
            }
        }

        public ACAPVM ACAPViewModel
        {
            get => acapViewModel;
            private set
            {
                if (acapViewModel != value)
                {
                    acapViewModel = value;
                    OnPropertyChanged(nameof(ACAPViewModel));
                }
            }
        }

        /// <summary>
        /// The same instance is handed to ACAPVM, so adds and removals here are what that view
        /// model sees. The property is never replaced.
        /// </summary>
        public ObservableCollection<EntityItemVM> SelectedEntities { get; }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Depth-first walk over all root items; results follow tree order, with parents before
        /// their children.
        /// </summary>
        private static List<EntityItemVM> GetCheckedEntityItems(IEnumerable<EntityItemVM> rootItems)
        {
            List<EntityItemVM> results = new List<EntityItemVM>();

            foreach (EntityItemVM item in rootItems)
            {
                CollectCheckedEntityItems(item, results);
            }

            return results;
        }

        /// <summary>
        /// An empty item ends the walk, including its children. A checked item of another entity
        /// type is skipped, but its children are still visited. For example, a checked area holding
        /// a checked camera yields only the camera. The cast expects ChildrenView to hold only
        /// EntityItemVM.
        /// </summary>
        private static void CollectCheckedEntityItems(EntityItemVM item, List<EntityItemVM> results)
        {
            if (item == null || item.IsEmpty)
            {
                return;
            }

            if (item.IsChecked && item.Entity != null)
            {
                EntityType entityType = item.Entity.EntityType;
                if (entityType == EntityType.Camera || entityType == EntityType.DomeCamera)
                {
                    results.Add(item);
                }
            }

            if (item.ChildrenView != null)
            {
                foreach (object child in item.ChildrenView)
                {
                    CollectCheckedEntityItems((EntityItemVM)child, results);
                }
            }
        }

        /// <summary>
        /// Collects the GUID of every non-empty item that has an entity, of any type and at any
        /// depth. Each child is wrapped in a one-element array so the same loop handles it.
        /// </summary>
        private static void CollectAllEntityGuids(IEnumerable<EntityItemVM> items, HashSet<Guid> result)
        {
            foreach (EntityItemVM item in items)
            {
                if (item == null || item.IsEmpty)
                {
                    continue;
                }

                if (item.Entity != null)
                {
                    result.Add(item.Guid);
                }

                if (item.ChildrenView != null)
                {
                    foreach (EntityItemVM child in item.ChildrenView)
                    {
                        CollectAllEntityGuids(new[] { child }, result);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action inline when there is no WPF application or when already on its thread.
        /// Otherwise it queues the action with BeginInvoke, so the caller returns before it runs.
        /// </summary>
        private static void ExecuteOnUiThread(Action action)
        {
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Handlers are removed before the child view models are disposed; the flag turns repeat
        /// calls into no-ops.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Unsubscribe from events
                if (engine != null)
                {
                    engine.EntitiesRemoved -= OnEntitiesRemoved;
                }

                if (entityTreeViewModel != null)
                {
                    entityTreeViewModel.SelectionChanged -= OnEntityItemCheckedChanged;
                    entityTreeViewModel.SearchModeExiting -= OnSearchModeExiting;
                    entityTreeViewModel.Dispose();
                    entityTreeViewModel = null;
                }

                if (acapViewModel != null)
                {
                    acapViewModel.Dispose();
                    acapViewModel = null;
                }
            }

            disposed = true;
        }

        #endregion

        #region Event handlers

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Rebuilds the full checked list from the tree on every change instead of applying only
        /// the change.
        /// </summary>
        private void OnEntityItemCheckedChanged(object sender, EventArgs e)
        {
            if (disposed || EntityTreeViewModel == null)
            {
                return;
            }

            try
            {
                // Current checked items from the tree
                List<EntityItemVM> checkedItems = GetCheckedEntityItems(EntityTreeViewModel.Items);

                // Sync the selected entities collection
                this.SyncSelectedEntities(checkedItems);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error handling checked items");
            }
        }

        /// <summary>
        /// Adds the GUIDs of the whole current selection to the tree's pending checked set, merging
        /// with what is already there instead of replacing it.
        /// </summary>
        private void OnSearchModeExiting(object sender, EventArgs e)
        {
            HashSet<Guid> selectedGuids = new HashSet<Guid>(SelectedEntities.Select(item => item.Guid));

            // Merge with previously checked items (don't lose entities that weren't visible during search)
            EntityTreeViewModel.PendingCheckedGuids.UnionWith(selectedGuids);
        }

        /// <summary>
        /// Example: the selection holds A and B, the tree shows only A and C, and only C is
        /// checked. A is visible and unchecked, so it is removed. B is not visible, so it stays. C
        /// is new, so the result is B and C.
        /// </summary>
        private void SyncSelectedEntities(IReadOnlyList<EntityItemVM> checkedItems)
        {
            HashSet<Guid> checkedGuids = new HashSet<Guid>(checkedItems.Select(item => item.Guid));

            // Gather all currently visible entity GUIDs from the tree
            HashSet<Guid> visibleGuids = new HashSet<Guid>();
            CollectAllEntityGuids(EntityTreeViewModel.Items, visibleGuids);

            // Remove entries that are still visible in the tree but are no longer checked
            foreach (EntityItemVM stale in SelectedEntities.Where(item => visibleGuids.Contains(item.Guid) && !checkedGuids.Contains(item.Guid)).ToList())
            {
                SelectedEntities.Remove(stale);
            }

            // Add newly checked items that are not already in the collection; a camera shown
            // under two parents is checked twice, and only its first item is added.
            HashSet<Guid> existingGuids = new HashSet<Guid>(SelectedEntities.Select(item => item.Guid));
            List<EntityItemVM> toAdd = checkedItems.Where(item => existingGuids.Add(item.Guid)).ToList();

            // New items are appended in tree order; existing entries keep their position.
            SelectedEntities.AddRange(toAdd);
        }

        /// <summary>
        /// Collects the removed GUIDs and, if there are any, routes the removal through
        /// ExecuteOnUiThread so the bound collection changes on the dispatcher thread.
        /// </summary>
        private void OnEntitiesRemoved(object sender, EntitiesRemovedEventArgs e)
        {
            if (disposed || e?.Entities == null)
            {
                return;
            }

            HashSet<Guid> removedGuids = new HashSet<Guid>();

            foreach (EntityUpdateInfo entityInfo in e.Entities)
            {
                removedGuids.Add(entityInfo.EntityGuid);
            }

            if (removedGuids.Count == 0)
            {
                return;
            }

            ExecuteOnUiThread(() => RemoveDeletedEntities(removedGuids));
        }

        private void RemoveDeletedEntities(HashSet<Guid> removedGuids)
        {
            // Checked again because a queued action can run after Dispose.
            if (disposed)
            {
                return;
            }

            // ToList takes a snapshot of the matches, so removing items does not alter the
            // sequence being enumerated.
            foreach (EntityItemVM item in SelectedEntities.Where(item => removedGuids.Contains(item.Guid)).ToList())
            {
                SelectedEntities.Remove(item);
            }
        }

        #endregion
    }
}
