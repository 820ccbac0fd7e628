/*
 * Backs one node of a WPF entity tree, built only through CreateForEntity or CreateVirtualNode,
 * which pick a behavior strategy that fills the node's display fields and decides which child
 * nodes to create. Children load lazily: one shared Empty sentinel sits in the child list until
 * IsExpanded turns true, and then Expand asks the behavior for children, orders them and matches
 * their check state to the owning EntityTreeVM; collapsing swaps them back for the sentinel. A
 * user check change flows down to loaded children, up through checkable ancestors and then to the
 * tree, while the internalCheck flag marks programmatic changes so they do not cascade again.
 * Behaviors read and write node state through the explicit ITreeNodeContext members, and
 * properties backed by SetProperty raise PropertyChanged only when their value changes.
 */
using CommunityToolkit.Mvvm.Input;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.UI.EntityTree.Behaviors;
using SDKHelper.UI.EntityTree.Constants;
using SDKHelper.UI.EntityTree.Models;
using SDKHelper.UI.EntityTree.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
namespace SDKHelper.UI.EntityTree.ViewModels
{
    /// <summary>
    /// Represents an entity item in the entity tree, which can either be an actual entity, 
    /// a virtual node, or an empty node.
    /// </summary>
    public sealed class EntityItemVM : INotifyPropertyChanged, IDisposable, ITreeNodeContext
    {
        /// <summary>
        /// One sentinel shared by the child lists of all nodes; IsEmpty tests reference identity
        /// against it. The parameterless constructor builds it, so it has EmptyNodeBehavior and no
        /// tree, parent or services. It is never registered with a tree and Dispose skips it.
        /// Because the same instance sits in many collections, any state set on it would show in
        /// all of them.
        /// </summary>
        private static readonly EntityItemVM Empty = new EntityItemVM();
        /// <summary>
        /// Passed to the clipboard service as the checkmark display duration for each copy command,
        /// in milliseconds (2000 ms is two seconds).
        /// </summary>
        private const int CopiedCheckmarkDisplayDurationMs = 2000;

        /// <summary>
        /// Backing list for Children and ChildrenView, changed only inside this class. It holds one
        /// of three things: just the Empty sentinel (not loaded yet), nothing (loaded with no
        /// children), or real child nodes.
        /// </summary>
        private readonly ObservableCollection<EntityItemVM> children = [];
        /// <summary>
        /// Strategy chosen by the factory; Entity, IsVirtualNode, VirtualNodeType, Update, child
        /// creation and child counts all delegate to it.
        /// </summary>
        private readonly ITreeNodeBehavior nodeBehavior;
        /// <summary>
        /// Kept only to hand to behaviors through ITreeNodeContext.Engine.
        /// </summary>
        private readonly IEngine engine;
        /// <summary>
        /// ListCollectionView over the same list, so a filter on it changes what is shown without
        /// changing Children; Dispose releases it when it implements IDisposable.
        /// </summary>
        private readonly ICollectionView childrenView;
        /// <summary>
        /// Both services fall back to new concrete instances when the factory passes null, so they
        /// are set on every node except the Empty sentinel.
        /// </summary>
        private readonly IClipboardService clipboardService;
        private readonly IEntityTreeOperationsService treeOperations;
        /// <summary>
        /// For an entity node whose parent is virtual this holds the parent's VirtualNodeType,
        /// otherwise None; VirtualNodeIconType returns it only for non-virtual nodes.
        /// </summary>
        private readonly VirtualNodeType virtualNodeIconType;

