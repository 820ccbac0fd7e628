/*
 * Code-behind for the overlay that shows a spinner over the tree while it loads.
 */
using System.Windows.Controls;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Views
{
    /// <summary>
    /// Visual placeholder displayed while data is loading.
    /// </summary>
    public partial class LoadingOverlay : UserControl
    {
        public LoadingOverlay()
        {
            InitializeComponent();
        }
    }
}
