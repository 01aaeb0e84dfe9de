using CommonLibrary;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ProtocolControlsViewModel
{
    /// <summary>
    /// Container-class for settings like time, flow, gas etc., maintained in the 'Data' tab of Protocol control.
    /// </summary>
    public class DataTableSettingsViewModel : INotifyPropertyChanged
    {
        DelegateCommand m_okCommand = null;
        DelegateCommand m_selectAllCommand = null;
        object m_settingWindow;

        #region Properties

        private bool m_IsTimeVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type Time. 
        /// </summary>
        public bool IsTimeVisible
        {
            get
            {
                return m_IsTimeVisible;
            }
            set
            {
                // Notifies on every assignment, including one that keeps the same value.
                m_IsTimeVisible = value;
                Notify("IsTimeVisible");
            }
        }
        private bool m_IsStepVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type Step. 
        /// </summary>
        public bool IsStepVisible
        {
            get
            {
                return m_IsStepVisible;
            }
            set
            {
                m_IsStepVisible = value;
                Notify("IsStepVisible");
            }
        }
        private bool m_IsRepetitionVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type Repetition. 
        /// </summary>
        public bool IsRepetitionVisible
        {
            get
            {
                return m_IsRepetitionVisible;
            }
            set
            {
                m_IsRepetitionVisible = value;
                Notify("IsRepetitionVisible");
            }
        }
        private bool m_IsWellGroupsXVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type WellGroupsX. 
        /// </summary>
        public bool IsWellGroupsXVisible
        {
            get
            {
                return m_IsWellGroupsXVisible;
            }
            set
            {
                m_IsWellGroupsXVisible = value;
                Notify("IsWellGroupsXVisible");
            }
        }
        private bool m_IsWellGroupsYVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type WellGroupsY. 
        /// </summary>
        public bool IsWellGroupsYVisible
        {
            get
            {
                return m_IsWellGroupsYVisible;
            }
            set
            {
                m_IsWellGroupsYVisible = value;
                Notify("IsWellGroupsYVisible");
            }
        }
        private bool m_IsFlowXVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type FlowX. 
        /// </summary>
        public bool IsFlowXVisible
        {
            get
            {
                return m_IsFlowXVisible;
            }
            set
            {
                m_IsFlowXVisible = value;
                Notify("IsFlowXVisible");
            }
        }
        private bool m_IsFlowYVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type FlowY. 
        /// </summary>
        public bool IsFlowYVisible
        {
            get
            {
                return m_IsFlowYVisible;
            }
            set
            {
                m_IsFlowYVisible = value;
                Notify("IsFlowYVisible");
            }
        }
        private bool m_IsTempVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type Temp. 
        /// </summary>
        public bool IsTempVisible
        {
            get
            {
                return m_IsTempVisible;
            }
            set
            {
                m_IsTempVisible = value;
                Notify("IsTempVisible");
            }
        }
        private bool m_IsGasVisible;
        /// <summary>
        /// Gets and sets whether to be visible columns of type Gas. 
        /// </summary>
        public bool IsGasVisible
        {
            get
            {
                return m_IsGasVisible;
            }
            set
            {
                m_IsGasVisible = value;
                Notify("IsGasVisible");
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Call constructor.
        /// </summary>
        public DataTableSettingsViewModel()
        {

        }
        #endregion

        /// <summary>
        /// Empty until LoadColumnNames runs. Until then, OK and Select All iterate over nothing and
        /// change no flag.
        /// </summary>
        ObservableCollection<ColumnList> m_columnList = new ObservableCollection<ColumnList>();
        /// <summary>
        /// Loads names of all the columns available in summary table.
        /// </summary>
        public void LoadColumnNames()
        {
            // A fresh list is built from the current flags on every call, so checkbox changes not
            // confirmed with OK are discarded when the dialog is reopened. The field is set
            // directly, so no DataTableSettingsColumnList notification is raised; call this before
            // the view reads the property.
            m_columnList = new ObservableCollection<ColumnList>();
            m_columnList.Add(new ColumnList { ColumnName = "Time", IsChecked = IsTimeVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Step", IsChecked = IsStepVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Repetition", IsChecked = IsRepetitionVisible });
            // The display order pairs each well group column with its pressure column. The
            // Pressure labels map to the Flow flags.
            m_columnList.Add(new ColumnList { ColumnName = "Well Groups X", IsChecked = IsWellGroupsXVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Pressure X", IsChecked = IsFlowXVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Well Groups Y", IsChecked = IsWellGroupsYVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Pressure Y", IsChecked = IsFlowYVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Temp", IsChecked = IsTempVisible });
            m_columnList.Add(new ColumnList { ColumnName = "Gas", IsChecked = IsGasVisible });
        }

        /// <summary>
        /// Gets and sets column names of Summary Table
        /// </summary>
        public ObservableCollection<ColumnList> DataTableSettingsColumnList
        {
            get
            {
                return m_columnList;
            }
            set
            {
                m_columnList = value;
                Notify("DataTableSettingsColumnList");
            }
        }

        /// <summary>
        /// Delegate Command, invoked when OK button is clicked in Data Table Settings.
        /// </summary>
        public DelegateCommand OkCommand
        {
            get
            {
                // Created on first use, so every binding gets the same command instance.
                if (m_okCommand == null)
                {
                    m_okCommand = new DelegateCommand(this.ExecuteOkCommand, this.CanExecuteOkCommand);
                }
                return m_okCommand;
            }
        }

        /// <summary>
        /// Delegate Command, invoked when SelectAll button is clicked in Data Table Settings.
        /// </summary>
        public DelegateCommand SelectAllCommand
        {
            get
            {
                if (m_selectAllCommand == null)
                {
                    m_selectAllCommand = new DelegateCommand(this.ExecuteSelectAllCommand, this.CanExecuteSelectAllCommand);
                }
                return m_selectAllCommand;
            }
        }

        /// <summary>
        /// Initializes the Sender's instance (In this case, DataTableSettingsDataTemplate, having a DataTable Settings's Layout)
        /// </summary>
        /// <param name="sender"></param>
        public void Initialize(object sender)
        {
            m_settingWindow = sender;
        }

        /// <summary>
        /// Executes when OK button is clicked, which effects in whether to show the columns or not in 'Data' tab.
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteOkCommand(object sender)
        {
            // Copies the pending checkbox states onto the visibility flags; this is the only place
            // the flags change. ColumnList.IsVisible is not touched.
            foreach (var s in m_columnList)
            {
                string value = s.ColumnName;

                // Names must match the labels in LoadColumnNames exactly; a row with any other
                // name is skipped without error.
                switch (value)
                {
                    case "Time":
                        // Each setter notifies even when the value is unchanged, so one OK raises
                        // a change event for every listed column.
                        IsTimeVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Step":
                        IsStepVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Repetition":
                        IsRepetitionVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Well Groups X":
                        IsWellGroupsXVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Pressure X":
                        IsFlowXVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Well Groups Y":
                        IsWellGroupsYVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Pressure Y":
                        IsFlowYVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Temp":
                        IsTempVisible = (s.IsChecked == true) ? true : false;
                        break;
                    case "Gas":
                        IsGasVisible = (s.IsChecked == true) ? true : false;
                        break;
                }
            }
        }

        /// <summary>
        /// Always true, so the OK button stays enabled even when the list is empty.
        /// </summary>
        public bool CanExecuteOkCommand(object sender)
        {
            return true;
        }

        /// <summary>
        /// Executes when SelectAll button is clicked, which effects in the selection of all the columns of Summary Table.
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteSelectAllCommand(object sender)
        {
            // Only ticks the boxes. The visibility flags stay as they are until OK runs.
            foreach (var s in m_columnList)
            {
                s.IsChecked = true;
            }
        }

        public bool CanExecuteSelectAllCommand(object sender)
        {
            return true;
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

    /// <summary>
    /// One row of the column settings dialog. IsChecked holds the pending choice, which the owning
    /// view model reads on OK.
    /// </summary>
    public class ColumnList : INotifyPropertyChanged
    {
        #region Properties

        private string _columnName;
        /// <summary>
        /// Gets and sets name of the column
        /// </summary>
        public string ColumnName
        {
            get
            {
                return _columnName;
            }
            set
            {
                _columnName = value;
                Notify("ColumnName");
            }
        }

        /// <summary>
        /// Unchecked by default. LoadColumnNames sets it from the matching visibility flag.
        /// </summary>
        private bool _isChecked = false;
        /// <summary>
        /// Gets and sets whether a column shall be selected or unselected
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                Notify("IsChecked");
            }
        }

        private bool _isVisible;
        /// <summary>
        /// Gets and sets whether a column is visible in Summary Table, or not
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                Notify("IsVisible");
            }
        }
        #endregion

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
