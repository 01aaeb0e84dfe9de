/*
 * Maps a bound bool to Visibility: true shows the element and false collapses it, freeing its
 * layout space; ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace CommonUIControl
{
    //Converter  to convert bool value to Visibility
    public class clsBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes the cast throw.
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    } 
}
