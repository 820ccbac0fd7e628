/*
 * Builds a checkbox tree of site entities for picking cameras, rooted at the system configuration
 * entity, either in full through Refresh or narrowed by search text through Search. Search runs on
 * a background task: it pages through a configuration report for cameras and areas whose names
 * contain the text, then adds each hit's parent areas and roles, up to the system root, and the
 * whole subtree of matching areas to searchList. When the search has not been cancelled, that list is handed to a new root
 * EntityItem on the UI thread. Initialize must run first because it supplies the engine and the
 * already-added cameras that both paths filter against. Picked cameras are counted in their own
 * list, which raises SelectedItemChanged, while SelectedItemList reads the checkbox state of the
 * tree instead.
 */
namespace ForensicSearchClient.ConfigPages.SelectCamera
{
    #region Using Directives

    using Telvonex.LoggerRegistryConfig;
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Queries;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    #endregion Using Directives

    public partial class CameraTreeSelector : UserControl, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Maps an entity Guid to every EntityItem registered for it, since one entity can appear
        /// as several nodes; GetItemList creates the lists on demand and ClearItems empties the map
        /// before each rebuild.
        /// </summary>
        private readonly Dictionary<Guid, List<EntityItem>> treeItems = new Dictionary<Guid, List<EntityItem>>();
        /// <summary>
        /// Backing store for CameraItems, which the TreeView binds to; Refresh and Search clear it
        /// and add at most one root.
        /// </summary>
        private readonly ObservableCollection<EntityItem> rootItems = new ObservableCollection<EntityItem>();
        /// <summary>
        /// Filled by AddSelectedCamera without duplicate Guids; its count is passed along each time
        /// SelectedItemChanged is raised.
        /// </summary>
        private readonly List<Entity> selectedCameraList = new List<Entity>();
        /// <summary>
        /// Holds the latest search together with its continuation, so CancelSearch can block until
        /// both have ended.
        /// </summary>
        private Task searchTask;
        /// <summary>
        /// Entities to show in search results; the SearchItem flag marks an entry whose area
        /// subtree should be pulled in during the second search phase.
        /// </summary>
        private List<SearchItem> searchList = new List<SearchItem>();
        /// <summary>
        /// Counts report rows across all pages for log output only and is reset at the start of
        /// every search.
        /// </summary>
        private int entitiesCounter;
        /// <summary>
        /// Replaced by Initialize; any entity whose Guid matches an Id here is kept out of search
        /// results and passed to every EntityItem.
        /// </summary>
        private List<CameraData> alreadyAddedCameras = new List<CameraData>();
        /// <summary>
        /// Replaced on every Search, so CancelSearch always cancels the most recent search.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        #endregion Private Fields

        #region Public Constructors

        public CameraTreeSelector()
        {
            // Set before InitializeComponent because CameraItems raises no change notification, so
            // a binding that read null first would never update.
            this.CameraItems = new ReadOnlyObservableCollection<EntityItem>(this.rootItems);
            this.InitializeComponent();
        }

        #endregion Public Constructors

        #region Public Events

        public event EventHandler SelectedItemChanged;

        #endregion Public Events

        #region Public Properties

        public ReadOnlyObservableCollection<EntityItem> CameraItems { get; private set; }

        public ICollection<EntityType> EntityFilter { get; set; }

        /// <summary>
        /// Rebuilt on every get by walking the tree from the roots; the HashSet collapses an entity
        /// that is checked in several places into one Guid.
        /// </summary>
        public ICollection<Guid> SelectedItemList
        {
            get
            {
                HashSet<Guid> items = new HashSet<Guid>();

                foreach (EntityItem item in this.rootItems)
                {
                    GetSelectedItems(item, items);
                }

                return items;
            }
        }

        #endregion Public Properties

        #region Private Properties

        private IEngine SdkEngine { get; set; }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Executes tasks associated with releasing, freeing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Registers the node under its Guid, creating the list the first time that Guid is seen.
        /// </summary>
        internal void AddItem(EntityItem item)
        {
            this.GetItemList(item.Guid).Add(item);
        }

