/*
 * Hosts the main window and binds it to a MainWindowViewModel created in the constructor. The view
 * model is initialized only after the window loads, its error events become message boxes, and
 * closing the window closes the view model and then the server log control.
 */
using System;
using System.Windows;
using System.ComponentModel;
using VALVATRO.SimulatorViewModel;

namespace VALVATRO.Simulator
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private MainWindowViewModel m_mainWindowVM;

		public MainWindow()
		{
			try
			{
				this.InitializeComponent();

				m_mainWindowVM = new MainWindowViewModel();
				this.DataContext = m_mainWindowVM;

				this.Closing += MainWindow_Closing;
				this.Loaded += MainWindow_Loaded;
				m_mainWindowVM.OnShowError += m_mainWindowVM_OnShowError;
				m_mainWindowVM.MainWindowRef = this;
			}
			catch (Exception)
			{ }
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
            m_mainWindowVM.Initialize();
		}

        private void m_mainWindowVM_OnShowError(Exception ex, string errorMessage)
        {
            // Invoke shows the message box on the window's UI thread, whichever thread raises the
            // error event.
            this.Dispatcher.Invoke(new Action(() => 
            { 
                MessageBox.Show(ex.Message, "Simulator Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			m_mainWindowVM.Close();
			this.serverLogControl.CloseWindow();
		}
	}
}
