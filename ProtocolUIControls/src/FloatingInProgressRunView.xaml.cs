/*
 * A WPF window that shows a run in progress, bound to a view model that is created on first read
 * and exposed through a property that raises change notifications. The constructor sets that model
 * as DataContext and hooks Closed, so the model's OnClosed runs when the window closes. Each
 * resize asks the model's line view model to reload its time lines and pause marks.
 */
using ProtocolControlsViewModel;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace ProtocolUIControls
{
    /// <summary>
    /// Interaction logic for FloatingInProgressRunView.xaml
    /// </summary>
    public partial class FloatingInProgressRunView : Window, INotifyPropertyChanged
    {
        FloatingInProgressRunViewModel m_FloatingWindowModel;
        public FloatingInProgressRunViewModel FloatingWindowModel
        {
            get
            {
                // Lazy creation means the constructor's DataContext assignment always receives a
                // non-null model.
                if (m_FloatingWindowModel == null)
                {
                    m_FloatingWindowModel = new FloatingInProgressRunViewModel();
                }
                return m_FloatingWindowModel;
            }
            set
            {
                m_FloatingWindowModel = value;
                Notify("FloatingWindowModel");
            }
        }

        public FloatingInProgressRunView()
        {
            InitializeComponent();
            DataContext = FloatingWindowModel;
            this.Closed += FloatingInProgressRunView_Closed;
        }

        void FloatingInProgressRunView_Closed(object sender, EventArgs e)
        {
            // The field is read directly here, and the constructor's getter call has already
            // filled it.
            m_FloatingWindowModel.OnClosed();
            this.Closed -= FloatingInProgressRunView_Closed;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void FloatingInRunView_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            // Time lines per unit are reloaded first, then pause marks.
            this.FloatingWindowModel.DynamicLineViewModel.LoadTimeLinesAsPerUnit();
            this.FloatingWindowModel.DynamicLineViewModel.LoadPauseMarks();
        }
    }
}
