/*
 * Hosts the instrument settings dialog, whose five e-mail fields (server, port, user name,
 * password, receiver) are bound to a settings view model. Each field pushes its value to the view
 * model on every edit instead of waiting for the binding's own trigger. The view model also gets a
 * callback that pushes all five fields at once, and it is initialized with this window once the
 * window has loaded.
 */
namespace InstrumentConfigurationView
{
    using InstrumentConfigurationView.Properties;
    using InstrumentConfigurationViewModel;
    using System.Windows;
    using System.Windows.Controls;

    public partial class InstrumentSettingDialogBox : Window
    {
        private InstrumentSettingViewModel m_instrumentSettingVM;

        public InstrumentSettingDialogBox()
        {
            this.InitializeComponent();
            this.m_instrumentSettingVM = new InstrumentSettingViewModel();
            this.DataContext = this.m_instrumentSettingVM;
            // This callback is assigned before Loaded is hooked, so it already exists when the
            // view model's Initialize runs. The view model calls it to flush every e-mail field,
            // which also runs any validation defined on those bindings.
            this.m_instrumentSettingVM.ValidateEmailData = this.ValidateEmailData;
            this.Loaded += this.PreferencesDialogBox_Loaded;
            this.EmailServerTextBox.TextChanged += this.EmailServerTextBox_TextChanged;

            this.EmailPortTextBox.TextChanged += this.EmailPortTextBox_TextChanged;

            this.UserNameTextBox.TextChanged += this.UserNameTextBox_TextChanged;

            this.PasswordTextBox.PasswordChanged += this.PasswordTextBox_PasswordChanged;

            this.ReceiverMailTextBox.TextChanged += this.ReceiverMailTextBox_TextChanged;
        }

        private void ReceiverMailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Calling UpdateSource on each keystroke keeps the view model current while the box
            // still has focus.
            ReceiverMailTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox has no bindable Password property, so the value goes through the
            // BoundPassword attached property of PasswordBoxAssistant.
            PasswordTextBox.GetBindingExpression(PasswordBoxAssistant.BoundPassword).UpdateSource();
        }

        private void UserNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UserNameTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void EmailPortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailPortTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void EmailServerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailServerTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }


        private void PreferencesDialogBox_Loaded(object sender, RoutedEventArgs e)
        {
            this.m_instrumentSettingVM.Initialize(this);
        }

        private void ValidateEmailData()
        {
            EmailServerTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            EmailPortTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            UserNameTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            PasswordTextBox.GetBindingExpression(PasswordBoxAssistant.BoundPassword).UpdateSource();
            ReceiverMailTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
    }
}
