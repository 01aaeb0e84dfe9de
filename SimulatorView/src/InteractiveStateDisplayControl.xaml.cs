/*
 * Hosts an InteractiveStateViewModel as the control's data context: it is created and bound in the
 * constructor, but its Initialize call is deferred until the control's Loaded event.
 */
using System.Windows.Controls;
using VALVATRO.Simulator.SimulatorViewModel;

namespace VALVATRO.Simulator.SimulatorView
{
    public partial class InteractiveStateDisplayControl : UserControl
    {
        InteractiveStateViewModel m_interactiveStateVM;

        public InteractiveStateDisplayControl()
        {
            InitializeComponent();
            m_interactiveStateVM = new InteractiveStateViewModel();
            DataContext = m_interactiveStateVM;
            // Subscribed after DataContext is set, so bindings already target the view model when
            // Initialize runs.
            Loaded += InteractiveStateDisplayControl_Loaded;
        }

        void InteractiveStateDisplayControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            m_interactiveStateVM.Initialize();
        }
    }
}
