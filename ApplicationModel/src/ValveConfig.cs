using System.ComponentModel;

namespace ApplicationModel
{
    #region Class ValveConfig
	/// <summary>
    /// Valve Config saves the user setting for valve
    /// IsvalActive - the option for activating 3way valves on dispensers
    /// IsSecondaryPressure - the option for using second pressure controller
    /// </summary>
    public class ValveConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// Passes the config itself, so handlers can read both flags in one place.
        /// </summary>
        public delegate void StepValveGroupChanged(ValveConfig valve);
        public event StepValveGroupChanged OnStepValveGroupChanged;

        /// <summary>
        /// Both options start off (false).
        /// </summary>
        private bool m_isvalActive = false;
        public bool IsvalActive
        {
            get { return m_isvalActive; }
            set
            {
                // Setting the same value raises neither event, which saves a needless UI refresh.
                if (m_isvalActive == value)
                    return;
                m_isvalActive = value;
                // PropertyChanged fires before OnStepValveGroupChanged, and both fire after the
                // field is stored. Handlers therefore read the new value.
                Notify("IsvalActive");

                // refresh color on UI
                if (OnStepValveGroupChanged != null)
                    OnStepValveGroupChanged(this);

            }
        }

        private bool m_isSecondaryPressure = false;
        /// <summary>
        /// option for the way to use air pressure
        /// </summary>
        public bool IsSecondaryPressure
        {
            get { return m_isSecondaryPressure; }
            set
            {
                if (m_isSecondaryPressure == value)
                    return;
                m_isSecondaryPressure = value;

                Notify("IsSecondaryPressure");

                // refresh color on UI
                if (OnStepValveGroupChanged != null)
                    OnStepValveGroupChanged(this);

            }
        }

        #region Notify
        /// <summary>
        /// Event handler for the PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// This will in turn update the FrameworkElement to which the data binding
        /// has been set
        /// </summary>
        public void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

    }
    #endregion
}
