/*
 * Preferences window that creates its view model as DataContext, initializes it with the window on
 * Loaded, and returns either the Modbus COM port or the simulator as the selected port.
 */
using System.Windows;
using System.Windows.Controls;

namespace VALVATRO.SimulatorUIControls
{
    /// <summary>
    /// Interaction logic for PreferencesDialogBox.xaml
    /// </summary>
    public partial class PreferencesDialogBox : Window
    {
        PreferencesViewModel m_preferenceVM;
        public PreferencesDialogBox()
        {
            InitializeComponent();

            m_preferenceVM = new PreferencesViewModel();
            this.DataContext = m_preferenceVM;

            this.Loaded += PreferencesDialogBox_Loaded;
        }

        void PreferencesDialogBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred to Loaded, so the view model receives a fully built window.
            m_preferenceVM.Initialize(this);
        }

        public ComPort SelectedPort
        {
            get { return (m_preferenceVM.IsModbusConnectionSelected) ? m_preferenceVM.SelectedComPort : m_preferenceVM.SelectedSim; }
        }
    }
}
