using System;
using Genetec.Sdk;
using SDKHelper.UI.EntityTree.Services;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Behaviors
{
    /// <summary>
    /// Context providing tree node services and property synchronization.
    /// </summary>
    internal interface ITreeNodeContext
    {
        #region Services

        /// <summary>
        /// Gets the Engine instance for entity operations.
        /// </summary>
        IEngine Engine { get; }

        /// <summary>
        /// Gets the entity tree view model.
        /// </summary>
        EntityTreeVM ViewModel { get; }

        /// <summary>
        /// Gets the parent entity item.
        /// </summary>
        EntityItemVM Parent { get; }

        /// <summary>
        /// Gets the clipboard service for copy operations.
        /// </summary>
        IClipboardService ClipboardService { get; }

        /// <summary>
        /// Gets the tree operations service for traversal and search.
        /// </summary>
        IEntityTreeOperationsService TreeOperations { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the GUID of the entity.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of the entity.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the icon of the entity.
        /// </summary>
        System.Windows.Media.ImageSource Icon { get; set; }

        /// <summary>
        /// Gets or sets the highlighted name (used for search results).
        /// </summary>
        object HighlightedName { get; set; }

        /// <summary>
        /// Gets or sets the model of the entity.
        /// </summary>
        string Model { get; set; }

        /// <summary>
        /// Gets or sets the MAC address of the entity.
        /// </summary>
        string MacAddress { get; set; }

        /// <summary>
        /// Gets or sets the address of the entity.
        /// </summary>
        string Address { get; set; }

        /// <summary>
        /// Gets or sets the count of child area entities directly under this node (non-recursive).
        /// Only set for area entities.
        /// </summary>
        int? ChildAreaCount { get; set; }

        /// <summary>
        /// Gets or sets the count of child video unit entities directly under this node (non-recursive).
        /// Only set for area entities.
        /// </summary>
        int? ChildVideoUnitCount { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the video unit is offline.
        /// Only set for video unit (camera) entities.
        /// </summary>
        bool IsOffline { get; set; }

        #endregion
    }
}
