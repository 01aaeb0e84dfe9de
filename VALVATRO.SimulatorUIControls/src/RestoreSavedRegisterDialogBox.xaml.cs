/*
 * Dialog that creates its restore view model as DataContext, initializes it once the window has
 * loaded, and exposes the register offset held by the view model for the caller to read.
 */
using System.Windows;
using System.Windows.Controls;

namespace VALVATRO.SimulatorUIControls
{
    /// <summary>
    /// Interaction logic for RestoreSavedRegisterDialogBox.xaml
    /// </summary>
    public partial class RestoreSavedRegisterDialogBox : Window
    {
        RestoreSavedRegisterViewModel m_RestoreSavedRegisterVM;
        public RestoreSavedRegisterDialogBox()
        {
            InitializeComponent();

            m_RestoreSavedRegisterVM = new RestoreSavedRegisterViewModel();
            this.DataContext = m_RestoreSavedRegisterVM;

            this.Loaded += RestoreSavedRegisterDialogBox_Loaded;
        }

        void RestoreSavedRegisterDialogBox_Loaded(object sender, RoutedEventArgs e)
        {
            m_RestoreSavedRegisterVM.Initialize();
        }
        
        public int GetRegisterOffset()
        {
            // -1 signals that no view model exists; otherwise the view model's offset is returned
            // as is.
            if (m_RestoreSavedRegisterVM == null)
                return -1;
            return m_RestoreSavedRegisterVM.RegisterOffset;
        }
    }
}
