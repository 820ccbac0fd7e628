/*
 * Button styles; Primary is value 0, so it is the default when unset.
 */
namespace Telvonex.OptimizerCommon.UI.Wpf.Controls
{
    public enum ButtonVariant
    {
        Primary,
        Secondary,
        Link,
    }
}
