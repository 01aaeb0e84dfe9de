/*
 * Builds a list with one entry for each static property of the WPF Colors class, pairing the
 * property name with a new SolidColorBrush of that colour, for a picker view to bind to. Replacing
 * ColorPickerList raises PropertyChanged through Notify, so the view picks up a whole new list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace ProtocolControlsViewModel
{
    public class OwnColorPickerViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        private List<ColorPickerClass> m_ColorPickerList;
        public List<ColorPickerClass> ColorPickerList
        {
            get
            {
                return m_ColorPickerList;
            }
            set
            {
                m_ColorPickerList = value;
                // Only assigning a new list notifies; adding to or removing from the existing list
                // raises nothing, because List<T> has no change events.
                Notify("ColorPickerList");
            }
        }

        public OwnColorPickerViewModel()
        {
            // Offers every named WPF colour, in the order Colors declares them.
            if (ColorPickerList == null)
            {
                ColorPickerList = new List<ColorPickerClass>();
                foreach (var property in typeof(Colors).GetProperties())
                {
                    // The Colors properties are static, so GetValue takes null; the boxed Color is
                    // unboxed and wrapped in its own SolidColorBrush for each entry.
                    ColorPickerList.Add(new ColorPickerClass { ColorName = property.Name, Color = new SolidColorBrush((Color)property.GetValue(null)) });
                }
            }
        }

        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class ColorPickerClass
    {
        public Brush Color { set; get; }
        public string ColorName { set; get; }

        public ColorPickerClass() { }

        /// <summary>
        /// "Name #AARRGGBB", the form the picker's selection handler reads.
        /// </summary>
        public override string ToString()
        {
            return ColorName + " " + Color;
        }
    }
}
