/*
 * Hosts the manifold cleaning dialog with the same lifecycle as the self-check window. A view
 * model created in the constructor becomes the DataContext, and Initialize runs once the window
 * has loaded. A close attempt is cancelled with a warning while a script is running.
 */
namespace InstrumentConfigurationView
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using InstrumentConfigurationViewModel;
    using CommonUIControl;

    public partial class ManifoldCleaningView : Window
    {
        private ManifoldCleaningViewModel m_ManifoldCleaningViewModel;

        public ManifoldCleaningView()
        {
            this.InitializeComponent();
            this.m_ManifoldCleaningViewModel = new ManifoldCleaningViewModel();
            this.DataContext = this.m_ManifoldCleaningViewModel;
            this.Loaded += this.ManifoldCleaningView_Loaded;
            this.Closing += this.ManifoldCleaningView_Closing;
        }

        private void ManifoldCleaningView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception thrown by Initialize is caught here and dropped, so the window
                // stays open after a failed start.
                this.m_ManifoldCleaningViewModel.Initialize();
            }
            catch (Exception)
            {
            }
        }

        private void ManifoldCleaningView_Closing(object sender, CancelEventArgs e)
        {
            if (this.m_ManifoldCleaningViewModel.IsScriptRunning)
            {
                ValvatroMessageBox.Show("Script execution is not yet finished. Please wait till execution completed.", "Instrument Self Check", Buttons.OK, Icons.Warning);
                e.Cancel = true;
                return;
            }
            this.m_ManifoldCleaningViewModel.OnDialogClosing();
        }
    }
}
