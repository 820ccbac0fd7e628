/*
 * Adds debounced text search to the entity tree. Each change to SearchText restarts a 300 ms
 * DispatcherTimer. When the timer fires, SearchAsync runs the search service, switches to search
 * mode and replaces the root items with a filtered tree built from the result. The search service
 * and tree builder only exist after InitializeWithSearch, which first runs the base Initialize. On
 * entering search mode, checked Guids are saved into the base class's PendingCheckedGuids.
 * Clearing the text, or calling Refresh while searching, leads back through ExitSearchMode to the
 * full tree, expanded to the selected item if there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.UI.EntityTree.Models;
using SDKHelper.UI.EntityTree.Services;

namespace SDKHelper.UI.EntityTree.ViewModels
{
    public class EntityTreePlusSearchVM : EntityTreeVM
    {
        /// <summary>
        /// Set by EnterSearchMode and cleared by ExitSearchMode; it decides whether Refresh
        /// rebuilds the tree or clears the search.
        /// </summary>
        private bool isInSearchMode;
        private IEntityTreeSearchService searchService;
        private ISearchTreeBuilder treeBuilder;
        /// <summary>
        /// Holds the result of the latest search that was not cancelled; ExitSearchMode sets it
        /// back to null.
        /// </summary>
        private SearchResult currentSearchResult;
        private string searchText = string.Empty;
        private DispatcherTimer searchDebounceTimer;
        /// <summary>
        /// Token source of the search in flight. CancelOngoingSearch cancels, disposes and nulls it
        /// when a newer search starts and on Dispose.
        /// </summary>
        private CancellationTokenSource searchCTS;
        private bool isReadyForSearch;

        /// <summary>
        /// Raised by ExitSearchMode after the flag is cleared but before the full tree is rebuilt,
        /// so handlers still see the filtered items in RootItems.
        /// </summary>
        public event EventHandler SearchModeExiting;

        public EntityTreePlusSearchVM()
        {
            // With a 300 ms interval, typing "cam" and then "came" within 300 ms produces a single
            // search, for "came".
            searchDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            searchDebounceTimer.Tick += OnSearchDebounceTimerTick;
            ClearSearchCommand = new RelayCommand(ClearSearch);
        }

        /// <summary>
        /// Bindable flag that only InitializeWithSearch sets to true; nothing here sets it back to
        /// false.
        /// </summary>
        public bool IsReadyForSearch
        {
            get => isReadyForSearch;
            private set
            {
                if (isReadyForSearch != value)
                {
                    isReadyForSearch = value;
                    OnPropertyChanged(nameof(IsReadyForSearch));
                }
            }
        }

        public bool IsInSearchMode => isInSearchMode;

        /// <summary>
        /// Any change, including setting an empty string, restarts the timer with Stop and then
        /// Start, so a search only runs 300 ms after the last edit.
        /// </summary>
        public string SearchText
        {
            get => searchText;
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    searchDebounceTimer.Stop();
                    searchDebounceTimer.Start();
                }
            }
        }

        public System.Windows.Input.ICommand ClearSearchCommand { get; }

        /// <summary>
        /// Must be called instead of Initialize for search to work, because SearchAsync uses the
        /// search service and tree builder created here. The base Initialize runs first and builds
        /// the full tree.
        /// </summary>
        public void InitializeWithSearch(IEngine engine)
        {
            Initialize(engine);

            searchService = new EntityTreeSearchService(engine);
            treeBuilder = new SearchTreeBuilder(engine);
            IsReadyForSearch = true;
        }

        /// <summary>
        /// While searching, a refresh only clears the text. The full rebuild then happens through
        /// the debounced ExitSearchMode path, about 300 ms later.
        /// </summary>
        public override void Refresh()
        {
            if (isInSearchMode)
            {
                ClearSearch();
                return;
            }

            base.Refresh();
        }

        /// <summary>
        /// Cancels any search in flight and detaches the timer, then lets the base class
        /// unsubscribe from the engine and drop its services.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancelOngoingSearch();

                if (searchDebounceTimer != null)
                {
                    searchDebounceTimer.Tick -= OnSearchDebounceTimerTick;
                    searchDebounceTimer.Stop();
                    searchDebounceTimer = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Goes through the SearchText setter, so leaving search mode uses the same debounce as
        /// typing.
        /// </summary>
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        /// <summary>
        /// Stopping the timer makes each pause in typing produce one tick. The task from
        /// SearchAsync is not awaited here; exceptions are caught inside it.
        /// </summary>
        private void OnSearchDebounceTimerTick(object sender, EventArgs e)
        {
            searchDebounceTimer.Stop();
            SearchAsync(searchText);
        }

        private void CancelOngoingSearch()
        {
            if (searchCTS != null)
            {
                searchCTS.Cancel();
                searchCTS.Dispose();
                searchCTS = null;
            }
        }

        /// <summary>
        /// Cancels the previous search first. Blank text leaves search mode. Otherwise it awaits
        /// the search and the tree building, checking the token after each await so that results of
        /// an outdated query are dropped.
        /// </summary>
        private async Task SearchAsync(string searchText)
        {
            CancelOngoingSearch();
            CancellationTokenSource ownSearchCTS = null;

            try
            {
                // Whitespace-only text such as "   " counts as blank and restores the full tree.
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    ExitSearchMode();
                    return;
                }

                searchCTS = ownSearchCTS = new CancellationTokenSource();
                var ct = searchCTS.Token;

                currentSearchResult = await searchService.SearchEntitiesAsync(searchText, ct);

                // A newer search or Dispose may have cancelled this token during the await;
                // returning here leaves RootItems to the newer search.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Search mode is entered even for an empty result, so a query with no matches
                // shows an empty tree rather than the full one.
                EnterSearchMode();

                if (!currentSearchResult.IsEmpty)
                {
                    var treeStructure = await treeBuilder.BuildSearchTreeStructureAsync(currentSearchResult, ct);

                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    ApplySearchTree(treeStructure, searchText);
                }
            }
            catch (OperationCanceledException)
            {
                // A newer search has been triggered. This is expected behavior.
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Exception during entity tree search");
            }
            finally
            {
                // A source cancelled by CancelOngoingSearch was already disposed and nulled there,
                // and a newer search's source belongs to that search, so only this search's own
                // uncancelled source is released here.
                if (searchCTS != null && searchCTS == ownSearchCTS && !searchCTS.IsCancellationRequested)
                {
                    searchCTS.Dispose();
                    searchCTS = null;
                }
            }
        }

        /// <summary>
        /// Has no effect when not in search mode, so repeated blank searches do nothing. With a
        /// selected item, the full tree is rebuilt and expanded down to it; otherwise Refresh
        /// rebuilds it from the root.
        /// </summary>
        private void ExitSearchMode()
        {
            if (isInSearchMode)
            {
                // Cleared before the Refresh below; otherwise the override would call ClearSearch
                // again instead of rebuilding.
                isInSearchMode = false;

                currentSearchResult = null;

                SearchModeExiting?.Invoke(this, EventArgs.Empty);

                // The Guid comes from an item in the filtered tree, which is then replaced by the
                // rebuilt full tree.
                var selectedGuid = SelectedItem?.Guid;

                if (selectedGuid.HasValue)
                {
                    NavigateToEntity(selectedGuid.Value);
                }
                else
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Checked Guids are saved only on the move from the full tree. RootItems is emptied on
        /// every search so the new filtered tree can take its place.
        /// </summary>
        private void EnterSearchMode()
        {
            if (!isInSearchMode)
            {
                SaveCurrentCheckedState();
            }

            isInSearchMode = true;
            RootItems.Clear();
        }

        /// <summary>
        /// Accepts only an entity node as root; any other root leaves RootItems empty. The root's
        /// children are mapped recursively and every non-empty branch is expanded.
        /// </summary>
        private void ApplySearchTree(SearchTreeNodeBase treeStructure, string searchTextSnapshot)
        {
            if (!(treeStructure is EntitySearchTreeNode rootNode))
            {
                return;
            }

            var rootVM = EntityItemVM.CreateForEntity(SdkEngine, this, rootNode.Entity);
            SetHighlightingForEntity(rootVM, searchTextSnapshot, rootNode.MatchedField);
            RootItems.Add(rootVM);

            var childrenVMs = MapTreeNodes(rootNode.Children, rootVM, searchTextSnapshot);
            rootVM.SetFilteredChildren(childrenVMs);
            ExpandAllChildren(rootVM);
        }

        /// <summary>
        /// Recursively turns search nodes into item view models under the given parent. Null nodes,
        /// and nodes that are neither virtual nor entity nodes, are skipped.
        /// </summary>
        private List<EntityItemVM> MapTreeNodes(List<SearchTreeNodeBase> nodes, EntityItemVM parent, string searchTextSnapshot)
        {
            var viewModels = new List<EntityItemVM>();

            foreach (var node in nodes)
            {
                if (node == null)
                {
                    continue;
                }

                EntityItemVM vm;

                if (node is VirtualSearchTreeNode virtualNode)
                {
                    vm = CreateVirtualNodeItem(parent, searchTextSnapshot, virtualNode);
                }
                else if (node is EntitySearchTreeNode entityNode)
                {
                    vm = EntityItemVM.CreateForEntity(SdkEngine, this, entityNode.Entity, parent);

                    if (entityNode.HasChildren)
                    {
                        var filteredChildren = MapTreeNodes(entityNode.Children, vm, searchTextSnapshot);
                        vm.SetFilteredChildren(filteredChildren);
                    }
                    else if (entityNode.Entity?.EntityType == EntityType.VideoUnit)
                    {
                        vm.SetFilteredChildren(Enumerable.Empty<EntityItemVM>());
                    }

                    SetHighlightingForEntity(vm, searchTextSnapshot, entityNode.MatchedField, entityNode.MatchedEntity);
                }
                else
                {
                    continue;
                }

                viewModels.Add(vm);
            }

            return viewModels;
        }

        /// <summary>
        /// Only EntitySearchTreeNode children are mapped, and only one level deep, so their own
        /// children are not turned into view models here.
        /// </summary>
        private EntityItemVM CreateVirtualNodeItem(EntityItemVM parent, string searchTextSnapshot, VirtualSearchTreeNode virtualNode)
        {
            // Since virtual nodes collect entities from their children during tree building,
            // and MapTreeNodes creates child VMs within this virtual node VM,
            // both virtual nodes and their children can safely share the same collection.
            // this means virtual node MUST be mapped and added after its children is collected

            var collectedEntities = virtualNode.Children.OfType<EntitySearchTreeNode>().Select(c => c.Entity).ToList();

            var vm = EntityItemVM.CreateVirtualNode(
                SdkEngine,
                this,
                virtualNode.Name,
                virtualNode.Guid,
                collectedEntities,
                parent);

            if (virtualNode.HasChildren)
            {
                var childrenVMs = new List<EntityItemVM>();
                foreach (var childNode in virtualNode.Children.OfType<EntitySearchTreeNode>())
                {
                    var childVM = EntityItemVM.CreateForEntity(SdkEngine, this, childNode.Entity, vm);
                    SetHighlightingForEntity(childVM, searchTextSnapshot, childNode.MatchedField, childNode.MatchedEntity);
                    childrenVMs.Add(childVM);
                }

                vm.SetFilteredChildren(childrenVMs);
            }

            return vm;
        }

        /// <summary>
        /// A non-empty matchedField highlights the search text in that field, with matchedEntity
        /// passed along; it defaults to null when the match is on the node's own entity.
        /// </summary>
        private void SetHighlightingForEntity(EntityItemVM entityItem, string searchTextSnapshot, string matchedField, Entity matchedEntity = null)
        {
            if (!string.IsNullOrEmpty(matchedField))
            {
                entityItem.SetHighlightedName(searchTextSnapshot, matchedField, matchedEntity);
            }
            else
            {
                // Entity is in result because its children matched (e.g., archiver containing matching cameras)
                // Show entity name without highlighting
                entityItem.SetHighlightedName(null, "Name");
            }
        }

        /// <summary>
        /// Depth-first pass that sets IsInSearchMode on every non-empty node and expands any node
        /// with at least one non-empty child. For example, in root → archiver → two cameras, the
        /// root and the archiver expand, while the cameras get the flag but stay collapsed.
        /// </summary>
        private void ExpandAllChildren(EntityItemVM item)
        {
            if (item == null || item.IsEmpty)
            {
                return;
            }

            item.IsInSearchMode = true;

            if (item.Children != null && item.Children.Any(c => !c.IsEmpty))
            {
                item.IsExpanded = true;

                foreach (var child in item.Children.Where(c => !c.IsEmpty))
                {
                    ExpandAllChildren(child);
                }
            }
        }
    }
}
