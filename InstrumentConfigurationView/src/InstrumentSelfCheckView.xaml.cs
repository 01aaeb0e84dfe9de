/*
 * Hosts the instrument self-check dialog. The constructor creates its view model, makes it the
 * DataContext and hooks the load and close events. Initialization waits until the window has
 * loaded. A close attempt is refused while the view model reports a script still running;
 * otherwise the view model is told the dialog is closing.
 */
namespace InstrumentConfigurationView
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using InstrumentConfigurationViewModel;
    using CommonUIControl;

    public partial class InstrumentSelfCheckView : Window
    {
        private InstrumentSelfCheckViewModel m_InstrumentSelfCheckVM;

        public InstrumentSelfCheckView()
        {
            this.InitializeComponent();
            this.m_InstrumentSelfCheckVM = new InstrumentSelfCheckViewModel();
            this.DataContext = this.m_InstrumentSelfCheckVM;
            this.Loaded += this.InstrumentSelfCheckView_Loaded;
            this.Closing += this.InstrumentSelfCheckView_Closing;
        }

        private void InstrumentSelfCheckView_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the Closing event keeps the window open, so OnDialogClosing is reached
            // only once no script is running.
            if (this.m_InstrumentSelfCheckVM.IsScriptRunning)
            {
                ValvatroMessageBox.Show("Script execution is not yet finished. Please wait till execution completed.", "Instrument Self Check", Buttons.OK, Icons.Warning);
                e.Cancel = true;
                return;
            }
            this.m_InstrumentSelfCheckVM.OnDialogClosing();
        }

        private void InstrumentSelfCheckView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.m_InstrumentSelfCheckVM.Initialize();
            }
            catch (Exception)
            {
            }
        }
    }
}
