/*
 * Shows a settings window bound to a new view model, and sets the window's Tag to "OK" before
 * closing when the OK button handler runs.
 */
using ProtocolControlsViewModel;
using System.Windows;
namespace ProtocolUIControls
{
    /// <summary>
    /// Interaction logic for DataTableSettingsView.xaml
    /// </summary>
    public partial class DataTableSettingsView : Window
    {
        DataTableSettingsViewModel m_DataTableSettingsViewModel = null;
        public DataTableSettingsView()
        {
            InitializeComponent();

            this.m_DataTableSettingsViewModel = new DataTableSettingsViewModel();
            this.DataContext = this.m_DataTableSettingsViewModel;
            this.m_DataTableSettingsViewModel.Initialize(this);
        }

        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            // Callers can read Tag after closing to tell an OK close apart, because closing any
            // other way leaves Tag untouched here.
            this.Tag = "OK";
            this.Close();
        }
    }
}
