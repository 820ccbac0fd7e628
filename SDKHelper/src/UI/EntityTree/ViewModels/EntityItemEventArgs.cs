/*
 * Event data that hands one tree item to event handlers.
 */
using System;

namespace SDKHelper.UI.EntityTree.ViewModels
{
    /// <summary>
    /// EventArgs wrapper that carries an <see cref="EntityItemVM"/>.
    /// </summary>
    public class EntityItemEventArgs : EventArgs
    {
        public EntityItemEventArgs(EntityItemVM item)
        {
            Item = item;
        }

        /// <summary>
        /// Set only by the constructor, which stores any argument unchecked, null included.
        /// </summary>
        public EntityItemVM Item { get; }
    }
}
