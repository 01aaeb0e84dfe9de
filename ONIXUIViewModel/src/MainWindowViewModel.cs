/*
 * Backs the main window of an instrument-control application. It keeps the menu enable flags, the
 * window title, the seal/unseal text and the recent-file names as notifying properties, and wraps
 * each menu action in a lazily created DelegateCommand. Experiment state lives in the Experiment
 * and ClientApplication singletons, which the open, create, save and close flows read and reset.
 * Device events are marshalled through the dispatcher captured at construction, so the object must
 * be built on the UI thread, and Initialize must then be called to wire application events,
 * connect the instrument and start the remote servers. As IRemoteExperimentHandler, it runs the
 * same experiment operations for remote callers through Dispatcher.Invoke and reports any failed
 * precondition as false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DeviceManagerInterface;
using CommonLibrary;
using CommonUIControl;
using ClientApplication;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Configuration;
using ConfigAccess;
using ApplicationModel;
using PlatesConfigurationViewModel;
using InstrumentLogger;
using System.Linq;
using ServiceManager;
using System.Diagnostics;
using RemoteHandlerInterface;
using System.Text.RegularExpressions;

namespace ONIXUIViewModel
{
    /// <summary>
    /// Serves both as the binding source for the main window (through INotifyPropertyChanged) and
    /// as the remote experiment handler that ClientApplication is given during Initialize.
    /// </summary>
    public class MainWindowViewModel : IRemoteExperimentHandler, INotifyPropertyChanged
    {
        #region Global constant Variables
        /// <summary>
        /// Starting menu state before any experiment is open: file and instrument actions are on,
        /// while close, export and the experiment views are off until an experiment is created or
        /// opened. Initialize later forces save off through SetVisiblityToMenuControls.
        /// </summary>
        private bool m_IsStartNewExperimentEnabled = true;
        private bool m_IsOpenExperimentEnabled = true;
        private bool m_IsExportRunDataEnabled = false;
        private bool m_IsSaveExperimentEnabled = true;
        private bool m_IsCloseExperimentEnabled = false;
        private bool m_IsExitEnabled = true;
        private bool m_IsStartScreenEnabled = true;
        private bool m_IsManualModeEnabled = false;
        private bool m_IsPlateLayoutEnabled = false;
        private bool m_IsProtocolEditorEnabled = false;
        private bool m_IsDataViewEnabled = false;
        private bool m_IsInstrumentConfigurationEnabled = true;
        private bool m_IsInstrumentSelfCheckEnabled = true;
        private bool m_IsManifoldCleaningEnabled = true;
        private bool m_IsPlateTypesEnabled = true;
        private bool m_IsSealUnsealPlateEnabled = true;
        /// <summary>
        /// Stays false until the first device refresh, which then mirrors whether the device port
        /// is open.
        /// </summary>
        private bool m_SealUnsealMenuEnabled = false;
        /// <summary>
        /// Filled in the constructor from m_isPlateSealed, which starts as false, so the first text
        /// is "Seal Plate".
        /// </summary>
        private string m_SealUnsealText = string.Empty;

        private string m_WindowTitle = string.Empty;

        #endregion

        #region Instance Variables
        /// <summary>
        /// May be null when ClientApplication supplies no device service. The event handlers are
        /// only subscribed when it is non-null, and the other members that touch it test it for
        /// null first.
        /// </summary>
        private IDeviceService m_deviceService;
        /// <summary>
        /// Full paths of the three recent experiments, read from keys File1 to File3 in the
        /// RecentFiles section of the user INI file. The matching display names are held in the
        /// m_...RecentFileName fields further down.
        /// </summary>
        private string m_firstRecentFilePath = string.Empty;
        private string m_secondRecentFilePath = string.Empty;
        private string m_thirdRecentFilePath = string.Empty;
        /// <summary>
        /// Overwritten on every device refresh from bit 2 of the MBR_flags0 register, and flipped
        /// locally when the seal dialog returns OK. ManualOpenWellGroups refuses to run while it is
        /// false.
        /// </summary>
        private bool m_isPlateSealed = false;
        /// <summary>
        /// User INI file opened in the constructor. The sections used here are
        /// DefaultSaveExperimentPath, SelectedPlateType, RecentFiles and Automation.
        /// </summary>
        private INIFile m_objfile;
        private bool m_isErrorTrayOpen = false;
        /// <summary>
        /// Device messages shown to the user. Each entry's Key is an EventType name, and that key
        /// is what the show handler deduplicates on and what the remove handler searches for.
        /// </summary>
        private ObservableCollection<MessageData> m_messageCollection = new ObservableCollection<MessageData>();
        #endregion

        #region Progress Control
        /// <summary>
        /// Wait indicator. BeginWaiting and EndWaiting are paired in try/finally in
        /// OpenExperimentFile and StartNewExperiment, so the indicator ends even when loading
        /// fails.
        /// </summary>
        ProgressManager progressManager = new ProgressManager();
        #endregion

        /// <summary>
        /// Captured while the field initialisers run, so it belongs to the thread that constructs
        /// this object. All BeginInvoke and Invoke calls below queue work onto that thread.
        /// </summary>
        private Dispatcher m_currentDispatcher = Dispatcher.CurrentDispatcher;

        #region Constructor
        public MainWindowViewModel()
        {
            // Modules are configured before the device service is requested from the same
            // application instance.
            ClientApplication.ClientApplication.Instance().ConfigureModules(Constants.Screens);

            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            if (m_deviceService != null)
            {
                // Both handlers may be raised off the UI thread. The refresh handler moves its
                // work onto the dispatcher, while the communication handler runs its logging
                // directly and only queues message-window updates.
                m_deviceService.OnRefreshDeviceData += m_deviceService_OnRefreshDeviceData;

                m_deviceService.OnLogCommunicationMessage += m_deviceService_OnLogCommunicationMessage;
            }

            // Written to the field without notification, because nothing can be bound yet while
            // the constructor runs.
            m_SealUnsealText = m_isPlateSealed ? "Unseal Plate" : "Seal Plate";

            // The title falls back to the bare application name only when plate, manifold and save
            // path are all empty. Otherwise it stays empty until the next device refresh, or until
            // an experiment action calls ShowWindowTitleBar.
            m_objfile = new INIFile(ConfigTool.GetUserINIPath());
            //if lastly opened plate and maifold is empty than Set title as VALVATRO2
            if ((string.IsNullOrEmpty(Experiment.Instance().SelectedPlateName)) &&
                (string.IsNullOrEmpty(Experiment.Instance().SelectedManiFoldName)) &&
                (string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath)))
            {
                WindowTitle = "VALVATRO2";
            }
            // Help topics are built once here and are not rescanned later.
            initializeHelpTopicsFolder();
        }
        #endregion

        /// <summary>
        /// method to Notify title bar to show title and Manifold with plate along with filename 
        /// </summary>
        private void ShowWindowTitleBar()
        {
            // An empty or null save path gives an empty name, which selects the shorter format.
            // For example, save path "D:\Exp\run1" plus the experiment extension, plate "P96" and
            // manifold "M1" gives the application name followed by " - run1 (P96/M1)".
            string fileName = Path.GetFileNameWithoutExtension(Experiment.Instance().SelectedSaveExperimentFilePath);

            if (string.IsNullOrEmpty(fileName))
            {
                WindowTitle = string.Format("{0} - ({1}/{2})", "VALVATRO2",
                                            Experiment.Instance().SelectedPlateName,
                                            Experiment.Instance().SelectedManiFoldName);
            }
            else
            {
                WindowTitle = string.Format("{0} - {1} ({2}/{3})", "VALVATRO2",
                                            fileName, Experiment.Instance().SelectedPlateName,
                                            Experiment.Instance().SelectedManiFoldName);
            }
        }

        /// <summary>
        /// To initialize help topics menu item folder 
        /// </summary>
        private void initializeHelpTopicsFolder()
        {
            // This local shadows the property of the same name and is only published at the end,
            // so the property stays null when the help folder does not exist.
            var HelpTopicsVMCollection = new ObservableCollection<HelpTopicsViewModel>();
            string folderPath = ConfigTool.GetHelpPath();

            if (Directory.Exists(folderPath))
            {
                // The manual goes first when it exists. Every other file in the folder follows in
                // enumeration order, and the manual is skipped there by exact string comparison
                // with this combined path.
                string filepath = Path.Combine(folderPath, "VALVATRO2 Manual.pdf");
                if (File.Exists(filepath))
                {
                    HelpTopicsVMCollection.Add(new HelpTopicsViewModel(filepath));
                }
                foreach (var fileName in Directory.EnumerateFiles(folderPath))
                {
                    if (File.Exists(fileName))
                    {
                        if (fileName != filepath)
                        {
                            HelpTopicsVMCollection.Add(new HelpTopicsViewModel(fileName));
                        }
                    }
                }

                // Assigned through the auto-property, which raises no change notification, so a
                // binding only sees it if it is read after construction.
                this.HelpTopicsVMCollection = HelpTopicsVMCollection;
            }
        }

        /// <summary>
        /// Method called with a specific frequency, mainly gives all the device data
        /// </summary>
        private void m_deviceService_OnRefreshDeviceData()
        {
            // The device service calls this periodically. The work is queued with BeginInvoke so
            // the caller is not blocked, and any exception inside it is swallowed, so one failed
            // register read only skips that tick.
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    short statusReg = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                    // Bit 2 of the status word is taken as the plate seal state, and the menu text
                    // follows it on every tick.
                    m_isPlateSealed = DeviceDataUtil.GetBitValue(statusReg, 2);
                    SealUnsealText = m_isPlateSealed ? "Unseal Plate" : "Seal Plate";
                    SealUnsealMenuEnabled = m_deviceService.IsOpen();
                    // Export is allowed only while no procedure-mode sequence runs and the
                    // experiment already has a save path. A new unsaved experiment therefore loses
                    // the export option at the next tick.
                    IsExportRunDataEnabled = !Experiment.Instance().IsProcedureModeRunSequenseRunning &&
                                             !string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath);
                    IsInstrumentSelfCheckEnabled = !Experiment.Instance().IsProcedureModeRunSequenseRunning;
                    IsInstrumentSelfCheckEnabled = !m_deviceService.IsSequenceRunning;
                    IsManifoldCleaningEnabled = IsInstrumentSelfCheckEnabled;
                    // Save needs a selected plate and no procedure-mode run in progress.
                    IsSaveExperimentEnabled = (!string.IsNullOrEmpty(Experiment.Instance().SelectedPlateName) && !Experiment.Instance().IsProcedureModeRunSequenseRunning);
                    // Title and recent files are refreshed on every tick once both plate and
                    // manifold are chosen. Until then the start-screen title is left as it is.
                    if (!string.IsNullOrEmpty(Experiment.Instance().SelectedPlateName) &&
                        !string.IsNullOrEmpty(Experiment.Instance().SelectedManiFoldName))
                    {
                        ShowWindowTitleBar();
                        SetRecentFilesToMenu();
                    }
                }
                catch (Exception exc)
                {

                }
            }),null);
        }

        #region Public Methods

        /// <summary>
        /// Required data before UI Initialization
        /// </summary>
        public void Initialize()
        {
            // Falls back to the literal "1.0.0" when the application reports no version, so the
            // launch log line always carries a version string.
            string appVersion = (!string.IsNullOrEmpty(ClientApplication.ClientApplication.Instance().ApplicationVersion)) ?
                                 ClientApplication.ClientApplication.Instance().ApplicationVersion : "1.0.0";
            InstrumentLogger.InstrumentLogger.Instance().Initialize();
            InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.APPLICATION_LAUNCHED, string.Format("Application launched (Software version: {0})", appVersion));

            // Events are wired before this object is registered as the remote handler and before
            // the remote servers start at the end. A remote call therefore arrives only after the
            // handlers are attached.
            ClientApplication.ClientApplication.Instance().OnShowMessageWindow += MainWindowViewModel_OnShowMessageWindow;
            ClientApplication.ClientApplication.Instance().OnShowErrorNotifyTray += MainWindowViewModel_OnShowErrorNotifyTray;
            ClientApplication.ClientApplication.Instance().OnRemoveMessage += MainWindowViewModel_OnRemoveMessage;
            ClientApplication.ClientApplication.Instance().OnOpenExperimentBasedOnPrevious += MainWindowViewModel_OnOpenExperimentBasedOnPrevious;
            ClientApplication.ClientApplication.Instance().OnCloseExperiment += MainWindowViewModel_OnCloseExperiment;
            ClientApplication.ClientApplication.Instance().InitializeRemoteExperimentHandler(this);
            ClientApplication.ClientApplication.Instance().Navigate("START_SCREEN");
            // Menu flags come from the INI plate selection, and the recent-file menu from the INI
            // RecentFiles section.
            SetVisiblityToMenuControls();
            SetRecentFilesToMenu();
            // The boolean result is ignored here. TryConnectInstrument reports the outcome itself
            // through OnDeviceConnectionStatus.
            TryConnectInstrument();
            CheckForWebServiceAndOCX();

        }
        /// <summary>
        /// Returns true only when saveData is set, a target path exists or was chosen, and
        /// SaveExperimentFile succeeds. The experiment is closed in every non-throwing case,
        /// including when the user cancels the save dialog.
        /// </summary>
        public bool SaveAndCloseExperiment(bool saveData)
        {
            bool isSaved = false;

            try
            {
                #region Save the data
                if (saveData)
                {
                    bool showSaveFileDialog = true;

                    // The dialog only appears when the experiment has never been saved. Otherwise
                    // the existing path is saved to directly.
                    if (Experiment.Instance().SelectedSaveExperimentFilePath == (string.Empty))
                    {
                        string path = m_objfile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", string.Empty);
                        SaveFileDialog sf = new SaveFileDialog();
                        sf.InitialDirectory = (string.IsNullOrEmpty(path) ? ConfigTool.GetUserExperimentPath() : Convert.ToString(path));
                        sf.Filter = "Experiment Files (*.valvatroExp)|*.ValvatroExp";
                        sf.FilterIndex = 1;
                        sf.DefaultExt = ".ValvatroExp";
						
						//default file name is set to todays date, followed by time followed by plate type used.
                        sf.FileName = Path.GetFileNameWithoutExtension(DateTime.Now.ToString("yyyy-MM-dd") + "_" +
                            DateTime.Now.ToString("HH-mm") + "_" +
                            m_objfile.IniReadValue("SelectedPlateType", "PlateFileName", string.Empty));
                        // Always-on-top windows are turned off for the life of the modal dialog
                        // and turned back on once it returns. The same bracket surrounds every
                        // dialog shown in this class.
                        ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                        // Value unwraps the nullable dialog result; false means the user
                        // cancelled, which skips the save below but not the close.
                        showSaveFileDialog = sf.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window).Value;
                        if (showSaveFileDialog)
                        {
                            Experiment.Instance().SelectedSaveExperimentFilePath = sf.FileName;
                            // The chosen folder is remembered as the starting folder for later
                            // save and open dialogs.
                            m_objfile.IniWriteValue("DefaultSaveExperimentPath", "FolderPath", Path.GetDirectoryName(sf.FileName));
                        }
                        ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                    }

                    if (showSaveFileDialog)
                    {
                        isSaved = Experiment.Instance().SaveExperimentFile();
                    }
                }
                #endregion

                // Runs whether or not the save happened, so choosing not to save, or cancelling
                // the file dialog, still discards the experiment.
                CloseExperimentFile();
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return isSaved;
        }

        /// <summary>
        /// Method to call before eitehr closing exp or starting a new(based on existing) one 
        /// </summary>
        private void CloseExperimentFile()
        {
            try
            {
                Experiment.Instance().CloseExperiment();
                ClientApplication.ClientApplication.Instance().CloseExperiment();
                // A new empty error/warning list is assigned, so the next experiment starts
                // without earlier entries.
                Experiment.Instance().ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();
                Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
                Experiment.Instance().SelectedFilePath = string.Empty;
                IsOpenExperimentEnabled = true;
                Experiment.Instance().IsExperimentFileChanged = false;
                // Navigation happens before the remaining flags are cleared, because
                // IsSaveExperimentEnabled and the flags below are simply assigned afterwards.
                ClientApplication.ClientApplication.Instance().Navigate("START_SCREEN");
                IsSaveExperimentEnabled = false;
                IsCloseExperimentEnabled = false;
                IsPlateTypesEnabled = true;
                IsExportRunDataEnabled = false;
                Experiment.Instance().IsProcedureModeRunSequenseRunning = false;
                Experiment.Instance().IsExperimentBasedOnPrevious = false;
                Experiment.Instance().ResetDualPressureMode();
                Experiment.Instance().SelectedPlateName = string.Empty;
                Experiment.Instance().SelectedManiFoldName = string.Empty;
                Experiment.Instance().SelectedPlateDefinitionFileName = string.Empty;
                WindowTitle = "VALVATRO2";
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
        #endregion

        #region Start New Experiment Command
        /// <summary>
        /// Shows the plate type selector modally. Only when the dialog leaves Tag set to "Ok" does
        /// the menu switch into experiment mode with a title that includes plate and manifold.
        /// IsExperimentRunComplete is cleared whatever the dialog result.
        /// </summary>
        public void ExecuteStartNewExperimentCommand(object sender)
        {
            // SetMainWindowOpacity(false) is applied for the whole flow and undone at the end. The
            // same pair brackets the open and recent-file commands.
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(false);
            Window window = ClientApplication.ClientApplication.Instance().GetWindow("PlatesConfigurationView.PlateTypeSelector", "PlatesConfigurationView");
            window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            window.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            if (window.Tag == "Ok")
            {
                // The plate and manifold names logged here are the ones the selector dialog left
                // on the Experiment singleton.
                InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.EXPERIMENT_CREATED, string.Format("Experiment created (Manifold: {0} Plate: {1})", Experiment.Instance().SelectedManiFoldName, Experiment.Instance().SelectedPlateName));
                IsOpenExperimentEnabled = false;
                IsSaveExperimentEnabled = true;
                IsCloseExperimentEnabled = true;
                IsPlateTypesEnabled = true;
                IsExportRunDataEnabled = true;
                ShowWindowTitleBar();
                IsManualModeEnabled = true;
                IsProtocolEditorEnabled = true;
                IsPlateLayoutEnabled = true;
                IsDataViewEnabled = true;
            }
            Experiment.Instance().IsExperimentRunComplete = false;
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(true);
        }

        /// <summary>
        /// If plate type already selected hen set the visiblity of manual mode etc to true
        /// </summary>
        public void SetVisiblityToMenuControls()
        {
            string selectedPlatefilePath = m_objfile.IniReadValue("SelectedPlateType", "PlateFileName", string.Empty);
            if (string.IsNullOrEmpty(selectedPlatefilePath))
            {
                IsManualModeEnabled = false;
                IsProtocolEditorEnabled = false;
                IsPlateLayoutEnabled = false;
                IsDataViewEnabled = false;
            }
            else
            {
                IsManualModeEnabled = true;
                IsProtocolEditorEnabled = true;
                IsPlateLayoutEnabled = true;
                IsDataViewEnabled = true;
            }
            IsSaveExperimentEnabled = false;
            IsExportRunDataEnabled = string.IsNullOrEmpty(Experiment.Instance().SelectedPlateName) ? false : true;
        }
        #endregion

        #region Open Experiment Command
        /// <summary>
        /// Lets the user pick an experiment file and hands it to OpenExperimentFile. Cancelling
        /// leaves the current state untouched.
        /// </summary>
        public void ExecuteOpenExperimentCommand(object sender)
        {
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(false);
            OpenFileDialog sf = new OpenFileDialog();
            string path = m_objfile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", string.Empty);
            if (string.IsNullOrEmpty(path))
            {
                path = ConfigTool.GetUserExperimentPath();
            }
            // GetFullPath turns a relative folder stored in the INI into an absolute one based on
            // the process's current directory.
            sf.InitialDirectory = Path.GetFullPath(path);
            sf.Filter = "Experiment Files (*.valvatroExp)|*.ValvatroExp";
            sf.FilterIndex = 1;
            sf.DefaultExt = ".ValvatroExp";

            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "do nothing".
            if (sf.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window) == true)
            {
                OpenExperimentFile(sf.FileName);
            }
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(true);
        }
        #endregion

        /// <summary>
        /// Method to Call Manifold cleaning dialog
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteManifoldCleaningDialogCommand(object sender)
        {
            Window window = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.ManifoldCleaningView", "InstrumentConfigurationView");
            window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            window.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        /// <summary>
        /// Method to Temperature calibration dialog
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteTemperatureCalibrationCommand(object sender)
        {
            Window window = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.TemperatureCalibrationView", "InstrumentConfigurationView");
            window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            window.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        #region Open Recent Experiment Command
        /// <summary>
        /// The sender is the display name of the clicked recent entry. It is compared in order with
        /// the three names, so when two entries share a file name from different folders, the
        /// earlier slot wins.
        /// </summary>
        public void ExecuteOpenRecentExperimentCommand(object sender)
        {
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(false);
            string experimentFile = string.Empty;

            if (sender != null)
            {
                if(string.Equals(FirstRecentFileName, sender.ToString()))
                {
                    experimentFile = m_objfile.IniReadValue("RecentFiles", "File1", string.Empty);
                }
                else if (string.Equals(SecondRecentFileName, sender.ToString()))
                {
                    experimentFile = m_objfile.IniReadValue("RecentFiles", "File2", string.Empty);
                }
                else if(string.Equals(ThirdRecentFileName, sender.ToString()))
                {
                    experimentFile = m_objfile.IniReadValue("RecentFiles", "File3", string.Empty);
                }
                // When no name matches, an empty path reaches OpenExperimentFile, which shows the
                // missing-file message and changes nothing.
                OpenExperimentFile(experimentFile);
            }
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(true);
        }

        /// <summary>
        /// Loads an existing experiment by setting both Experiment paths and navigating to the
        /// protocol view. On any exception it shows an error and clears both paths again.
        /// OpenExperiment(string) relies on this to detect failure, because it checks
        /// SelectedFilePath after this call returns.
        /// </summary>
        private void OpenExperimentFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    progressManager.BeginWaiting();
                    InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.EXPERIMENT_OPENED, string.Format("Experiment opened ({0})", fileName));
                    Experiment.Instance().ResetDualPressureMode();
                    Experiment.Instance().SelectedFilePath = fileName;
                    Experiment.Instance().SelectedSaveExperimentFilePath = fileName;
                    // The protocol view opens at "StartRun" when the loaded experiment reports a
                    // completed run, and at "ManualMode" otherwise.
                    ClientApplication.ClientApplication.Instance().Navigate("PROTOCOL_VIEW_CONTROL", new object[] { Experiment.Instance().IsExperimentRunComplete ? "StartRun" : "ManualMode" });
                    IsOpenExperimentEnabled = false;
                    IsCloseExperimentEnabled = true;
                    IsSaveExperimentEnabled = true;
                    IsPlateTypesEnabled = true;
                    IsExportRunDataEnabled = true;
                    ShowWindowTitleBar();
                    // The recent list is updated in the Experiment singleton first, and the menu
                    // is then reloaded from the INI.
                    Experiment.Instance().SaveRecentFiles();
                    SetRecentFilesToMenu();
                }
                catch (Exception exc)
                {
                    ValvatroMessageBox.Show("File is corrupt unable to open/file is not in correct format.", "VALVATRO2", Buttons.OK, Icons.Error);
                    Experiment.Instance().SelectedFilePath = string.Empty;
                    Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
                }
                finally
                {
                    progressManager.EndWaiting();
                }
            }
            else
            {
                // A path that no longer exists only produces an information box; paths and flags
                // are left as they were.
                ValvatroMessageBox.Show("File does not exist at this location.It has been either deleted or moved to different location.", "VALVATRO2", Icons.Information);
            }
        }

        #endregion

        #region New Experiment based on Previous
        /// <summary>
        /// Uses a chosen experiment as a template for a new, unsaved one. Afterwards the INI plate
        /// selection is set to the template's plate definition name plus ".PlateDefinition", so
        /// "Std96" is stored as "Std96.PlateDefinition". The log entry and INI write happen even if
        /// loading failed, because StartNewExperiment handles its own errors.
        /// </summary>
        public void ExecuteNewExperimentBasedOnPreviousCommand(object sender)
        {
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(false);
            OpenFileDialog sf = new OpenFileDialog();
            string path = m_objfile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", string.Empty);
            if (string.IsNullOrEmpty(path))
            {
                sf.InitialDirectory = ConfigTool.GetUserExperimentPath();
            }
            else
            {
                sf.InitialDirectory = Convert.ToString(path);
            }

            sf.Filter = "Experiment Files (*.valvatroExp)|*.ValvatroExp";
            sf.FilterIndex = 1;
            sf.DefaultExt = ".ValvatroExp";
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            if (sf.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window) == true)
            {
                StartNewExperiment(sf.FileName);
                InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.EXPERIMENT_CREATED_BASED_ON_PREVIOUS, string.Format("Experiment created based on previous ({0})", sf.FileName));
                m_objfile.IniWriteValue("SelectedPlateType", "PlateFileName", Experiment.Instance().SelectedPlateDefinitionFileName + ".PlateDefinition");
            }
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(true);
        }
        /// <summary>
        /// Loads the template through navigation with IsExperimentBasedOnPrevious set, and keeps
        /// the save path empty so a later save asks for a name. The finally block clears both paths
        /// on success and failure alike, so callers that need a path must set it afterwards, as
        /// CreateExperiment and OnOpenExperimentBasedOnPrevious do.
        /// </summary>
        private void StartNewExperiment(string fileName)
        {
            try
            {
                progressManager.BeginWaiting();
                Experiment.Instance().ResetDualPressureMode();
                Experiment.Instance().SelectedFilePath = fileName;
                Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
                Experiment.Instance().IsExperimentBasedOnPrevious = true;
                // New experiments always start in manual mode, whatever state the template was in.
                string[] navParam = { "ManualMode" };
                ClientApplication.ClientApplication.Instance().Navigate("PROTOCOL_VIEW_CONTROL", navParam);
                IsOpenExperimentEnabled = false;
                IsCloseExperimentEnabled = true;
                IsSaveExperimentEnabled = true;
                IsPlateTypesEnabled = true;
                IsExportRunDataEnabled = true;
                ShowWindowTitleBar();
            }
            catch (Exception exc)
            {
                ValvatroMessageBox.Show("File is corrupt unable to open/file is not in correct format.", "VALVATRO2", Buttons.OK, Icons.Error);
            }
            finally
            {
                progressManager.EndWaiting();
                Experiment.Instance().SelectedFilePath = string.Empty;
                Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
            }
        }
        #endregion

        #region Print Experiment Report
        /// <summary>
        /// The report is produced by the shared ExperimentReport instance with the argument true.
        /// The save flows call the same method with false.
        /// </summary>
        public void ExecutePrintExperimentReportCommand(object sender)
        {
            DataExport.ExperimentReport.Instance().ExportDocument(true);
        }
        #endregion

        #region Export Run Data
        /// <summary>
        /// The export itself is done by ExperimentReport and reads nothing from this class.
        /// </summary>
        public void ExecuteExportRunDataCommand(object sender)
        {
            DataExport.ExperimentReport.Instance().ExportTSVDocument();
        }
        #endregion

        #region Save Experiment
       
        /// <summary>
        /// Menu save. The confirmation call on Experiment decides whether a save happened. Only
        /// then are export, the title and the recent files refreshed, and a report exported with
        /// false when automatic PDF saving is on.
        /// </summary>
        public void ExecuteSaveExperimentCommand(object sender)
        {
            if (Experiment.Instance().SaveExperimentFileConfirmation())
            {
                IsExportRunDataEnabled = true;
                ShowWindowTitleBar();
                SetRecentFilesToMenu();
                if (ClientApplication.ClientApplication.Instance().IsAutomaticallyPdfSave)
                {
                    DataExport.ExperimentReport.Instance().ExportDocument(false);
                }
            }
        }
		
        #endregion

        #region Recent file menu operations
        /// <summary>
        /// Reloads all three recent slots from the INI. A display name is rebuilt from its path
        /// only when the path is non-empty.
        /// </summary>
        private void SetRecentFilesToMenu()
        {
            FirstRecentFilePath = m_objfile.IniReadValue("RecentFiles", "File1", string.Empty);
            if (!string.IsNullOrEmpty(FirstRecentFilePath))
                FirstRecentFileName = Path.GetFileName(FirstRecentFilePath);
            SecondRecentFilePath = m_objfile.IniReadValue("RecentFiles", "File2", string.Empty);
            if(!string.IsNullOrEmpty(SecondRecentFilePath))
                SecondRecentFileName = Path.GetFileName(SecondRecentFilePath);
            ThirdRecentFilePath = m_objfile.IniReadValue("RecentFiles", "File3", string.Empty);
            if(!string.IsNullOrEmpty(ThirdRecentFilePath))
                ThirdRecentFileName = Path.GetFileName(ThirdRecentFilePath);
        }
        #endregion

        #region Close Experiment
        /// <summary>
        /// A running sequence blocks closing. With unsaved changes the user chooses Yes (save, then
        /// close), No (close without saving) or Cancel (keep it open). Exceptions from the save or
        /// close steps are written to the console instead of being shown.
        /// </summary>
        public void ExecuteCloseExperimentCommand(object sender)
        {
            try
            {
                if (IsSequenceRunning)
                {
                    ValvatroMessageBox.Show("A protocol or sequence is currently running. You need to abort it or wait for its completion before you can close this experiment.", "VALVATRO2", Buttons.OK, Icons.Stop);
                    return;
                }

                bool saveData = false;
                if (Experiment.Instance().IsExperimentFileChanged)
                {
                    ValvatroDialogResult result = ValvatroMessageBox.Show("This experiment contains changes that have not been saved. Would you like to save them?", "VALVATRO2", Buttons.YesNoCancel, Icons.Warning);

                    if (result == ValvatroDialogResult.Cancel)
                    {
                        return;
                    }
                    else
                    {
                        if (result == ValvatroDialogResult.Yes)
                        {
                            saveData = true;
                        }
                        // Export is turned off for both Yes and No, before the close resets it
                        // anyway.
                        IsExportRunDataEnabled = false;
                    }
                }
                SaveAndCloseExperiment(saveData);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error while closing exp: "+exc.Message);
                Console.WriteLine("Stack trace for closing exp: "+ exc.StackTrace);
            }
        }
        #endregion

        #region Exit
        public void ExecuteExitCommand(object sender)
        {
            // A missing or non-Window reference skips the close call, and the check below then
            // clears the procedure run flag.
            var mainWindow = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            if (mainWindow != null) mainWindow.Close();
            // The main window refuses to close while a sequence runs, and then stays visible.
            if (mainWindow == null || !mainWindow.IsVisible)
                Experiment.Instance().IsProcedureModeRunSequenseRunning = false;
        }
        #endregion

        #region Instrument Configuration
        /// <summary>
        /// Opens the instrument settings dialog. Failures, such as a view that cannot be created,
        /// only reach the console.
        /// </summary>
        public void ExecuteInstrumentConfigurationCommand(object sender)
        {
            try
            {
                Window window = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.SettingsDialog", "InstrumentConfigurationView");
                window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                window.ShowDialog();
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }
        #endregion

        #region Instrument Selft check
        /// <summary>
        /// Opens the self-check view modally. Any exception, including failure to create the
        /// window, is swallowed.
        /// </summary>
        public void ExecuteInstrumentSelfCheckCommand(object sender)
        {
            try
            {
                Window window = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.InstrumentSelfCheckView", "InstrumentConfigurationView");
                window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                window.ShowDialog();
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            }
            catch (Exception exc)
            {

            }
        }
        #endregion

        #region Plate Tyeps
        /// <summary>
        /// Opens the plate types dialog. When it returns with Tag "OK", the menu flags are
        /// recalculated because they depend on the plate selection stored in the INI.
        /// </summary>
        public void ExecutePlateTypesCommand(object sender)
        {
            try
            {
                Window window = ClientApplication.ClientApplication.Instance().GetWindow("PlatesConfigurationView.PlateTypesView", "PlatesConfigurationView");
                window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                window.ShowDialog();
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                if (window.Tag != null && window.Tag.ToString() == "OK")
                {
                    SetVisiblityToMenuControls();
                }
            }
            catch (Exception exc)
            {

            }
        }
		
        #endregion

        #region Seal/Unseal Plate
        /// <summary>
        /// The seal dialog gets its own view model, seeded with the current seal flag and whether a
        /// sequence runs (false when there is no device service). On OK the local flag is flipped
        /// and the text updated, and the next device refresh replaces both with the register value.
        /// </summary>
        public void ExecuteSealUnsealPlateCommand(object sender)
        {
            Window window = ClientApplication.ClientApplication.Instance().GetWindow("PlatesConfigurationView.SealUnsealPlateView", "PlatesConfigurationView");
            IDeviceService sr = ClientApplication.ClientApplication.Instance().GetDeviceService();
            window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SealUnsealPlateViewModel vm = new SealUnsealPlateViewModel();
            vm.IsPlateSealed = m_isPlateSealed;
            vm.IsProtocolRunning = (sr != null) ? sr.IsSequenceRunning : false;
            window.DataContext = vm;
            // SetText is called after the seal and running flags are assigned, so it works from
            // the final values.
            vm.SetText();

            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            window.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            if (window.Tag != null && window.Tag.ToString() == "OK")
            {
                m_isPlateSealed = !m_isPlateSealed;
                SealUnsealText = m_isPlateSealed ? "Unseal Plate" : "Seal Plate";
            }
        }
        #endregion



        #region Help Topics
        /// <summary>
        /// Opens the manual by passing its path to Process.Start. A missing file or missing viewer
        /// ends up on the console rather than in a message box.
        /// </summary>
        public void ExecuteHelpTopicsCommand(object sender)
        {
            try
            {
                string localPath = Path.Combine(ConfigTool.GetHelpPath(), "VALVATRO2 Manual.pdf");
                Process.Start(localPath);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }
        #endregion

        #region Technical Support
        public void ExecuteTechnicalSupportCommand(object sender)
        {
            Window window = ClientApplication.ClientApplication.Instance().GetWindow("PlatesConfigurationView.TechnicalSupportWindowView", "PlatesConfigurationView");
            window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            window.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }
        #endregion

        #region About
        public void ExecuteAboutCommand(object sender)
        {
            Window window = ClientApplication.ClientApplication.Instance().GetWindow("PlatesConfigurationView.AboutWindowView", "PlatesConfigurationView");
            window.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            window.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }
        #endregion

        #region PropertyChangedImplementation

        /// <summary>
        /// Starts the remote web server and the COM server when the Automation section enables them
        /// and they are not already running. Convert.ToBoolean accepts "true" or "false" in any
        /// case, and any other text throws out of Initialize. The port value, with default "8888",
        /// is passed to the web server unchanged.
        /// </summary>
        private void CheckForWebServiceAndOCX()
        {
            bool boolResult = Convert.ToBoolean(m_objfile.IniReadValue("Automation", "IsWebServiceEnable", "false"));
            if (!RemoteServiceManager.Instance().IsWebServiceEnable)
            {
                if (boolResult)
                {
                    string strUrl = m_objfile.IniReadValue("Automation", "WebServicePort", "8888");
                    if (!string.IsNullOrEmpty(strUrl))
                    {
                        RemoteServiceManager.Instance().StartValvatroWebServer(strUrl);
                    }
                }
            }

            bool boolOCXResult = Convert.ToBoolean(m_objfile.IniReadValue("Automation", "IsOCXServerEnabled", "false"));
            if (!RemoteServiceManager.Instance().IsOCXServerStarted)
            {
                if (boolOCXResult)
                {
                    RemoteServiceManager.Instance().StartCOMServer();
                }
            }
        }
        #endregion

        #region Set
        /// <summary>
        /// Every CanExecute returns true, so no command ever disables itself. Availability is
        /// carried separately by the Is...Enabled properties that this class updates.
        /// </summary>
        public bool CanExecuteStartNewExperimentCommand(object sender) { return true; }
        public bool CanExecuteOpenExperimentCommand(object sender) { return true; }
        public bool CanExecuteOpenRecentExperimentCommand(object sender) { return true; }
        public bool CanExecuteNewExperimentBasedOnPreviousCommand(object sender) { return true; }
        public bool CanExecutePrintExperimentReportCommand(object sender) { return true; }
        public bool CanExecuteExportRunDataCommand(object sender) { return true; }
        public bool CanExecuteSaveExperimentCommand(object sender) { return true; }
        public bool CanExecuteCloseExperimentCommand(object sender) { return true; }
        public bool CanExecuteExitCommand(object sender) { return true; }
        public bool CanExecuteInstrumentConfigurationCommand(object sender) { return true; }
        public bool CanExecuteInstrumentSelfCheckCommand(object sender) { return true; }
        public bool CanExecutePlateTypesCommand(object sender) { return true; }
        public bool CanExecuteSealUnsealPlateCommand(object sender) { return true; }
        public bool CanExecuteManifoldCleaningDialogCommand(object sender) { return true; }
        public bool CanExecuteTemperatureCalibrationCommand(object sender) { return true; }
        public bool CanExecuteHelpTopicsCommand(object sender) { return true; }
        public bool CanExecuteTechnicalSupportCommand(object sender) { return true; }
        public bool CanExecuteAboutCommand(object sender) { return true; }
        #endregion

        #region setter

        /// <summary>
        /// Each command is created on the first read and cached in its backing field. The same
        /// instance is returned from then on, and the command properties below follow this same
        /// pattern.
        /// </summary>
        public ICommand StartNewExperimentCommand
        {
            get
            {
                return m_StartNewExperimentCommand ??
                  (m_StartNewExperimentCommand = new DelegateCommand(ExecuteStartNewExperimentCommand, CanExecuteStartNewExperimentCommand));
            }
        }
        private DelegateCommand m_StartNewExperimentCommand;

        public ICommand OpenExperimentCommand
        {
            get
            {
                return m_OpenExperimentCommand ??
                  (m_OpenExperimentCommand = new DelegateCommand(ExecuteOpenExperimentCommand, CanExecuteOpenExperimentCommand));
            }
        }
        private DelegateCommand m_OpenExperimentCommand;

        public ICommand OpenRecentExperimentCommand
        {
            get
            {
                return m_OpenRecentExperimentCommand ??
                  (m_OpenRecentExperimentCommand = new DelegateCommand(ExecuteOpenRecentExperimentCommand, CanExecuteOpenRecentExperimentCommand));
            }
        }
        private DelegateCommand m_OpenRecentExperimentCommand;

        public ICommand NewExperimentBasedOnPreviousCommand
        {
            get
            {
                return m_NewExperimentBasedOnPreviousCommand ??
                  (m_NewExperimentBasedOnPreviousCommand = new DelegateCommand(ExecuteNewExperimentBasedOnPreviousCommand, CanExecuteNewExperimentBasedOnPreviousCommand));
            }
        }
        private DelegateCommand m_NewExperimentBasedOnPreviousCommand;

        public ICommand PrintExperimentReportCommand
        {
            get
            {
                return m_PrintExperimentReportCommand ??
                  (m_PrintExperimentReportCommand = new DelegateCommand(ExecutePrintExperimentReportCommand, CanExecutePrintExperimentReportCommand));
            }
        }
        private DelegateCommand m_PrintExperimentReportCommand;

        public ICommand ExportRunDataCommand
        {
            get
            {
                return m_ExportRunDataCommand ??
                  (m_ExportRunDataCommand = new DelegateCommand(ExecuteExportRunDataCommand, CanExecuteExportRunDataCommand));
            }
        }
        private DelegateCommand m_ExportRunDataCommand;

        public ICommand SaveExperimentCommand
        {
            get
            {
                return m_SaveExperimentCommand ??
                  (m_SaveExperimentCommand = new DelegateCommand(ExecuteSaveExperimentCommand, CanExecuteSaveExperimentCommand));
            }
        }
        private DelegateCommand m_SaveExperimentCommand;

        public ICommand CloseExperimentCommand
        {
            get
            {
                return m_CloseExperimentCommand ??
                  (m_CloseExperimentCommand = new DelegateCommand(ExecuteCloseExperimentCommand, CanExecuteCloseExperimentCommand));
            }
        }
        private DelegateCommand m_CloseExperimentCommand;

        public ICommand ExitCommand
        {
            get
            {
                return m_ExitCommand ??
                  (m_ExitCommand = new DelegateCommand(ExecuteExitCommand, CanExecuteExitCommand));
            }
        }
        private DelegateCommand m_ExitCommand;

        public ICommand InstrumentConfigurationCommand
        {
            get
            {
                return m_InstrumentConfigurationCommand ??
                  (m_InstrumentConfigurationCommand = new DelegateCommand(ExecuteInstrumentConfigurationCommand, CanExecuteInstrumentConfigurationCommand));
            }
        }
        private DelegateCommand m_InstrumentConfigurationCommand;

        public ICommand InstrumentSelfCheckCommand
        {
            get
            {
                return m_InstrumentSelfCheckCommand ??
                  (m_InstrumentSelfCheckCommand = new DelegateCommand(ExecuteInstrumentSelfCheckCommand, CanExecuteInstrumentSelfCheckCommand));
            }
        }
        private DelegateCommand m_InstrumentSelfCheckCommand;

        public ICommand PlateTypesCommand
        {
            get
            {
                return m_PlateTypesCommand ??
                  (m_PlateTypesCommand = new DelegateCommand(ExecutePlateTypesCommand, CanExecutePlateTypesCommand));
            }
        }
        private DelegateCommand m_PlateTypesCommand;

        public ICommand SealUnsealPlateCommand
        {
            get
            {
                return m_SealUnsealPlateCommand ??
                  (m_SealUnsealPlateCommand = new DelegateCommand(ExecuteSealUnsealPlateCommand, CanExecuteSealUnsealPlateCommand));
            }
        }
        private DelegateCommand m_SealUnsealPlateCommand;

        public ICommand ManifoldCleaningDialogCommand
        {
            get
            {
                return m_ManifoldCleaningDialogCommand ??
                  (m_ManifoldCleaningDialogCommand = new DelegateCommand(ExecuteManifoldCleaningDialogCommand, CanExecuteManifoldCleaningDialogCommand));
            }
        }
        private DelegateCommand m_ManifoldCleaningDialogCommand;

        public ICommand TemperatureCalibrationCommand
        {
            get
            {
                return m_TemperatureCalibrationCommand ??
                  (m_TemperatureCalibrationCommand = new DelegateCommand(ExecuteTemperatureCalibrationCommand, CanExecuteTemperatureCalibrationCommand));
            }
        }
        private DelegateCommand m_TemperatureCalibrationCommand;

        public ICommand HelpTopicsCommand
        {
            get
            {
                return m_HelpTopicsCommand ??
                  (m_HelpTopicsCommand = new DelegateCommand(ExecuteHelpTopicsCommand, CanExecuteHelpTopicsCommand));
            }
        }
        private DelegateCommand m_HelpTopicsCommand;

        public ICommand TechnicalSupportCommand
        {
            get
            {
                return m_TechnicalSupportCommand ??
                  (m_TechnicalSupportCommand = new DelegateCommand(ExecuteTechnicalSupportCommand, CanExecuteTechnicalSupportCommand));
            }
        }
        private DelegateCommand m_TechnicalSupportCommand;

        public ICommand AboutCommand
        {
            get
            {
                return m_AboutCommand ??
                  (m_AboutCommand = new DelegateCommand(ExecuteAboutCommand, CanExecuteAboutCommand));
            }
        }
        private DelegateCommand m_AboutCommand;

        /// <summary>
        /// This class only ever sets it to true, from the error-tray event. The public setter lets
        /// the view close the tray again.
        /// </summary>
        public bool IsErrorTrayOpen
        {
            get
            {
                return m_isErrorTrayOpen;
            }
            set
            {
                m_isErrorTrayOpen = value;
                Notify("IsErrorTrayOpen");
            }
        }
        /// <summary>
        /// False when there is no device service, so the guards that use it treat a missing
        /// instrument as idle.
        /// </summary>
        public bool IsSequenceRunning
        {
            get
            {
                return m_deviceService != null && m_deviceService.IsSequenceRunning;
            }
        }
        /// <summary>
        /// Reads straight through to Experiment and raises no notification, so bindings only see
        /// changes when they read it again.
        /// </summary>
        public bool IsExperimentDirty
        {
            get
            {
                return Experiment.Instance().IsExperimentFileChanged;
            }
        }
        /// <summary>
        /// Each flag setter raises PropertyChanged on every assignment, even when the value is
        /// unchanged, so the periodic device refresh re-notifies bound controls on every tick.
        /// </summary>
        public bool IsStartNewExperimentEnabled
        {
            get
            {
                return m_IsStartNewExperimentEnabled;
            }
            set
            {
                m_IsStartNewExperimentEnabled = value;
                Notify("IsStartNewExperimentEnabled");
            }
        }
        public bool IsOpenExperimentEnabled
        {
            get
            {
                return m_IsOpenExperimentEnabled;
            }
            set
            {
                m_IsOpenExperimentEnabled = value;
                Notify("IsOpenExperimentEnabled");
            }
        }
        public bool IsExportRunDataEnabled
        {
            get
            {
                return m_IsExportRunDataEnabled;
            }
            set
            {
                m_IsExportRunDataEnabled = value;
                Notify("IsExportRunDataEnabled");
            }
        }
        public bool IsSaveExperimentEnabled
        {
            get
            {
                return m_IsSaveExperimentEnabled;
            }
            set
            {
                m_IsSaveExperimentEnabled = value;
                Notify("IsSaveExperimentEnabled");
            }
        }
        public bool IsCloseExperimentEnabled
        {
            get
            {
                return m_IsCloseExperimentEnabled;
            }
            set
            {
                m_IsCloseExperimentEnabled = value;
                Notify("IsCloseExperimentEnabled");
            }
        }
        public bool IsExitEnabled
        {
            get
            {
                return m_IsExitEnabled;
            }
            set
            {
                m_IsExitEnabled = value;
                Notify("IsExitEnabled");
            }
        }
        public bool IsStartScreenEnabled
        {
            get
            {
                return m_IsStartScreenEnabled;
            }
            set
            {
                m_IsStartScreenEnabled = value;
                Notify("IsStartScreenEnabled");
            }
        }
        public bool IsManualModeEnabled
        {
            get
            {
                return m_IsManualModeEnabled;
            }
            set
            {
                m_IsManualModeEnabled = value;
                Notify("IsManualModeEnabled");
            }
        }
        public bool IsPlateLayoutEnabled
        {
            get
            {
                return m_IsPlateLayoutEnabled;
            }
            set
            {
                m_IsPlateLayoutEnabled = value;
                Notify("IsPlateLayoutEnabled");
            }
        }
        public bool IsProtocolEditorEnabled
        {
            get
            {
                return m_IsProtocolEditorEnabled;
            }
            set
            {
                m_IsProtocolEditorEnabled = value;
                Notify("IsProtocolEditorEnabled");
            }
        }
        public bool IsDataViewEnabled
        {
            get
            {
                return m_IsDataViewEnabled;
            }
            set
            {
                m_IsDataViewEnabled = value;
                Notify("IsDataViewEnabled");
            }
        }
        public bool IsInstrumentConfigurationEnabled
        {
            get
            {
                return m_IsInstrumentConfigurationEnabled;
            }
            set
            {
                m_IsInstrumentConfigurationEnabled = value;
                Notify("IsInstrumentConfigurationEnabled");
            }
        }
        public bool IsInstrumentSelfCheckEnabled
        {
            get
            {
                return m_IsInstrumentSelfCheckEnabled;
            }
            set
            {
                m_IsInstrumentSelfCheckEnabled = value;
                Notify("IsInstrumentSelfCheckEnabled");
            }
        }
        public bool IsPlateTypesEnabled
        {
            get
            {
                return m_IsPlateTypesEnabled;
            }
            set
            {
                m_IsPlateTypesEnabled = value;
                Notify("IsPlateTypesEnabled");
            }
        }
        public bool IsSealUnsealPlateEnabled
        {
            get
            {
                return m_IsSealUnsealPlateEnabled;
            }
            set
            {
                m_IsSealUnsealPlateEnabled = value;
                Notify("IsSealUnsealPlateEnabled");
            }
        }
        public bool IsManifoldCleaningEnabled
        {
            get
            {
                return m_IsManifoldCleaningEnabled;
            }
            set
            {
                m_IsManifoldCleaningEnabled = value;
                Notify("IsManifoldCleaningEnabled");
            }
        }

        /// <summary>
        /// Driven by m_isPlateSealed: "Unseal Plate" when sealed, "Seal Plate" otherwise.
        /// </summary>
        public string SealUnsealText
        {
            get
            {
                return m_SealUnsealText;
            }
            set
            {
                m_SealUnsealText = value;
                Notify("SealUnsealText");
            }
        }

        /// <summary>
        /// Holds either the bare application name or the formatted title built by
        /// ShowWindowTitleBar.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return m_WindowTitle;
            }
            set
            {
                m_WindowTitle = value;
                Notify("WindowTitle");
            }
        }

        /// <summary>
        /// Mirrors IDeviceService.IsOpen on each device refresh.
        /// </summary>
        public bool SealUnsealMenuEnabled
        {
            get
            {
                return m_SealUnsealMenuEnabled;
            }
            set
            {
                m_SealUnsealMenuEnabled = value;
                Notify("SealUnsealMenuEnabled");
            }
        }

        /// <summary>
        /// The message show and remove handlers change this collection only on the dispatcher
        /// thread, where an ObservableCollection bound to the view has to be modified.
        /// </summary>
        public ObservableCollection<MessageData> MessageCollection
        {
            get
            {
                return m_messageCollection;
            }
            set
            {
                m_messageCollection = value;
            }
        }

        /// <summary>
        /// Either null or the list built by initializeHelpTopicsFolder, with the manual first when
        /// present.
        /// </summary>
        public ObservableCollection<HelpTopicsViewModel> HelpTopicsVMCollection { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool m_IsTemperatureSelected;
        public bool IsTemperatureSelected
        {
            get
            {
                return m_IsTemperatureSelected;
            }
            set
            {
                m_IsTemperatureSelected = value;
                Notify("IsTemperatureSelected");
            }
        }

        /// <summary>
        /// File name without folder for the first recent slot. ExecuteOpenRecentExperimentCommand
        /// compares the clicked sender against this value.
        /// </summary>
        public string FirstRecentFileName
        {
            get
            {
                return m_firstRecentFileName;
            }
            set
            {
                m_firstRecentFileName = value;
                Notify("FirstRecentFileName");
            }
        }

        public string SecondRecentFileName
        {
            get
            {
                return m_secondRecentFileName;
            }
            set
            {
                m_secondRecentFileName = value;
                Notify("SecondRecentFileName");
            }
        }
        public string ThirdRecentFileName
        {
            get
            {
                return m_thirdRecentFileName;
            }
            set
            {
                m_thirdRecentFileName = value;
                Notify("ThirdRecentFileName");
            }
        }

        private string m_firstRecentFileName = string.Empty;
        private string m_secondRecentFileName = string.Empty;
        private string m_thirdRecentFileName = string.Empty;

        /// <summary>
        /// Full path for slot File1, reloaded from the INI by SetRecentFilesToMenu.
        /// </summary>
        public string FirstRecentFilePath
        {
            get
            {
                return m_firstRecentFilePath;
            }
            set
            {
                m_firstRecentFilePath = value;
                Notify("FirstRecentFilePath");
            }
        }
        public string SecondRecentFilePath
        {
            get
            {
                return m_secondRecentFilePath;
            }
            set
            {
                m_secondRecentFilePath = value;
                Notify("SecondRecentFilePath");
            }
        }
        public string ThirdRecentFilePath
        {
            get
            {
                return m_thirdRecentFilePath;
            }
            set
            {
                m_thirdRecentFilePath = value;
                Notify("ThirdRecentFilePath");
            }
        }
        #endregion

        #region setter
        /// <summary>
        /// Tells the remote service manager that the application is closing before the shutdown
        /// event is logged.
        /// </summary>
        public void CloseApplication()
        {
            if (RemoteServiceManager.Instance() != null)
            {
                RemoteServiceManager.Instance().AppClosing();
            }
                InstrumentLogger.InstrumentLogger.Instance()
                .LogMessage(EventType.APPLICATION_SHUTDOWN, "Application shutdown");
        }

        /// <summary>
        /// Method called when the current experiment needs to be closed
        /// </summary>
        private void MainWindowViewModel_OnCloseExperiment()
        {
            CloseExperimentFile();
        }

        /// <summary>
        /// Method called when new experiment is created based on previous
        /// </summary>
        /// <param name="fileNameToOpen"></param>
        private void MainWindowViewModel_OnOpenExperimentBasedOnPrevious(string fileNameToOpen)
        {
            StartNewExperiment(fileNameToOpen);
            Experiment.Instance().SelectedFilePath = fileNameToOpen;
        }

        /// <summary>
        /// Method called when message window needs to be shown
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="status"></param>
        private void MainWindowViewModel_OnShowMessageWindow(EventType eventType, string caption, string message, string status)
        {
            // Queued onto the UI thread. For every type other than InfoIWFailed, a message with
            // the same key already in the list drops the new one, so a repeating flag shows once
            // until removed. Otherwise message and status are logged, and the caller's text is
            // replaced by the fixed text from GetDeviceMessage. An empty result adds nothing, so
            // unmapped types only reach the log.
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                        if (eventType != EventType.InfoIWFailed)
                        {
                            if (MessageCollection.Count > 0 &&
                                MessageCollection.Any(c => c.Key == eventType.ToString()))
                            {
                                // This return only leaves the queued lambda, which skips both
                                // logging and adding for the duplicate.
                                return;
                            }
                            InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, message);
                            if (!string.IsNullOrEmpty(status))
                            {
                                InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, status);
                            }
                            message = GetDeviceMessage(eventType);
                        }
                    // InfoIWFailed skips deduplication and logging, and its caller-supplied
                    // message is added as given when non-empty.
                    if (!string.IsNullOrEmpty(message))
                    {
                        MessageCollection.Add(new MessageData(eventType.ToString(), caption, message));
                    }
                }
                catch(Exception exc)
                {
                    ValvatroMessageBox.Show("Failed to Log message: " + (exc.Message != null ? exc.Message : "Unknown"));
                }
            }),null);
        }

        /// <summary>
        /// Method to enable the notify error(s) status
        /// </summary>
        private void MainWindowViewModel_OnShowErrorNotifyTray()
        {
            // Queued because the event may come from a non-UI thread while IsErrorTrayOpen is
            // bound.
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                    IsErrorTrayOpen = true;
            }),null);
        }

        /// <summary>
        /// Method called to remove error type message from the collection,
        /// currently used to remove IW Failure
        /// </summary>
        /// <param name="eventType"></param>
        private void MainWindowViewModel_OnRemoveMessage(EventType eventType)
        {
            // The empty check runs on the calling thread before queueing. Inside the queued work
            // only the first entry whose key matches the event type name is removed.
            if (MessageCollection.Count <= 0)
            { return; }
            m_currentDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        MessageData msgToBeDeleted = MessageCollection.FirstOrDefault(c => c.Key == eventType.ToString());
                        if (msgToBeDeleted != null)
                        {
                            MessageCollection.Remove(msgToBeDeleted);
                        }
                    }
                    catch (Exception exc)
                    {
                        ValvatroMessageBox.Show("Failed to remove Log message: " + (exc.Message != null ? exc.Message : "Unknown"));
                    }
            }),null);
        }

        /// <summary>
        ///Method to log communincation messages based on their event type 
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="message"></param>
        /// <param name="status"></param>
        private void m_deviceService_OnLogCommunicationMessage(EventType eventType, string message, string status)
        {
            // Sorts device communication events. A port-open event reports connection status and
            // is logged. Protocol end or abort is logged together with an optional status. Fault
            // flags go to the message list with caption "Error" and alert flags with caption
            // "Warning". Manifold-connected is either only logged or shown as a warning, depending
            // on a register bit. Every other type is ignored.
            switch (eventType)
            {
                case EventType.COMMUNICATION_OPENED:
                    // Called on the thread that raised the event, not through the dispatcher.
                    ClientApplication.ClientApplication.Instance().OnDeviceConnectionStatus(true);
                    InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, message);
                    break;
                case EventType.PROTOCOL_ENDED_SUCCESSFULLY:
                case EventType.PROTOCOL_ABORTED:
                    InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, message);
                    if (!string.IsNullOrEmpty(status))
                    {
                        InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, status);
                    }
                    break;
                case EventType.FLG_SYS_SEAL_LOST:
                case EventType.FLG_FM_CEPC_C_LEAK:
                case EventType.FLG_FM_CEPC_D_LEAK:
                case EventType.FLG_PM_PUMP_TIMEOUT:
                case EventType.FLG_SYS_MANIFOLD_INCOMP:
                    MainWindowViewModel_OnShowMessageWindow(eventType, "Error", message, status);
                    break;
                case EventType.FLG_FM_GAS_A_PRESENT:
                case EventType.FLG_FM_GAS_B_PRESENT:
                case EventType.FLG_FM_GAS_A_LOW:
                case EventType.FLG_FM_GAS_B_LOW:
                case EventType.FLG_FM_GASFLOW_TIMEOUT:
                case EventType.FLG_MM_H_TEMP_TIMEOUT:
                case EventType.FLG_MM_H_OVERTEMP:
                case EventType.FLG_MM_H_BLOWER_B_TIMEOUT:
                case EventType.FLG_MM_H_BLOWER_T_TIMEOUT:
                    MainWindowViewModel_OnShowMessageWindow(eventType, "Warning", message, status);
                    break;
                case EventType.FLG_SYS_MANIFOLD_CONNECTED:
                    // Bit 1 of MBR_flags0 is read synchronously on the event thread. When it is
                    // set, the event and status are only logged; otherwise the warning "Manifold
                    // not connected" is queued.
                    bool isOwUnInitialized = DeviceDataUtil.GetBitValue(m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0), 1);
                    if (isOwUnInitialized)
                    {
                        InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, message);
                        if (!string.IsNullOrEmpty(status))
                        {
                            InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, status);
                        }
                    }
                    else
                    {
                        MainWindowViewModel_OnShowMessageWindow(eventType, "Warning", message, status);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Method to object friendly message to show on observable collection
        /// </summary>
        /// <param name="eventType"></param>
        /// <returns></returns>
        private string GetDeviceMessage(EventType eventType)
        {
            // Maps each flag that the communication handler forwards to fixed user-facing text.
            // Any other type returns an empty string, which the message handler treats as nothing
            // to show.
            string message = string.Empty;
            switch (eventType)
            {
                case EventType.FLG_SYS_SEAL_LOST:
                    message = "Seal lost";
                    break;
                case EventType.FLG_FM_CEPC_C_LEAK:
                    message = "Pressure X leakage detected";
                    break;
                case EventType.FLG_FM_CEPC_D_LEAK:
                    message = "Pressure Y leakage detected";
                    break;
                case EventType.FLG_PM_PUMP_TIMEOUT:
                    message = "Pump error";
                    break;
                case EventType.FLG_SYS_MANIFOLD_INCOMP:
                    message = "Incompatible manifold connected";
                    break;
                case EventType.FLG_FM_GAS_A_PRESENT:
                    message = "Gas A empty or not connected";
                    break;
                case EventType.FLG_FM_GAS_B_PRESENT:
                    message = "Gas B empty or not connected";
                    break;
                case EventType.FLG_FM_GAS_A_LOW:
                    message = "Gas A low";
                    break;
                case EventType.FLG_FM_GAS_B_LOW:
                    message = "Gas B low";
                    break;
                case EventType.FLG_FM_GASFLOW_TIMEOUT:
                    message = "Incorrect gas flow detected";
                    break;
                case EventType.FLG_MM_H_TEMP_TIMEOUT:
                    message = "Manifold unable to reach target temperature";
                    break;
                case EventType.FLG_MM_H_OVERTEMP:
                    message = "Manifold overheating";
                    break;
                case EventType.FLG_MM_H_BLOWER_B_TIMEOUT:
                    message = "Manifold lower blower timed out";
                    break;
                case EventType.FLG_MM_H_BLOWER_T_TIMEOUT:
                    message = "Manifold upper blower timed out";
                    break;
                case EventType.FLG_SYS_MANIFOLD_CONNECTED:
                    message = "Manifold not connected";
                    break;
                default:
                    break;
            }
            return message;
        }

        // This method is called by the Set accessor of each NotifyPropertyChanged 
        // property in order to notify the UI of a property change. 
        private void Notify(string propertyName)
        {
            // Raises PropertyChanged with the given name when a listener is attached. The names
            // passed in are string literals, so renaming a property means editing its literal too.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IRemoteExperimentHandler
        /// <summary>
        /// True only when the main window reference exists, is a Window and is visible. It is read
        /// on the calling thread without the dispatcher.
        /// </summary>
        public bool IsApplicationVisible()
        {
            Window window = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            if (window != null && window.IsVisible)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a hidden window was actually shown. An already visible window or
        /// a missing reference gives false. Show runs synchronously on the UI thread through
        /// Invoke.
        /// </summary>
        public bool ShowApplication()
        {
            Window window = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            if (window != null)
            {
                if (!window.IsVisible)
                {
                    m_currentDispatcher.Invoke(() =>
                    {
                        window.Show();
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mirror of ShowApplication: true only when a visible window was hidden, with Hide run
        /// through Invoke.
        /// </summary>
        public bool HideApplication()
        {
            Window window = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            if (window != null)
            {
                if (window.IsVisible)
                {
                    m_currentDispatcher.Invoke(() =>
                    {
                        window.Hide();
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On the UI thread, closes any open experiment without saving and then runs the exit
        /// command. The result of CloseExperiment is ignored, so this reports true even when a
        /// running sequence blocked the close.
        /// </summary>
        public bool ExitApplication()
        {
            m_currentDispatcher.Invoke(() => 
            {
                CloseExperiment(false);
                ExecuteExitCommand(this);
            });
            return true;
        }

        /// <summary>
        /// experimentFile is filled from the save path before the open check, so a caller can
        /// receive a file name together with a false result. containsRunData is true only when the
        /// experiment holds non-empty run data text.
        /// </summary>
        public bool IsExperimentOpen(out string experimentFile, out bool containsRunData)
        {
            bool bExperimentIsOpen = false;
            experimentFile = string.Empty;
            containsRunData = false;

            //the last opened save experiment file, if any
            if (!string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath))
            {
                experimentFile = Experiment.Instance().SelectedSaveExperimentFilePath;
            }

            if (!ClientApplication.ClientApplication.Instance().IsExperimentOpen)
            {
                return false;
            }

            //has a run been successfully performed on the experiment file
            containsRunData = !string.IsNullOrEmpty(Experiment.Instance().RunDatatxtfileData);

            bExperimentIsOpen = true;

            return bExperimentIsOpen;
        }

        /// <summary>
        /// All preconditions are checked on the calling thread, and the work then moves to the UI
        /// thread. With save set, both the save path and the file path must exist. A failed
        /// SaveExperimentFile returns false and leaves the experiment open; otherwise Experiment
        /// and the menu are reset to the start-screen state.
        /// </summary>
        public bool CloseExperiment(bool save)
        {
            bool bSuccess = true;

            if (!ClientApplication.ClientApplication.Instance().IsExperimentOpen)
            {
                return false;  // Experiment not open
            }

            if (m_deviceService != null && m_deviceService.IsSequenceRunning)
            {
                return false;  // Sequence running, abort first
            }

            if (save)
            {
                if (string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath))
                {
                    return false;   // No save file name specified
                }

                if (string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath))
                {
                    return false;   // No file name specified
                }
            }

            m_currentDispatcher.Invoke(() => 
            {
                if (save)
                {
                    if (!Experiment.Instance().SaveExperimentFile())
                    {
                        bSuccess = false;
                        // Leaves the invoked lambda before any reset, so the experiment stays open
                        // and bSuccess reports the failure.
                        return;
                    }
                }

                Experiment.Instance().CloseExperiment();
                ClientApplication.ClientApplication.Instance().CloseExperiment();
                Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
                Experiment.Instance().SelectedFilePath = string.Empty;
                IsOpenExperimentEnabled = true;
                Experiment.Instance().IsExperimentFileChanged = false;
                ClientApplication.ClientApplication.Instance().Navigate("START_SCREEN");
                IsSaveExperimentEnabled = false;
                IsCloseExperimentEnabled = false;
                IsPlateTypesEnabled = true;
                IsExportRunDataEnabled = false;
                Experiment.Instance().IsProcedureModeRunSequenseRunning = false;
                Experiment.Instance().ResetDualPressureMode();
                Experiment.Instance().IsExperimentBasedOnPrevious = false;
                Experiment.Instance().SelectedPlateName = string.Empty;
                Experiment.Instance().SelectedManiFoldName = string.Empty;
                Experiment.Instance().SelectedPlateDefinitionFileName = string.Empty;
                WindowTitle = "VALVATRO2";
            });

            return bSuccess;
        }

        /// <summary>
        /// Needs an open experiment, no running sequence and a non-empty SelectedFilePath. The
        /// result is true only when a save path already existed and SaveExperimentFile succeeded.
        /// With no save path, the file is still written but false is returned and experimentFile
        /// stays empty.
        /// </summary>
        public bool SaveExperiment(out string experimentFile)
        {
            bool isSaved = false;
            experimentFile = string.Empty;

            if (!ClientApplication.ClientApplication.Instance().IsExperimentOpen)
            {
                return false;  // Experiment not open
            }

            if (m_deviceService != null && m_deviceService.IsSequenceRunning)
            {
                return false;  // Sequence running, abort first
            }

            if (string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath))
            {
                return false;   // No file name specified
            }


            // The folder is recorded in the INI before the save is attempted, so it is kept even
            // if writing then fails.
            if (!string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath))
            {
                // This saving folder will be used next time a save is performed, in the save dialog
                m_objfile.IniWriteValue("DefaultSaveExperimentPath", "FolderPath", Path.GetDirectoryName(Experiment.Instance().SelectedSaveExperimentFilePath));
                experimentFile = Experiment.Instance().SelectedSaveExperimentFilePath;
                isSaved = true;
            }

            m_currentDispatcher.Invoke(() =>
            {
                bool saved = Experiment.Instance().SaveExperimentFile();
                // Export follows whether a save path exists, whatever the save result.
                IsExportRunDataEnabled = string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath) ? false : true;
                if (saved)
                {
                    Experiment.Instance().IsExperimentFileChanged = false;
                }
                isSaved = isSaved && saved;
            });

            return isSaved;

        }

        /// <summary>
        /// Saves under a caller-supplied name. The name is passed with the default experiment
        /// folder to ConfigTool, and the extension is added case-insensitively when missing, so
        /// "run1" gets the experiment extension appended while "run1.valvatroexp" is kept. Missing
        /// folders are created. Exceptions thrown inside the Invoke call reach the catch here and
        /// give false.
        /// </summary>
        public bool SaveExperiment(string fileName)
        {
            bool isSaved = false;

            try
            {
                // If no FolderPath is provided in fileName, chances are the caller expected the default experiment folder be used
                fileName = ConfigTool.PlaceFileInDefaultFolderIfNeeded(fileName, ConfigTool.GetUserExperimentPath());

                // Appending extension if needed
                if (!fileName.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName += ".ValvatroExp";
                }

                if (!ClientApplication.ClientApplication.Instance().IsExperimentOpen)
                {
                    return false;  // Experiment not open
                }

                if (m_deviceService != null && m_deviceService.IsSequenceRunning)
                {
                    return false;  // Sequence running, abort first
                }


                // Appending extension if needed
                if (!fileName.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName = fileName + ".ValvatroExp";
                }

                // Creating folder if needed
                FileInfo fileInfo = new FileInfo(fileName);
                if (!System.IO.Directory.Exists(fileInfo.DirectoryName))
                {
                    System.IO.Directory.CreateDirectory(fileInfo.DirectoryName);
                }

                m_currentDispatcher.Invoke(() =>
                {
                    // Both paths are pointed at the new name before the save, so the recent list
                    // and the report written next already use it.
                    Experiment.Instance().SelectedSaveExperimentFilePath = fileName;
                    Experiment.Instance().SelectedFilePath = fileName;
                    m_objfile.IniWriteValue("DefaultSaveExperimentPath", "FolderPath", Path.GetDirectoryName(fileName));
                    Experiment.Instance().SaveRecentFiles();
                    // The automatic report is exported before the experiment file itself is
                    // written.
                    if (ClientApplication.ClientApplication.Instance().IsAutomaticallyPdfSave)
                    {
                        DataExport.ExperimentReport.Instance().ExportDocument(false);
                    }
                    isSaved = Experiment.Instance().SaveExperimentFile();

                    if (isSaved)
                    {
                        IsExportRunDataEnabled = true;
                        Experiment.Instance().IsExperimentFileChanged = false;
                    }
                });
            }
            catch (Exception exc)
            {
                return false;
            }

            return isSaved;

        }

        /// <summary>
        /// Refuses when either Experiment path is set or the normalised file does not exist.
        /// Success is judged afterwards by SelectedFilePath, because OpenExperimentFile reports
        /// failures with a message box and clears the path instead of throwing.
        /// </summary>
        public bool OpenExperiment(string filename)
        {
            bool isOpen = false;

            // If no FolderPath is provided in fileName, chances are the caller expected the default experiment folder be used
            filename = ConfigTool.PlaceFileInDefaultFolderIfNeeded(filename, ConfigTool.GetUserExperimentPath());

            if (!filename.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
            {
                filename += ".ValvatroExp";
            }

            if (!string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath))
            {
                return false;  // An experiment is already open, close first
            }

            if (!string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath))
            {
                return false;  // An experiment is already open, close first
            }

            if (!File.Exists(filename))
            {
                return false;  // File not found
            }

            m_currentDispatcher.Invoke(() =>
            {
                OpenExperimentFile(filename);
                isOpen = !string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath);
            });

            return isOpen;
        }

        /// <summary>
        /// Creates a new experiment based on the given template name, and saves it as the given filename.
        /// </summary>
        /// <param name="templatename"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool CreateExperiment(string fileName, string templatename)
        {
            bool isCreated = true;

            try
            {
                // If no FolderPath is provided in fileName, chances are the caller expected the default experiment folder be used
                fileName = ConfigTool.PlaceFileInDefaultFolderIfNeeded(fileName, ConfigTool.GetUserExperimentPath());


                // Appending extension if needed
                if (!fileName.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName += ".ValvatroExp";
                }

                templatename = ConfigTool.PlaceFileInDefaultFolderIfNeeded(templatename, ConfigTool.GetUserExperimentPath());

                // Appending extension if needed
                if (!templatename.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                {
                    templatename += ".ValvatroExp";
                }

                if (ClientApplication.ClientApplication.Instance().IsExperimentOpen)
                {
                    return false;  // An experiment is already open, close first
                }

                if (!string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath))
                {
                    return false;  // An experiment is already open, close first
                }

                if (!string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath))
                {
                    return false;  // An experiment is already open, close first
                }

                if (!File.Exists(templatename))
                {
                    return false;  // Template not found
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    return false;  // No filename specified
                }

                FileInfo fileInfo = new FileInfo(fileName);

                if (!fileInfo.Name.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;  // Wrong file extension
                }

                // Creating folder if needed
                if (!System.IO.Directory.Exists(fileInfo.DirectoryName))
                {
                    System.IO.Directory.CreateDirectory(fileInfo.DirectoryName);
                }

                m_currentDispatcher.Invoke(() =>
                {
                    StartNewExperiment(templatename);
                    // StartNewExperiment has just cleared the paths, so the target name is set
                    // again before logging and saving.
                    Experiment.Instance().SelectedFilePath = fileName;
                    InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.EXPERIMENT_CREATED, string.Format("Experiment created ({0})", fileName));
                    isCreated = SaveExperiment(fileName);  // The template is only used to create a new experiment. Here we save under fileName.
                });
            }
            catch (Exception exc)
            {
                return false;
            }

            return isCreated;
        }

        /// <summary>
        /// Accepts exactly eight characters made of 0, x and y in either case, one per well group,
        /// and only with an open experiment, an idle open device, a sealed plate and no device
        /// errors. Both words start from 0xFF. Each non-'0' character at index i asks SetBitValue
        /// to set bit 8+i in the open word, and to set bit 8+i in the pressure word to whether the
        /// character is Y. For "X0Y00000", bits 8 and 10 are set in the open word, while bit 8 is
        /// set false and bit 10 true in the pressure word.
        /// </summary>
        public bool ManualOpenWellGroups(string wellGroupStr)
        {
            string editString = wellGroupStr;
            if (editString.Length == 8 &&
                Regex.IsMatch(editString, @"^[0xyXY]+$") &&
                ClientApplication.ClientApplication.Instance().IsExperimentOpen &&
                !IsSequenceRunning &&
                m_deviceService != null &&
                m_deviceService.IsOpen() &&
                m_isPlateSealed &&
                m_deviceService.ErrorCount <= 0)
            {
                short CWellOpen = 0xFF;
                short CWellPressY = 0xFF;
                editString = editString.ToUpper();
                for (int i = 0; i < 8; i++)
                {
                    char value = editString[i];
                    if (value != '0')
                    {
                        CWellOpen = DeviceDataUtil.SetBitValue(CWellOpen, 8 + i, true);
                        CWellPressY = DeviceDataUtil.SetBitValue(CWellPressY, 8 + i, (value == 'Y'));
                    }
                }
                                    
                // Any Y group switches the experiment into dual-pressure mode before anything is
                // written.
                if (editString.Contains('Y') && !Experiment.Instance().IsDualPressureMode)
                {
                    Experiment.Instance().IsDualPressureMode = true;
                }

                // The pressure selection is written first and the open state second, each as a
                // command word plus one value written at register 0 with a count of 2.
                var writeHoldingData = new List<short>();
                writeHoldingData.Add((short)Commands.CMD_OUTPUT_PRESSURESELECT);
                writeHoldingData.Add((short)CWellPressY);
                m_deviceService.WriteHoldingRegisters(0,
                writeHoldingData, 2);

                writeHoldingData.Clear();
                writeHoldingData.Add((short)Commands.CMD_OUTPUT_STATE);
                writeHoldingData.Add((short)CWellOpen);
                m_deviceService.WriteHoldingRegisters(0,
                                    writeHoldingData, 2);


                return true;
            }
            return false;
        }

        /// <summary>
        /// The text is parsed with double.TryParse using the current culture. The value must lie
        /// within the configured manifold minimum and maximum, or be exactly 0. It is sent in
        /// tenths and truncated by the cast, so "37.25" becomes 372.
        /// </summary>
        public bool ManualSetTemperature(string temp)
        {
            double rTemp = 0.0;
            if (ClientApplication.ClientApplication.Instance().IsExperimentOpen &&
                !IsSequenceRunning &&
                m_deviceService != null &&
                m_deviceService.IsOpen() &&
                double.TryParse(temp, out rTemp) &&
                m_deviceService.ErrorCount <= 0)
            {
                if ((ConfigTool.getMinManifoldTemperature() <= rTemp &&
                    rTemp <= ConfigTool.getMaxManifoldTemperature()) ||
                    rTemp == 0.0)
                {
                    var nTemp = (short)(rTemp * 10.0);
                    var writeHoldingData = new List<short>();
                    writeHoldingData.Add((short)Commands.CMD_SETTEMP);
                    writeHoldingData.Add(nTemp);
                    m_deviceService.WriteHoldingRegisters(0,
                                        writeHoldingData, 2);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pressure must parse and lie within the experiment's PressureMin to PressureMax, both
        /// inclusive. It is sent in tenths with truncation, so "1.5" becomes 15.
        /// </summary>
        public bool ManualSetPressureX(string pressure)
        {
            double rPressure = 0.0;
            if (ClientApplication.ClientApplication.Instance().IsExperimentOpen &&
                !IsSequenceRunning &&
                m_deviceService != null &&
                m_deviceService.IsOpen() &&
                m_deviceService.ErrorCount <= 0 &&
                double.TryParse(pressure, out rPressure) &&
                (Experiment.Instance().PressureMin <= rPressure &&
                 rPressure <= Experiment.Instance().PressureMax))
            {
                var nPressure = (short)(rPressure * 10.0);
                var writeHoldingData = new List<short>();
                writeHoldingData.Add((short)Commands.CMD_SET_PRESSURE_X);
                writeHoldingData.Add(nPressure);
                m_deviceService.WriteHoldingRegisters(0,
                writeHoldingData, 2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same checks and scaling as pressure X. Setting the Y pressure also switches the
        /// experiment into dual-pressure mode if it is not already.
        /// </summary>
        public bool ManualSetPressureY(string pressure)
        {
            double rPressure = 0.0;
            if (ClientApplication.ClientApplication.Instance().IsExperimentOpen &&
                !IsSequenceRunning &&
                m_deviceService != null &&
                m_deviceService.IsOpen() &&
                m_deviceService.ErrorCount <= 0 &&
                double.TryParse(pressure, out rPressure) &&
                (Experiment.Instance().PressureMin <= rPressure &&
                 rPressure <= Experiment.Instance().PressureMax))
            {
                var nPressure = (short)(rPressure * 10.0);
                if (!Experiment.Instance().IsDualPressureMode)
                {
                    Experiment.Instance().IsDualPressureMode = true;
                }
                var writeHoldingData = new List<short>();
                writeHoldingData.Add((short)Commands.CMD_SET_PRESSURE_Y);
                writeHoldingData.Add(nPressure);
                m_deviceService.WriteHoldingRegisters(0,
                writeHoldingData, 2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packs the three flags into one value, with on at bit 0, fast at bit 1 and b at bit 2,
        /// and sends it after the gas-flow command. It uses the same open-experiment, idle-device
        /// and no-error guard as the other manual calls.
        /// </summary>
        public bool ManualSetGas(bool on, bool b, bool fast)
        {
            if (ClientApplication.ClientApplication.Instance().IsExperimentOpen &&
                   !IsSequenceRunning &&
                   m_deviceService != null &&
                   m_deviceService.IsOpen() &&
                   m_deviceService.ErrorCount <= 0)
            { 
                var writeHoldingData = new List<short>();
                writeHoldingData.Add((short)Commands.CMD_GAS_FLOW_STATE);
                short value = 0;
                value = DeviceDataUtil.SetBitValue(value, 0, on);
                value = DeviceDataUtil.SetBitValue(value, 1, fast);
                value = DeviceDataUtil.SetBitValue(value, 2, b);
                writeHoldingData.Add(value);
                    m_deviceService.WriteHoldingRegisters(0,
                    writeHoldingData, 2);
                return true;
            }
            return false;
        }

        // Connects the instrument on the configured communication port, or the first available one
        public static bool TryConnectInstrument()
        {
            bool bSuccess = false;

            try
            {
                IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                INIFile objfile = new INIFile(ConfigTool.GetUserINIPath());

                string portName = objfile.IniReadValue("ComPortSelection", "ComPort", string.Empty);

                Port[] ports = deviceService.GetPortList();
                if (ports.Count() > 0)
                {
                    if(string.IsNullOrEmpty(portName))
                    {
                        portName = ports[0].PortName;
                    }
                    
                    var availablePort = ports.FirstOrDefault(p => p.PortName == portName);
                    if (availablePort != null)
                    {

                        deviceService.ConfigurePort(portName, 115200, 8, 1, 0);
                        string error = string.Empty;
                        string ObstimeData = string.Empty;
                        // StartServer fills error on failure, and that text is written to the
                        // console. The out data is not used here.
                        bSuccess = deviceService.StartServer(ref error, out ObstimeData);
                        if (!bSuccess)
                        {
                            Console.WriteLine(error);
                        }
                    }
                }

                ClientApplication.ClientApplication.Instance().OnDeviceConnectionStatus(bSuccess);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Failed to connect instrument");
            }

            return bSuccess;
        }
        #endregion
    }
}
