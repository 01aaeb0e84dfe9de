/*
 * Shows a plate layout bound to the PlateLayoutViewModel passed to Initialize and lets the user
 * recolor valve masks. A click on the mask grid is scaled from screen units to image pixels and
 * hit-tested by the view model. On a hit, the color picker popup opens with the mask's current
 * color. Leaving the popup applies the picked color to the current mask, and when the picker loses
 * focus the color is also saved to the XML data. Return and Shift+Return move focus through the
 * description, serial number and A/D text boxes, and closing the experiment unsubscribes the view
 * and drops its references.
 */
using NavigatorInterface;
using ProtocolViewModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace ProtocolView
{
    /// <summary>
    /// PlateLayoutView.xaml の相互作用ロジック
    /// </summary>

    public partial class PlateLayoutView : UserControl, IWindowControl
    {
        /// <summary>
        /// Sets the length of each per-channel array below.
        /// </summary>
        private const int CHANNEL_COUNT = 8;
        private PlateLayoutViewModel m_PLateLayoutModel;
        private Image[] mValveImgs = new Image[CHANNEL_COUNT];
        private Image[] mValveXYImgs = new Image[CHANNEL_COUNT];
        private SolidColorBrush[] mMaskColor = new SolidColorBrush[CHANNEL_COUNT];

        /// <summary>
        /// One flag per channel. Like the other arrays here, these become null once the experiment
        /// closes.
        /// </summary>
        public bool[] mOnOffFlags = new bool[CHANNEL_COUNT];
        public bool[] mXYFlags = new bool[CHANNEL_COUNT];

        /// <summary>
        /// constructor
        /// </summary>
        public PlateLayoutView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize method 
        /// User Control
        /// </summary>
        /// <param name="parameter"></param>
        public void Initialize(object[] parameter)
        {
            ClientApplication.ClientApplication.Instance().IsExperimentOpen = true;
            // The view model must arrive as the first element. If it is missing or of another
            // type, the field keeps its earlier value, which is null on a first call, and the next
            // call throws. The application singleton then holds this view through the closing
            // subscription until it is removed.
            if (parameter != null && parameter.Length > 0)
            {
                m_PLateLayoutModel = parameter[0] as PlateLayoutViewModel;
                this.DataContext = m_PLateLayoutModel;
            }

            m_PLateLayoutModel.UpdateWellGroupMaskImageColors();

            //Subscribe to message when closing experiment
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += new ClientApplication.ClosingExperiment(PlateLayoutView_OnClosingExperiment);
        }

        /// <summary>
        /// Closing the Experiment from the File Menu links Here.
        /// </summary>
        void PlateLayoutView_OnClosingExperiment()
        {
            // The view model is closed first, while the field still refers to it.
            m_PLateLayoutModel.OnClosingExperiment();

            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= PlateLayoutView_OnClosingExperiment;

            // Clears the view's references to the arrays, the picker controls and the view model
            // after the subscription has been removed.
            mValveImgs = null;
            mValveXYImgs = null;
            mMaskColor = null;
            mOnOffFlags = null;
            mXYFlags = null;
            colorpick = null;
            m_PLateLayoutModel = null;
            colorPickerPoup = null;
        }

        /// <summary>
        /// Execute method 
        /// </summary>
        /// <param name="command">further command</param>
        /// <param name="message">message</param>
        public void Execute(string command, string message)
        {
            // As in ManualModeEditor.Execute, the hand cursor replaces the wait cursor, and the
            // control's cursor is cleared for every command.
            switch (command)
            {
                case "Active":
                    Mouse.SetCursor(Cursors.Wait);
                    Mouse.SetCursor(Cursors.Hand);
                    break;
            }

            this.Dispatcher.Invoke(() => { this.Cursor = null; });
        }

        /// <summary>
        /// Refresh method 
        /// </summary>
        public void Refresh()
        {
        }

        private void ColorPicker_SelectedColorChanged_1(object sender, RoutedPropertyChangedEventArgs<Color> e)
        {
            // Choosing a color only closes the popup. The color is applied on mouse leave or lost
            // focus.
            colorPickerPoup.IsOpen = false;
        }

        private void colorpick_LostFocus_1(object sender, RoutedEventArgs e)
        {
            // Applies the picked color, then saves the current mask's colors to the XML data.
            // Mouse leave applies the color without saving.
            MakeColorChanges();
            m_PLateLayoutModel.SaveWellColorsToXmlData(m_PLateLayoutModel.CurrentMaskIndex);
        }

        private void colorpick_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            colorPickerPoup.IsOpen = false;
        }

        public void MakeColorChanges()
        {
            // The picker's rectangle brush is cast to SolidColorBrush, so any other brush type
            // throws here. The color goes to the mask at CurrentMaskIndex.
            SolidColorBrush brush = (SolidColorBrush)colorpick.GetRectangleColor();
            m_PLateLayoutModel.SetValveMaskImageColor(m_PLateLayoutModel.CurrentMaskIndex,brush.Color);
        }

        private void maskgrid_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // The v8mask image is the reference for both the click position and the displayed
            // size.
            Image imageReference = v8mask;
            Point curMouseDownPoint = e.GetPosition(imageReference);
            // The width ratio scales both axes. For example, a PixelWidth of 800 shown 400 wide
            // gives 2, so a click at (100, 50) is tested at (200, 100).
            double scale = m_PLateLayoutModel.Valve1MaskImage.PixelWidth / imageReference.ActualWidth;
            curMouseDownPoint.X = curMouseDownPoint.X * scale;
            curMouseDownPoint.Y = curMouseDownPoint.Y * scale;
            // The coordinates are truncated to whole pixels before the view model tests them
            // against the valve masks.
            if (m_PLateLayoutModel.IsValveMaskHit((int)curMouseDownPoint.X, (int)curMouseDownPoint.Y))
            {
                // The popup is closed, the picker's selection is reset and loaded with the hit
                // mask's color, and the popup is then opened again.
                colorPickerPoup.IsOpen = false;
                colorpick.SetSelectionChange();
                // The selected Color is turned into text and parsed by BrushConverter to build the
                // brush that the picker's text box shows.
                colorpick.UpdateColorForTextBox((SolidColorBrush)new BrushConverter().ConvertFromString(m_PLateLayoutModel.SelectedColorPickerColor.ToString()));
                colorPickerPoup.IsOpen = true;
            }
        }

        private void v8mask_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // Clicking the mask image itself only closes the popup.
            colorPickerPoup.IsOpen = false;
        }

        private void UserControl_LostFocus_1(object sender, RoutedEventArgs e)
        {
            // Losing focus closes the popup without applying or saving a color.
            colorPickerPoup.IsOpen = false;
        }

        private void colorPickerPoup_MouseLeave_1(object sender, MouseEventArgs e)
        {
            // Leaving the popup applies the picked color to the current mask but does not save it.
            MakeColorChanges();
        }

        /// <summary>
        ///Navigate text boxes on pressing enter or shift + enter.
        /// </summary>
        /// <param name="e">KeyEvent arguments</param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only Return is acted on. Other keys pass through untouched.
            UIElement element = e.OriginalSource as UIElement;

            TextBox textBox = e.OriginalSource as TextBox;

            if (e.Key == Key.Return)
            {
                // Return is consumed, and focus first moves down from the source element before
                // any named override applies.
                e.Handled = true;
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));

                if (textBox != null)
                {
                    // The switch uses the name of the box that had focus, and these jumps override
                    // the downward move. D1–D7 lead to the next A box, Description leads to
                    // SerialNumber, and SerialNumber leads to A1. D8 relies on the downward move
                    // alone.
                    switch (textBox.Name)
                    {
                        case "TextBoxD1":
                            TextBoxA2.Focus(); break;
                        case "TextBoxD2":
                            TextBoxA3.Focus(); break;
                        case "TextBoxD3":
                            TextBoxA4.Focus(); break;
                        case "TextBoxD4":
                            TextBoxA5.Focus(); break;
                        case "TextBoxD5":
                            TextBoxA6.Focus(); break;
                        case "TextBoxD6":
                            TextBoxA7.Focus(); break;
                        case "TextBoxD7":
                            TextBoxA8.Focus(); break;
                        case "TextBoxDescription":
                            TextBoxSerialNumber.Focus(); break;
                        case "TextBoxSerialNumber":
                            TextBoxA1.Focus(); break;
                    }
                }

                // With Shift, focus also moves up from the original element, and then the reverse
                // map applies. For example, Shift+Return in A2 ends in D1. In Description, the
                // forward map first picks SerialNumber, then D8 wins.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));

                    if (textBox != null)
                    {
                        switch (textBox.Name)
                        {
                            case "TextBoxA1":
                                TextBoxSerialNumber.Focus(); break;
                            case "TextBoxA2":
                                TextBoxD1.Focus(); break;
                            case "TextBoxA3":
                                TextBoxD2.Focus(); break;
                            case "TextBoxA4":
                                TextBoxD3.Focus(); break;
                            case "TextBoxA5":
                                TextBoxD4.Focus(); break;
                            case "TextBoxA6":
                                TextBoxD5.Focus(); break;
                            case "TextBoxA7":
                                TextBoxD6.Focus(); break;
                            case "TextBoxA8":
                                TextBoxD7.Focus(); break;
                            case "TextBoxSerialNumber":
                                TextBoxDescription.Focus(); break;
                            case "TextBoxDescription":
                                TextBoxD8.Focus(); break;
                        }
                    }
                }
            }
        }
    }
}
