using System.ComponentModel;
using System.Windows;
using CommonUIControl;
using NavigatorInterface;
using ONIXUIViewModel;

namespace ONIXG2
{
    /// <summary>
    /// The client's main window: menus bound to MainWindowViewModel, the screen the navigator
    /// shows, the message tray and the status bar.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel m_viewModel;

        public MainWindow()
        {
            InitializeComponent();
            ClientApplication.ClientApplication client = ClientApplication.ClientApplication.Instance();
            client.MainWindowRef = this;
            client.NavigationService().OnScreenNavigating += OnScreenNavigating;
            client.OnSetMainWindowOpacity += setDefaultOpacity => Opacity = setDefaultOpacity ? 1.0 : 0.5;
            m_viewModel = new MainWindowViewModel();
            DataContext = m_viewModel;
        }

        private void OnScreenNavigating(IWindowControl control, string screenName)
        {
            ScreenHost.Content = control;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            m_viewModel.Initialize();
        }

        /// <summary>
        /// View menu: the start screen, or one tab of the protocol view named by the item's Tag.
        /// </summary>
        private void ViewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string tab = (string)((FrameworkElement)sender).Tag;
            if (tab == "START_SCREEN")
                ClientApplication.ClientApplication.Instance().Navigate(tab);
            else
                ClientApplication.ClientApplication.Instance().Navigate("PROTOCOL_VIEW_CONTROL", new object[] { tab });
        }

        /// <summary>
        /// Refuses to close while a sequence runs, and offers to save a changed experiment first.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (m_viewModel.IsSequenceRunning)
            {
                ValvatroMessageBox.Show("A protocol or sequence is currently running. You need to abort it or wait for its completion before you can close VALVATRO2.", "VALVATRO2", Buttons.OK, Icons.Stop);
                e.Cancel = true;
                return;
            }
            if (m_viewModel.IsExperimentDirty)
            {
                ValvatroDialogResult result = ValvatroMessageBox.Show("This experiment contains changes that have not been saved. Would you like to save them?", "VALVATRO2", Buttons.YesNoCancel, Icons.Warning);
                if (result == ValvatroDialogResult.Yes)
                    m_viewModel.ExecuteSaveExperimentCommand(this);
                // A cancelled or failed save leaves the experiment changed.
                if (result == ValvatroDialogResult.Cancel || (result == ValvatroDialogResult.Yes && m_viewModel.IsExperimentDirty))
                {
                    e.Cancel = true;
                    return;
                }
            }
            m_viewModel.CloseApplication();
            ClientApplication.ClientApplication.Instance().CloseApplication();
        }
    }
}
