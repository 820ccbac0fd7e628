/*
 * Code-behind for a placeholder control whose markup declares no content, so it draws nothing of
 * its own.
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
