/*
 * A small window of three buttons for first name, last name and expiration date, which records a
 * tracking event when created. Any button click is forwarded through ButtonClicked with the
 * clicked button as sender, and losing activation raises FormDeactivated.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace VisitorEntry.Options
{
    /// <summary>
    /// Interaction logic for AddMenu.xaml
    /// </summary>
    public partial class AddMenu : Window
    {
        public AddMenu()
        {
            InitializeComponent();
            Tracker.Instance.TrackEvent("Add button in settings used");
        }

        public event EventHandler ButtonClicked;
        public event EventHandler FormDeactivated;
        internal void Button_OnClick(object sender, RoutedEventArgs e)
            => ButtonClicked?.Invoke(sender, e);

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            FormDeactivated?.Invoke(this, e);
        }
    }
}
