/*
 * Shows a collapsible notification panel for a list of MessageData bound as its DataContext.
 * Binding the list, any change to it, and a new IsOpen value all lead to the same decision: the
 * panel is visible and expanded only while the list has messages and is being opened; otherwise it
 * is hidden and minimized. A toggle button's IsChecked holds the expanded flag. Each path ends by
 * calling that button's click handler, which turns the flag into the grid height.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommonLibrary;

namespace CommonUIControl
{
    /// <summary>
    /// Interaction logic for NotifyPopupControl.xaml
    /// </summary>
    public partial class NotifyPopupControl : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// A new value re-runs UpdatePopupState: false hides and minimizes even with messages left,
        /// while true shows the panel only if the list is non-empty.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(NotifyPopupControl),
                                                                                                new PropertyMetadata(false, (d, e) =>
                                                                                                {
                                                                                                    if (d != null)
                                                                                                    {
                                                                                                        if (e.NewValue != null && e.NewValue is bool)
                                                                                                        {
                                                                                                            ((NotifyPopupControl)d).UpdatePopupState((bool)e.NewValue);
                                                                                                        }
                                                                                                    }
                                                                                                }));

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
        #endregion

        #region Static Variable
        private const int MINIMIZE_HEIGHT = 25;
        private const int MAXIMIZE_HEIGHT = 250;
        #endregion
        #region Private Member
        /// <summary>
        /// Replaced by the bound DataContext collection, so Clear here also empties the caller's
        /// list.
        /// </summary>
        private ObservableCollection<MessageData> m_messageCollection = new ObservableCollection<MessageData>();
        /// <summary>
        /// Only its IsChecked value is used here, as the flag NotifyMinimizeMaxButton_Click reads
        /// to size the grid.
        /// </summary>
        private ToggleButton NotifyMinimizeMaxButton = new ToggleButton();
        #endregion


        #region Constructor
        public NotifyPopupControl()
        {
            InitializeComponent();

            // False is already the default, so this raises no callback; visibility is first
            // decided when a DataContext arrives.
            this.IsOpen = false;
            NotifyMinimizeMaxButton.IsChecked = false;

            this.DataContextChanged += NotifyPopupControl_DataContextChanged;
        }
        #endregion
        #region Private Methods

        private void NotifyPopupControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Clear runs while the handler is still attached, so CollectionChanged fires
            // UpdatePopupState(true) on the emptied list before the handler is detached.
            if (this.DataContext == null)
            {
                //If DataContext is null clear up the messages and hide 
                m_messageCollection.Clear();
                this.Visibility = Visibility.Hidden;
                m_messageCollection.CollectionChanged -= m_messageCollection_CollectionChanged;
                return;
            }

            // Any other non-null DataContext throws, so exactly this collection type must be
            // bound.
            if (this.DataContext is ObservableCollection<MessageData>)
            {
                m_messageCollection = this.DataContext as ObservableCollection<MessageData>;
                m_messageCollection.CollectionChanged += m_messageCollection_CollectionChanged;
            }
            else
            {
                throw new Exception("DataContext is not in correct format, please bind collection of ObservableCollection<MessageData>.");
            }

            // For example, a list bound with 3 messages shows the panel at 250, and an empty list
            // hides it at 25.
            if (m_messageCollection.Count > 0)
            {
                this.Visibility = Visibility.Visible;
                NotifyMinimizeMaxButton.IsChecked = true;
            }
            else
            {
                this.Visibility = Visibility.Hidden;
                NotifyMinimizeMaxButton.IsChecked = false;
            }

            NotifyMinimizeMaxButton_Click(this, null); //Update the view      
        }

        /// <summary>
        /// Always passes true, so a new message reopens and expands the panel even after Close; an
        /// emptied list still hides it.
        /// </summary>
        private void m_messageCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //whenever collection changes update the popup
            UpdatePopupState(true);
        }

        private void UpdatePopupState(bool isOpen)
        {
            // Both conditions must hold; for example, isOpen true with 0 messages, or false with
            // 5, both hide and minimize.
            if (m_messageCollection.Count > 0 && isOpen != false)
            {
                this.Visibility = Visibility.Visible;
                NotifyMinimizeMaxButton.IsChecked = true;
            }
            else
            {
                this.Visibility = Visibility.Hidden;
                NotifyMinimizeMaxButton.IsChecked = false;
            }

            NotifyMinimizeMaxButton_Click(this, null); //Update the view        
        }

        #region UI Events
        private void NotifyMinimizeMaxButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // IsChecked is a nullable bool: only false gives 25, while true or null give 250.
            MainGrid.Height = (NotifyMinimizeMaxButton.IsChecked == false) ? MINIMIZE_HEIGHT : MAXIMIZE_HEIGHT;//Minimize height
        }

        /// <summary>
        /// Setting IsOpen false hides through its callback only if it was true; the explicit Hidden
        /// covers the case where it was already false and no callback runs.
        /// </summary>
        private void NotifyCloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.IsOpen = false;
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clear fires CollectionChanged, which hides and minimizes the panel before the device
        /// reinitialization call; with no messages, neither step runs.
        /// </summary>
        private void NotifyClearAllButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (m_messageCollection.Count > 0)
            {
                m_messageCollection.Clear();
                ClientApplication.ClientApplication.Instance().ReInitializeDevice();
            }
        }
        #endregion
        #endregion
    }
}
