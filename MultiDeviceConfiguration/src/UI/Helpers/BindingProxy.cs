/*
 * Holds any object in the bindable Data dependency property; as a Freezable it can sit in
 * resources and still take part in bindings.
 */
using System.Windows;

namespace MultiDeviceConfiguration.UI.Helpers
{
    public class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// Required by Freezable; returns an empty proxy.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new BindingProxy();
    }
}
