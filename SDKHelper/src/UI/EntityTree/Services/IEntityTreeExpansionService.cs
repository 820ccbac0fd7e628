using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for expanding entity tree to show search results.
    /// </summary>
    public interface  IEntityTreeExpansionService
    {
        /// <summary>
        /// Expands the tree to show the specified number of cameras.
        /// </summary>
        void ExpandToShowCameras(EntityItemVM rootItem, int targetCameraCount);
    }
}
