/*
 * Hosts the manual-mode editor. The constructor builds a ManualModeEditorViewModel, makes it the
 * DataContext, and wires the visibility, focus and experiment-closing events; the closing handler
 * later removes all three. Key and mouse handlers on the temperature box filter input, commit the
 * typed value to the view model, and forward F1–F8 to the plate unit while a sequence runs. Three
 * hyperlink handlers open a modal procedure editor for the wash, load-cells or prime protocol.
 * Initialize shows a wait cursor that stays until Execute clears it.
 */
using ClientApplication;
using DeviceManagerInterface;
using NavigatorInterface;
using ProtocolViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ProtocolView
{
    /// <summary>
    /// Interaction logic for ManualModeEditor.xaml
    /// </summary>
    public partial class ManualModeEditor : UserControl, IWindowControl
    {
        /// <summary>
        /// Created once in the constructor. Every handler here reads it, and the closing handler
        /// detaches from it.
        /// </summary>
        ManualModeEditorViewModel m_manualModeEditorViewModel;

        public ManualModeEditor()
        {
            InitializeComponent();

            // Marks the experiment as open on the application singleton as soon as the editor is
            // built.
            ClientApplication.ClientApplication.Instance().IsExperimentOpen = true;

            m_manualModeEditorViewModel = new ManualModeEditorViewModel();
            // The DataContext is assigned before Initialize, so the XAML bindings already target
            // this view model when its initialization runs.
            DataContext = m_manualModeEditorViewModel;
            m_manualModeEditorViewModel.Initialize();

            // The application singleton keeps this handler, and with it this control, until
            // ManualModeEditorViewModel_OnClosingExperiment removes it.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += new ClosingExperiment(ManualModeEditorViewModel_OnClosingExperiment);

            this.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.UserControl_IsVisibleChanged);

            // Lets the view model ask for keyboard focus, which lands on btnTemp through
            // SetControlFocus.
            m_manualModeEditorViewModel.OnSetFocus += m_manualModeEditorViewModel_OnSetFocus;
        }

        void m_manualModeEditorViewModel_OnSetFocus()
        {
            SetControlFocus();
        }

        private void HandlePerfusionOffEvent(object sender, RoutedEventArgs e)
        {
            if (m_manualModeEditorViewModel != null)
            {
                m_manualModeEditorViewModel.CloseAllValves();
            }
            // Marking the routed event handled keeps it from reaching handlers further along its
            // route.
            e.Handled = true;
        }

        private void HandleAllWellGroupAccessEvent(object sender, RoutedEventArgs e)
        {
            if (m_manualModeEditorViewModel != null)
            {
                m_manualModeEditorViewModel.IsUniversalMode = m_manualModeEditorViewModel.IsUniversalMode;
            }

            e.Handled = true;
        }

        void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible is acted on. Focus is queued at ContextIdle so it runs
            // after pending layout and render work, not inside the visibility change itself.
            if ((bool)e.NewValue == true)
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => { SetControlFocus(); }));
        }

        private void SetControlFocus()
        {
            btnTemp.Focus();
        }

        /// <summary>
        /// Undoes the three subscriptions made in the constructor, then lets the view model close
        /// the experiment.
        /// </summary>
        void ManualModeEditorViewModel_OnClosingExperiment()
        {
            //Event needs to be removed on closing experiment
            this.IsVisibleChanged -= new System.Windows.DependencyPropertyChangedEventHandler(this.UserControl_IsVisibleChanged);
            m_manualModeEditorViewModel.OnSetFocus -= m_manualModeEditorViewModel_OnSetFocus;
            // Removing through a new delegate instance still works, because delegates compare
            // equal when their target and method match.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= new ClosingExperiment(ManualModeEditorViewModel_OnClosingExperiment);
            m_manualModeEditorViewModel.CloseExperiment();
        }

        public void Initialize(object[] parameter)
        {
            // The wait cursor set here stays on this control until Execute sets the cursor back to
            // null.
            this.Dispatcher.Invoke(() => { this.Cursor = Cursors.Wait; });
        }

        public void Execute(string command, string message)
        {
            switch (command)
            {
                case "Active":
                    // The second SetCursor call replaces the first, so the hand cursor is the one
                    // that remains.
                    Mouse.SetCursor(Cursors.Wait);
                    Mouse.SetCursor(Cursors.Hand);
                    break;
            }

            // Runs for every command, so the wait cursor from Initialize is cleared whatever the
            // command string is.
            this.Dispatcher.Invoke(() => { this.Cursor = null; });
        }

        public void Refresh()
        {
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Opens a modal editor for the wash protocol, centered on the window that owns this
            // control.
            ProcedureEditorFloatingWindowView procedureEditorWindowSet = new ProcedureEditorFloatingWindowView();
            procedureEditorWindowSet.Owner = Window.GetWindow(this);
            procedureEditorWindowSet.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            procedureEditorWindowSet.Initialize(CurrentProtocol.WashProtocol);
            // Always-on-top windows are disabled while the dialog is up. ShowDialog blocks until
            // it closes, and the flag is then set back to true.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            procedureEditorWindowSet.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
        {
            ProcedureEditorFloatingWindowView procedureEditorWindowSet = new ProcedureEditorFloatingWindowView();
            procedureEditorWindowSet.Owner = Window.GetWindow(this);
            procedureEditorWindowSet.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Same modal flow as the wash link, for the load-cells protocol.
            procedureEditorWindowSet.Initialize(CurrentProtocol.LoadCellsProtocol);
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            procedureEditorWindowSet.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        private void Hyperlink_Click_2(object sender, RoutedEventArgs e)
        {
            ProcedureEditorFloatingWindowView procedureEditorWindowSet = new ProcedureEditorFloatingWindowView();
            procedureEditorWindowSet.Owner = Window.GetWindow(this);
            procedureEditorWindowSet.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Same modal flow, for the prime protocol.
            procedureEditorWindowSet.Initialize(CurrentProtocol.PrimeProtocol);
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            procedureEditorWindowSet.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        private void TemperatureNumericUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Called on every key, before any filtering below.
            m_manualModeEditorViewModel.touchScrollers();
            //when the return key or tab key is detected it will update the value source update
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                // Return and Tab push the typed value into the bound source at once instead of
                // waiting for the binding's own update trigger.
                var bindingExpression = TemperatureNumericUpDownCtrl.GetBindingExpression(Xceed.Wpf.Toolkit.DecimalUpDown.ValueProperty);
                bindingExpression.UpdateSource();
            }//prevents the arrow key from actually changing the value 
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Up and Down are swallowed so the arrow keys cannot step the value.
                e.Handled = true;
            }
            else if ((e.Key < Key.D0 || e.Key > Key.D9) &&
                    (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) &&
                    e.Key != Key.Decimal && e.Key != Key.OemPeriod && e.Key != Key.OemComma &&
                    e.Key != Key.Back && e.Key != Key.Delete &&
                    e.Key != Key.Left && e.Key != Key.Right &&
                    (e.Key < Key.F1 || e.Key > Key.F8))
            {
                // Swallows any key outside the allowed set. Top-row and numpad digits, Decimal,
                // period, comma, Backspace, Delete, Left, Right and F1–F8 pass. For example, A or
                // F9 is blocked, while F3 goes on to the check below.
                e.Handled = true;
            }

            // While a sequence runs, F1–F8 are passed to the plate unit's shortcut handling.
            if (m_manualModeEditorViewModel.DisableControlsOnRunSequence)
            {
                if (e.Key >= Key.F1 && e.Key <= Key.F8)
                {
                    m_manualModeEditorViewModel.PlateUnitVM.SetValueStateOnShortcutKeys(e.Key);
                }
            }
        }

        private void Main_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Same F1–F8 forwarding as the temperature box, for keys reaching this handler while a
            // sequence is running.
            if (m_manualModeEditorViewModel.DisableControlsOnRunSequence)
            {
                if (e.Key >= Key.F1 && e.Key <= Key.F8)
                {
                    m_manualModeEditorViewModel.PlateUnitVM.SetValueStateOnShortcutKeys(e.Key);
                }
            }
        }

        private void TemperatureNumericUpDownCtrl_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Commits the value whenever the box gives up mouse capture, so changes made with the
            // mouse reach the view model without Return or Tab.
            m_manualModeEditorViewModel.touchScrollers();
            var bindingExpression = TemperatureNumericUpDownCtrl.GetBindingExpression(Xceed.Wpf.Toolkit.DecimalUpDown.ValueProperty);
            bindingExpression.UpdateSource();
        }
    }
}
