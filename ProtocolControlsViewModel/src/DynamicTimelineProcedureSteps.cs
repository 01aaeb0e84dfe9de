/*
 * Holds one step between two groups: its duration, its step type as an int, and the color lists
 * for the X and Y axes. Every property setter raises PropertyChanged with that property's name.
 * Close empties both color lists and sets them to null by writing the fields directly, so it
 * raises no notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace ProtocolControlsViewModel
{
    /// <summary>
    /// Container-class for dynamic step procedures, which are steps in between the two groups(i.e., 0 to 1, 1 to 2, 2 to 3 and so on)
    /// </summary>
    public class DynamicTimelineProcedureSteps : INotifyPropertyChanged
    {
        private int m_Duration;
        public int Duration
        {
            get
            {
                return m_Duration;
            }

            set
            {
                m_Duration = value;
                Notify("Duration");
            }
        }

        private int m_TypeOfStep;
        public int TypeOfStep
        {
            get
            {
                return m_TypeOfStep;
            }

            set
            {
                m_TypeOfStep = value;
                Notify("TypeOfStep");
            }
        }

        /// <summary>
        /// The setter keeps the caller's list itself, so Close's Clear also empties that same list
        /// for any other code that holds it.
        /// </summary>
        private List<Color> m_xAxisColorList;
        public List<Color> xAxisColorList
        {
            get
            {
                return m_xAxisColorList;
            }
            set
            {
                m_xAxisColorList = value;
                Notify("xAxisColorList");
            }
        }

        private List<Color> m_yAxisColorList;
        public List<Color> yAxisColorList
        {
            get
            {
                return m_yAxisColorList;
            }
            set
            {
                m_yAxisColorList = value;
                Notify("yAxisColorList");
            }
        }

        /// <summary>
        /// Cleanup and closure of both color list objects
        /// </summary>
        public void Close()
        {
            // Each list is checked separately, so Close works when only one list, or neither, was
            // ever set, and a repeated Close does nothing.
            if (m_xAxisColorList != null)
            {
                m_xAxisColorList.Clear();
                m_xAxisColorList = null;
            }
            if (m_yAxisColorList != null)
            {
                m_yAxisColorList.Clear();
                m_yAxisColorList = null;
            }
        }


        #region INotifyPropertyChanged Members

        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
