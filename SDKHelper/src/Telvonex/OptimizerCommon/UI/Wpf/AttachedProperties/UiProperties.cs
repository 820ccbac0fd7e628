/*
 * Registers an internal IsPrimary attached property, with static accessors that read and write it
 * as a bool on any DependencyObject.
 */
using System.Windows;

namespace Telvonex.OptimizerCommon.UI.Wpf.AttachedProperties;

internal static class UiProperties
{
    public static readonly DependencyProperty IsPrimaryProperty =
        DependencyProperty.RegisterAttached("IsPrimary", typeof(bool), typeof(UiProperties), new PropertyMetadata(null));

    public static bool GetIsPrimary(DependencyObject obj) => (bool)obj.GetValue(IsPrimaryProperty);

    public static void SetIsPrimary(DependencyObject obj, bool value) => obj.SetValue(IsPrimaryProperty, value);
}
