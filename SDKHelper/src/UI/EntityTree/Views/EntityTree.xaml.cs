/*
 * Code-behind for a user control holding a TreeView whose view model comes from DataContext.
 * Initialize and Dispose forward to that view model, and a right-click first selects the item
 * under the mouse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Views
{
  public sealed partial class EntityTree : IDisposable
  {
    private bool disposed;

    public EntityTree()
    {
      InitializeComponent();
      treeView.PreviewMouseRightButtonDown += OnRightClick;
    }

    public EntityTreeVM ViewModel => DataContext as EntityTreeVM;

    public void Initialize(IEngine engine)
    {
      ViewModel?.Initialize(engine);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (disposed)
        return;  // dispose has been done already

      // Free any other managed objects here.
      if (disposing)
      {
        treeView.PreviewMouseRightButtonDown -= OnRightClick;
        ViewModel?.Dispose();
      }

      disposed = true;
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
      var source = e.OriginalSource as DependencyObject;
      while (source != null)
      {
        if (source is TreeViewItem item)
        {
          // Selecting on the preview event makes the clicked item the selected one before the
          // button-down reaches the tree. The event is not marked handled, so it continues
          // normally.
          if (item.DataContext is EntityItemVM vm && !vm.IsSelected)
          {
            vm.IsSelected = true;
          }

          break;
        }

        // VisualTreeHelper.GetParent accepts only a Visual or Visual3D, so other elements, such as
        // text content inside the item, are walked through the logical tree instead.
        source = source is Visual || source is Visual3D
                   ? VisualTreeHelper.GetParent(source)
                   : LogicalTreeHelper.GetParent(source);
      }
    }
  }
}
