using System;
using System.Windows;
using ProtocolViewModel;

namespace ProtocolView
{
    /// <summary>
    /// The detached manual control: the plate unit of ManualControlFloatingWindowViewModel, which
    /// writes to the instrument directly, in a window that can stay on top.
    /// </summary>
    public partial class ManualControlFloatingWindowView : Window
    {
        private ManualControlFloatingWindowViewModel m_viewModel;

        public ManualControlFloatingWindowView()
        {
            InitializeComponent();
            m_viewModel = new ManualControlFloatingWindowViewModel();
            m_viewModel.Initialize();
            DataContext = m_viewModel;
            Closed += ManualControlFloatingWindowView_Closed;
        }

        private void ManualControlFloatingWindowView_Closed(object sender, EventArgs e)
        {
            Closed -= ManualControlFloatingWindowView_Closed;
            m_viewModel.OnClosed();
        }

        private void HandlePerfusionOffEvent(object sender, RoutedEventArgs e)
        {
            m_viewModel.CloseAllValves();
            e.Handled = true;
        }

        private void HandleAllWellGroupAccessEvent(object sender, RoutedEventArgs e)
        {
            // The plate unit's toggle holds the mode; the view model reloads its valves for it.
            if (m_viewModel.PlateUnitVM != null)
            {
                m_viewModel.IsUniversalMode = m_viewModel.PlateUnitVM.IsUniversalMode;
            }
            e.Handled = true;
        }
    }
}