        internal void ClearItems()
        {
            this.treeItems.Clear();
        }

        /// <summary>
        /// Removes only this instance, and an emptied list stays in the map until ClearItems runs.
        /// </summary>
        internal void RemoveItem(EntityItem item)
        {
            this.GetItemList(item.Guid).Remove(item);
        }

        #endregion Internal Methods

        #region Public Methods

        /// <summary>
        /// Phase one fills searchList from the report query, and phase two climbs to ancestors and
        /// expands areas; a cancellation during the query is logged and phase two is then skipped
        /// by the token checks.
        /// </summary>
        private async Task SearchEntitiesAsync(string searchString, CancellationTokenSource cts)
        {
            this.entitiesCounter = 0;
            try
            {
                await GetMatchingNodesAsync(searchString, alreadyAddedCameras);
                Log.Debug($"Config tool add camera search total entities = {this.entitiesCounter}");
            }
            catch (OperationCanceledException)
            {
                Log.Debug("OperationCanceledException");
            }

            if (!cts.IsCancellationRequested && searchList.Count > 0)
            {
                // Iterates a snapshot because the loop appends to searchList, so parents added
                // here are not themselves expanded. Example: a camera in area B inside area A adds
                // B and then A, and the climb stops when GetParent returns null.
                foreach (SearchItem item in this.searchList.ToList())
                {
                    if (!cts.IsCancellationRequested)
                    {
                        Entity parent = this.GetParent(item.Entity);
                        while (parent != null)
                        {
                            if (!searchList.Any(x => x.Entity == parent))
                            {
                                searchList.Add(new SearchItem(parent, true));
                            }
                            parent = this.GetParent(parent);
                        }
                        // Only areas flagged for expansion get their subtree, and AddChildren adds
                        // those descendants with the flag cleared so they are not expanded again.
                        if (item.Entity.EntityType == EntityType.Area && item.IsExpand)
                        {
                            if (!cts.IsCancellationRequested)
                            {
                                AddChildren(searchString, item.Entity, true, this.alreadyAddedCameras, cts);
                            }
                        }
                    }
                }
            }
        }

        private async Task GetMatchingNodesAsync(string searchString, List<CameraData> alreadyAddedCameras)
        {
            // Each report page asks for up to 10000 rows, and Page is advanced after every pass of
            // the loop; a page with fewer rows than that is the last one.
            int pageSize = 10000;
            EntityConfigurationQuery query = this.SdkEngine.ReportManager.CreateReportQuery(ReportType.Configuration) as EntityConfigurationQuery;
            query.EntityTypeFilter.Add(EntityType.Camera);
            query.EntityTypeFilter.Add(EntityType.Area);

            query.Name = searchString;
            query.NameSearchMode = StringSearchMode.Anywhere;
            query.StrictResults = true;
            query.Page = 1;
            query.PageSize = pageSize;

            bool isQueryCompleted = false;
            while (!isQueryCompleted)
            {
                Log.Debug($"Get page {query.Page} searched etities {this.entitiesCounter}");
                // Wraps the SDK's Begin/End query pair into an awaitable task, so the search does
                // not block its thread while the report runs.
                var queryCompletedEvent = await Task.Factory.FromAsync(query.BeginQuery(null, null), (result) => query.EndQuery(result));
                int numOfRows = queryCompletedEvent.Data.Rows.Count;
                isQueryCompleted = numOfRows < pageSize;
                int maxNumOfIterations = isQueryCompleted ? numOfRows : pageSize;

                foreach (DataRow t in queryCompletedEvent.Data.Rows)
                {
                    entitiesCounter++;

                    for (int x = 0; x < maxNumOfIterations; x++)
                    {
                        Guid entityGuid = (Guid)queryCompletedEvent.Data.Rows[x]["Guid"];
                        Entity ent = this.SdkEngine.GetEntity(entityGuid);

                        // Roles, areas and cameras that pass IsTelvonexMetadataCamera are kept, and
                        // every other camera is dropped.
                        if (ent.EntityType == EntityType.Role || ent.EntityType == EntityType.Area || EntityItem.IsTelvonexMetadataCamera(SdkEngine, ent))
                        {
                            // Skips entities that are already added or already listed, so rows
                            // read more than once produce one entry.
                            if (alreadyAddedCameras.Where(i => i.Id == ent.Guid).Count() <= 0 && this.searchList.Where(i => i.Entity.Guid == ent.Guid).Count() <= 0)
                            {
                                searchList.Add(new SearchItem(ent, true));
                            }
                        }
                    }
                }
                query.Page++;
            }
        }

