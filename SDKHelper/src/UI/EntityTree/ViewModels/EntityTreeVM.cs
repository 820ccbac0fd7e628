/*
 * Builds and maintains the full checkable tree, rooted at the system configuration entity, using
 * counting, navigation and expansion services that Initialize creates from the engine. Item view
 * models register through AddItem and RemoveItem in two indexes: one by entity Guid, one by the
 * video unit Guid of a camera. Engine events use these indexes to update existing items, and check
 * changes use them to keep the cameras of one unit in step. Engine callbacks are marshalled to the
 * WPF dispatcher. A logon, or an added or removed camera or media router, triggers Refresh, which
 * saves checked Guids into PendingCheckedGuids before rebuilding. NavigateToEntity rebuilds the
 * tree and expands it down to one entity, which it then selects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using System.Windows;
using System.Windows.Threading;
using SDKHelper.UI.EntityTree.Services;

namespace SDKHelper.UI.EntityTree.ViewModels
{
    public class EntityTreeVM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Passed to ExpandToShowCameras for each root item after a refresh.
        /// </summary>
        private const int ExpandToAtLeastThisManyCamerasAreVisible = 5;
        private IEngine sdkEngine;
        private IEntityCountingService countingService;
        private IEntityTreeNavigationService navigationService;
        private IEntityTreeExpansionService expansionService;
        private bool disposed;

        private EntityItemVM selectedItem;
        /// <summary>
        /// An entity can appear at several places in the tree, so each Guid maps to a list of its
        /// item view models. A list is removed when it becomes empty.
        /// </summary>
        private readonly Dictionary<Guid, List<EntityItemVM>> items = new Dictionary<Guid, List<EntityItemVM>>();
        /// <summary>
        /// Camera items grouped by camera.Unit. Sibling check sync uses it, and so does
        /// invalidation, so that updating a unit also updates its cameras.
        /// </summary>
        private readonly Dictionary<Guid, List<EntityItemVM>> camerasByVideoUnit = new Dictionary<Guid, List<EntityItemVM>>();
        private bool isCheckable = true;

        /// <summary>
        /// SaveCurrentCheckedState adds to this set and CleanupPendingBeforeChildPropagation
        /// removes from it; nothing in this class clears it.
        /// </summary>
        public HashSet<Guid> PendingCheckedGuids { get; } = new HashSet<Guid>();

        public EntityTreeVM()
        {
            RootItems = new ObservableCollection<EntityItemVM>();
            // Read-only wrapper for binding; only this class and subclasses change the tree,
            // through RootItems.
            Items = new ReadOnlyObservableCollection<EntityItemVM>(RootItems);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler SelectionChanged;
        public event EventHandler<EntityItemEventArgs> ItemSelectionChanged;

        public event EventHandler<EntityItemEventArgs> ReloadContentRequested;

        public ReadOnlyObservableCollection<EntityItemVM> Items { get; }

        public bool IsCheckable
        {
            get => isCheckable;
            set
            {
                if (isCheckable != value)
                {
                    isCheckable = value;
                    OnPropertyChanged(nameof(IsCheckable));
                }
            }
        }

        public bool SyncSiblingCamerasOnCheck { get; set; }
        public bool IsReloadContentVisible { get; set; } = false;

        /// <summary>
        /// Rebuilt on every get by walking all roots. The result is a new set, so an entity shown
        /// at two places counts once.
        /// </summary>
        public ICollection<Guid> CheckedItems
        {
            get
            {
                var selectedItems = new HashSet<Guid>();
                foreach (var root in RootItems)
                {
                    GetCheckedItems(root, selectedItems);
                }
                return selectedItems;
            }
        }

        public EntityItemVM SelectedItem
        {
            get => selectedItem;
            private set
            {
                if (!ReferenceEquals(selectedItem, value))
                {
                    selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        internal IEntityCountingService CountingService => countingService;
        protected IEngine SdkEngine => sdkEngine;
        protected ObservableCollection<EntityItemVM> RootItems { get; }

        /// <summary>
        /// Pre-order recursion through ChildrenView; a null ChildrenView ends that branch.
        /// </summary>
        private static void GetCheckedItems(EntityItemVM selectedItem, ICollection<Guid> selectedItems)
        {
            if (selectedItem.IsChecked)
            {
                selectedItems.Add(selectedItem.Guid);
            }

            if (selectedItem.ChildrenView == null)
            {
                return;
            }

            foreach (EntityItemVM child in selectedItem.ChildrenView)
            {
                GetCheckedItems(child, selectedItems);
            }
        }

        /// <summary>
        /// Does nothing before Initialize or after Dispose, when expansionService is null. Checked
        /// state is saved first, because RebuildTreeRoot discards every item view model; cached
        /// counts are then invalidated so that the rebuilt items are counted afresh.
        /// </summary>
        public virtual void Refresh()
        {
            if (disposed || expansionService == null)
            {
                return;
            }

            SaveCurrentCheckedState();

            countingService?.InvalidateAll();

            RebuildTreeRoot();
            ExpandRootNodes();
        }

        /// <summary>
        /// When the navigation service returns no path, this falls back to a plain Refresh;
        /// otherwise it rebuilds the tree and walks the path.
        /// </summary>
        public void NavigateToEntity(Guid selectedEntityGuid)
        {
            if (disposed || navigationService == null)
            {
                return;
            }

            var ancestorPath = navigationService.BuildNavigationPath(selectedEntityGuid);

            if (ancestorPath == null)
            {
                Refresh();
                return;
            }

            RebuildTreeWithPath(ancestorPath, selectedEntityGuid);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null engine. The services are assigned before Refresh
        /// because Refresh returns early while expansionService is null.
        /// </summary>
        public void Initialize(IEngine engine)
        {
            sdkEngine = engine ?? throw new ArgumentNullException(nameof(engine));

            countingService = new EntityCountingService(engine);
            navigationService = new EntityTreeNavigationService(engine);
            expansionService = new EntityTreeExpansionService(engine);

            SubscribeSdk();
            Refresh();
        }

        internal void OnReloadContentRequested(EntityItemVM item)
        {
            ReloadContentRequested?.Invoke(this, new EntityItemEventArgs(item));
        }

        /// <summary>
        /// A camera is also filed under its Unit Guid. For example, two cameras of unit U end up in
        /// one list, which sibling sync and invalidation iterate.
        /// </summary>
        internal void AddItem(EntityItemVM item)
        {
            GetItemList(item.Guid).Add(item);

            if (item.Entity is Camera camera)
            {
                var videoUnit = camera.Unit;
                GetCamerasForVideoUnit(videoUnit).Add(item);
            }
        }

        /// <summary>
        /// Mirrors AddItem and drops any list that becomes empty, so the dictionaries keep no empty
        /// entries.
        /// </summary>
        internal void RemoveItem(EntityItemVM item)
        {
            if (items.TryGetValue(item.Guid, out var list))
            {
                list.Remove(item);
                if (list.Count == 0)
                {
                    items.Remove(item.Guid);
                }
            }

            if (item.Entity is Camera camera && camerasByVideoUnit.TryGetValue(camera.Unit, out var cameraList))
            {
                cameraList.Remove(item);
                if (cameraList.Count == 0)
                {
                    camerasByVideoUnit.Remove(camera.Unit);
                }
            }
        }

        /// <summary>
        /// Empties both indexes before a rebuild; the old items are not unregistered one by one.
        /// </summary>
        internal void ClearItems()
        {
            items.Clear();
            camerasByVideoUnit.Clear();
        }


        /// <summary>
        /// When SyncSiblingCamerasOnCheck is set, other cameras of the same unit follow this change
        /// before SelectionChanged is raised.
        /// </summary>
        internal void OnItemIsCheckedChanged(EntityItemVM item)
        {
            if (SyncSiblingCamerasOnCheck)
            {
                SyncCamerasOfSameVideoUnit(item);
            }
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only acts on an unchecked item. It removes the Guid of the item, of every ancestor and
        /// of every non-empty descendant from the pending set, so saved checks for that branch no
        /// longer apply.
        /// </summary>
        internal void CleanupPendingBeforeChildPropagation(EntityItemVM item)
        {
            if (item.IsChecked)
            {
                return;
            }

            PendingCheckedGuids.Remove(item.Guid);

            var ancestor = item.Parent;
            while (ancestor != null)
            {
                PendingCheckedGuids.Remove(ancestor.Guid);
                ancestor = ancestor.Parent;
            }

            RemoveDescendantsFromPendingChecked(item);
        }

        internal void OnItemSelectionChanged(EntityItemVM item)
        {
            SelectedItem = item;
            ItemSelectionChanged?.Invoke(this, new EntityItemEventArgs(item));
        }

        /// <summary>
        /// Checks a new camera item, and updates its ancestors, when any other item of the same
        /// video unit is already checked. Non-camera items and cameras of a unit not yet indexed
        /// are left unchanged.
        /// </summary>
        internal void SyncNewChildWithExistingCheckedState(EntityItemVM newChild)
        {
            if (!(newChild.Entity is Camera newCamera))
            {
                return;
            }

            if (!camerasByVideoUnit.TryGetValue(newCamera.Unit, out var siblings))
            {
                return;
            }

            bool hasCheckedSibling = siblings.Any(sibling =>
                !ReferenceEquals(sibling, newChild) && sibling.IsChecked);

            if (hasCheckedSibling)
            {
                newChild.SyncIsChecked(true);
                newChild.SyncAncestorCheckedStates();
            }
        }

        /// <summary>
        /// Guarded by the disposed flag, so a second call returns at once. Nulling the services
        /// makes Refresh and NavigateToEntity return early from then on.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            if (disposing)
            {
                UnsubscribeSdk();
                countingService = null;
                navigationService = null;
                expansionService = null;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Union only: Guids saved earlier stay in the set even if they are no longer checked.
        /// </summary>
        protected void SaveCurrentCheckedState()
        {
            PendingCheckedGuids.UnionWith(CheckedItems);
        }

        private void RemoveDescendantsFromPendingChecked(EntityItemVM item)
        {
            foreach (var child in item.Children)
            {
                if (!child.IsEmpty)
                {
                    PendingCheckedGuids.Remove(child.Guid);
                    RemoveDescendantsFromPendingChecked(child);
                }
            }
        }

        /// <summary>
        /// For a camera, its checked state is copied to every other item of the same unit,
        /// including copies at other places in the tree. For any other item it recurses into its
        /// non-empty children, so checking a unit or a group syncs every camera below it.
        /// </summary>
        private void SyncCamerasOfSameVideoUnit(EntityItemVM changedItem)
        {
            if (changedItem.Entity is Camera changedCamera)
            {
                if (!camerasByVideoUnit.TryGetValue(changedCamera.Unit, out var siblings))
                {
                    return;
                }

                foreach (var sibling in siblings)
                {
                    if (!ReferenceEquals(sibling, changedItem))
                    {
                        sibling.SyncIsChecked(changedItem.IsChecked);
                        sibling.SyncAncestorCheckedStates();
                    }
                }
            }
            else
            {
                foreach (var child in changedItem.Children)
                {
                    if (!child.IsEmpty)
                    {
                        SyncCamerasOfSameVideoUnit(child);
                    }
                }
            }
        }
        private List<EntityItemVM> GetCamerasForVideoUnit(Guid videoUnitGuid)
        {
            if (!camerasByVideoUnit.TryGetValue(videoUnitGuid, out var list))
            {
                list = new List<EntityItemVM>();
                camerasByVideoUnit.Add(videoUnitGuid, list);
            }
            return list;
        }

        private void ExpandRootNodes()
        {
            if (expansionService == null)
            {
                return;
            }

            foreach (var rootItem in RootItems)
            {
                expansionService.ExpandToShowCameras(rootItem, ExpandToAtLeastThisManyCamerasAreVisible);
            }
        }

        /// <summary>
        /// Creates the list on first use, so AddItem never needs a separate existence check.
        /// </summary>
        private List<EntityItemVM> GetItemList(Guid id)
        {
            if (!items.TryGetValue(id, out var list))
            {
                list = new List<EntityItemVM>();
                items.Add(id, list);
            }

            return list;
        }

        /// <summary>
        /// An invalidated Guid can match an entity's own items and, when it is a video unit, the
        /// camera items filed under it, so one invalidated unit also updates its cameras.
        /// </summary>
        private void OnEntitiesInvalidated(Guid[] entityGuids)
        {
            countingService?.InvalidateEntities(entityGuids);

            foreach (var entityGuid in entityGuids)
            {
                if (items.TryGetValue(entityGuid, out var list))
                {
                    foreach (var item in list)
                    {
                        item.Update();
                    }
                }

                if (camerasByVideoUnit.TryGetValue(entityGuid, out var cameras))
                {
                    foreach (var camera in cameras)
                    {
                        camera.Update();
                    }
                }
            }
        }

        /// <summary>
        /// As in Refresh, checked state is saved and cached counts are invalidated before
        /// RebuildTreeRoot discards every item view model.
        /// </summary>
        private void RebuildTreeWithPath(List<Guid> ancestorPath, Guid targetGuid)
        {
            SaveCurrentCheckedState();
            countingService?.InvalidateAll();
            var rootItem = RebuildTreeRoot();
            ExpandPathAndSelect(rootItem, ancestorPath, targetGuid);
        }

        /// <summary>
        /// Clears both indexes, then creates only the root item from SdkGuids.SystemConfiguration,
        /// so the indexes only hold items created after this call.
        /// </summary>
        private EntityItemVM RebuildTreeRoot()
        {
            ClearItems();
            RootItems.Clear();

            // Recreate from the System Configuration
            var configEntity = sdkEngine.GetEntity(SdkGuids.SystemConfiguration);
            var rootItem = EntityItemVM.CreateForEntity(sdkEngine, this, configEntity);
            RootItems.Add(rootItem);

            return rootItem;
        }

        /// <summary>
        /// ancestorPath runs from the root to the target. For a path of [config, area, camera]:
        /// config expands, area is found among its children and expands, and then camera is found
        /// and selected. The walk stops silently if an item is not on the path or a child is not
        /// found.
        /// </summary>
        private void ExpandPathAndSelect(EntityItemVM currentItem, List<Guid> ancestorPath, Guid targetGuid)
        {
            if (currentItem == null || ancestorPath == null)
            {
                return;
            }

            int index = ancestorPath.IndexOf(currentItem.Guid);

            if (index < 0)
            {
                return;
            }

            if (currentItem.Guid == targetGuid)
            {
                ExecuteOnUiThread(() =>
                {
                    currentItem.IsSelected = true;
                });
                return;
            }
            else
            {
                // Expand our way down the path
                currentItem.IsExpanded = true;

                // If this isn't the last item in the path, move to the next descendant
                if (index < ancestorPath.Count - 1)
                {
                    Guid nextGuid = ancestorPath[index + 1];

                    ExecuteOnUiThread(() =>
                    {
                        EntityItemVM nextDescendant;

                        // A virtual-node Guid is matched only against virtual children, so an
                        // entity child with the same Guid is not chosen.
                        if (!navigationService.IsVirtualNodeGuid(nextGuid))
                        {
                            nextDescendant = currentItem.Children?.FirstOrDefault(c => c.Guid == nextGuid);
                        }
                        else
                        {
                            nextDescendant = currentItem.Children?.FirstOrDefault(c => c.IsVirtualNode && c.Guid == nextGuid);
                        }

                        if (nextDescendant != null)
                        {
                            ExpandPathAndSelect(nextDescendant, ancestorPath, targetGuid);
                        }
                    });
                }
            }
        }

        #region SDK event subscriptions

        private void SubscribeSdk()
        {
            if (sdkEngine != null)
            {
                sdkEngine.LoggedOn += OnLoggedOn;
                sdkEngine.LoggedOff += OnLoggedOff;
                sdkEngine.EntitiesInvalidated += OnEntitiesInvalidated;
                sdkEngine.EntitiesAdded += OnEntitiesAdded;
                sdkEngine.EntitiesRemoved += OnEntitiesRemoved;
            }
        }

        private void UnsubscribeSdk()
        {
            if (sdkEngine != null)
            {
                sdkEngine.LoggedOn -= OnLoggedOn;
                sdkEngine.LoggedOff -= OnLoggedOff;
                sdkEngine.EntitiesInvalidated -= OnEntitiesInvalidated;
                sdkEngine.EntitiesAdded -= OnEntitiesAdded;
                sdkEngine.EntitiesRemoved -= OnEntitiesRemoved;
            }
        }

        private void OnLoggedOn(object sender, LoggedOnEventArgs e)
        {
            ExecuteOnUiThread(() => Refresh());
        }

        private void OnLoggedOff(object sender, LoggedOffEventArgs e)
        {
        }

        /// <summary>
        /// e.Entities is read inside the action passed to ExecuteOnUiThread, which may run after
        /// this handler has returned.
        /// </summary>
        private void OnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
        {
            if (e?.Entities != null)
            {
                ExecuteOnUiThread(() =>
                {
                    var guids = e.Entities.Select(u => u.EntityGuid).ToArray();
                    OnEntitiesInvalidated(guids);
                });
            }
        }

        private void OnEntitiesAdded(object sender, EntitiesAddedEventArgs e)
        {
            RefreshIfDeviceChanged(e?.Entities);
        }

        private void OnEntitiesRemoved(object sender, EntitiesRemovedEventArgs e)
        {
            RefreshIfDeviceChanged(e?.Entities);
        }

        /// <summary>
        /// Only cameras and media routers trigger a refresh; other added or removed entities leave
        /// the tree as it is. Refresh is virtual, so in the search subclass it clears the search
        /// instead.
        /// </summary>
        private void RefreshIfDeviceChanged(IEnumerable<EntityUpdateInfo> changedEntities)
        {
            if (changedEntities == null)
            {
                return;
            }

            if (!changedEntities.Any(IsDeviceEntity))
            {
                return;
            }

            ExecuteOnUiThread(() => Refresh());
        }

        private static bool IsDeviceEntity(EntityUpdateInfo entity)
        {
            return entity.EntityType == EntityType.Camera || entity.EntityType == EntityType.MediaRouter;
        }

        #endregion

        /// <summary>
        /// Runs the action inline when there is no WPF application or the caller is already on the
        /// dispatcher thread. Otherwise it is queued with BeginInvoke, and the disposed flag is
        /// checked again because the queued action may run after Dispose.
        /// </summary>
        private void ExecuteOnUiThread(Action action)
        {
            if (disposed)
            {
                return;
            }

            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                if (disposed)
                {
                    return;
                }

                action();
            }));
        }
    }

}