        /// <summary>
        /// Set at the end of a successful Dispose; the copy commands and their clipboard callbacks
        /// check it, so a disposed node neither copies nor toggles checkmarks.
        /// </summary>
        private bool disposed;
        private bool isChecked;
        private bool isExpanded;
        private bool isSelected;
        private string? name;
        private string? description;
        private ImageSource? icon;
        private object? highlightedName;
        private object? highlightedSecondaryText;
        private string? model;
        private string? macAddress;
        private string? address;
        private int? childAreaCount;
        private int? childVideoUnitCount;
        /// <summary>
        /// Backs the four copied-check properties; each copy command's success callback sets its
        /// flag to true and its completion callback sets it back to false.
        /// </summary>
        private bool showNameCopiedCheck;
        private bool showModelCopiedCheck;
        private bool showAddressCopiedCheck;
        private bool showMacCopiedCheck;
        private bool isOffline;
        /// <summary>
        /// True only while SyncIsChecked or InheritCheck writes IsChecked. During that time
        /// OnIsCheckedChanged still auto-expands an Area, but it skips the pending-cache cleanup,
        /// the push to children, the ancestor sync and the tree notification. Programmatic changes
        /// therefore do not start a second cascade.
        /// </summary>
        private bool internalCheck;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityItemVM"/> class.
        /// Private constructor used for the empty node sentinel.
        /// </summary>
        private EntityItemVM()
        {
            // This constructor can initialize the behavior for the empty node case
            nodeBehavior = EmptyNodeBehavior.Instance;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityItemVM"/> class.
        /// This private constructor ensures that all EntityItemVM instances are created only through
        /// the factory methods (CreateForEntity and CreateVirtualNode).
        /// </summary>
        /// <param name="sdk">The SDK engine instance.</param>
        /// <param name="tree">The entity tree this item belongs to.</param>
        /// <param name="guid">The GUID representing this item.</param>
        /// <param name="behavior">The behavior strategy used to manage this item.</param>
        /// <param name="parent">The parent item of this item, if any.</param>
        /// <param name="clipboardService">The clipboard service (for testability). If null, a new ClipboardService is created.</param>
        /// <param name="treeOperations">The tree operations service (for testability). If null, a new EntityTreeOperationsService is created.</param>
        /// <param name="virtualNodeIconType">The parent's virtual node type for icon resolution.</param>
        private EntityItemVM(
            IEngine sdk,
            EntityTreeVM tree,
            Guid guid,
            ITreeNodeBehavior behavior,
            EntityItemVM? parent,
            IClipboardService? clipboardService,
            IEntityTreeOperationsService? treeOperations,
            VirtualNodeType virtualNodeIconType = VirtualNodeType.None)
        {
            // A null engine, tree or behavior throws before the node is registered, so a failed
            // construction never reaches the tree's registry.
            this.engine = sdk ?? throw new ArgumentNullException(nameof(sdk));
            ViewModel = tree ?? throw new ArgumentNullException(nameof(tree));
            Guid = guid;
            this.nodeBehavior = behavior ?? throw new ArgumentNullException(nameof(behavior));
            Parent = parent;
            this.virtualNodeIconType = virtualNodeIconType;
            this.clipboardService = clipboardService ?? new ClipboardService();
            this.treeOperations = treeOperations ?? new EntityTreeOperationsService();

            // Children and the view wrap the same list, so later adds and clears show through both
            // without either wrapper being replaced.
            Children = new ReadOnlyObservableCollection<EntityItemVM>(children);
            childrenView = new ListCollectionView(children);
            // Only nodes whose behavior may have children start with the sentinel, giving the tree
            // something to expand; other nodes start with an empty list.
            if (nodeBehavior.HasPotentialChildren())
            {
                children.Add(Empty);
            }

            // Both counts start as null, meaning not known yet; only the private setters write
            // them, and ITreeNodeContext exposes those setters to behaviors.
            childAreaCount = null;
            childVideoUnitCount = null;
            // Commands are created before registration, so the tree never receives a node whose
            // command properties are still null.
            InitializeCommands();
            // Registration happens before the factory runs Update and InheritCheck, so at this
            // point Name, Icon and the check state are still unset.
            ViewModel.AddItem(this);
        }

        /// <summary>
        /// Constructs an entity EntityItemVM for a given entity.
        /// </summary>
        /// <param name="sdk">The SDK engine instance.</param>
        /// <param name="tree">The entity tree to which this item belongs.</param>
        /// <param name="entity">The entity for which to create the item.</param>
        /// <param name="parent">Optional parent item, if applicable.</param>
        /// <returns>An instance representing the specified entity.</returns>
        internal static EntityItemVM CreateForEntity(
            IEngine sdk,
            EntityTreeVM tree,
            Entity entity,
            EntityItemVM? parent = null,
            IClipboardService? clipboardService = null,
            IEntityTreeOperationsService? treeOperations = null)
        {
            // Checked before the behavior is built, because both the behavior and the node's Guid
            // read from the entity.
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            var behavior = new EntityNodeBehavior(entity, sdk);
            var virtualNodeIconType = VirtualNodeType.None;
            // Example: an entity created under a virtual node takes that node's VirtualNodeType
            // for its icon; an entity at the root or under another entity keeps None.
            if (parent != null && parent.IsVirtualNode)
            {
                virtualNodeIconType = parent.VirtualNodeType;
            }
            var node = new EntityItemVM(sdk, tree, entity.Guid, behavior, parent, clipboardService, treeOperations, virtualNodeIconType);
            try
            {
                // Update first fills the name, description and other fields through the behavior.
                // InheritCheck then sets the check state from the parent or the tree's pending
                // set, without cascading. Update logs and swallows its own exceptions, so a
                // failing behavior still yields a node.
                node.Update();
                node.InheritCheck();
            }
            catch (Exception ex)
            {
                // Any failure that reaches here is logged and rethrown, so the caller receives no
                // node.
                Tracker.Instance.TrackException(ex, "Failed to initialize entity EntityItemVM");
                throw;
            }

            return node;
        }

        /// <summary>
        /// Creates a virtual node EntityItemVM.
        /// </summary>
        /// <param name="sdk">The SDK engine instance.</param>
        /// <param name="tree">The entity tree to which this item belongs.</param>
        /// <param name="virtualNodeName">The display name for the virtual node.</param>
        /// <param name="virtualNodeGuid">The unique identifier for the virtual node.</param>
        /// <param name="childrenProvider">The list of child entities for this virtual node.</param>
        /// <param name="parent">The parent item.</param>
        /// <returns>A new virtual node EntityItemVM instance.</returns>
        internal static EntityItemVM CreateVirtualNode(
            IEngine sdk,
            EntityTreeVM tree,
            string virtualNodeName,
            Guid virtualNodeGuid,
            List<Entity> childrenProvider,
            EntityItemVM? parent = null,
            IClipboardService? clipboardService = null,
            IEntityTreeOperationsService? treeOperations = null)
        {
            // An empty name is rejected as well, with the same exception type as a null one.
            if (string.IsNullOrEmpty(virtualNodeName)) throw new ArgumentNullException(nameof(virtualNodeName));
            if (childrenProvider == null) throw new ArgumentNullException(nameof(childrenProvider));

            var behavior = new VirtualNodeBehavior(childrenProvider, sdk);
            // No icon type is passed, so the field stays None; VirtualNodeIconType reads
            // VirtualNodeType for virtual nodes anyway.
            var node = new EntityItemVM(sdk, tree, virtualNodeGuid, behavior, parent, clipboardService, treeOperations);
            try
            {
                // These writes go through the private setters and raise PropertyChanged.
                // HighlightedName starts as the plain string, the same unhighlighted state that
                // SetHighlightedName restores for an empty search.
                node.Name = virtualNodeName;
                node.Description = "Virtual node for filtered devices";
                node.HighlightedName = virtualNodeName;

                // Set icon for the TelvonexIODevices virtual node
                if (virtualNodeGuid == EntityTreeConstants.TelvonexIODevicesVirtualNodeGuid &&
                    childrenProvider.Any())
                {
                    // Only this one virtual node borrows the first child's icon, and only when it
                    // has at least one child entity; other virtual nodes keep a null Icon here.
                    node.Icon = childrenProvider.First().GetIcon();
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Failed to initialize virtual node EntityItemVM");
                throw;
            }

            return node;
        }

        #region PropertyChanged
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        #endregion

        #region Bindable properties

        /// <summary>
        /// Gets or sets a value indicating whether the EntityItemVM is checked.
        /// </summary>
        /// <remarks>
        /// Setting this property triggers additional logic when the check state changes:
        /// - When an Area is set to true, the node is automatically expanded to show its children
        /// - Child nodes inherit the check state from their parent
        /// </remarks>
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                try
                {
                    // SetProperty returns true only on a real change, so setting the same value
                    // twice runs the cascade once. Exceptions from the cascade are logged, not
                    // rethrown. By then the field has already changed and PropertyChanged has
                    // already fired.
                    if (SetProperty(ref isChecked, value)) OnIsCheckedChanged();
                }
                catch (Exception ex)
                {
                    Tracker.Instance.TrackException(ex, "Error setting IsChecked property");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the EntityItemVM is expanded in the tree.
        /// </summary>
        /// <remarks>
        /// When set to true, the node loads its children. When set to false, children are cleared.
        /// </remarks>
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                try
                {
                    // Expand or Collapse runs first. Both recursive commands then re-query
                    // CanExecute, because their answers depend on which descendants are expanded.
                    if (SetProperty(ref isExpanded, value))
                    {
                        OnIsExpandedChanged();
                        (ExpandAllCommand as RelayCommand)?.NotifyCanExecuteChanged();
                        (CollapseAllCommand as RelayCommand)?.NotifyCanExecuteChanged();
                    }
                }
                catch (Exception ex)
                {
                    Tracker.Instance.TrackException(ex, "Error setting IsExpanded property");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the EntityItemVM is selected.
        /// </summary>
        /// <remarks>
        /// Selection state is typically used to enable/disable actions in the UI (e.g. enabling/disabling buttons)
        /// and to determine which properties to display in the Details Panel.
        /// </remarks>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                try
                {
                    // The tree hears about both selection and deselection; only selecting also
                    // asks the behavior for child counts.
                    if (SetProperty(ref isSelected, value)) OnIsSelectedChanged();
                }
                catch (Exception ex)
                {
                    Tracker.Instance.TrackException(ex, "Error setting IsSelected property");
                }
            }
        }

        /// <summary>
        /// Gets the name of this EntityItemVM.
        /// </summary>
        public string? Name
        {
            get => name;
            // Reached through UpdateName, the virtual-node factory and ITreeNodeContext.Name.
            private set => SetProperty(ref name, value);
        }

        /// <summary>
        /// Gets the description of this EntityItemVM.
        /// </summary>
        public string? Description
        {
            get => description;
            private set => SetProperty(ref description, value);
        }

        /// <summary>
        /// Gets the icon of this EntityItemVM.
        /// </summary>
        public ImageSource? Icon
        {
            get => icon;
            private set => SetProperty(ref icon, value);
        }

        /// <summary>
        /// Gets the name with search term highlighted.
        /// </summary>
        public object? HighlightedName
        {
            get => highlightedName;
            private set => SetProperty(ref highlightedName, value);
        }

        /// <summary>
        /// Gets the secondary text with search term highlighted (for non-Name search results).
        /// </summary>
        public object? HighlightedSecondaryText
        {
            get => highlightedSecondaryText;
            private set => SetProperty(ref highlightedSecondaryText, value);
        }

        /// <summary>
        /// Gets the model name of this EntityItemVM.
        /// </summary>
        /// <remarks>
        /// For camera entities, this can be retrieved from the Physical Properties tab in Security Center.
        /// Will be empty for other entity types.
        /// </remarks>
        public string? Model
        {
            get => model;
            private set => SetProperty(ref model, value);
        }

        /// <summary>
        /// Gets the MAC address of this EntityItemVM.
        /// </summary>
        /// <remarks>
        /// For camera entities, this can be retrieved from the Physical Properties tab in Security Center.
        /// Will be empty for other entity types.
        /// </remarks>
        public string? MacAddress
        {
            get => macAddress;
            private set => SetProperty(ref macAddress, value);
        }

        /// <summary>
        /// Gets the IP address of this EntityItemVM.
        /// </summary>
        /// <remarks>
        /// For camera entities, this can be retrieved from the Physical Properties tab in Security Center.
        /// Will be empty for other entity types.
        /// </remarks>
        public string? Address
        {
            get => address;
            private set => SetProperty(ref address, value);
        }

        /// <summary>
        /// Gets the count of child Areas of this EntityItemVM.
        /// </summary>
        /// <remarks>
        /// This count is shown in the Details Panel.
        /// </remarks>
        public int? ChildAreaCount
        {
            get => childAreaCount;
            private set => SetProperty(ref childAreaCount, value);
        }

        /// <summary>
        /// Gets the count of child VideoUnits of this EntityItemVM.
        /// </summary>
        /// <remarks>
        /// This count is shown in the Details Panel.
        /// </remarks>
        public int? ChildVideoUnitCount
        {
            get => childVideoUnitCount;
            private set => SetProperty(ref childVideoUnitCount, value);
        }

        /// <summary>
        /// Gets a value indicating whether the EntityItemVM name has been copied to clipboard.
        /// </summary>
        /// <remarks>
        /// This property is used to show a checkmark icon temporarily after successful copy operation.
        /// </remarks>
        public bool ShowNameCopiedCheck
        {
            get => showNameCopiedCheck;
            private set => SetProperty(ref showNameCopiedCheck, value);
        }

        /// <summary>
        /// Gets a value indicating whether the EntityItemVM model has been copied to clipboard.
        /// </summary>
        /// <remarks>
        /// This property is used to show a checkmark icon temporarily after successful copy operation.
        /// </remarks>
        public bool ShowModelCopiedCheck
        {
            get => showModelCopiedCheck;
            private set => SetProperty(ref showModelCopiedCheck, value);
        }

        /// <summary>
        /// Gets a value indicating whether the EntityItemVM address has been copied to clipboard.
        /// </summary>
        /// <remarks>
        /// This property is used to show a checkmark icon temporarily after successful copy operation.
        /// </remarks>
        public bool ShowAddressCopiedCheck
        {
            get => showAddressCopiedCheck;
            private set => SetProperty(ref showAddressCopiedCheck, value);
        }

        /// <summary>
        /// Gets a value indicating whether the EntityItemVM MAC address has been copied to clipboard.
        /// </summary>
        /// <remarks>
        /// This property is used to show a checkmark icon temporarily after successful copy operation.
        /// </remarks>
        public bool ShowMacCopiedCheck
        {
            get => showMacCopiedCheck;
            private set => SetProperty(ref showMacCopiedCheck, value);
        }

        /// <summary>
        /// Gets the associated entity if this instance represents a real entity; otherwise, null.
        /// </summary>
        public Entity? Entity => nodeBehavior.Entity;

        /// <summary>
        /// Gets a value indicating whether this EntityItemVM is a virtual node.
        /// </summary>
        public bool IsVirtualNode => nodeBehavior.IsVirtual;

        /// <summary>
        /// Gets a value indicating whether the entity is offline (not connected to Directory).
        /// Only meaningful for Area and AreaView entities. Always <c>false</c> for non-entity nodes.
        /// </summary>
        public bool IsOffline
        {
            // Behaviors write it through ITreeNodeContext.IsOffline; CanExecuteReloadContent reads
            // it, so an offline node cannot reload.
            get => isOffline;
            private set => SetProperty(ref isOffline, value);
        }

        /// <summary>
        /// Gets the virtual node type name if this EntityItemVM is a virtual node; otherwise, <see cref="VirtualNodeType.None"/>.
        /// </summary>
        public VirtualNodeType VirtualNodeType => nodeBehavior.GetVirtualNodeType(Guid);

        /// <summary>
        /// Gets the virtual node type that this node's icon belongs to (e.g. <see cref="VirtualNodeType.None"/> for regular entities in the Areas & Views branch).
        /// </summary>
        public VirtualNodeType VirtualNodeIconType => IsVirtualNode ? VirtualNodeType : virtualNodeIconType;

        /// <summary>
        /// Gets a value indicating whether this EntityItemVM is an empty node.
        /// </summary>
        public bool IsEmpty => ReferenceEquals(this, Empty);

        /// <summary>
        /// Gets the GUID associated with this entity EntityItemVM.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Gets the parent node of this node in the tree, if any.
        /// </summary>
        public EntityItemVM? Parent { get; }

        /// <summary>
        /// Gets the entity tree to which this EntityItemVM belongs.
        /// </summary>
        public EntityTreeVM ViewModel { get; }

        /// <summary>
        /// Allows the main view model to temporarily suppress recursive child rebuilding for this node
        /// while a search session is active.
        /// </summary>
        public bool IsInSearchMode { get; set; }

        /// <summary>
        /// Gets the list of child EntityItemVMs nested under this node.
        /// </summary>
        public ReadOnlyObservableCollection<EntityItemVM> Children { get; }

        /// <summary>
        /// Gets an <see cref="ICollectionView"/> over the children that supports filtering.
        /// </summary>
        public ICollectionView ChildrenView => childrenView;

        /// <summary>
        /// Gets the relay command that copies the entity's name to the clipboard.
        /// </summary>
        public ICommand CopyNameCommand { get; private set; } = null!;

        /// <summary>
        /// Gets the relay command that copies the entity's model to the clipboard.
        /// </summary>
        public ICommand CopyModelCommand { get; private set; } = null!;

        /// <summary>
        /// Gets the relay command that copies the entity's address to the clipboard.
        /// </summary>
        public ICommand CopyAddressCommand { get; private set; } = null!;

        /// <summary>
        /// Gets the relay command that copies the entity's MAC address to the clipboard.
        /// </summary>
        public ICommand CopyMacAddressCommand { get; private set; } = null!;

        /// <summary>
        /// Gets the relay command that recursively expands all descendant nodes in the entire collection.
        /// </summary>
        public ICommand ExpandAllCommand { get; private set; } = null!;

        /// <summary>
        /// Gets the relay command that recursively collapses all descendant nodes in the entire collection.
        /// </summary>
        public ICommand CollapseAllCommand { get; private set; } = null!;

        /// <summary>
        /// Gets whether this node type potentially has children (not determined by actual child count).
        /// </summary>
        public bool HasPotentialChildren => nodeBehavior.HasPotentialChildren();

        /// <summary>
        /// Gets the relay command that requests a reload of the content under this node.
        /// </summary>
        public ICommand ReloadContentCommand { get; private set; } = null!;

        /// <summary>
        /// Gets a value indicating whether the Reload Content command should be visible.
        /// Delegates to the parent tree's setting; false when there is no parent tree.
        /// </summary>
        public bool IsReloadContentVisible => ViewModel?.IsReloadContentVisible ?? false;

        #endregion

        #region ITreeNodeContext explicit implementations

        /// <summary>
        /// The explicit members give behaviors access to node state without adding public setters.
        /// Getters read the backing fields directly. Setters go through the private properties, so
        /// PropertyChanged still fires and an unchanged value is ignored.
        /// </summary>
        IEngine ITreeNodeContext.Engine => engine;
        EntityTreeVM ITreeNodeContext.ViewModel => ViewModel;
        EntityItemVM? ITreeNodeContext.Parent => Parent;
        IClipboardService ITreeNodeContext.ClipboardService => clipboardService;
        IEntityTreeOperationsService ITreeNodeContext.TreeOperations => treeOperations;

        Guid ITreeNodeContext.Guid => Guid;
        string? ITreeNodeContext.Name { get => name; set => Name = value; }
        string? ITreeNodeContext.Description { get => description; set => Description = value; }
        ImageSource? ITreeNodeContext.Icon { get => icon; set => Icon = value; }
        object? ITreeNodeContext.HighlightedName { get => highlightedName; set => HighlightedName = value; }
        string? ITreeNodeContext.Model { get => model; set => Model = value; }
        string? ITreeNodeContext.MacAddress { get => macAddress; set => MacAddress = value; }
        string? ITreeNodeContext.Address { get => address; set => Address = value; }
        int? ITreeNodeContext.ChildAreaCount { get => childAreaCount; set => ChildAreaCount = value; }
        int? ITreeNodeContext.ChildVideoUnitCount { get => childVideoUnitCount; set => ChildVideoUnitCount = value; }
        bool ITreeNodeContext.IsOffline { get => isOffline; set => IsOffline = value; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the highlighted name with search term highlighted.
        /// </summary>
        /// <param name="searchText">The text to highlight.</param>
        /// <param name="searchField">The field being searched.</param>
        /// <param name="matchedEntity">Entity that matched the search (for secondary text display).</param>
        public void SetHighlightedName(string? searchText, string? searchField = "Name", Entity? matchedEntity = null)
        {
            // Picks what to highlight from the search text, the field and the matched entity.
            // Example: field "Model" with Model set shows the plain name plus a highlighted model
            // line; field "Name" with a matched entity of another Guid shows that entity's name as
            // secondary text; other cases highlight the name itself.
            try
            {
                // Handle null/empty search
                if (string.IsNullOrEmpty(searchText))
                {
                    // A null or empty search restores the plain name and drops any earlier
                    // secondary line.
                    HighlightedName = Name;
                    HighlightedSecondaryText = null;
                    return;
                }

                // Get the matched field value
                string? matchedValue = searchField switch
                {
                    "Model" => Model,
                    "MacAddress" => MacAddress,
                    "Address" => Address,
                    "Name" => null, // Handle Name specially
                    _ => null
                };

                // Handle non-Name search field matches
                if (searchField != "Name" && !string.IsNullOrEmpty(matchedValue))
                {
                    // Reached only for Model, MacAddress or Address when that value is non-empty:
                    // the name stays plain and the match is highlighted on the secondary line. An
                    // empty value falls through to the name highlight below.
                    HighlightedName = Name;
                    HighlightedSecondaryText = new HighlightedText(matchedValue, searchText, searchField);
                    return;
                }

                // Handle Name search matches
                if (matchedEntity != null && matchedEntity.Guid != Entity?.Guid && searchField == "Name")
                {
                    // A different entity matched under this node, such as a camera found inside an
                    // area. A virtual node has no Entity, so any matched entity takes this path
                    // for it.
                    HighlightedName = Name;

                    // Secondary text becomes the camera name
                    string? cameraName = matchedEntity.Name;
                    // If the matched entity has no name, no secondary line is shown and the
                    // primary name stays plain.
                    if (!string.IsNullOrEmpty(cameraName))
                    {
                        HighlightedSecondaryText = new HighlightedText(cameraName, searchText, "Matched camera");
                    }
                    else
                    {
                        HighlightedSecondaryText = null;
                    }
                    return;
                }

                // Default: highlight name in primary text
                HighlightedName = new HighlightedText(Name, searchText);
                // The default path; it is also taken for an unknown or null field, and for a
                // non-Name field whose value is empty.
                HighlightedSecondaryText = null;
            }
            catch (Exception ex)
            {
                // An error is logged, and the highlight stays as far as it had been set.
                Tracker.Instance.TrackException(ex, "Error in SetHighlightedName");
            }
        }

        /// <summary>
        /// Updates the name of this EntityItemVM.
        /// </summary>
        /// <param name="name">The new name.</param>
        /// <remarks>
        /// This method is used when the entity name is updated in the Details Panel.
        /// </remarks>
        public void UpdateName(string? name)
        {
            try
            {
                // Raises PropertyChanged only when the new name differs from the current one.
                Name = name;
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error updating name");
            }
        }

        /// <summary>
        /// Collapses this EntityItemVM, clearing its child nodes.
        /// </summary>
        /// <remarks>
        /// When a node is collapsed, we clear all its children and add a single empty placeholder
        /// to maintain the UI's expand arrow.
        /// When expanded again, children nodes will be re-populated with fresh data.
        /// </remarks>
        public void Collapse()
        {
            // In search mode the entire node collection has been rebuilt as leaf nodes
            // (expanded inside out). Collapsing any of them would wipe out the pre-built
            // children, so we skip the collapse entirely.
            if (IsInSearchMode)
            {
                return;
            }

            // Remove children from registry before clearing
            foreach (var child in children)
            {
                // Each current child is removed from the tree's registry, including the sentinel
                // when present; the children are not disposed here.
                ViewModel?.RemoveItem(child);
            }
            children.Clear();
            // The sentinel goes back whatever the behavior says about potential children. For
            // example, a node created with no children, then expanded and collapsed, ends up
            // holding the placeholder.
            children.Add(Empty);
        }

        /// <summary>
        /// Expands this EntityItemVM, loading its child nodes.
        /// </summary>
        /// <remarks>
        /// This method loads and updates child entities of this node.
        /// Each child node inherits the CheckedState from this parent node.
        /// In the case of a Camera, we also add the Metadata Channels and Analytics nodes as virtual nodes.
        /// </remarks>
        public void Expand()
        {
            // Preserve pre-built children during search when the children collection
            // was prepopulated (via EnsurePathPopulated or SetSearchModeEnabled).
            // Allow normal loading when children only contain the Empty sentinel
            // (i.e., the node was never populated during search).
            bool hasOnlyEmptyChild = children.Count == 1 && children[0].IsEmpty;
            // Examples in search mode: children [Empty] load normally; children [A, B] stay
            // untouched; an empty list, from a node already loaded with no children, also returns
            // here.
            if (IsInSearchMode && !hasOnlyEmptyChild)
            {
                return;
            }

            // Use behavior to determine what child nodes to create
            var childEntities = new List<EntityItemVM>();
            // The behavior fills the two lists separately, so virtual nodes can be appended after
            // the sorted entities.
            var virtualNodes = new List<EntityItemVM>();

            // Clearing drops the sentinel and any earlier children, so a re-expand outside search
            // always rebuilds from the behavior. If the behavior adds nothing, the list stays
            // empty with no placeholder.
            children.Clear();

            // Let the behavior determine what child nodes should be created
            nodeBehavior.ExpandChildren(this, childEntities, virtualNodes);

            // Apply ordering: virtual nodes last, entities ordered by type, then by name.
            AddOrderedChildren(childEntities, virtualNodes);

            // Each new real child is matched to the tree's recorded check state; the sentinel is
            // skipped.
            foreach (var child in children.Where(c => !c.IsEmpty))
            {
                ViewModel.SyncNewChildWithExistingCheckedState(child);
            }

            // If this node's own check state was pre-seeded in the pending cache
            // (e.g. parent restore seeds children, or child restore seeds parents for
            // indeterminate states) and the children haven't been loaded yet, derive
            // this node's check state from whatever child checks got seeded.
            // Otherwise a pre-seeded "false" parent would collapse its seeded "true" children.
            if (!IsChecked)
            {
                // Only an unchecked node can change here. If every loaded child is checked, the
                // node becomes checked through SyncIsChecked and its ancestors are rechecked. This
                // step never clears a checked node.
                SyncCheckedStateFromChildren();
            }
        }

        /// <summary>
        /// Sets the children to a filtered subset for search mode.
        /// This method bypasses the normal Expand() behavior by directly
        /// populating children with pre-computed filtered children.
        /// </summary>
        /// <param name="filteredChildren">Pre-filtered list of child nodes from search results.</param>
        /// <remarks>
        /// This method is called directly when a node is expanded during search mode.
        /// It bypasses the normal lazy-load behavior seen with Expand(). If there are no children
        /// to populate, an empty node placeholder is added to maintain the expand arrow in the UI.
        /// </remarks>
        public void SetFilteredChildren(IEnumerable<EntityItemVM> filteredChildren)
        {
            try
            {
                // The current children are replaced, whether sentinel or real; they are neither
                // unregistered from the tree nor disposed.
                children.Clear();
                if (filteredChildren.Any())
                {
                    foreach (var child in filteredChildren)
                    {
                        children.Add(child);
                    }
                }
                else
                {
                    // A search with no matches leaves just the placeholder, so the node can still
                    // be expanded.
                    children.Add(Empty);
                }
            }
            catch (Exception ex)
            {
                // If enumerating the input fails partway, the node keeps the children added so
                // far.
                Tracker.Instance.TrackException(ex, "Error setting filtered children");
            }
        }

        /// <summary>
        /// Updates the properties of this <see cref="EntityItemVM"/> based on the associated behavior.
        /// </summary>
        /// <remarks>
        /// This method delegates the update logic to the assigned <see cref="ITreeNodeBehavior"/>.
        /// It allows for polymorphic updates depending on the type of node (entity or virtual).
        /// <para>
        /// Called during node initialization and may be triggered externally to refresh the node state.
        /// </para>
        /// </remarks>
        public void Update()
        {
            try
            {
                // The behavior writes display fields back through ITreeNodeContext. Errors are
                // logged and swallowed, so callers such as CreateForEntity continue with whatever
                // fields were set.
                nodeBehavior.Update(this);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error updating entity item");
            }
        }

        /// <summary>
        /// Returns a string representation of this EntityItemVM.
        /// </summary>
        public override string ToString()
        {
            try
            {
                // Entity nodes print as name and type, for example "Lobby (Camera)". Virtual nodes
                // print their Name, and a node with no name falls back to object.ToString, the
                // type's full name.
                if (Entity != null)
                {
                    return $"{Entity.Name} ({Entity.EntityType})";
                }

                return Name ?? base.ToString();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error in ToString");
                return base.ToString();
            }
        }

        /// <summary>
        /// Recursively disposes this node and all descendants, including behavior/view helpers.
        /// The shared Empty sentinel is never disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // A second call returns at once, and the shared sentinel is never torn down
                // because other nodes still hold it.
                if (disposed || ReferenceEquals(this, Empty))
                {
                    return;
                }

                // Depth first: every real descendant is disposed before this node releases its own
                // view and behavior.
                foreach (var child in children)
                {
                    if (child != null && !child.IsEmpty)
                    {
                        child.Dispose();
                    }
                }

                if (childrenView is IDisposable disposableChildrenView)
                {
                    disposableChildrenView.Dispose();
                }

                if (nodeBehavior is IDisposable nodeDisposable)
                {
                    nodeDisposable.Dispose();
                }

                // The list is cleared only after its children are disposed; this method does not
                // remove the node from the tree's registry.
                children.Clear();

                // The flag is set last. If any step above throws, the exception is logged, the
                // flag stays false and a later Dispose call runs again.
                disposed = true;
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error disposing EntityItemVM");
            }
        }

        #endregion

        /// <summary>
        /// Lets callers in this assembly set the check without pushing it to children, to ancestors
        /// or back to the tree. A checked Area still auto-expands. The finally clears the flag even
        /// if the setter fails.
        /// </summary>
        internal void SyncIsChecked(bool value)
        {
            try
            {
                internalCheck = true;
                IsChecked = value;
            }
            finally
            {
                internalCheck = false;
            }
        }

        internal void SyncAncestorCheckedStates()
        {
            // Only the direct parent is recomputed here; if its state changes, its own
            // SyncCheckedStateFromChildren calls this again, climbing until a parent is not
            // checkable or does not change. Example: a camera under a leaf area updates that area,
            // and the walk stops at the next area up because it holds a loaded Area child.
            var parent = Parent;
            if (parent is not null && parent.IsCheckableNode())
            {
                parent.SyncCheckedStateFromChildren();
            }
        }

        #region Commands

        /// <summary>
        /// The four copy commands come from one factory and differ only in the value they read and
        /// the checkmark flag they write. A failure is logged, and any command not yet created
        /// stays null.
        /// </summary>
        private void InitializeCommands()
        {
            try
            {
                CopyNameCommand = CreateCopyCommand(() => Name, val => ShowNameCopiedCheck = val);
                CopyModelCommand = CreateCopyCommand(() => Model, val => ShowModelCopiedCheck = val);
                CopyAddressCommand = CreateCopyCommand(() => Address, val => ShowAddressCopiedCheck = val);
                CopyMacAddressCommand = CreateCopyCommand(() => MacAddress, val => ShowMacCopiedCheck = val);

                // Expand All and Collapse All answer through treeOperations from descendant state,
                // which is why the IsExpanded setter re-raises their CanExecuteChanged.
                ExpandAllCommand = new RelayCommand(ExecuteExpandAll, CanExecuteExpandAll);
                CollapseAllCommand = new RelayCommand(ExecuteCollapseAll, CanExecuteCollapseAll);
                ReloadContentCommand = new RelayCommand(ExecuteReloadContent, CanExecuteReloadContent);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error initializing commands");
            }
        }

        private void SyncCheckedStateFromChildren()
        {
            // The local list shadows the field and leaves out the sentinel. A node holding only
            // the sentinel, or no children at all, returns without change.
            var children = this.children.Where(child => !child.IsEmpty).ToList();
            if (children.Count == 0)
            {
                return;
            }

            // Example: children [checked, checked] give true, while [checked, unchecked] give
            // false; a parent is checked only when every loaded child is.
            bool allChildrenChecked = children.All(child => child.IsChecked);

            if (IsChecked != allChildrenChecked)
            {
                // SyncIsChecked keeps the new value from being pushed back down, which would
                // overwrite the children it came from; the walk then continues upward.
                SyncIsChecked(allChildrenChecked);
                SyncAncestorCheckedStates();
            }
        }

        private bool IsCheckableNode()
        {
            // Virtual nodes and the sentinel have no entity, so they are never checkable.
            if (Entity is null)
            {
                return false;
            }

            switch (Entity.EntityType)
            {
                case EntityType.Camera:
                case EntityType.CamcorderType:
                    return true;
                case EntityType.Area:
                    // An area counts only if none of its loaded children is itself an Area. Only
                    // loaded children are tested, so an area still holding just the sentinel
                    // counts as checkable. Every other entity type returns false.
                    return !children.Any(child => !child.IsEmpty && child.Entity?.EntityType == EntityType.Area);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates a RelayCommand that copies a value to the clipboard and triggers a checkmark animation.
        /// </summary>
        /// <param name="getValue">Function to retrieve the value to copy.</param>
        /// <param name="setCheckmark">Action to show or hide the checkmark animation.</param>
        /// <returns>A new RelayCommand instance.</returns>
        private RelayCommand CreateCopyCommand(
            Func<string?> getValue,
            Action<bool> setCheckmark)
        {
            // Execute does nothing on a disposed node; otherwise it hands the current value to the
            // clipboard service, whose onSuccess shows the checkmark and onComplete hides it. Both
            // callbacks check disposed again because the service invokes them, possibly after
            // disposal. CanExecute reads the value fresh and is false while it is null or empty.
            return new RelayCommand(
                () =>
                {
                    if (disposed)
                    {
                        return;
                    }

                    clipboardService!.CopyToClipboardAsync(
                        getValue()!,
                        showFeedback: () =>
                        {
                            if (!disposed)
                            {
                                setCheckmark(true);
                            }
                        },
                        hideFeedback: () =>
                        {
                            if (!disposed)
                            {
                                setCheckmark(false);
                            }
                        },
                        displayDurationMs: CopiedCheckmarkDisplayDurationMs);
                },
                () => !string.IsNullOrEmpty(getValue()));
        }

        /// <summary>
        /// Determines whether the Expand All command can execute.
        /// </summary>
        /// <returns>True if the node has collapsed descendants and can be expanded.</returns>
        private bool CanExecuteExpandAll()
        {
            // Disable while the empty placeholder is visible, a transient race during search
            // collection updates would otherwise let users fire the command before the node has any real children.
            if (IsEmpty || IsInSearchMode)
            {
                // The sentinel and nodes in search mode never offer Expand All.
                return false;
            }

            // Otherwise the decision is delegated to the operations service.
            return treeOperations!.HasCollapsedDescendants(this);
        }

        /// <summary>
        /// Executes the Expand All operation recursively expanding all descendants.
        /// </summary>
        private void ExecuteExpandAll()
        {
            try
            {
                // The recursion lives in the operations service; any exception it raises is logged
                // here instead of reaching the command's caller.
                treeOperations!.ExpandRecursive(this);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error executing expand all");
            }
        }

        /// <summary>
        /// Determines whether the Collapse All command can execute.
        /// </summary>
        /// <returns>True if the node has expanded descendants and can be collapsed.</returns>
        private bool CanExecuteCollapseAll()
        {
            // In search mode nodes are built inside out and none of them are ever IsExpanded,
            // so ExecuteCollapseAll would be a no-op and the command is pointless anyway.
            if (IsEmpty || IsInSearchMode)
            {
                // The sentinel and nodes in search mode never offer Collapse All.
                return false;
            }

            return treeOperations!.HasExpandedDescendants(this);
        }

        /// <summary>
        /// Executes the Collapse All operation recursively collapsing all descendants.
        /// </summary>
        private void ExecuteCollapseAll()
        {
            try
            {
                // As with Expand All, the recursion is delegated and errors are logged here.
                treeOperations!.CollapseRecursive(this);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error executing collapse all");
            }
        }

        /// <summary>
        /// Determines whether the Reload Content command can execute.
        /// </summary>
        /// <returns>True if the node is online and of a reloadable entity type.</returns>
        private bool CanExecuteReloadContent()
        {
            // Example: an online Area or RecordingServer gives true. An offline Area gives false,
            // as does a camera, and so does a virtual node, whose null Entity fails the pattern.
            return !IsOffline && Entity?.EntityType is EntityType.Area or EntityType.RecordingServer;
        }

        /// <summary>
        /// Executes the Reload Content command by passing the request to the tree.
        /// </summary>
        private void ExecuteReloadContent()
        {
            try
            {
                // The tree decides how to reload; this node only reports itself as the target.
                ViewModel?.OnReloadContentRequested(this);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Failed to reload content");
            }
        }

        #endregion
        /// <summary>
        /// Adds the ordered children by entity type and name,  added virtual nodes last.
        /// </summary>
        /// <param name="entityItems">The list of entities to add.</param>
        /// <param name="virtualNodes">The list of virtual nodes to add last.</param>
        private void AddOrderedChildren(List<EntityItemVM> entityItems, List<EntityItemVM> virtualNodes)
        {
            // Sort key: virtual nodes get int.MaxValue and entities the numeric value of their
            // EntityType, so groups follow the enum's numeric order rather than type names; ties
            // sort by Name. Example: two cameras and an area end up grouped by type, with the
            // cameras ordered by name within their group.
            entityItems = entityItems.OrderBy(x => x.IsVirtualNode ? int.MaxValue : (int)x.Entity!.EntityType).ThenBy(x => x.Name).ToList();
            foreach (var item in entityItems)
            {
                children.Add(item);
            }

            // Add virtual nodes last
            foreach (var virtualNode in virtualNodes)
            {
                // The virtualNodes list is appended unsorted, in the order given, after every
                // entity and after any virtual node that arrived in entityItems.
                children.Add(virtualNode);
            }
        }

        private void InheritCheck()
        {
            // Roots keep their state, and so does the shared sentinel when it is iterated as a
            // child, since neither has a parent.
            if (Parent == null)
            {
                return;
            }

            try
            {
                internalCheck = true;
                // The node is checked when its parent is checked or the tree's pending set holds
                // its Guid, and unchecked otherwise, even if it was checked before. Example: an
                // unchecked parent with this Guid pending gives true. The internal flag keeps the
                // change from cascading.
                IsChecked = Parent.IsChecked || ViewModel.PendingCheckedGuids.Contains(Guid);
            }
            finally
            {
                internalCheck = false;
            }
        }

        private void OnIsCheckedChanged()
        {
            // Runs even for internal changes. Checking an Area expands it, which loads its
            // children before the loop below, so the fresh children receive the state too.
            if (IsChecked && Entity?.EntityType == EntityType.Area && !IsExpanded)
            {
                IsExpanded = true;
            }

            if (!internalCheck)
            {
                // Clean up pending cache against actual loaded children BEFORE propagating.
                // After this, children have concrete IsChecked values that block
                // descendant re-seeds from Phase 1 propagation (see CleanupPendingBeforeChildPropagation).
                ViewModel.CleanupPendingBeforeChildPropagation(this);

                // Only direct children change here. Each InheritCheck sets that child's internal
                // flag, so the child's own handler does not cascade further. A child Area that
                // becomes checked still expands and reloads its children.
                foreach (var child in children)
                {
                    child.InheritCheck();
                }

                // Parents then recompute from their children, and finally the tree is told once
                // about this user-level change.
                SyncAncestorCheckedStates();

                ViewModel.OnItemIsCheckedChanged(this);
            }
        }

        private void OnIsExpandedChanged()
        {
            if (IsExpanded)
            {
                // Expand and Collapse each apply their own search-mode guard, so in search mode
                // toggling can leave the children as they are.
                Expand();
            }
            else
            {
                Collapse();
            }
        }

        private void OnIsSelectedChanged()
        {
            if (ViewModel is not null)
            {
                // The tree is notified on both selection and deselection.
                ViewModel.OnItemSelectionChanged(this);
            }

            if (IsSelected)
            {
                // Only selecting calls the behavior's GetChildCounts; deselecting leaves the
                // counts as they are.
                nodeBehavior.GetChildCounts(this);
            }
        }

        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses default equality: value equality for strings, bools and nullable ints, and
            // reference equality for objects such as ImageSource or HighlightedText unless their
            // type overrides Equals. The bool result lets setters run side effects only on a real
            // change.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Raised on the calling thread, with the property name that CallerMemberName supplied
            // to SetProperty.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