        /// <summary>
        /// Compares by Guid, so the event is raised only when the list actually grows.
        /// </summary>
        public void AddSelectedCamera(Entity entity)
        {
            if (!this.selectedCameraList.Any(i => i.Guid == entity.Guid))
            {
                this.selectedCameraList.Add(entity);
                this.OnSelectedItemChanged(this.selectedCameraList.Count);
            }
        }

        public void RemoveSelectedCamera(Entity entity)
        {
            if (this.selectedCameraList.Any(i => i.Guid == entity.Guid))
            {
                this.selectedCameraList.Remove(entity);
                this.OnSelectedItemChanged(this.selectedCameraList.Count);
            }
        }

        #endregion Public Methods

        #region Public Methods

        /// <summary>
        /// Initialize the control.
        /// </summary>
        public void Initialize(Engine sdk, List<CameraData> alreadyAddedCameras)
        {
            if (sdk == null)
            {
                throw new ArgumentNullException("sdk");
            }

            this.SdkEngine = sdk;
            // Stores the caller's list itself, so later changes to it are seen by Refresh and
            // Search.
            this.alreadyAddedCameras = alreadyAddedCameras;

            // Needs SdkEngine, which is why the engine is assigned first.
            this.Refresh();
        }

        /// <summary>
        /// Signals cancellation and then blocks the calling thread until the search and its
        /// continuation finish; the cursor is reset here because a cancelled continuation skips its
        /// own reset.
        /// </summary>
        public void CancelSearch()
        {
            this.cts?.Cancel();
            this.searchTask?.Wait();
            this.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
            });
        }

        /// <summary>
        /// Refreshes Control UI
        /// </summary>
        public void Refresh()
        {
            // Clears both the Guid index and the visible root before the new tree is built.
            this.ClearItems();
            this.rootItems.Clear();

            Entity systemConfiguration = this.SdkEngine.GetEntity(SdkGuids.SystemConfiguration);
            if (systemConfiguration != null)
            {
                // Builds the root in browse mode: no search flag, no search list and empty search
                // text.
                this.rootItems.Add(new EntityItem(this.SdkEngine, this, systemConfiguration, alreadyAddedCameras, false, null, string.Empty));
            }
        }

        /// <summary>
        /// Walks the hierarchy depth first. With addAll every visited node is a candidate;
        /// otherwise only names containing the text are, compared in lower case. Recursion enters
        /// only camera and area children, and entries are added with the expand flag set to the
        /// opposite of addAll.
        /// </summary>
        private void AddChildren(string searchText, Entity startNode, bool addAll, List<CameraData> alreadyAddedCameras, CancellationTokenSource cts)
        {
            if (!cts.IsCancellationRequested)
            {
                if (startNode.Name.ToLower().Contains(searchText.ToLower()) | addAll)
                {
                    if (!this.searchList.Any(x => x.Entity == startNode))
                    {
                        if (startNode.EntityType == EntityType.Role || startNode.EntityType == EntityType.Area || EntityItem.IsTelvonexMetadataCamera(SdkEngine, startNode))
                        {
                            if (alreadyAddedCameras.Where(i => i.Id == startNode.Guid).Count() <= 0)
                            {
                                searchList.Add(new SearchItem(startNode, !addAll));
                            }
                        }
                    }
                }

                if (startNode.HierarchicalChildren.Count != 0)
                {
                    foreach (Guid child in startNode.HierarchicalChildren)
                    {
                        Entity childEntity = this.SdkEngine.GetEntity(child);

                        if (childEntity.EntityType == EntityType.Camera || childEntity.EntityType == EntityType.Area)
                        {
                            if (!cts.IsCancellationRequested)
                            {
                                AddChildren(searchText, childEntity, addAll, alreadyAddedCameras, cts);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches specified string and adds matching nodes to Control UI
        /// </summary>
        /// <param name = "searchString">Search for this string</param>
        public void Search(string searchString, SelectCameraDialog dialog)
        {
            this.ClearItems();
            this.rootItems.Clear();

            this.searchList.Clear();

            Entity entity = this.SdkEngine.GetEntity(SdkGuids.SystemConfiguration);
            if (entity != null)
            {
                // Dialog buttons stay disabled until the continuation re-enables them after a
                // search that was not cancelled.
                dialog.DisableButtonInput();

                this.Dispatcher.Invoke(() =>
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                });

                // The previous search has finished, since input stays disabled while one runs.
                cts?.Dispose();
                cts = new CancellationTokenSource();
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                // Task.Run unwraps the async lambda, so the continuation waits for the whole
                // search. It runs on a pool thread, which is why UI work goes through
                // Dispatcher.Invoke.
                this.searchTask = Task.Run(() => SearchEntitiesAsync(searchString, cts)).ContinueWith(t =>
                {
                    if (!cts.IsCancellationRequested)
                    {
                        stopwatch.Stop();
                        Log.Debug($"Config tool add camera search time = {stopwatch.ElapsedMilliseconds} ms");

                        // A failed search shows no partial tree; input still comes back below.
                        if (t.IsFaulted)
                        {
                            Log.Error("Config tool add camera search failed", t.Exception);
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                // Builds the root in search mode, handing it the collected
                                // searchList and the search text.
                                rootItems.Add(new EntityItem(this.SdkEngine, this, entity, alreadyAddedCameras, true, this.searchList, searchString));
                            });
                        }

                        this.Dispatcher.Invoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                            dialog.EnableButtonInput();
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Raises the <see cref = "SelectedItemChanged" /> event.
        /// </summary>
        protected virtual void OnSelectedItemChanged(int selectedCounter)
        {
            this.SelectedItemChanged?.Invoke(this, System.EventArgs.Empty);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Adds checked parents and checked children independently, descending wherever Children is
        /// not null.
        /// </summary>
        private static void GetSelectedItems(EntityItem item, ICollection<Guid> selectedItems)
        {
            if (item.IsChecked)
            {
                selectedItems.Add(item.Guid);
            }

            if (item.Children != null)
            {
                foreach (EntityItem child in item.Children)
                {
                    GetSelectedItems(child, selectedItems);
                }
            }
        }

        /// <summary>
        /// Returns the existing list for the Guid or creates and stores an empty one, so AddItem
        /// and RemoveItem never see null.
        /// </summary>
        private List<EntityItem> GetItemList(Guid id)
        {
            List<EntityItem> items;
            if (this.treeItems.ContainsKey(id))
            {
                items = this.treeItems[id];
            }
            else
            {
                items = new List<EntityItem>();
                this.treeItems.Add(id, items);
            }

            return items;
        }

        /// <summary>
        /// Returns the first Area, Role or system configuration among the hierarchical parents, in
        /// their listed order, or null when there is none, which ends the ancestor climb.
        /// </summary>
        private Entity GetParent(Entity entity)
        {
            foreach (Guid parentGuid in entity.HierarchicalParents)
            {
                Entity parent = this.SdkEngine.GetEntity(parentGuid);
                // The system configuration parents the top-level entities and is the search tree's
                // root, so it is listed too and opens with the results.
                if (parent.EntityType == EntityType.Area || parent.EntityType == EntityType.Role || parent.EntityType == EntityType.SystemConfiguration)
                {
                    return parent;
                }
            }

            return null;
        }

        #endregion Private Methods

        #region Private Methods

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only the cancellation source is released, and disposedValue makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    cts?.Dispose();
                }

                disposedValue = true;
            }
        }

        #endregion Private Methods
    }
}
