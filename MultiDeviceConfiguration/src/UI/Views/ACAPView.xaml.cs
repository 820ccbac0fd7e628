/*
 * Code-behind for the device grid; its DataContext comes from the main view's ACAPViewModel
 * binding.
 */
using System.Windows;
using System.Windows.Controls;
using MultiDeviceConfiguration.UI.ViewModels;

namespace MultiDeviceConfiguration.UI.Views
{
    public partial class ACAPView : UserControl
    {
        public ACAPView()
        {
            InitializeComponent();
        }
    }
}
