using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PlatesConfigurationViewModel;
using System.Diagnostics.Contracts;

namespace PlatesConfigurationView
{///<summary>
    ///User can select plate type from PlateTypeSelector window
    ///</summary>
    public partial class PlateTypeSelector : Window
    {
        /// <summary>
        /// The view model is created here and kept so the OK handler can read the current
        /// selections.
        /// </summary>
        private PlateTypeSelectorViewModel m_plateTypeSelectorViewModel;
        public PlateTypeSelector()
        {
            this.InitializeComponent();

            m_plateTypeSelectorViewModel = new PlateTypeSelectorViewModel();
            DataContext = m_plateTypeSelectorViewModel;
        }

        /// <summary>
        /// Called when [click] [event handler for click event].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            // OK does nothing unless both a plate type and a manifold type are chosen; the window
            // then stays open.
            if (!string.IsNullOrEmpty(m_plateTypeSelectorViewModel.SelectedPlateType) &&
                !string.IsNullOrEmpty(m_plateTypeSelectorViewModel.SelectedManifoldType))
            {
                // Callers read Tag to tell OK from Cancel, since Cancel closes without setting it.
                Tag = "Ok";
                Close();
            }
        }
    }
}
