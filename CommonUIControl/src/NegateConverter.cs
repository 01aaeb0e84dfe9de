/*
 * Inverts a bound bool, the same way in both binding directions, so two-way bindings round-trip.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace CommonUIControl
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class NegateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value makes the cast throw.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
