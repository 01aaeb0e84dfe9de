/*
 * Shows the server log view model in a scroll viewer and keeps the view scrolled to the newest
 * entry. Each update event from the view model queues a scroll-to-end on the dispatcher, unless
 * the user is dragging inside the scroll viewer with the left button held. Releasing the button
 * clears both flags and resumes auto-scrolling. CloseWindow passes shutdown on to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VALVATRO.Simulator.SimulatorViewModel;

namespace VALVATRO.Simulator.SimulatorView
{
    /// <summary>
    /// Interaction logic for ServerLogControl.xaml
    /// </summary>
    public partial class ServerLogControl : UserControl
    {
        ServerLogViewModel m_serverLogVM;
        Boolean m_isManuallyScrolling = false;
        /// <summary>
        /// Set by any left press inside the scroll viewer, not only on the scrollbar; only a mouse
        /// move while it is set counts as manual scrolling.
        /// </summary>
        Boolean m_isScrollbarDragging = false;

        public ServerLogControl()
        {
            InitializeComponent();

            m_serverLogVM = new VALVATRO.Simulator.SimulatorViewModel.ServerLogViewModel();

            DataContext = m_serverLogVM;

            // Initialize runs before the update handler is attached, so updates raised during
            // initialization do not trigger scrolling here.
            m_serverLogVM.Initialize();

            m_serverLogVM.OnUpdateServerLog += m_serverLogVM_OnUpdateServerLog;

            ServerLogScrollViewer.PreviewMouseLeftButtonDown += ServerLogScrollViewer_PreviewMouseLeftButtonDown;
            ServerLogScrollViewer.PreviewMouseLeftButtonUp += ServerLogScrollViewer_PreviewMouseLeftButtonUp;
            ServerLogScrollViewer.PreviewMouseMove += ServerLogScrollViewer_PreviewMouseMove;
        }

        void ServerLogScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (m_isScrollbarDragging)
                m_isManuallyScrolling = true;
        }

        void ServerLogScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_isScrollbarDragging = false;
            m_isManuallyScrolling = false;
        }

        void ServerLogScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_isScrollbarDragging = true;
        }

        void m_serverLogVM_OnUpdateServerLog()
        {
            try
            {
                // Checked before posting, so a drag that starts after a scroll is queued does not
                // cancel that scroll.
                if (m_isManuallyScrolling)
                    return;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Layout is refreshed first so that ScrollToEnd takes the newly added log
                        // content into account.
                        ServerLogScrollViewer.UpdateLayout();
                        ServerLogScrollViewer.ScrollToEnd();
                    }
                    catch (Exception)
                    {
                        // we may have exited the app
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        public void CloseWindow()
        {
            if (m_serverLogVM == null)
                return;

            m_serverLogVM.Close();
        }
    }
}
