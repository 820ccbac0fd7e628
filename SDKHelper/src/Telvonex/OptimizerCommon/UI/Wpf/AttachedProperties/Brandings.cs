/*
 * Two branding colours; Blue is value 0, so it is the default.
 */
namespace Telvonex.OptimizerCommon.UI.Wpf.AttachedProperties
{
    public enum  Brandings
    {
        Blue,
        Yellow
    }
}
