using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Media;
using ClientApplication;
using CommonLibrary;
using ApplicationModel;
using DeviceManagerInterface;
namespace StatusBarUIControl
{
    /// <summary>
    /// One entry in the status bar's valve strip. The view model creates one per well group and
    /// updates it on every connected refresh.
    /// </summary>
    public class OutputValve : INotifyPropertyChanged
    {

        private bool m_IsValveOpen = false;
        public bool IsValveOpen
        {
            get { return m_IsValveOpen; }
            set
            {
                m_IsValveOpen = value;
                Notify("IsValveOpen");
            }
        }


        /// <summary>
        /// Stays black until a refresh finds this valve open. A closed valve keeps whatever color
        /// it last had.
        /// </summary>
        private Brush m_ValveColor = Brushes.Black;
        public Brush ValveColor
        {
            get { return m_ValveColor; }
            set
            {
                m_ValveColor = value;
                Notify("ValveColor");
            }
        }
        private string m_Valve = string.Empty;
        public string Valve
        {
            get { return m_Valve; }
            set
            {
                m_Valve = value;
                Notify("Valve");
            }
        }
        private WellGroup m_wellGroupEnum;
        /// <summary>
        /// Selects which switch case in the refresh updates this entry. It raises no
        /// PropertyChanged, so set it before the entry is shown.
        /// </summary>
        public WellGroup WellGroupEnum
        {
            get { return m_wellGroupEnum; }
            set { m_wellGroupEnum = value; }
        }

        private void Notify(string propertyName)
        {
            // Raisev the PropertyChanged event for the property that has been changed
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // <summary>
        // The viewmodel has changed and the new value got to be reflected
        // on to the view
        // <remarks>Implementing the standard PropertyChanged as given in .NET framework 2.0</remarks>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
