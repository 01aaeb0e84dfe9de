/*
 * Shows a SealUnsealPlateViewModel as the window's DataContext. The Yes button closes the window
 * with Tag set to "OK", so the caller can tell that choice apart from other ways of closing.
 */
using System.Windows;
using System.Windows.Controls;
using PlatesConfigurationViewModel;
using System.Diagnostics.Contracts;

namespace PlatesConfigurationView
{
    /// <summary>
    /// Interaction logic for SealUnsealPlateView.xaml
    /// </summary>
    public partial class SealUnsealPlateView : Window
    {
        private SealUnsealPlateViewModel m_SealUnsealPlateViewModel;

        public SealUnsealPlateView()
        {
            this.InitializeComponent();
            m_SealUnsealPlateViewModel = new SealUnsealPlateViewModel();
            DataContext = m_SealUnsealPlateViewModel;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // The caller checks this Tag after Close to find out whether Yes was chosen.
            this.Tag = "OK";
            Close();
        }
    }
}
