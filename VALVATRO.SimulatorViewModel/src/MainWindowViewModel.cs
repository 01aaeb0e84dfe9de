/*
 * View model for the simulator's main window. The view invokes the lazily built commands, and each
 * command hands its work to the Simulator singleton. The bool properties raise PropertyChanged so
 * the bound controls can enable or disable themselves. Starting and stopping the server flip one
 * shared set of flags (start, stop, preferences, save log) in opposite directions. Initialize
 * configures the simulator, loads default registers, reads the XML preferences and may start the
 * server automatically. MainWindowRef must be set once to give the dialogs an owner, and errors go
 * out through OnShowError rather than being displayed here.
 */
using System;
using System.ComponentModel;
using VALVATRO.SimulatorLibrary;
using VALVATRO.CommonLibrary;
using CommonLibrary;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using VALVATRO.SimulatorUIControls;
using System.Xml;

namespace VALVATRO.SimulatorViewModel
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        #region Local Variables
        private bool m_isServerStarted;
        /// <summary>
        /// The initial values describe a stopped server: start and preferences are on, stop and
        /// save log are off. The start and stop paths flip these four flags together.
        /// </summary>
        private bool m_isStartServerEnabled = true;
        private bool m_isStopServerEnabled;
        private bool m_isPreferencesEnabled = true;
        private bool m_IsSaveLogEnabled;
        private bool m_IsSaveRegistersEnabled = true;
        private bool m_IsRestoreSavedRegistersEnabled = true;
        private bool m_IsRestoreDefaultRegistersEnabled = true;
        /// <summary>
        /// Backing field for IsConnectionAlive; in this class it changes only through that
        /// property's setter.
        /// </summary>
        private bool m_isConnectionAlive;
        /// <summary>
        /// Holds the result of the automatic start in StartServerOnRecentComSetting; that method is
        /// the only place it is assigned.
        /// </summary>
        private bool m_IsStarted;
        /// <summary>
        /// Write-once owner for the dialogs, held as object; MainWindowRef enforces the single
        /// assignment.
        /// </summary>
        private object m_mainWindowRef;
        /// <summary>
        /// Null means no cursor override; log saving sets Wait, and the finally blocks of several
        /// commands put it back to null.
        /// </summary>
        private Cursor m_windowCursor;

        /// <summary>
        /// Each command field starts null and is filled on the first read of its public property,
        /// then reused.
        /// </summary>
        private DelegateCommand m_startServerCommand;
        private DelegateCommand m_stopServerCommand;
        private DelegateCommand m_preferencesCommand;
        private DelegateCommand m_saveLogCommand;
        private DelegateCommand m_saveRegistersCommand;
        private DelegateCommand m_restoreSavedRegistersCommand;
        private DelegateCommand m_restoreDefaultRegistersCommand;
        private DelegateCommand m_exitCommand;

        #endregion

        #region Events

        /// <summary>
        /// Signature for error reports: the exception plus a caption-style message for the
        /// subscriber to display.
        /// </summary>
        public delegate void ShowError(Exception ex, string errorMessage);
        /// <summary>
        /// With no subscriber attached, ShowErrorMessage does nothing, so errors go unreported.
        /// </summary>
        public event ShowError OnShowError;
        #endregion

        #region Public Commands

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public MainWindowViewModel()
        {
        }

        #endregion

        #region Commands Implementation

        /// <summary>
        /// When StartServer returns true, the four flags flip so stop is the only server action
        /// available and preferences and log saving are locked while running. A false return is
        /// reported as a COM port error and opens the preferences dialog. An exception is only
        /// reported and does not open the dialog.
        /// </summary>
        public void ExecuteStartServerCommand(object sender)
        {
            try
            {
                if (Simulator.Instance().StartServer())
                {
                    IsStartServerEnabled = false;
                    IsStopServerEnabled = true;
                    IsPreferencesEnabled = false;
                    IsSaveLogEnabled = false;
                }
                else
                {
                    ShowErrorMessage(new Exception("Failed to connect com port. Please configure settings to start communication."),
                                        "Error while starting Server.");
                    // Null is acceptable because ExecutePreferencesCommand never reads its sender.
                    ExecutePreferencesCommand(null);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage( ex, "Error while starting Server.");
            }
        }

        /// <summary>
        /// Mirror of the start path. The flags go back to the stopped state only when StopServer
        /// returns true; a false return changes nothing and shows no error.
        /// </summary>
        public void ExecuteStopServerCommand(object sender)
        {
            try
            {
                if (Simulator.Instance().StopServer())
                {
                    IsStartServerEnabled = true;
                    IsStopServerEnabled = false;
                    IsPreferencesEnabled  = true;
                    IsSaveLogEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "Error while stoping Server.");
            }
        }

        /// <summary>
        /// Shutdown ends the application directly; this method does not call Close, so stopping the
        /// server is left to whoever calls that.
        /// </summary>
        public void ExecuteExitCommand(object sender)
        {    
            Application.Current.Shutdown();       
        }

        public void ExecutePreferencesCommand(object sender)
        {
           
            // The dialog is modal. ConfigureSettings runs only when ShowDialog returns true, so
            // cancelling or closing it leaves the simulator's settings unchanged.
            PreferencesDialogBox preferencesDialogBox = new PreferencesDialogBox();
            // The `as` cast gives null when MainWindowRef is unset or is not a Window, and the
            // dialog then has no owner.
            preferencesDialogBox.Owner = MainWindowRef as Window;

            if ( preferencesDialogBox.ShowDialog() == true )
            {
                Simulator.Instance().ConfigureSettings();
            }
        }

        public void ExecuteSaveLogCommand(object sender)
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();

                // Set default file extension 
                saveFileDialog.AddExtension = true;
                saveFileDialog.DefaultExt = "txt;";

                // Set filter for file extension and default file extension 
                saveFileDialog.Filter = "Log Text file (*.txt)|*.txt";

                // Set title 
                saveFileDialog.Title = "Save Server Log Files";

                // Set the initial directory 
                saveFileDialog.InitialDirectory = @"C:\";

                // Restore the default dir being checked 
                saveFileDialog.RestoreDirectory = true;

                // Set the default file name 
                saveFileDialog.FileName = "ServerLog";

                // Set File existence checking 
                saveFileDialog.CheckFileExists = false;

                // The wait cursor is set only after the user confirms a file name. The finally
                // block clears it on cancel, success and failure alike.
                if (saveFileDialog.ShowDialog() == true)
                {
                    WindowCursor = Cursors.Wait;

                    Simulator.Instance().SaveServerLog(saveFileDialog.FileName);
                }
            }
            catch (Exception exception)
            {
                // The exception text appears both in the message and in the exception object
                // passed along.
                ShowErrorMessage(exception,
                    string.Format("Error while saving server log. \n {0}", exception.Message));
            }
            finally
            {
               WindowCursor = null;
            }
        }

        /// <summary>
        /// Takes the snapshot without asking for a file name; where it is stored is decided inside
        /// Simulator.
        /// </summary>
        public void ExecuteSaveRegistersCommand(object sender)
        {
            try
            {
                Simulator.Instance().SaveRegisterSnapShot();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "Error while saving registers.");
            }
            finally
            {
                WindowCursor = null;
            }
        }

        /// <summary>
        /// The dialog supplies the register offset that LoadRegisterSnapShot uses. Cancelling skips
        /// the load entirely, and dialog or load exceptions are reported through OnShowError.
        /// </summary>
        public void ExecuteRestoreSavedRegistersCommand(object sender)
        {
            try
            {
                RestoreSavedRegisterDialogBox restoreSavedRegisterDialogBox = new RestoreSavedRegisterDialogBox();
                restoreSavedRegisterDialogBox.Owner = MainWindowRef as Window;

                if (restoreSavedRegisterDialogBox.ShowDialog() == true)
                {
                    int registerOffset = restoreSavedRegisterDialogBox.GetRegisterOffset();

                    Simulator.Instance().LoadRegisterSnapShot(registerOffset);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "Error while restoring saved register.");
            }
            finally
            {
                WindowCursor = null;
            }
        }

        /// <summary>
        /// No try/catch here, so an exception from LoadDefaultRegister reaches whatever invoked the
        /// command.
        /// </summary>
        public void ExecuteRestoreDefaultRegistersCommand(object sender)
        {
            Simulator.Instance().LoadDefaultRegister();
        }


        /// <summary>
        /// Every CanExecute method returns true. Availability is expressed through the Is...Enabled
        /// properties instead of through command state.
        /// </summary>
        public bool CanExecuteExitCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteStartServerCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteStopServerCommand(object sender)
        {
            return true;
        }

        public bool CanExecutePreferencesCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteSaveLogCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteSaveRegistersCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteRestoreSavedRegistersCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteRestoreDefaultRegistersCommand(object sender)
        {
            return true;
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the first non-null assignment is stored, and any later assignment throws. Assigning
        /// null while the field is still null leaves it unset, so a real window can be assigned
        /// afterwards.
        /// </summary>
        public object MainWindowRef
        {
            get { return m_mainWindowRef; }
            set 
            {
                if (m_mainWindowRef == null)
                    m_mainWindowRef = value; 
                else
                    throw new Exception("MainWindow is already set.");
            }
        }

        /// <summary>
        /// Intializes the Application, Called upon loading.
        /// </summary>
        public void Initialize()
        {
            // Each call to Initialize adds another handler to the singleton's event; the handler
            // body is empty.
            Simulator.Instance().OnIsCommunicationAlive += new Simulator.IsCommunicationAlive(MainWindowViewModel_OnIsCommunicationAlive);

            // Settings and default registers are loaded before any automatic start below, so a
            // started server runs with them in place.
            Simulator.Instance().ConfigureSettings();

            Simulator.Instance().LoadDefaultRegister();

            ConfigAccess.ConfigTool.CreateSimulatorConfig();

            // A missing file is created by GetConfiguration. A malformed file makes Load throw,
            // and this method does not catch that.
            XmlDocument xmlDocument = GetConfiguration();

            if (xmlDocument == null)
                return;

            // The expected shape is a Preference root holding ModbusConnection/ComPort and
            // DirectSimulator/Simulator. Each lookup is null-guarded, so a missing element yields
            // a null string instead of an exception.
            XmlNode node = xmlDocument.SelectSingleNode("Preference/ModbusConnection");
            XmlNode comPortNode = node != null ? node.SelectSingleNode("ComPort") : null;
            string comPort = comPortNode != null ? comPortNode.InnerText : null;

            XmlNode node1 = xmlDocument.SelectSingleNode("Preference/DirectSimulator");
            XmlNode direcrComPortNode = node1 != null ? node1.SelectSingleNode("Simulator") : null;
            string direcrComPort = direcrComPortNode != null ? direcrComPortNode.InnerText : null;

            // ModbusConnection is checked first. It starts the server when its IsSelected
            // attribute equals "True" in any letter case and ComPort text is non-empty, so
            // IsSelected="true" with ComPort "COM3" starts. IsSelected="True" with an empty
            // ComPort falls through to the same test on DirectSimulator and its Simulator text.
            // Both branches start in the same way.
            if (node != null && node.Attributes["IsSelected"] != null &&
                   string.Equals(node.Attributes["IsSelected"].Value, "True", StringComparison.CurrentCultureIgnoreCase) && !String.IsNullOrEmpty(comPort))
            {
                StartServerOnRecentComSetting();
            }
            else if (node1 != null && node1.Attributes["IsSelected"] != null &&
                       string.Equals(node1.Attributes["IsSelected"].Value, "True", StringComparison.CurrentCultureIgnoreCase) && !String.IsNullOrEmpty(direcrComPort))
            {
                StartServerOnRecentComSetting();
            }
        }

        /// <summary>
        /// Applies the same flag changes as ExecuteStartServerCommand on success. On failure it
        /// shows no error and opens no dialog, so the window simply stays in the stopped state.
        /// </summary>
        private void StartServerOnRecentComSetting()
        {
            m_IsStarted = Simulator.Instance().StartServer();
            if (m_IsStarted)
            {
                IsStartServerEnabled = false;
                IsStopServerEnabled = true;
                IsPreferencesEnabled = false;
                IsSaveLogEnabled = false;
            }
        }
        /// <summary>
        /// Close the MainWindow
        /// </summary>
        public void Close()
        {
            // StopServer runs before Simulator.Close. Any exception is swallowed so closing
            // continues, but if StopServer throws, Simulator.Close is skipped.
            try
            {
                Simulator.Instance().StopServer();
                Simulator.Instance().Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Like every flag property below, the setter raises the notification even when the value
        /// does not change.
        /// </summary>
        public bool IsConnectionAlive
        {
            get { return m_isConnectionAlive; }
            set
            {
                m_isConnectionAlive = value;
                Notify("IsConnectionAlive");
            }
        }

        /// <summary>
        /// Enabled flags for the toolbar and menu actions. The start and stop paths change only
        /// start, stop, preferences and save log; the register flags keep their initial true unless
        /// set from outside.
        /// </summary>
        public bool IsStartServerEnabled
        {
            get { return m_isStartServerEnabled; }
            set
            {
                m_isStartServerEnabled = value;
                Notify("IsStartServerEnabled");
            }
        }

        public bool IsStopServerEnabled
        {
            get { return m_isStopServerEnabled; }
            set
            {
                m_isStopServerEnabled = value;
                Notify("IsStopServerEnabled");
            }
        }

        public bool IsPreferencesEnabled
        {
            get { return m_isPreferencesEnabled; }
            set
            {
                m_isPreferencesEnabled = value;
                Notify("IsPreferencesEnabled");
            }
        }

        public bool IsSaveLogEnabled
        {
            get { return m_IsSaveLogEnabled; }
            set
            {
                m_IsSaveLogEnabled = value;
                Notify("IsSaveLogEnabled");
            }
        }

        public bool IsSaveRegistersEnabled
        {
            get { return m_IsSaveRegistersEnabled; }
            set
            {
                m_IsSaveRegistersEnabled = value;
                Notify("IsSaveRegistersEnabled");
            }
        }

        public bool IsRestoreSavedRegistersEnabled
        {
            get { return m_IsRestoreSavedRegistersEnabled; }
            set
            {
                m_IsRestoreSavedRegistersEnabled = value;
                Notify("IsRestoreSavedRegistersEnabled");
            }
        }

        public bool IsRestoreDefaultRegistersEnabled
        {
            get { return m_IsRestoreDefaultRegistersEnabled; }
            set
            {
                m_IsRestoreDefaultRegistersEnabled = value;
                Notify("IsRestoreDefaultRegistersEnabled");
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// This callback called when Modbus communication ok or not
        /// </summary>
        /// <param name="isAlive"></param>
        private void MainWindowViewModel_OnIsCommunicationAlive(bool isAlive)
        {
        }

        /// <summary>
        /// The path is the user settings folder joined with a backslash and SimulatorConfig.xml. If
        /// the file is absent, CreateConfig receives the empty document and the path. Otherwise the
        /// existing file is loaded into the document. A document object is returned in both cases.
        /// </summary>
        private XmlDocument GetConfiguration()
        {
            XmlDocument xmlDocument = new XmlDocument();

            string path = ConfigAccess.ConfigTool.GetUserSettingsPath();
            path += @"\SimulatorConfig.xml";

            if (!File.Exists(path))
            {
                ConfigAccess.ConfigTool.CreateConfig(xmlDocument, path);
            }
            else
            {
                // Loading the configuration file
                xmlDocument.Load(path);
            }

            return xmlDocument;
        }

        /// <summary>
        /// The null check keeps error reporting from throwing when nothing has subscribed.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string errorMessage)
        {        
                if (OnShowError != null)
                    OnShowError(ex, errorMessage);            
        }

        #endregion

        #region INotifying Interface Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify UI clients for dynamic property change
        /// </summary>
        /// <param name="propertyName"></param>
        private void Notify(string propertyName)
        {               
                // Raised with the literal property name, which must match the public property a
                // binding targets, or the update is ignored.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));            
        }

        #endregion

        /// <summary>
        /// Notifies on every set so a bound cursor updates; null clears the wait cursor set while
        /// the log is saved.
        /// </summary>
        public Cursor WindowCursor
        {
            get { return m_windowCursor; }
            set { m_windowCursor = value; Notify("WindowCursor"); }
        }

        /// <summary>
        /// Built on first access with its Execute and CanExecute pair; later reads return the same
        /// instance, as with every command property below.
        /// </summary>
        public DelegateCommand StartServerCommand
        {
            get
            {               
                    if (m_startServerCommand == null)
                        m_startServerCommand = new DelegateCommand(ExecuteStartServerCommand, CanExecuteStartServerCommand);
                    return m_startServerCommand;                
            }
        }

        public DelegateCommand ExitCommand
        {
            get
            {              
                    if (m_exitCommand == null)
                        m_exitCommand = new DelegateCommand(ExecuteExitCommand, CanExecuteExitCommand);
                    return m_exitCommand;               
            }
        }

        public DelegateCommand StopServerCommand
        {
            get
            {                
                    if (m_stopServerCommand == null)
                        m_stopServerCommand = new DelegateCommand(ExecuteStopServerCommand, CanExecuteStopServerCommand);
                    return m_stopServerCommand;                
            }
        }

        public DelegateCommand PreferencesCommand
        {
            get
            {               
                    if (m_preferencesCommand == null)
                        m_preferencesCommand = new DelegateCommand(ExecutePreferencesCommand, CanExecutePreferencesCommand);
                    return m_preferencesCommand;               
            }
        }

        public DelegateCommand SaveLogCommand
        {
            get
            {               
                    if (m_saveLogCommand == null)
                        m_saveLogCommand = new DelegateCommand(ExecuteSaveLogCommand, CanExecuteSaveLogCommand);
                    return m_saveLogCommand;               
            }
        }

        public DelegateCommand SaveRegistersCommand
        {
            get
            {                
                    if (m_saveRegistersCommand == null)
                        m_saveRegistersCommand = new DelegateCommand(ExecuteSaveRegistersCommand, CanExecuteSaveRegistersCommand);
                    return m_saveRegistersCommand;                
            }
        }

        public DelegateCommand RestoreSavedRegistersCommand
        {
            get
            {
                    // Same lazy pattern; the command passes the dialog-chosen register offset on
                    // to the simulator.
                    if (m_restoreSavedRegistersCommand == null)
                        m_restoreSavedRegistersCommand =
                            new DelegateCommand(ExecuteRestoreSavedRegistersCommand, CanExecuteRestoreSavedRegistersCommand);
                    return m_restoreSavedRegistersCommand;               
            }
        }

        public DelegateCommand RestoreDefaultRegistersCommand
        {
            get
            {               
                    // Same lazy pattern; executing this command can throw out of the command
                    // because its Execute method has no try/catch.
                    if (m_restoreDefaultRegistersCommand == null)
                        m_restoreDefaultRegistersCommand =
                            new DelegateCommand(ExecuteRestoreDefaultRegistersCommand, CanExecuteRestoreDefaultRegistersCommand);
                    return m_restoreDefaultRegistersCommand;                
            }
        }
    }
}
