/*
 * A window whose code-behind only loads the content defined in its XAML.
 */
using ProtocolControlsViewModel;
using System.Windows;
using System.Windows.Controls;

namespace ProtocolUIControls
{
    /// <summary>
    /// Interaction logic for PlateManifoldCheckView.xaml
    /// </summary>
    public partial class PlateManifoldCheckView : Window
    {
        public PlateManifoldCheckView()
        {
            InitializeComponent();
        }
    }
}
