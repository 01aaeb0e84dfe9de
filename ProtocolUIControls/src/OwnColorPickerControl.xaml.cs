using ProtocolControlsViewModel;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace ProtocolUIControls
{
    /// <summary>
    /// Interaction logic for OwnColorPickerControl.xaml
    /// </summary>
    public partial class OwnColorPickerControl : UserControl, INotifyPropertyChanged
    {
        OwnColorPickerViewModel m_ColorPickerModel;

        public OwnColorPickerControl()
        {
            InitializeComponent();
            m_ColorPickerModel = new OwnColorPickerViewModel();
            colorList.ItemsSource = m_ColorPickerModel.ColorPickerList;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifications
        /// </summary>
        /// <param name="propertyName"></param>
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clears the selection without calling colorList_SelectionChanged_1, since with no
        /// selected item its SelectedItem.ToString call would throw.
        /// </summary>
        public void SetSelectionChange()
        {
            colorList.SelectionChanged -= new SelectionChangedEventHandler(colorList_SelectionChanged_1);
            colorList.SelectedIndex = -1;
            colorList.SelectionChanged += new SelectionChangedEventHandler(colorList_SelectionChanged_1);
        }

        /// <summary>
        /// Sets the swatch directly and leaves the list selection as it is.
        /// </summary>
        public void UpdateColorForTextBox(SolidColorBrush brush)
        {
            shownColor.Fill = brush;
        }

        /// <summary>
        /// on color selection in the list
        /// only the text part is captured as selected , so actual color is derived from the string to rect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void colorList_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            // Uses the second space-separated word of the item text, e.g. "Red #FFFF0000" gives
            // "#FFFF0000"; text with no space throws here.
            var colorCode = colorList.SelectedItem.ToString().Split(new char[] { ' ' })[1];
            BrushConverter bc = new BrushConverter();
            // BrushConverter accepts color names or hex codes and throws on anything else.
            SolidColorBrush brush = (SolidColorBrush)bc.ConvertFromString(colorCode);
            shownColor.Fill = brush;
        }

        /// <summary>
        /// returns current Color to add to Time line
        /// </summary>
        /// <returns></returns>
        public Brush GetRectangleColor()
        {
            return shownColor.Fill;
        }
    }

    
}
