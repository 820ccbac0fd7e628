/*
 * Code-behind for the live-client settings view. A PasswordBox cannot be bound, so each change
 * hands its SecureString to the page, which is the DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace EllaRel.ConfigPageLive
{
    public partial class BwPluginConfigPageView : UserControl
    {
        public BwPluginConfigPageView()
        {
            this.InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is BwPluginConfigPage page)
            {
                page.SignalingServerPassword = ((PasswordBox)sender).SecurePassword;
            }
        }
    }
}
