/*
 * Builds the status bar user control and gives each instance its own view model as data context
 * for its markup bindings.
 */
using System.Windows;
using System.Windows.Controls;


namespace StatusBarUIControl
{
    /// <summary>
    /// Interaction logic for StatusBarControl.xaml
    /// </summary>
    public partial class StatusBarControl : UserControl
    {
        private StatusBarControlViewModel m_viewModel;

        public StatusBarControl()
        {
            InitializeComponent();
            m_viewModel = new StatusBarControlViewModel();
            // Set after InitializeComponent, so bindings in the loaded markup resolve against this
            // view model.
            DataContext = m_viewModel;
        }
    }
}
