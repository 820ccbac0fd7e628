/*
 * Code-behind for a control that places a search box in an auto-height top row above an entity
 * tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Views
{
    /// <summary>
    /// An <see cref="EntityTree"/> with a search box above it.
    /// </summary>
    public partial class EntityTreePlusSearch : UserControl
    {
        #region Constructor

        public EntityTreePlusSearch()
        {
            // Loads the markup; the SearchBox and entityTree fields stay null until this call
            // runs.
            InitializeComponent();            
        }

        #endregion
    }
}
