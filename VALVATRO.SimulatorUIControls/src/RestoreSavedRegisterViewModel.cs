/*
 * Backs a dialog that picks one saved simulator snapshot by index. Initialize counts the .txt
 * files in a fixed snapshot folder under ApplicationData. When files exist it enables the up-down
 * control with range 0 to count-1; when there are none it disables the control and sets
 * RegisterOffset to -1. OK closes the window passed as the command parameter with DialogResult
 * true; cancel sets RegisterOffset to -1 first and then closes with false, so the caller reads -1
 * as no selection.
 */
using System;
using System.ComponentModel;
using VALVATRO.CommonLibrary;
using CommonLibrary;
using System.Runtime.CompilerServices;
using System.Windows;
using System.IO;

namespace VALVATRO.SimulatorUIControls
{
    public class RestoreSavedRegisterViewModel : INotifyPropertyChanged
    {
        #region Declaration
        private DelegateCommand m_cancelCommand;
        private DelegateCommand m_okCommand;
        /// <summary>
        /// Selected snapshot index, bound to the up-down control; -1 means none chosen, and it
        /// starts at 0.
        /// </summary>
        private int m_RegisterOffset;
        private int m_MinimumValue;
        private int m_MaximumValue;
        private bool m_IsDecimalUpDownEnabled;
        #endregion

        #region Properties
        public int RegisterOffset
        {
            get { return m_RegisterOffset; }
            set
            {
                m_RegisterOffset = value;
                Notify("RegisterOffset");
            }
        }
        public int MinimumValue
        {
            get { return m_MinimumValue; }
            set
            {
                m_MinimumValue = value;
                Notify("MinimumValue");
            }
        }
        public int MaximumValue
        {
            get { return m_MaximumValue; }
            set
            {
                m_MaximumValue = value;
                Notify("MaximumValue");
            }
        }
        public bool IsDecimalUpDownEnabled
        {
            get { return m_IsDecimalUpDownEnabled; }
            set
            {
                m_IsDecimalUpDownEnabled = value;
                Notify("IsDecimalUpDownEnabled");
            }
        }

        public DelegateCommand OkCommand
        {
            get
            {
                if (m_okCommand == null)
                {
                    m_okCommand = new DelegateCommand(ExecuteOkCommand, CanExecuteOkCommand);
                }

                return m_okCommand;
            }
        }
        public DelegateCommand CancelCommand
        {
            get
            {
                if (m_cancelCommand == null)
                {
                    m_cancelCommand = new DelegateCommand(ExecuteCancelCommand, CanExecuteCancelCommand);
                }

                return m_cancelCommand;
            }
        }
        #endregion
        #region Method
        /// <summary>
        /// sender is the command parameter; nothing happens unless it is a Window.
        /// </summary>
        public void ExecuteOkCommand(object sender)
        {
            Window parentWindow = sender as Window;
            if (parentWindow != null)
            {
                parentWindow.DialogResult = true;
                parentWindow.Close();
            }
        }
        public bool CanExecuteOkCommand(object sender)
        {
            return true;
        }
        public void ExecuteCancelCommand(object sender)
        {
            Window parentWindow = sender as Window;
            if (parentWindow != null)
            {
                // Set before closing so the caller, reading it after the dialog returns, sees -1.
                RegisterOffset = -1;
                parentWindow.DialogResult = false;
                parentWindow.Close();
            }
        }
        public bool CanExecuteCancelCommand(object sender)
        {
            return true;
        }

        public void Initialize()
        {           
            try
            {
                string snapshotPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Synevel\\IxraNo\\VALVATRO2\\SimulatorSnapshots";
                // Counts only .txt files directly in the folder; Directory.GetFiles throws if the
                // folder does not exist, and the catch below passes that exception on.
                int minutesCount = Directory.GetFiles(snapshotPath, "*.txt").Length;
                if (minutesCount > 0)
                {
                    IsDecimalUpDownEnabled = true;
                    MinimumValue = 0;
                    // For example, three files give the range 0 to 2; RegisterOffset keeps its
                    // current value.
                    MaximumValue = minutesCount-1;
                }
                else
                {
                    RegisterOffset = -1;
                    IsDecimalUpDownEnabled = false;
                }
            }
            catch(Exception)
            {
                // The bare throw rethrows with the original stack trace, so the caller of
                // Initialize handles the failure.
                throw;
            }
        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

}
