using System.Windows;
using System.Windows.Controls;

namespace InstrumentConfigurationViewModel
{
    /// <summary>
    /// PasswordBox.Password is not a dependency property, so it cannot be bound. The attached
    /// BoundPassword property carries the bound value instead: a value coming from the binding is
    /// put into the PasswordBox, and every change typed into the PasswordBox is put back into
    /// BoundPassword, from where the binding sends it to its source (at once, or on UpdateSource).
    /// </summary>
    public static class PasswordBoxAssistant
    {
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

        // Set while a typed change is copied into BoundPassword, so that copy is not written back.
        private static readonly DependencyProperty UpdatingPassword =
            DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant),
                new PropertyMetadata(false));

        public static string GetBoundPassword(DependencyObject d)
        {
            return (string)d.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject d, string value)
        {
            d.SetValue(BoundPassword, value);
        }

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = d as PasswordBox;
            if (box == null)
            {
                return;
            }
            // A change typed into the box keeps this handler where it is, ahead of handlers added
            // later that push the binding on PasswordChanged.
            if (!(bool)box.GetValue(UpdatingPassword))
            {
                box.PasswordChanged -= HandlePasswordChanged;
                box.Password = (string)e.NewValue ?? string.Empty;
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox box = (PasswordBox)sender;
            box.SetValue(UpdatingPassword, true);
            SetBoundPassword(box, box.Password);
            box.SetValue(UpdatingPassword, false);
        }
    }
}
