/*
 * Comparison operators for numeric checks; Equals is value 0, so an unset operator reads as
 * Equals.
 */
namespace Telvonex.OptimizerCommon.UI.Wpf.Converters
{
    /// <summary>
    /// Values for operators in the <see cref="NumericConverter"/>
    /// </summary>
    public enum NumericConverterOperators
    {
        Equals,
        GreaterThanOrEquals,
        GreaterThan,
        LessThanOrEquals,
        LessThan
    }
}
