/*
 * Hosts the instrument settings window and ties its email, port and registration controls to an
 * InstrumentSettingViewModel that it creates and sets as the DataContext. Each email field pushes
 * its value into the view model on every edit, and the view model gets a callback that pushes all
 * five fields at once. Data is loaded through the view model only when the window's Loaded event
 * fires. The port drop-down refreshes its list each time it opens, and purging registered ports
 * requires the user to confirm a listing of them.
 */
using CommonUIControl;
using InstrumentConfigurationViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace InstrumentConfigurationView
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The single view model for this window, created in the constructor and used as the
        /// DataContext for every binding.
        /// </summary>
        InstrumentSettingViewModel m_instrumentSettingVM;

        public SettingsDialog()
        {
            InitializeComponent();
            m_instrumentSettingVM = new InstrumentSettingViewModel();
            this.DataContext = m_instrumentSettingVM;        
            // Hands the view model a callback that pushes all five fields into their bound
            // properties on demand, so it can check the current values even if a field never
            // raised a change event.
            m_instrumentSettingVM.ValidateEmailData = new InstrumentSettingViewModel.ValidateData(ValidateEmailData);
            this.Loaded += new RoutedEventHandler(PreferencesDialogBox_Loaded);
            // Each handler below calls UpdateSource, so the view model sees the text after every
            // keystroke rather than only when the binding's own trigger fires.
            EmailServerTextBox.TextChanged += new TextChangedEventHandler(EmailServerTextBox_TextChanged);
            EmailPortTextBox.TextChanged += new TextChangedEventHandler(EmailPortTextBox_TextChanged);
            UserNameTextBox.TextChanged += new TextChangedEventHandler(UserNameTextBox_TextChanged);
            PasswordTextBox.PasswordChanged += new RoutedEventHandler(PasswordTextBox_PasswordChanged);
            ReceiverMailTextBox.TextChanged += new TextChangedEventHandler(ReceiverMailTextBox_TextChanged);
        } 

        private void ReceiverMailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        { 
            ReceiverMailTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        { 
            // The password's binding is on the attached PasswordBoxAssistant.BoundPassword
            // property, not on a TextBox Text property, so that property is the one refreshed
            // here.
            PasswordTextBox.GetBindingExpression(InstrumentConfigurationViewModel.PasswordBoxAssistant.BoundPassword).UpdateSource();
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

        // Initialize Data from InstrumentSettingViewModel
        private void PreferencesDialogBox_Loaded(object sender, RoutedEventArgs e)
        { 
            // Runs on Loaded, after the constructor has built the controls and set the
            // DataContext, so the view model receives a fully built window.
            m_instrumentSettingVM.Initialize(this);            
        }
 
        private void ValidateEmailData()
        {        
            EmailServerTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            EmailPortTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            UserNameTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            PasswordTextBox.GetBindingExpression(InstrumentConfigurationViewModel.PasswordBoxAssistant.BoundPassword).UpdateSource();
            ReceiverMailTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private void communicationPortCB_DropDownOpened(object sender, EventArgs e)
        {
            // Asks the view model to rebuild the port list each time the drop-down opens.
            m_instrumentSettingVM.UpdatePortList();
        }

        /// <summary>
        /// An empty list only shows an information box and returns without purging. For ports
        /// "COM3" and "COM4", the question lists each port on its own line, indented by six spaces.
        /// The purge runs only when the user answers Yes.
        /// </summary>
        private void PurgeRegistrationsButtonClicked(object sender, RoutedEventArgs e)
        {
            List<string> registerPorts = m_instrumentSettingVM.RegisteredPortList();
            if (registerPorts.Count == 0)
            {
                ValvatroMessageBox.Show("There are no ports currently registered with the system for Valvatro web services.", "VALVATRO2", Buttons.OK, Icons.Information);
                return;
            }
            StringBuilder sb = new StringBuilder("The following ports have been registered with the system for Valvatro web services:");
            sb.Append(Environment.NewLine);
            foreach(string port in registerPorts)
            {
                sb.Append("      ");
                sb.Append(port);
                sb.Append(Environment.NewLine);
            }
            sb.Append("Are you sure you want to remove these registrations? This requires administrator privileges.");

            ValvatroDialogResult result = ValvatroMessageBox.Show(sb.ToString(), "VALVATRO2", Buttons.YesNo, Icons.Question);
            if(result == ValvatroDialogResult.Yes)
            {
                m_instrumentSettingVM.PurgeRegistrations();
            }
        }
    }
}
