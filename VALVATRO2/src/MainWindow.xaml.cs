using System.ComponentModel;
using System.Windows;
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

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            m_viewModel.CloseApplication();
            ClientApplication.ClientApplication.Instance().CloseApplication();
        }
    }
}
