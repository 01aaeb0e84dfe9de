/*
 * Blanks negative int binding values by returning an empty string; all other values, and any value
 * sent back, pass through unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace VALVATRO.SimulatorUIControls.Converter
{
    public class NegativeToEmptyConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed int counts here: -3 becomes an empty string, while 0 stays 0.
            if (value != null && value is int && (int)value < 0)
            {
                return string.Empty;
            }
            else
                return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
    
}
