/*
 * Holds the values shown for one timepoint of a plate layout: drug names, pressures, temperature,
 * gas, well groups and timing, mostly as display strings. Only PressureX, PressureY and
 * Temperature raise PropertyChanged when set. The other values are plain auto-properties that
 * raise no notification. WellGroupList pairs each WellGroup with a flag. Close empties that
 * dictionary and sets it to null, so it must be the last call on an instance.
 */
using CommonLibrary;
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ProtocolControlsViewModel
{
    /// <summary>
    /// Container-class for plate layout based values, which is maintained for every timepoint (either step or group)
    /// </summary>
    public class DynamicTimelineBasedPlateLayoutValues : INotifyPropertyChanged
    {
        public string XDrugNames { get; set; }
        public string XDrugNamesTooltip { get; set; }

        /// <summary>
        /// Backing field for PressureX. Its setter raises PropertyChanged on every assignment, even
        /// when the new value equals the old one.
        /// </summary>
        string m_PressureX;
        public string PressureX
        {
            get
            {
                return m_PressureX;
            }
            set
            {
                m_PressureX = value;
                Notify("PressureX");
            }
        }

        string m_PressureY;
        public string PressureY
        {
            get
            {
                return m_PressureY;
            }
            set
            {
                m_PressureY = value;
                Notify("PressureY");
            }
        }

        string m_Temperature;
        public string Temperature
        {
            get
            {
                return m_Temperature;
            }
            set
            {
                m_Temperature = value;
                Notify("Temperature");
            }
        }

        /// <summary>
        /// From here down, the auto-properties raise no PropertyChanged, so a bound view does not
        /// refresh if they change after binding.
        /// </summary>
        public string YDrugNames { get; set; }

        public string YDrugNamesTooltip { get; set; }

        public string Gas { get; set; }

        public string WellGroupsX { get; set; }

        public string WellGroupsY { get; set; }

        public String Time { get; set; }
        public string Step { get; set; }
        public string Repetition { get; set; }

        public int GroupRepeatCount { get; set; }

        public string Comments { get; set; }

        public int DynamicStep { get; set; }

        public int StartSecond { get; set; }

        public int EndSecond { get; set; }

        public int Duration { get; set; }

        public string GasSource { get; set; }

        public int TypeofStep { get; set; }

        public bool IsPausedExecuted { get; set; }

        public bool IsKeepFlow { get; set; }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Does nothing while no handler is subscribed, so setters are safe to call before any
        /// binding exists.
        /// </summary>
        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Dictionary having all well groups, each with a flag.
        /// </summary>
        public Dictionary<WellGroup, bool> WellGroupList = new Dictionary<WellGroup, bool>();

        /// <summary>
        /// Closes all entities by destroying all resources of this container-class.
        /// </summary>
        public void Close()
        {
            // The null check makes a second Close harmless. After the first Close, WellGroupList
            // stays null, so any later reader must check for null.
            if (WellGroupList != null)
            {
                WellGroupList.Clear();
                WellGroupList = null;
            }
        }
    }
}
