/*
 * Adds an attached string property that lets XAML bind a WebBrowser's address. When the value
 * changes, the callback turns the string into a Uri and assigns it to the browser's Source.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace InstrumentConfigurationView
{
    public class WebBrowserUtility
    {
        public static readonly DependencyProperty BindableSourceProperty =
           DependencyProperty.RegisterAttached("BindableSource",
               typeof(string), typeof(WebBrowserUtility),
               new UIPropertyMetadata(null, BindableSourcePropertyChanged));

        public static string GetBindableSource(DependencyObject obj)
        {
            return (string)obj.GetValue(BindableSourceProperty);
        }

        public static void SetBindableSource(DependencyObject obj, string value)
        {
            obj.SetValue(BindableSourceProperty, value);
        }

        public static void BindableSourcePropertyChanged(
            DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // On any object that is not a WebBrowser, the value is stored but has no effect.
            WebBrowser browser = o as WebBrowser;
            if (browser != null)
            {
                string uri = e.NewValue as string;
                // A null or empty string sets Source to null. Any other string must be an absolute
                // URI, because the Uri constructor throws on relative or malformed text.
                browser.Source = !String.IsNullOrEmpty(uri) ? new Uri(uri) : null;
            }
        }
    }
}
