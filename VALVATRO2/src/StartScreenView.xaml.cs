using System.Windows.Controls;
using NavigatorInterface;
using ONIXUIViewModel;

namespace ONIXG2
{
    /// <summary>
    /// The start screen (navigator key START_SCREEN): start a new experiment or open a saved one.
    /// </summary>
    public partial class StartScreenView : UserControl, IWindowControl
    {
        public StartScreenView()
        {
            InitializeComponent();
            DataContext = new StartScreenViewModel();
        }

        public void Initialize(object[] param)
        {
        }

        public void Execute(string command, string message)
        {
        }

        public void Refresh()
        {
        }
    }
}
