/*
 * WPF binding converter that shows an element when the bound Boolean is false and hides it when
 * the Boolean is true, with a lenient conversion back.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DeviceAssistant.UI.Converters
{
    /// <summary>
    /// Value converter that inverts a Boolean value and converts it to Visibility.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Converts a Boolean value to a Visibility value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// Visibility.Hidden if the input is true; otherwise, Visibility.Visible.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Input that is not a Boolean, including null, is treated like false and yields
            // Visible.
            if (value is bool boolValue)
            {
                // Uses Hidden rather than Collapsed, so the hidden element still takes up its
                // layout space.
                return boolValue ? Visibility.Hidden : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        /// <summary>
        /// Converts back from a Visibility value to a Boolean value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// true if the input is not Visibility.Visible; otherwise, false.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Both Hidden and Collapsed map back to true. For example, Collapsed becomes true
                // here and comes back as Hidden through Convert.
                return visibility != Visibility.Visible;
            }
            // Any value that is not a Visibility maps to false.
            return false;
        }
    }
}
