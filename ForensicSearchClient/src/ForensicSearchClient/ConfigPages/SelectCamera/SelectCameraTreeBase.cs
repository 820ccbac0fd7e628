/*
 * Builds the lazily loaded nodes of the camera tree. Each EntityItem wraps one SDK entity, shows
 * its name split around the search match, and on expansion fetches its hierarchical children,
 * keeping only source nodes and cameras that pass IsTelvonexMetadataCamera and aren't already
 * chosen. Non-camera nodes start with a shared placeholder child so the tree draws an expander;
 * expanding replaces it with real children, and collapsing unregisters them and restores it.
 * Checking a node forwards its entity to the owning CameraTreeSelector's selection, and new
 * children copy their parent's checked state. In search mode nodes aren't registered with the
 * tree, show only entities listed in the SearchItem list, and open themselves when that list says
 * so.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ForensicSearchClient.Properties;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using AppLog = Telvonex.LoggerRegistryConfig;


namespace ForensicSearchClient.ConfigPages.SelectCamera
{
    /// <summary>
    /// A DependencyObject so that WPF bindings see changes to its properties directly; one instance
    /// per tree node, plus the shared placeholder.
    /// </summary>
    public sealed class EntityItem : DependencyObject
    {
        /// <summary>
        /// The change callback runs Expand or Collapse, so setting IsExpanded from code, as the
        /// search-mode constructor does, also loads or drops children.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(EntityItem), new PropertyMetadata(false, OnPropertyIsExpandedChanged));

        /// <summary>
        /// Registered under the name "IsChecked", which is the name bindings must use; each change,
        /// on or off, updates the tree's selected list.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool), typeof(EntityItem), new PropertyMetadata(false, OnPropertyIsCheckedChanged));

        /// <summary>
        /// Collapsed for non-camera nodes and Visible for cameras, so only camera nodes show a
        /// checkbox.
        /// </summary>
        public static readonly DependencyProperty IsCheckboxVisibleProperty =
            DependencyProperty.Register("IsCheckboxVisible", typeof(Visibility), typeof(EntityItem));

        /// <summary>
        /// Placeholder child put into unexpanded non-camera nodes so the TreeView shows an expander
        /// arrow before any real children are loaded.
        /// </summary>
        [ThreadStatic]
        private static readonly EntityItem Empty = new EntityItem();

        private static readonly DependencyPropertyKey IconPropertyKey =
            DependencyProperty.RegisterReadOnly("Icon", typeof(ImageSource), typeof(EntityItem), new PropertyMetadata(null));

        /// <summary>
        /// NameLeft, NameSelected and NameRight hold the display name split around the search match
        /// so the view can highlight the middle part; concatenated they give the full name.
        /// </summary>
        private static readonly DependencyPropertyKey NameLeftPropertyKey =
            DependencyProperty.RegisterReadOnly("NameLeft", typeof(string), typeof(EntityItem), new PropertyMetadata());

        private static readonly DependencyPropertyKey NameSelectedPropertyKey =
            DependencyProperty.RegisterReadOnly("NameSelected", typeof(string), typeof(EntityItem), new PropertyMetadata());

        private static readonly DependencyPropertyKey NameRightPropertyKey =
            DependencyProperty.RegisterReadOnly("NameRight", typeof(string), typeof(EntityItem), new PropertyMetadata());

        private static readonly DependencyProperty TextBackgroundColorProperty =
            DependencyProperty.Register("TextBackgroundColor", typeof(Brush), typeof(EntityItem));

        /// <summary>
        /// Media type a camera's metadata stream must carry for the camera to be listed.
        /// </summary>
        private static Guid mediaTypeMetadata = new Guid("b23f13aa-1f1d-4d87-865a-d1d706584504");

        private readonly Entity entity;
        private readonly IEngine sdkEngine;

        /// <summary>
        /// Holds either just the Empty placeholder or the loaded, sorted child nodes; it is exposed
        /// read-only through Children and ChildrenView.
        /// </summary>
        private ObservableCollection<EntityItem> children = new ObservableCollection<EntityItem>();

        /// <summary>
        /// The caller's chosen cameras, passed down to every child; used to hide them from the tree
        /// and to keep them from being added to the selection again.
        /// </summary>
        private List<CameraData> alreadyAddedCamerasList;

        private string searchString = string.Empty;

        /// <summary>
        /// Constructor for top-level nodes, which have no parent.
        /// </summary>
        internal EntityItem(IEngine sdkEngine, CameraTreeSelector tree, Entity entity, List<CameraData> alreadyAddedCameras, bool searchMode, List<SearchItem> searchFoundItemsList, string searchString)
            : this(sdkEngine, tree, entity, null, alreadyAddedCameras, searchMode, searchFoundItemsList, searchString)
        {
        }

        /// <summary>
        /// Entities that matched a search, each with whether its node should open; read only when
        /// searchMode is true.
        /// </summary>
        private List<SearchItem> searchFoundItemsList;

        private bool searchMode;

        internal EntityItem(IEngine sdkEngine, CameraTreeSelector tree, Entity entity, EntityItem parent, List<CameraData> alreadyAddedCameras, bool searchMode, List<SearchItem> searchFoundItemsList, string searchString)
        {
            if (sdkEngine == null)
            {
                throw new ArgumentNullException("sdkEngine");
            }
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            this.alreadyAddedCamerasList = alreadyAddedCameras;
            AppLog.Log.Debug(string.Format("EntityItem {0} {1}", entity.EntityType, entity.Name));
            // Non-camera nodes get the placeholder and a hidden checkbox; camera nodes get no
            // Children or ChildrenView at all, so those stay null for them.
            if (!(entity.EntityType == EntityType.Camera))
            {
                children.Add(Empty);
                Children = new ReadOnlyObservableCollection<EntityItem>(children);
                ChildrenView = new ListCollectionView(children);
                IsCheckboxVisible = Visibility.Collapsed;
            }
            else
            {
                IsCheckboxVisible = Visibility.Visible;
            }
            // All fields are set before IsChecked is copied from the parent, because its change
            // callback reads entity, Tree and the already-added list.
            this.searchMode = searchMode;
            this.searchFoundItemsList = searchFoundItemsList;
            this.sdkEngine = sdkEngine;
            this.entity = entity;
            this.searchString = searchString;
            Tree = tree;
            Parent = parent;
            Guid = this.entity.Guid;
            if (parent != null)
            {
                // A child of a checked node starts checked, which runs the check callback and
                // sends this node's entity to the selection as soon as it is created.
                IsChecked = parent.IsChecked;
            }
            Update(searchString);
            // Only normal browsing registers the node with the tree through AddItem; nodes built
            // for a search result are not registered.
            if (!searchMode)
            {
                tree.AddItem(this);
            }
            else
            {
                // If the search list marks this entity to open, setting IsExpanded runs Expand,
                // whose search-mode children may open in turn, so the matched path is built during
                // construction.
                SearchItem searchItem = searchFoundItemsList.FirstOrDefault(x => x.Entity == entity);
                if (searchItem != null)
                {
                    IsExpanded = searchItem.IsExpand;
                }
            }
        }

        public ReadOnlyObservableCollection<EntityItem> Children { get; private set; }
        public ICollectionView ChildrenView { get; private set; }

        public Guid Guid { get; private set; }

        public ImageSource Icon
        {
            get
            {
                return (ImageSource)GetValue(IconPropertyKey.DependencyProperty);
            }
            private set
            {
                SetValue(IconPropertyKey, value);
            }
        }

        public bool IsExpanded
        {
            get
            {
                return (bool)GetValue(IsExpandedProperty);
            }
            set
            {
                SetValue(IsExpandedProperty, value);
            }
        }

        public bool IsChecked
        {
            get
            {
                return (bool)GetValue(IsCheckedProperty);
            }
            set
            {
                SetValue(IsCheckedProperty, value);
                
            }
        }

        public Visibility IsCheckboxVisible
        {
            get
            {
                return (Visibility)GetValue(IsCheckboxVisibleProperty);
            }
            set
            {
                SetValue(IsCheckboxVisibleProperty, value);
            }
        }

        public string NameLeft
        {
            get
            {
                return (string)GetValue(NameLeftPropertyKey.DependencyProperty);
            }
            private set
            {
                SetValue(NameLeftPropertyKey, value);
            }
        }

        public string NameSelected
        {
            get
            {
                return (string)GetValue(NameSelectedPropertyKey.DependencyProperty);
            }
            private set
            {
                SetValue(NameSelectedPropertyKey, value);
            }
        }

        public string NameRight
        {
            get
            {
                return (string)GetValue(NameRightPropertyKey.DependencyProperty);
            }
            private set
            {
                SetValue(NameRightPropertyKey, value);
            }
        }

        public Brush TextBackgroundColor
        {
            get
            {
                return (Brush)GetValue(TextBackgroundColorProperty);
            }
            set
            {
                SetValue(TextBackgroundColorProperty, value);
            }
        }

        public EntityItem Parent { get; private set; }
        public CameraTreeSelector Tree { get; private set; }

        /// <summary>
        /// Used only to build the Empty placeholder, which has no entity, Tree or children.
        /// </summary>
        private EntityItem()
        {
        }

        /// <summary>
        /// Returns true only when the entity is a Camera whose unit resolves to a VideoUnit, whose
        /// firmware is at least 9.5 or absent or unparseable, whose manufacturer string matches
        /// exactly, and which has a metadata stream of mediaTypeMetadata.
        /// </summary>
        public static bool IsTelvonexMetadataCamera(IEngine sdkEngine, Entity cameraEnt)
        {
            var camera = cameraEnt as Camera;
            if (camera == null)
                return false;

            if (cameraEnt.EntityType != EntityType.Camera)
                return false;

            var unit = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
            if (unit == null)
                return false;

            Version version;
            // Example: "9.4.2" parses to 9.4.2, which is below 9.5, so the camera is rejected;
            // "9.5" and "10.1" pass; a string that fails TryParse skips the version check
            // entirely.
            if (unit.FirmwareVersion != null && Version.TryParse(unit.FirmwareVersion, out version))
            {
                if (version < new Version(9, 5))
                    return false;
            }

            if (unit.Manufacturer == null)
                return false;

            // Ordinal, case-sensitive comparison; any other manufacturer falls through to false.
            if (unit.Manufacturer == "Telvonex")
            {
                if (camera.MetadataStreams == null)
                    return false;
                // One stream of the required media type is enough.
                if (camera.MetadataStreams.FirstOrDefault(x => x.MediaType == mediaTypeMetadata) != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Static WPF callback that forwards to the instance; the exception is logged and rethrown,
        /// so it still reaches the caller.
        /// </summary>
        private static void OnPropertyIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var treeViewItem = d as EntityItem;
                if (treeViewItem != null)
                    treeViewItem.OnIsExpandedChanged();
            }
            catch (Exception err)
            {
                AppLog.Log.Debug(string.Format("Exception in OnIsExpandedChanged: {0} {1}", err, err.StackTrace));
                throw;
            }

        }

        private static void OnPropertyIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var treeViewItem = d as EntityItem;
                if (treeViewItem != null)
                    treeViewItem.OnIsCheckedChanged();
            }
            catch (Exception err)
            {
                AppLog.Log.Debug(string.Format("Exception in OnIsCheckedChanged: {0} {1}", err, err.StackTrace));
                throw;
            }
        }

        /// <summary>
        /// Unregisters every current child (including the placeholder, if present) from the tree,
        /// then restores the placeholder so the node stays expandable and a later expand reloads
        /// from the SDK.
        /// </summary>
        private void Collapse()
        {
           foreach (EntityItem i in children)
            {
                Tree.RemoveItem(i);
            }
           children.Clear();
           children.Add(Empty);
        }

        /// <summary>
        /// Rebuilds the children from the SDK on every expansion rather than reusing earlier nodes.
        /// </summary>
        private void Expand()
        {
            // Drops the placeholder or any previous children; these are not passed to
            // Tree.RemoveItem here.
            children.Clear();
            List<EntityItem> tempChildren = new List<EntityItem>();

            foreach (var childId in entity.HierarchicalChildren)
            {
                AppLog.Log.Debug(string.Format("id {0}", childId));

                var Child = sdkEngine.GetEntity(childId);
                // For this one fixed child id, the block only logs each step of the camera check;
                // it doesn't change which children get added, and a step whose entity is missing
                // is logged without being read further.
                if (childId.Equals(new Guid("00000001-0000-babe-0000-b8a44fcd2529")))
                {
                    if (Child != null)
                    {
                        AppLog.Log.Debug(string.Format("id {0} is NOT NULL", childId));
                        AppLog.Log.Debug(string.Format("Included in Entity filter {0}", Tree.EntityFilter.Contains(Child.EntityType)));
                        AppLog.Log.Debug(string.Format("id {0} EntityType {1}", childId, Child.EntityType));
                        if (IsTelvonexMetadataCamera(sdkEngine, Child))
                        {
                            AppLog.Log.Debug(string.Format("id {0} is TELVONEX device", childId));
                            if (alreadyAddedCamerasList.Where(i => i.Id == Child.Guid).Count() > 0)  //Check if camera is previously selected
                            {
                                foreach (CameraData temp in alreadyAddedCamerasList)
                                {
                                    AppLog.Log.Debug(string.Format("id {0} alreadyAddedCamerasList {1} {2}", childId, temp.DisplayData, temp.Id));
                                }
                            }
                            else
                            {
                                AppLog.Log.Debug(string.Format("id {0} is NOT alreadyAddedCamerasList", childId));
                            }
                        }
                        else
                        {
                            var camera = Child as Camera;
                            if (camera == null)
                            {
                                AppLog.Log.Debug("camera == null");
                            }
                            if (Child.EntityType != EntityType.Camera)
                            {
                                AppLog.Log.Debug("cameraEnt.EntityType != EntityType.Camera");
                            }

                            var unit = camera == null ? null : sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                            if (unit == null)
                            {
                                AppLog.Log.Debug("unit == null");
                            }

                            if (unit?.FirmwareVersion != null)
                            {
                                AppLog.Log.Debug("unit.FirmwareVersion != null");

                                AppLog.Log.Debug("unit.FirmwareVersion " + unit.FirmwareVersion);
                                Version version;

                                if (Version.TryParse(unit.FirmwareVersion, out version))
                                {
                                    if (version < new Version(9, 5))
                                    {
                                        AppLog.Log.Debug("version < new Version(9, 5)");
                                        
                                    }
                                }
                            }

                            if (unit?.Manufacturer == null)
                            {
                                AppLog.Log.Debug("unit.Manufacturer == null");
                            }

                            if (unit?.Manufacturer == "Telvonex")
                            {
                                AppLog.Log.Debug("unit.Manufacturer == Telvonex");

                                if (camera.MetadataStreams == null)
                                {
                                    AppLog.Log.Debug("camera.MetadataStreams == null");
                                }
                                if (camera.MetadataStreams?.FirstOrDefault(x => x.MediaType == mediaTypeMetadata) != null)
                                {
                                    AppLog.Log.Debug("metdata != null");
                                }
                            }
                            else
                            {
                                AppLog.Log.Debug("unit.Manufacturer " + unit?.Manufacturer);
                            }                              
                            AppLog.Log.Debug("Dafault to false");
                            
                        }

                    }
                    else
                    {
                        AppLog.Log.Debug(string.Format ("id {0} is NULL", childId));
                    }
                }
                // Keeps a child only if its type is in the tree's EntityFilter and it is a server
                // or root source or a qualifying camera; entities that fail to resolve are
                // skipped.
                if (Child != null && Tree.EntityFilter.Contains(Child.EntityType) &&
                    (Child.EntityType == EntityType.ServerSource ||
                      Child.EntityType == EntityType.RootSource ||
                    IsTelvonexMetadataCamera(sdkEngine, Child)))
                {
                    AppLog.Log.Debug("id " + Child.Name);
                    // A camera already in the caller's list is left out of the tree entirely.
                    if (alreadyAddedCamerasList.Where(i => i.Id == Child.Guid).Count() > 0)  //Check if camera is previously selected
                    {

                    }
                    else
                    {
                        if (searchMode)
                        {
                            // In search mode only entities found by the search are shown, so
                            // unrelated siblings stay hidden.
                            if (searchFoundItemsList.Any(x => x.Entity == Child))
                            {
                                AppLog.Log.Debug("Add item searchMode " + Child.Name);
                                tempChildren.Add(new EntityItem(sdkEngine, Tree, Child, this, alreadyAddedCamerasList, searchMode, searchFoundItemsList, searchString));
                            }
                        }
                        else
                        {
                            AppLog.Log.Debug("Add item " + Child.Name);
                            tempChildren.Add(new EntityItem(sdkEngine, Tree, Child, this, alreadyAddedCamerasList, searchMode, searchFoundItemsList, searchString));
                        }
                    }
                }
            }

            // Orders by EntityType value first and then by the full display name, so nodes of one
            // type are grouped and sorted by name within the group.
            tempChildren = tempChildren.OrderBy(x => x.entity.EntityType).ThenBy(x => string.Concat(x.NameLeft, x.NameSelected, x.NameRight)).ToList();

            // Children are added only after sorting, so the bound collection receives them in
            // their final order.
            foreach (EntityItem ent in tempChildren)
            {
                AppLog.Log.Debug("children.Add  " + string.Concat(ent.NameLeft, ent.NameSelected, ent.NameRight));
                children.Add(ent);
            }
        }

        /// <summary>
        /// Splits the name around the first case-insensitive match; e.g. name "Lobby Cam" with
        /// search "cam" gives IndexOf 6, so NameLeft "Lobby ", NameSelected "Cam", NameRight "".
        /// </summary>
        private void Update(string searchString)
        {

            // IndexOf returns 0 for an empty search string, so the explicit empty check keeps that
            // case from counting as a match; it falls to the else branch and shows the whole name.
            if (entity.Name.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) >= 0 && searchString != string.Empty)
            {
                int startPosSelectedString = entity.Name.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase);
                string left = entity.Name.Substring(0, startPosSelectedString);

                int endPosSelectedString = entity.Name.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) + searchString.Length;
                string right = entity.Name.Substring(endPosSelectedString);

                string selected = entity.Name.Substring(startPosSelectedString, endPosSelectedString - startPosSelectedString);
                NameLeft = left;
                NameSelected = selected;
                NameRight = right;
            }
            else
            {
                NameLeft = entity.Name;
                NameSelected = string.Empty;
                NameRight = string.Empty;
            }
            // The icon is set on every update, whether or not the name matched.
            Icon = entity.GetIcon(true);
        }

        /// <summary>
        /// Cameras the caller had already chosen are never added again; others go to the tree's
        /// selection.
        /// </summary>
        private void AddCameraToSelectedList(Entity ent)
        {
            if(alreadyAddedCamerasList.Where(i => i.Id == ent.Guid).Count() <= 0)  //Check if camera is previously selected
            {
                Tree.AddSelectedCamera(ent);
            }
        }

        private void RemoveCameraFromSelectedList(Entity ent)
        {
            Tree.RemoveSelectedCamera(ent);
        }

        /// <summary>
        /// Checking adds the entity to the tree's selection and unchecking removes it; the remove
        /// is not limited by the already-added list.
        /// </summary>
        private void OnIsCheckedChanged()
        {
            if (IsChecked)
            {
                AddCameraToSelectedList(entity);
            } else
            {
                RemoveCameraFromSelectedList(entity);
            }
        }

        private void OnIsExpandedChanged()
        {
            if (IsExpanded)
            {
                Expand();
            }
            else
            {
                Collapse();
            }
        }
    }

    /// <summary>
    /// Pairs an entity found by a search with whether its tree node should open when built in
    /// search mode.
    /// </summary>
    public class SearchItem
    {
        public SearchItem(Entity entity, bool isExpand)
        {
            Entity = entity;
            IsExpand = isExpand;
        }

        public Entity Entity { get; set; }

        public bool IsExpand { get; set; }
    }
}
