/*
 * Hosts a run view whose StartRunViewModel it creates itself and sets as the DataContext, exposing
 * that model through a property that raises PropertyChanged. The view listens to changes in
 * RunListView's items to keep the last row in view, and to replace the model's timeline value
 * collection once the row limit is reached. A host drives it through IWindowControl: Initialize
 * shows the wait cursor, Execute clears it, and OnClosingExperiment forwards closing to the model
 * and detaches the items listener. Routed-event and key handlers pass perfusion-off and F1–F8
 * shortcuts to the model.
 */
using NavigatorInterface;
using ProtocolControlsViewModel;
using ProtocolViewModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ProtocolView
{
    /// <summary>
    /// Interaction logic for StartRunView.xaml
    /// </summary>
    public partial class StartRunView : UserControl, IWindowControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field, read directly by the event handlers below.
        /// </summary>
        StartRunViewModel m_StartRunViewModel;
        /// <summary>
        /// Item count at which the bound timeline collection is swapped for a new empty one.
        /// </summary>
        private const int MAXROWS = 100000;

        public StartRunViewModel StartRunViewModel
        {
            get
            {
                return m_StartRunViewModel;
            }
            set
            {
                m_StartRunViewModel = value;
                // Raised on every assignment, even when the same instance is set again.
                Notify("StartRunViewModel");
            }
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public StartRunView()
        {
            InitializeComponent();
            StartRunViewModel = new StartRunViewModel();
            // DataContext takes the instance created here; a later assignment to StartRunViewModel
            // does not update it.
            this.DataContext = StartRunViewModel;
            ((System.Collections.Specialized.INotifyCollectionChanged)RunListView.Items).CollectionChanged += RunListView_CollectionChanged;
        }
        #region IWindowControl Members
        /// <summary>
        /// Shows the wait cursor while the view is being opened.
        /// </summary>
        /// <param name="parameter"></param>
        public void Initialize(object[] parameter)
        {
            // Dispatcher.Invoke runs synchronously on the UI thread, so hosts may call this from
            // other threads.
            this.Dispatcher.Invoke(() =>
            {
                this.Cursor = Cursors.Wait;
            });
        }

        public void Execute(string command, string message)
        {
            switch (command)
            {
                case "Active":
                    Mouse.SetCursor(Cursors.Wait);
                    Mouse.SetCursor(Cursors.Hand);
                    break;
                case "DeActive":
                    break;
                case "Refresh":
                    break;
                default:
                    break;
            }
            // Whatever the command, the control's cursor override is cleared, which ends the wait
            // cursor set by Initialize.
            this.Dispatcher.Invoke(() =>
            {
                this.Cursor = null;
            });
        }
        /// <summary>
        /// doing task before closing of Experiment
        /// </summary>
        public void OnClosingExperiment()
        {
            // The handler attached in the constructor is removed after the model is told, so the
            // items collection stops calling into this view.
            StartRunViewModel.OnClosingExperiment();
            ((System.Collections.Specialized.INotifyCollectionChanged)RunListView.Items).CollectionChanged -= RunListView_CollectionChanged;
        }

        public void Refresh()
        {
        }

        #endregion

        private void RunListView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // For example, the change that brings the count to 100000 replaces
            // ObjDataTableBasedValue with a new empty collection.
            if (RunListView.Items.Count >= MAXROWS)
            {
                if (StartRunViewModel != null)
                    StartRunViewModel.ObjDataTableBasedValue = new System.Collections.ObjectModel.ObservableCollection<DynamicTimelineBasedPlateLayoutValues>();
            }
            if (RunListView.Items.Count > 0 && VisualTreeHelper.GetChildrenCount(RunListView) > 0)
            {

                // Expects the ListView template's first visual child to be a Decorator wrapping a
                // ScrollViewer. Otherwise a cast yields null and nothing scrolls. The child-count
                // check skips this before the template is applied.
                Decorator border = VisualTreeHelper.GetChild(RunListView, 0) as Decorator;
                if (border != null)
                {
                    ScrollViewer scroll = border.Child as ScrollViewer;
                    if (scroll != null)
                    {
                        scroll.ScrollToEnd();
                    }
                }

            }

        }

        private void RunListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled stops the context menu from opening.
            e.Handled = true;
        }

        #region INotifyPropertyChanged Interface
        /// <summary>
        /// Represents the method that will handle the <see cref="StartRunView.PropertyChanged"/> event of a <see cref="INotifyPropertyChanged"/>.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        private void HandlePerfusionOffEvent(object sender, RoutedEventArgs e)
        {
            if(m_StartRunViewModel != null)
            {
                m_StartRunViewModel.CloseAllValves();
            }
            // Marked handled so the routed event goes no further.
            e.Handled = true;
        }

        private void HandleAllWellGroupAccessEvent(object sender, RoutedEventArgs e)
        {
            if (m_StartRunViewModel != null)
            {
                m_StartRunViewModel.IsUniversalMode = m_StartRunViewModel.IsUniversalMode;
            }
            e.Handled = true;
        }

        private void Main_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (m_StartRunViewModel.DisableControlsOnRunSequence)
            {
                // The Key enum lists F1 to F8 in order, so F5 is forwarded and F9 is not, and only
                // while DisableControlsOnRunSequence is true.
                if(e.Key >= Key.F1 && e.Key <= Key.F8)
                {
                    m_StartRunViewModel.PlateUnitVM.SetValueStateOnShortcutKeys(e.Key);
                }
            }
        }
    }
}
