/*
 * Shows a plate's well groups and lets the user toggle valves and Y direction by clicking the
 * plate image, edit X and Y pressure values, and request perfusion off or all-well-group access.
 * The view model comes from the DataContext, and the view watches its IsUniversalMode property.
 * Valve actions become two bubbling routed events that ancestor elements handle. While the view
 * model reports valve control as disabled, the click handlers show LockMessage instead of acting.
 * When the client application closes the experiment or itself, the view detaches from those
 * singleton events and closes its view model.
 */
using ApplicationModel;
using System;
using System.Windows;
using System.Windows.Controls;
using ProtocolControlsViewModel;
using Xceed.Wpf.Toolkit.Primitives;
using DeviceManagerInterface;
using CommonUIControl;
using CommonLibrary;
using NavigatorInterface;
using System.Windows.Input;
using ClientApplication;

namespace ProtocolUIControls
{
    public partial class PlateUnitView : UserControl, IWindowControl
    {
        // Create a custom routed event by first registering a RoutedEventID
        // This event uses the bubbling routing strategy

        public static readonly RoutedEvent PerfusionOffEvent = EventManager.RegisterRoutedEvent("PerfusionOffEvent",
                                                        RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PlateUnitView));

        /// <summary>
        /// Raised whenever the view model reports an IsUniversalMode change rather than on a click,
        /// so ancestors learn of changes made from any source.
        /// </summary>
        public static readonly RoutedEvent AllWellGroupAccessEvent = EventManager.RegisterRoutedEvent("AllWellGroupAccessEvent",
                                                        RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PlateUnitView));

        public PlateUnitView()
        {
            this.InitializeComponent();
            LockMessage = "The controls are disabled because the system is not connected or on, the plate is not sealed, or because a sequence or protocol is running.";
            // These subscriptions on the application singleton are removed in
            // PlateUnitView_OnClosingExperiment, so the singleton stops referencing this view
            // after the first close.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += PlateUnitView_OnClosingExperiment;
            ClientApplication.ClientApplication.Instance().OnClosingApplication += PlateUnitView_OnClosingApplication;
            // The view model is attached only through this event, so setting DataContext to a
            // PlateUnitViewModel is what wires the view up.
            this.DataContextChanged += PlateUnitView_DataContextChanged;
        }

        /// <summary>
        /// Tracks the current DataContext as a PlateUnitViewModel and is null when the DataContext
        /// is anything else. The handlers below read it directly, so they rely on a view model
        /// having been set.
        /// </summary>
        public ProtocolControlsViewModel.PlateUnitViewModel m_plateUnitViewModel;

        public string LockMessage { get; set; }

        #region Routed Events

        //Provide CLR accessors for assigning an event handler   
        public event RoutedEventHandler PerfusionOffHandler
        {
            add { this.AddHandler(PerfusionOffEvent, value); }
            remove { this.RemoveHandler(PerfusionOffEvent, value); }
        }

        //Provide CLR accessors for assigning an event handler        
        public event RoutedEventHandler AllWellGroupAccessHandler
        {
            add { this.AddHandler(AllWellGroupAccessEvent, value); }
            remove { this.RemoveHandler(AllWellGroupAccessEvent, value); }
        }

        #endregion Routed Events

        /// <summary>
        /// This method is called because we are suscribing this event in our constructer.
        /// Here we are suscribing for all changes in our datacontext. When there is change,
        /// we update our view model.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlateUnitView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach from the old view model first so it no longer calls back into this view once
            // replaced.
            if (m_plateUnitViewModel != null)
            {
                m_plateUnitViewModel.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(PlateUnitVM_PropertyChanged);
            }

            // The as cast yields null for a DataContext of any other type, which leaves no
            // subscription.
            m_plateUnitViewModel = e.NewValue as PlateUnitViewModel;

            if (m_plateUnitViewModel != null)
            {
                m_plateUnitViewModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(PlateUnitVM_PropertyChanged);
                // The refresh runs after subscribing, so any property changes it raises already
                // reach PlateUnitVM_PropertyChanged.
                m_plateUnitViewModel.RefreshUnitView();
            }
        }
 
        private void HandlePerfusionOffClick(object sender, RoutedEventArgs e)
        {
            // Perfusion off is forwarded only while valve control is enabled; the event bubbles up
            // for an ancestor to act on.
            if (m_plateUnitViewModel.IsPlateValveControlEnabled)
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(PerfusionOffEvent);
                RaiseEvent(newEventArgs);
            }
            else
            {
                ValvatroMessageBox.Show(LockMessage, "VALVATRO2", Buttons.OK, Icons.Warning);
            }
        }

        private void HandleAllWellGroupAccessClick(object sender, RoutedEventArgs e)
        {
            // Acts only while controls are locked. It flips IsUniversalMode, which also raises
            // AllWellGroupAccessEvent through PlateUnitVM_PropertyChanged if the view model
            // reports the change, and then shows the lock message. When controls are enabled,
            // nothing happens here.
            if (!m_plateUnitViewModel.IsPlateValveControlEnabled)
            {
                m_plateUnitViewModel.IsUniversalMode = !m_plateUnitViewModel.IsUniversalMode;
                ValvatroMessageBox.Show(LockMessage, "VALVATRO2", Buttons.OK, Icons.Warning);
            }

            return;
        }

        private void PlateUnitVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsUniversalMode is forwarded; the view ignores every other property change.
            if (e.PropertyName == "IsUniversalMode")
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(AllWellGroupAccessEvent);
                RaiseEvent(newEventArgs);
            }
        }

        private void PlateUnitView_OnClosingApplication()
        {
            // Application shutdown is handled the same way as closing the experiment.
            PlateUnitView_OnClosingExperiment();
        }

        private void PlateUnitView_OnClosingExperiment()
        {
            // Both subscriptions are removed together, so whichever close event arrives first is
            // the only one handled.
            ClientApplication.ClientApplication.Instance().OnClosingApplication -= PlateUnitView_OnClosingApplication;
            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= PlateUnitView_OnClosingExperiment;
            if (m_plateUnitViewModel != null)
            {
                // Closing is skipped when no view model has been attached.
                m_plateUnitViewModel.Close();
            }
        }

       public void SetValves()
        {
        }

        #region IWindowControl
        public void Initialize(object[] parameter)
        {
            // Dispatcher.Invoke runs synchronously on the UI thread, so Initialize can be called
            // from another thread. The wait cursor stays until Execute clears it.
            this.Dispatcher.Invoke(
                (System.Action)(() =>
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                }));
        }

        public void Execute(string command, string message)
        {
            switch (command)
            {
                case "Active":
                    // Mouse.SetCursor sets the displayed cursor directly, and the second call
                    // overrides the first, leaving the hand cursor.
                    System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                    System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Hand);
                    break;
                case "DeActive":
                    break;
                case "Refresh":
                    break;
            }
            // For every command, including unknown ones, the element cursor is cleared so it falls
            // back to the inherited cursor, which undoes the wait cursor from Initialize.
            this.Dispatcher.Invoke(
                (System.Action)(() =>
                {
                    this.Cursor = null;
                }));
        }

        public void Refresh()
        {
        }
        #endregion

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // With no plate images loaded there is nothing to hit-test.
            if (m_plateUnitViewModel.ImagesCollection.Count == 0)
                return;

            var img = plateImage;

            var mousePoint = e.GetPosition(img);
            // The position is relative to plateImage, so clicks outside its rendered area, such as
            // on other controls in the view, are ignored.
            if (mousePoint.X < 0 || img.ActualWidth <= mousePoint.X ||
                mousePoint.Y < 0 || img.ActualHeight <= mousePoint.Y)
            {
                return;
            }

            // The lock check comes after the bounds check, so the message appears only for clicks
            // on the plate image.
            if (!m_plateUnitViewModel.IsPlateValveControlEnabled)
            {
                ValvatroMessageBox.Show(LockMessage, "VALVATRO2", Buttons.OK, Icons.Warning);
                return;
            }

            var bitmapImage = m_plateUnitViewModel.BackgroundImage;
            // Maps display units to bitmap pixels using the width only, so the image is taken to
            // keep the bitmap's aspect ratio. For example, a PixelWidth of 1200 shown 600 wide
            // gives a scale of 2, and a click at (150, 80) tests pixel (300, 160).
            var scale = bitmapImage.PixelWidth / img.ActualWidth;

            mousePoint.X *= scale;
            mousePoint.Y *= scale;

            //Find out which well group we are talking about and if it is not in perfusion mode.
            for(int i = 0; i < 8; i++)
            {
                // Loop indexes 0 to 7 map to WellGroup values 1 to 8 and to the same index in both
                // mask lists.
                WellGroup wellGroup = (WellGroup)(i + 1);
                var bitmapImageMask = Experiment.Instance().WellGroupImgs[i];
                var bitmapImagePressureMask = Experiment.Instance().WellGroupPressureImgs[i];

                // The well mask is tested before the pressure mask, and the first group whose well
                // mask is hit decides the click.
                if (ImageHandler.IsMaskHit(bitmapImageMask, (int)mousePoint.X, (int)mousePoint.Y))
                {
                    bool valveOpenState = m_plateUnitViewModel.GetValveOpen(wellGroup);
                    ValvatroDialogResult result = ValvatroDialogResult.Yes;
                    // Only opening a valve that is not enabled needs confirmation. Closing a
                    // valve, or opening an enabled one, proceeds with the default Yes.
                    if(!valveOpenState && !m_plateUnitViewModel.GetValveEnabled(wellGroup))
                    {
                        result = ValvatroMessageBox.Show("Are you sure you want to open this well group?" + Environment.NewLine + "In order to do so, \"All Well Group Access\" has to be unlocked." , "VALVATRO2", Buttons.YesNo, Icons.Question);
                        if (result == ValvatroDialogResult.Yes)
                        {
                            m_plateUnitViewModel.IsUniversalMode = true;
                            HandleAllWellGroupAccessClick(null, null);
                        }
                    }
                    if (result == ValvatroDialogResult.Yes)
                    {
                        // Toggles the valve and ends the handler.
                        m_plateUnitViewModel.SetValveOpen(wellGroup, !valveOpenState, false);
                        return;
                    }
                    // Answering No stops the search without checking the remaining groups.
                    break;
                }
                else if (ImageHandler.IsMaskHit(bitmapImagePressureMask, (int)mousePoint.X, (int)mousePoint.Y) && m_plateUnitViewModel.GetValveEnabled(wellGroup))
                {
                    // A pressure mask hit flips Y direction only for enabled valves. The loop then
                    // continues, so later groups whose masks also contain the point are processed
                    // too.
                    bool yDirected = m_plateUnitViewModel.GetValveYDirected(wellGroup);
                    m_plateUnitViewModel.SetValveYDirected(wellGroup, !yDirected);
                }
            }
        }

        private void PressureXNumericUpDownCtrl_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // touchScrollers runs before the binding is pushed.
            m_plateUnitViewModel.touchScrollers();

            // Commits the spinner's Value to its bound source when mouse capture ends, for example
            // after using its arrows.
            var binding = PressureXNumericUpDownCtrl.GetBindingExpression(NumericUpDownCtrl.ValueProperty);
            binding.UpdateSource();
        }

        private void PressureYNumericUpDownCtrl_LostMouseCapture(object sender, MouseEventArgs e)
        {
            m_plateUnitViewModel.touchScrollers();

            var binding = PressureYNumericUpDownCtrl.GetBindingExpression(NumericUpDownCtrl.ValueProperty);
            binding.UpdateSource();
        }

        private void PressureXNumericUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            m_plateUnitViewModel.touchScrollers();

            // Enter and Tab commit the value. Tab is not marked handled, so focus still moves.
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                var binding = PressureXNumericUpDownCtrl.GetBindingExpression(NumericUpDownCtrl.ValueProperty);
                binding.UpdateSource();
            }
            else
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    // Up and Down are swallowed so they do not step the value.
                    e.Handled = true;
                }
                else if ((e.Key < Key.D0 || e.Key > Key.D9) &&
                    (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) &&
                    (e.Key != Key.Decimal) &&
                    (e.Key != Key.OemPeriod) &&
                    (e.Key != Key.OemComma) &&
                    (e.Key != Key.OemMinus) &&
                    (e.Key != Key.Subtract) &&
                    (e.Key != Key.Back) &&
                    (e.Key != Key.Delete) &&
                    (e.Key != Key.Left) && 
                    (e.Key != Key.Right))
                {
                    // Any key other than digits, decimal and minus keys, Back, Delete, Left and
                    // Right is kept from reaching the text input, for example letters or Space.
                    e.Handled = true;
                }
        }

        /// <summary>
        /// Applies the same commit and key filtering as the X handler, to
        /// PressureYNumericUpDownCtrl.
        /// </summary>
        private void PressureYNumericUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            m_plateUnitViewModel.touchScrollers();

            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                var binding = PressureYNumericUpDownCtrl.GetBindingExpression(NumericUpDownCtrl.ValueProperty);
                binding.UpdateSource();
            }
            else
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    e.Handled = true;
                }
                else if ((e.Key < Key.D0 || e.Key > Key.D9) &&
                    (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) &&
                    (e.Key != Key.Decimal) &&
                    (e.Key != Key.OemPeriod) &&
                    (e.Key != Key.OemComma) &&
                    (e.Key != Key.OemMinus) &&
                    (e.Key != Key.Subtract) &&
                    (e.Key != Key.Back) &&
                    (e.Key != Key.Delete) &&
                    (e.Key != Key.Left) &&
                    (e.Key != Key.Right))
                {
                    e.Handled = true;
                }
        }
    }
}
