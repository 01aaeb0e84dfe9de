/*
 * Backs the instrument settings dialog in WPF, covering the serial connection to the instrument,
 * e-mail notification setup, plot colours, gas names, event flags, the web and COM automation
 * servers, and firmware upload. Most settings are written through to the user INI file held in
 * m_Objfile and copied into the ClientApplication singleton, often as a side effect of a property
 * getter. The constructor loads colours and recipients. Initialize(sender) must run before any
 * connection work, because it assigns m_deviceService and the owning window. Firmware upload runs
 * on a worker thread and reports back through the nested FWProgress class, which marshals every
 * update to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Windows.Input;
using System.Windows;
using CommonLibrary;
using ConfigAccess;
using System.Xml;
using System.Windows.Threading;
using InstrumentLogger;
using DeviceManagerInterface;
using ApplicationModel;
using ClientApplication;
using System.Windows.Media;
using System.Text;
using System.Linq;
using System.Threading;
using CommonUIControl;
using InstrumentScriptHandler;
using ServiceManager;
using System.Timers;

namespace InstrumentConfigurationViewModel
{
    public class InstrumentSettingViewModel : INotifyPropertyChanged, IDataErrorInfo
    {

        #region Private variable

        /// <summary>
        /// Filled by UpdatePortList from the device service's port list. It is cleared and refilled
        /// in place, so the bound collection object stays the same.
        /// </summary>
        private ObservableCollection<Port> m_comPortCollection = new ObservableCollection<Port>();
        private Port m_SelectedComPort = new Port();


        /// <summary>
        /// Caption of the connect/disconnect toggle. The IsConnected setter chooses between CONNECT
        /// and DISCONNECT, showing DISCONNECT while connected.
        /// </summary>
        private const string CONNECT = "Connect";
        private const string DISCONNECT = "Disconnect";
        /// <summary>
        /// The default plate configuration, captured once in the constructor.
        /// ExperimentPlateConfig, by contrast, reads the current experiment on every access.
        /// </summary>
        private PlateConfiguration m_plateConfig;
        private string m_validationText = string.Empty;
        private ObservableCollection<string> m_recipientList;
        private string m_recipientSelectedItem;
        /// <summary>
        /// The sender passed to Initialize. The configure and cancel commands close it only when it
        /// is a WPF Window.
        /// </summary>
        private object m_parentWindow;
        /// <summary>
        /// User INI file. Most property setters write straight to it, so a change is persisted the
        /// moment a binding pushes it.
        /// </summary>
        private INIFile m_Objfile;

        
        private bool m_isWorkOfflineSelected;
        private bool m_isConnected;
        private string m_manifoldStatus;
        private string m_manifoldType;

        private string m_gasAName;
        private string m_gasBName;
        /// <summary>
        /// m_emailServer, m_port, m_userName and m_password are filled only by their properties'
        /// getters and setters. ExecuteSendTestEmailCommand reads these fields directly, so it
        /// sends with whatever values were last read or written through those properties.
        /// </summary>
        private string m_emailServer;
        private string m_port;
        private string m_userName;
        private string m_password;
        private string m_receiverMail;
        private string m_ConnectedCOMPort;
        /// <summary>
        /// Used until Initialize reads Automation/WebServicePort from the INI file, which falls
        /// back to the same "8888".
        /// </summary>
        private string m_WebServicePort = "8888";
        private Color m_gasAColor;
        private Color m_gasBColor;
        private Color m_PressureXColor;
        private Color m_PressureYColor;

        private DelegateCommand m_configureSettingCommand;
        private DelegateCommand m_cancelCommand;
        private DelegateCommand m_sendTestEmailCommand;
        private DelegateCommand m_addRecipientCommand;
        private DelegateCommand m_deleteRecipientCommand;
        private DelegateCommand m_testCommunicationsCommand;
        private DelegateCommand m_updateFirmwareCommand;
        private DelegateCommand m_scanForInstrumentCommand;
        private DelegateCommand m_ManifoldCleaningDialogCommand;
        private DelegateCommand m_TemperatureCalibrationCommand;

        /// <summary>
        /// Numeric codes of the current validation errors, kept by the IDataErrorInfo indexer. The
        /// list is created in Initialize, and until then AddErrorToList and RemoveErrorFromList do
        /// nothing because of their null checks.
        /// </summary>
        private List<int> m_emailErrors;

        //This variable is added to avoid showing errors during initial loading
        private int flagCount;

        private bool m_isProgressBarVisible;
        private Visibility m_emailConfigErrorVisibility;

        /// <summary>
        /// Dispatcher of the thread that constructed this object. It is used to show communication
        /// errors and to toggle the e-mail progress bar.
        /// </summary>
        private System.Windows.Threading.Dispatcher m_Dispatcher;

        private bool m_isWarningSelected;
        private bool m_isErrorsSelected;
        private bool m_isWebServiceEnable;
        private bool m_IsOCXServerEnabled;
        private bool m_isWaitAndPauseSelected;
        private bool m_isAddRecipientEnabled;
        private bool m_isDeleteRecipientEnabled;

        /// <summary>
        /// Starts as "Connect" to match the initial disconnected state.
        /// </summary>
        private string m_CommunicationStatusText = CONNECT;
        private bool m_isComSelectionEnabled = true;
        /// <summary>
        /// Null until Initialize assigns it. The IsConnected setter dereferences it whenever it is
        /// set to true.
        /// </summary>
        IDeviceService m_deviceService = null;

        private string m_FirmWareVersion;
        private string m_InstrumentSerialNumber;

        private bool m_isSavePDFReportChecked;

        #endregion

        #region Constructor

        public InstrumentSettingViewModel()
        {
            // The progress adapter keeps a back reference to this view model, so firmware progress
            // reported from the worker thread lands in the FWProgress* properties.
            m_firmwareProgress = new FWProgress(this);
            // Dispatcher.CurrentDispatcher belongs to the calling thread. The object must
            // therefore be built on the UI thread for OnCommunicationError to reach the UI.
            m_Dispatcher = Dispatcher.CurrentDispatcher;
            //Initialise recipient list
            m_recipientList = new ObservableCollection<string>();
            // Opened before SetDefaultColors and LoadEmailDetails, because both of them read from
            // the INI file.
            m_Objfile = new INIFile(ConfigTool.GetUserINIPath());
            m_plateConfig = Experiment.Instance().DefaultPlateConfiguration;

            // Communication errors raised by the remote service manager may arrive on any thread,
            // so the handler marshals them to the UI.
            RemoteServiceManager.Instance().OnCommunicationError += InstrumentSettingViewModel_OnCommunicationError;

            // Runs through the PressureX/PressureY setters. Those setters write each colour back
            // to the INI file and update an open experiment's brushes.
            SetDefaultColors();
            LoadEmailDetails();
        }

        /// <summary>
        /// Error Handler of Remote service manager
        /// </summary>
        /// <param name="errorMessage"></param>
        void InstrumentSettingViewModel_OnCommunicationError(string errorMessage)
        {
            // Invoke is synchronous, so the raising thread waits until the message box call on the
            // UI thread has returned.
            m_Dispatcher.Invoke((Action)(() =>
            {
                CommonUIControl.ValvatroMessageBox.Show(errorMessage, "VALVATRO2", Buttons.OK, Icons.Error);
            }));
        }

        #endregion

        #region Public Properties

        public string FirmWareVersion
        {
            get { return m_FirmWareVersion; }
            set
            {
                m_FirmWareVersion = value;
                Notify("FirmWareVersion");
            }
        }
        public string InstrumentSerialNumber
        {
            get { return m_InstrumentSerialNumber; }
            set
            {
                m_InstrumentSerialNumber = value;
                Notify("InstrumentSerialNumber");
            }
        }

        public PlateConfiguration ExperimentPlateConfig
        {
            // Read on every access, so it follows whichever experiment is current at that moment.
            get { return Experiment.Instance().PlateConfiguration; }
        }

        public PlateConfiguration PlateConfig
        {
            get { return m_plateConfig; }
        }

        public bool ProgressBarVisibility
        {
            get { return m_isProgressBarVisible; }
            private set
            {
                m_isProgressBarVisible = value;
                Notify("ProgressBarVisibility");
            }
        }

        public Visibility EmailConfigErrorVisibility
        {
            get { return m_emailConfigErrorVisibility; }
            private set
            {
                m_emailConfigErrorVisibility = value;
                Notify("EmailConfigErrorVisibility");
            }
        }

        public string ValidationText
        {
            get { return m_validationText; }
            set
            {
                m_validationText = value;
                Notify("ValidationText");
            }
        }

        public delegate void ValidateData();
        public ValidateData ValidateEmailData { get; set; }

        public string ReceiverMail
        {
            get { return m_receiverMail; }
            set
            {
                m_receiverMail = value;
                // Editing the address hides the e-mail error banner. The add button is enabled
                // only while the box holds text.
                ShowEmailConfigError(false);
                //Enable or disable AddRecipientCommand
                IsAddRecipientEnabled = !string.IsNullOrEmpty(m_receiverMail);
                Notify("ReceiverMail");
            }
        }

        public string Password
        {
            get
            {
                // Re-reads the INI value on every get and decodes it with DecryptPassword (Base64
                // to UTF-8). It also copies the result into ClientApplication, so even a binding
                // read updates the application-wide password.
                m_password = m_Objfile != null ? DecryptPassword(m_Objfile.IniReadValue("EmailDetails", "Password", "")) : string.Empty;
                ClientApplication.ClientApplication.Instance().Password = m_password;
                return m_password;
            }
            set
            {
                m_password = value;
                // The INI file stores only the EncryptPassword form. For example, "abc" is stored
                // as "YWJj".
                m_Objfile.IniWriteValue("EmailDetails", "Password", EncryptPassword(m_password));
                ShowEmailConfigError(false);
                Notify("Password");
            }
        }

        public string UserName
        {
            get
            {
                // Same pattern as Password: the INI file is read on every get, and the value is
                // mirrored into ClientApplication.UserEmailId.
                m_userName = m_Objfile != null ? m_Objfile.IniReadValue("EmailDetails", "UserName", "") : string.Empty;
                ClientApplication.ClientApplication.Instance().UserEmailId = m_userName;
                return m_userName;
            }
            set
            {
                m_userName = value;
                m_Objfile.IniWriteValue("EmailDetails", "UserName", m_userName);
                ShowEmailConfigError(false);
                Notify("UserName");
            }
        }

        public string EmailServer
        {
            get
            {
                // The server name is read from the Address section on each get and mirrored into
                // ClientApplication.EmailServer.
                m_emailServer = m_Objfile != null ? m_Objfile.IniReadValue("Address", "EmailServer", "") : string.Empty;
                ClientApplication.ClientApplication.Instance().EmailServer = m_emailServer;
                return m_emailServer;
            }
            set
            {
                m_emailServer = value;
                m_Objfile.IniWriteValue("Address", "EmailServer", m_emailServer);
                ShowEmailConfigError(false);
                Notify("EmailServer");
            }
        }

        public string EmailPort
        {
            get
            {
                // The port is kept as text under Port/SelectedPort. Checking that it is numeric is
                // left to the indexer, and converting it to an integer happens only when a test
                // mail is sent.
                m_port = m_Objfile != null ? m_Objfile.IniReadValue("Port", "SelectedPort", "") : string.Empty;
                ClientApplication.ClientApplication.Instance().Port = m_port;
                return m_port;
            }
            set
            {
                m_port = value;
                m_Objfile.IniWriteValue("Port", "SelectedPort", m_port);
                ShowEmailConfigError(false);
                Notify("EmailPort");
            }
        }


        public ObservableCollection<string> RecipientList
        {
            get
            {
                return m_recipientList;
            }
            set
            {
                m_recipientList = value;
                Notify("RecipientList");
            }
        }

        public string RecipientSelectedItem
        {
            get
            {
                return m_recipientSelectedItem;
            }
            set
            {
                m_recipientSelectedItem = value;
                //Enable or disable DeleteRecipientCommand
                IsDeleteRecipientEnabled = !string.IsNullOrEmpty(m_recipientSelectedItem);
                Notify("RecipientSelectedItem");
            }
        }

        public string ManifoldStatus
        {
            get { return m_manifoldStatus; }
            set { m_manifoldStatus = value; Notify("ManifoldStatus"); }
        }

        public string ManifoldType
        {
            get { return m_manifoldType; }
            set { m_manifoldType = value; Notify("ManifoldType"); }
        }

        public bool IsConnected
        {
            get { return m_isConnected; }
            set { 
                m_isConnected = value;
                // Keeps the button caption and the port combo box in step: the port cannot be
                // changed while connected.
                CommunicationStatusText = m_isConnected ? DISCONNECT : CONNECT;
                IsComSelectionEnabled = !m_isConnected;
                if (value)
                {
                    // Fetching is stopped around the register reads and the earlier flag is
                    // restored afterwards, so a caller that had already stopped fetching keeps it
                    // stopped.
                    bool savedStopState = m_deviceService.IsStopFetchingCycle;
                    m_deviceService.IsStopFetchingCycle = true;

                    List<short> values = new List<short>();
                    
                    // Reads one input register at address 1 and formats it as a zero-padded,
                    // six-digit serial number, so 1234 becomes "001234".
                    m_deviceService.ReadInputRegisters(1, values, 1);
                    this.InstrumentSerialNumber = string.Format("{0:000000}", values.ElementAt(0));

                    m_deviceService.ReadInputRegisters(4, values, 1);
                    // Splits the 16-bit register into 5, 5 and 6 bits. For example, 0x0841 is
                    // 00001|00010|000001 in binary, which gives "1.2.1".
                    this.FirmWareVersion = string.Format("{0}.{1}.{2}", 
                        Convert.ToInt32(Convert.ToString(values.ElementAt(0), 2).PadLeft(16, '0').Substring(0, 5), 2).ToString(),
                        Convert.ToInt32(Convert.ToString(values.ElementAt(0), 2).PadLeft(16, '0').Substring(5, 5), 2).ToString(),
                        Convert.ToInt32(Convert.ToString(values.ElementAt(0), 2).PadLeft(16, '0').Substring(10, 6), 2).ToString()
                    );

                    m_deviceService.ReadInputRegisters(31, values, 1);
                    // A raw value of zero means no manifold, which leaves the status blank. Any
                    // other value shows "CONNECTED".
                    this.ManifoldStatus = (values.ElementAt(0) == 0) ? "" : "CONNECTED";
                    switch (values.ElementAt(0))
                    {
                        case 0x0000:
                            this.ManifoldType = "Not connected";
                            break;
                        case 0x0201:
                            this.ManifoldType = "Manifold XT";
                            break;
                        // The unchecked cast is needed because 0xFF01 (65281) does not fit in a
                        // short. Cast, it becomes -255, which is what a register read returns for
                        // that bit pattern.
                        case unchecked((short)0xFF01):
                            this.ManifoldType = "Test Manifold";
                            break;
                        default:
                            this.ManifoldType = "Unknown Manifold";
                            break;
                    }

                    // Puts back the fetching state saved before the reads.
                    m_deviceService.IsStopFetchingCycle = savedStopState;
                }
                else
                {
                    // The disconnected branch never touches m_deviceService, which makes
                    // IsConnected = false safe even before Initialize has assigned it.
                    this.FirmWareVersion = "";
                    this.InstrumentSerialNumber = "";
                    this.ManifoldType = "";
                    this.ManifoldStatus = "";
                }
                Notify("IsConnected"); 
            }
        }
        public string CommunicationStatusText
        {
            get { return m_CommunicationStatusText; }
            set 
            {
                m_CommunicationStatusText = value;
                Notify("CommunicationStatusText"); 
            }
        }
       
        public bool IsComSelectionEnabled
        {
            get { return m_isComSelectionEnabled; }
            set { m_isComSelectionEnabled = value; Notify("IsComSelectionEnabled"); }
        }

        public Color PressureXColor
        {
            get
            {
                return m_PressureXColor;
            }
            set
            {
                // Returning on an unchanged value avoids rewriting the INI file and replacing the
                // experiment brush for nothing.
                if (m_PressureXColor == value)
                    return;
                m_PressureXColor = value;
                if (m_Objfile != null)
                {
                    // reversing the RGB order since
                    // it is stored in BGR format
                    byte[] arrColor = new byte[4];
                    arrColor[0] = m_PressureXColor.B;
                    arrColor[1] = m_PressureXColor.G;
                    arrColor[2] = m_PressureXColor.R;
                    // The bytes {B, G, R, 0} read as a little-endian int give R<<16 | G<<8 | B.
                    // For example, R=0x12, G=0x34, B=0x56 gives 0x123456 (1193046).
                    // GetColorFromIniFile reverses this.
                    int intColor = BitConverter.ToInt32(arrColor, 0);
                    m_Objfile.IniWriteValue("UserPressureColors", "PressureX", intColor.ToString());

                    // Only when an experiment is open is the new colour pushed to the current
                    // experiment's plate configuration as a new brush.
                    if (ClientApplication.ClientApplication.Instance().IsExperimentOpen)
                    {
                        //Update Experiment details also
                        ExperimentPlateConfig.PressureXcolor = new SolidColorBrush(m_PressureXColor);
                    }
                }
                Notify("PressureXColor");
            }
        }

        public Color PressureYColor
        {
            get
            {
                return m_PressureYColor;
            }
            set
            {
                if (m_PressureYColor == value)
                    return;
                m_PressureYColor = value;
                if (m_Objfile != null)
                {
                    // reversing the RGB order since
                    // it is stored in BGR format
                    byte[] arrColor = new byte[4];
                    arrColor[0] = m_PressureYColor.B;
                    arrColor[1] = m_PressureYColor.G;
                    arrColor[2] = m_PressureYColor.R;
                    int intColor = BitConverter.ToInt32(arrColor, 0);
                    m_Objfile.IniWriteValue("UserPressureColors", "PressureY", intColor.ToString());

                    if (ClientApplication.ClientApplication.Instance().IsExperimentOpen)
                    {
                        //Update Experiment details also
                        ExperimentPlateConfig.PressureYcolor = new SolidColorBrush(m_PressureYColor);
                    }
                }
                Notify("PressureYColor");
            }
        }

        public string GasBName
        {
            get
            {
                return m_gasBName;
            }
            set
            {
                // The INI file is written only when the name actually changes. Notify is raised on
                // every set.
                if (m_gasBName != value)
                {
                    m_gasBName = value;
                    SaveGasName("GasName", "GasB", value);
                }
                m_gasBName = value;
                Notify("GasBName");
            }
        }

        public string GasAName
        {
            get
            {
                return m_gasAName;
            }
            set
            {
                if (m_gasAName != value)
                {
                    m_gasAName = value;
                    SaveGasName("GasName", "GasA", value);
                }
                m_gasAName = value;
                Notify("GasAName");
            }
        }

        /// <summary>
        /// Gets or sets save to pdf
        /// </summary>
        public bool IsSavePDFReportChecked
        {
            get
            {
                // Reading the property copies the flag into ClientApplication. The setter only
                // writes the INI file, so the application-wide value updates when a binding
                // re-reads the getter after Notify.
                ClientApplication.ClientApplication.Instance().IsAutomaticallyPdfSave = m_isSavePDFReportChecked;
                return m_isSavePDFReportChecked;
            }
            set
            {
                m_isSavePDFReportChecked = value;
                // bool.ToString writes "True" or "False", which Convert.ToBoolean parses back in
                // Initialize.
                m_Objfile.IniWriteValue("SaveExperimentReport", "AutomaticSaveToPDF", m_isSavePDFReportChecked.ToString());
                Notify("IsSavePDFReportChecked");
            }
        }

        public Port SelectedComPort
        {
            get { return m_SelectedComPort; }
            // HeaderString is derived from SelectedComPort, so its change is announced here as
            // well.
            set { m_SelectedComPort = value; Notify("SelectedComPort"); Notify("HeaderString"); }
        }

        public string HeaderString
        {
            // SelectedComPort starts as a new Port, so this getter has an instance to read before
            // any port is chosen.
            get { return string.Format("{0}, SNxxxxx, ready", this.SelectedComPort.PortDescription); }
        }

        public string ConnectedCOMPort
        {
            get { return m_ConnectedCOMPort; }
            set { m_ConnectedCOMPort = value; Notify("ConnectedCOMPort"); }
        }

        public ObservableCollection<Port> ComPortCollection
        {
            get
            {
                return m_comPortCollection;
            }

            set 
            { 
                m_comPortCollection = value;
            }
        }
        #endregion

        #region Command Property

        public DelegateCommand ConfigureSettingCommand
        {
            get
            {
                // Each command property creates its DelegateCommand lazily on first access and
                // returns the same instance afterwards.
                if (m_configureSettingCommand == null)
                {
                    m_configureSettingCommand = new DelegateCommand(ExecuteConfigureSettingCommand, CanExecuteConfigureSettingCommand);
                }
                return m_configureSettingCommand;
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

        public DelegateCommand SendTestEmailCommand
        {
            get
            {
                if (m_sendTestEmailCommand == null)
                {
                    m_sendTestEmailCommand = new DelegateCommand(ExecuteSendTestEmailCommand, CanExecuteSendTestEmailCommand);
                }
                return m_sendTestEmailCommand;
            }
        }

        public DelegateCommand AddRecipientCommand
        {
            get
            {
                if (m_addRecipientCommand == null)
                {
                    m_addRecipientCommand = new DelegateCommand(ExecuteAddRecipientCommand, CanExecuteAddRecipientCommand);
                }
                return m_addRecipientCommand;
            }
        }

        public DelegateCommand DeleteRecipientCommand
        {
            get
            {
                if (m_deleteRecipientCommand == null)
                {
                    m_deleteRecipientCommand = new DelegateCommand(ExecuteDeleteRecipientCommand, CanExecuteDeleteRecipientCommand);
                }
                return m_deleteRecipientCommand;
            }
        }


        public DelegateCommand TestCommunicationsCommand
        {
            get
            {
                if (m_testCommunicationsCommand == null)
                {
                    m_testCommunicationsCommand = new DelegateCommand(ExecuteTestCommunicationsCommand, CanExecuteTestCommunicationsCommand);
                }
                return m_testCommunicationsCommand;
            }
        }

        public DelegateCommand UpdateFirmwareCommand
        {
            get
            {
                if (m_updateFirmwareCommand == null)
                {
                    m_updateFirmwareCommand = new DelegateCommand(ExecuteUpdateFirmwareCommand, CanExecuteUpdateFirmwareCommand);
                }
                return m_updateFirmwareCommand;
            }
        }

        public DelegateCommand ScanForInstrumentCommand
        {
            get
            {
                if (m_scanForInstrumentCommand == null)
                {
                    // Built without a can-execute delegate, so no condition is attached to this
                    // command.
                    m_scanForInstrumentCommand = new DelegateCommand(ExecuteScanForInstrumentCommand);
                }
                return m_scanForInstrumentCommand;
            }
        }

        public ICommand ManifoldCleaningDialogCommand
        {
            get
            {
                if (m_ManifoldCleaningDialogCommand == null)
                {
                    m_ManifoldCleaningDialogCommand = new DelegateCommand(ExecuteManifoldCleaningDialogCommand , CanManifoldCleaningDialogCommand);
                }
                return m_ManifoldCleaningDialogCommand;
            }
        }

        public ICommand TemperatureCalibrationCommand
        {
            get
            {
                if (m_TemperatureCalibrationCommand == null)
                {
                    m_TemperatureCalibrationCommand = new DelegateCommand(ExecuteTemperatureCalibrationCommand, CanExecuteTemperatureCalibrationCommand);
                }
                return m_TemperatureCalibrationCommand;
            }
        }
        #endregion

        #region Public Properties

        public bool IsWorkOfflineSelected
        {
            get { return m_isWorkOfflineSelected; }
            set { m_isWorkOfflineSelected = value; Notify("IsWorkOfflineSelected"); }
        }

        //Property to curb adding blank recipient
        public bool IsAddRecipientEnabled
        {
            get { return m_isAddRecipientEnabled; }
            set { m_isAddRecipientEnabled = value; Notify("IsAddRecipientEnabled"); }
        }

        //Property to curb deleting blank recipient
        public bool IsDeleteRecipientEnabled
        {
            get { return m_isDeleteRecipientEnabled; }
            set { m_isDeleteRecipientEnabled = value; Notify("IsDeleteRecipientEnabled"); }
        }

        public bool IsWarningSelected
        {
            get
            {
                // As with the other event flags, the getter pushes the value into
                // ClientApplication and the setter persists it under Events.
                ClientApplication.ClientApplication.Instance().IsWarningSelected = m_isWarningSelected;
                return m_isWarningSelected;
            }
            set
            {
                m_isWarningSelected = value;
                m_Objfile.IniWriteValue("Events", "Warnings", m_isWarningSelected.ToString());
                Notify("IsWarningSelected");
            }
        }

        public bool IsErrorsSelected
        {
            get
            {
                ClientApplication.ClientApplication.Instance().IsErrorSelected = m_isErrorsSelected;
                return m_isErrorsSelected;
            }
            set
            {
                m_isErrorsSelected = value;
                m_Objfile.IniWriteValue("Events", "Error", m_isErrorsSelected.ToString());
                Notify("IsErrorsSelected");
            }
        }

        public bool IsWaitAndPauseSelected
        {
            get
            {
                ClientApplication.ClientApplication.Instance().IsWaitPauseSelected = m_isWaitAndPauseSelected;
                return m_isWaitAndPauseSelected;
            }
            set
            {
                m_isWaitAndPauseSelected = value;
                m_Objfile.IniWriteValue("Events", "WaitAndPause", m_isWaitAndPauseSelected.ToString());
                Notify("IsWaitAndPauseSelected");
            }
        }

        public bool IsWebServiceEnable
        {
            get
            {
                // Reports the remote service manager's live state rather than
                // m_isWebServiceEnable.
                return RemoteServiceManager.Instance().IsWebServiceEnable;
            }
            set
            {
                try
                {

                    // Start the web server.
                    if (value)
                    {
                        // Starting is attempted only if the port is already registered, or if the
                        // user agrees to register it when asked.
                        bool openServer = true;
                        //Check if port is not registered
                        if (!RemoteServiceManager.Instance().RegisteredPortList().Contains(m_WebServicePort))
                        {
                            //Display message to ask user to register
                            ValvatroDialogResult result = CommonUIControl.ValvatroMessageBox.Show(string.Format("You are attempting to use port {0} for the first time. " + Environment.NewLine +
                                    "The port needs to be registered with the system, and this operation requires administrator credentials. " + Environment.NewLine + Environment.NewLine +
                                    "Do you want to proceed with the registration?", m_WebServicePort), "VALVATRO2", Buttons.YesNo, Icons.Information);
                            openServer = result == ValvatroDialogResult.Yes;
                        }
                        //Open server
                        if (openServer)
                        {
                            // Starts the web server on the port held in m_WebServicePort.
                            RemoteServiceManager.Instance().StartValvatroWebServer(m_WebServicePort);
                        }

                    }
                    else
                    {
                        // Server is started stop the server.
                        RemoteServiceManager.Instance().StopValvatroWebServer();
                    }
                    // The state stored in the INI file is the manager's actual state after the
                    // attempt, not the requested value. Declining registration therefore saves
                    // false.
                    m_isWebServiceEnable = RemoteServiceManager.Instance().IsWebServiceEnable;
                    m_Objfile.IniWriteValue("Automation", "IsWebServiceEnable", m_isWebServiceEnable.ToString());
                }
                catch (Exception ex)
                {
                    // After an exception the message is shown and Notify still runs, so the
                    // binding re-reads the manager's real state.
                    CommonUIControl.ValvatroMessageBox.Show(string.Format("Message: {0}", ex.Message), "VALVATRO2", Buttons.OK, Icons.Warning);
                }
                Notify("IsWebServiceEnable");
            }
        }

        /// <summary>
        /// Start OCX server
        /// </summary>
        public bool IsOCXServerEnabled
        {
            get
            {
                // Reports the live server state from RemoteServiceManager, not
                // m_IsOCXServerEnabled.
                return RemoteServiceManager.Instance().IsOCXServerStarted;
            }
            set
            {
                try
                {
                    if (value)
                    {
                        RemoteServiceManager.Instance().StartCOMServer();
                    }
                    else
                    {
                        RemoteServiceManager.Instance().StopCOMServer();
                    }
                    // As with the web server, what is persisted is the state read back from the
                    // manager after starting or stopping.
                    m_IsOCXServerEnabled = RemoteServiceManager.Instance().IsOCXServerStarted;
                    m_Objfile.IniWriteValue("Automation", "IsOCXServerEnabled", m_IsOCXServerEnabled.ToString());
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred when there is one, because it
                    // usually carries the underlying cause.
                    CommonUIControl.ValvatroMessageBox.Show(string.Format("Message: {0}",
                        ex.InnerException == null ? ex.Message : ex.InnerException.Message), "VALVATRO2", Buttons.OK, Icons.Warning);
                    m_IsOCXServerEnabled = false;
                }
                Notify("IsOCXServerEnabled");
            }
        }

        public string WebServicePort
        {
            get { return m_WebServicePort; }
            set
            {
                m_WebServicePort = value;
                m_Objfile.IniWriteValue("Automation", "WebServicePort", m_WebServicePort.ToString());
                Notify("WebServicePort");
            }
        }
        #endregion

        #region Command handler

        public void ExecuteConfigureSettingCommand(object sender)
        {
            // Setting DialogResult to true (configure) or false (cancel) reports the outcome to
            // whoever opened the dialog, and the window is then closed.
            if (m_parentWindow != null && m_parentWindow is Window)
            {
                Window window = m_parentWindow as Window;
                (window as Window).DialogResult = true;
                (m_parentWindow as Window).Close();
            }
        }

        public void ExecuteCancelCommand(object sender)
        {
            if (m_parentWindow != null && m_parentWindow is Window)
            {
                Window window = m_parentWindow as Window;
                (window as Window).DialogResult = false;
                (m_parentWindow as Window).Close();
            }
        }

        public bool CanExecuteConfigureSettingCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteCancelCommand(object sender)
        {
            return true;
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                // True only when the parsed address equals the input text exactly, so a
                // display-name form with angle brackets fails.
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private bool ValidateReceiverMail(string email)
        {
            bool isValid = true;
            try
            {
                // The match is case-sensitive with lowercase local and domain classes. A null
                // address makes Regex.Match throw ArgumentNullException, which the catch turns
                // into false.
                Match match = Regex.Match(email, "[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\\.)+(?:[A-Za-z]{2}|com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)\\b");
                if (!match.Success)
                {
                    isValid = false;
                }
            }
            catch (Exception)
            {
                isValid = false;
            }
            return isValid;
        }

        public void ExecuteSendTestEmailCommand(object sender)
        {
            // The bar is shown through the dispatcher. The send itself is synchronous on the
            // calling thread.
            m_Dispatcher.Invoke((Action)(() =>
            {
                ProgressBarVisibility = true;
            }));
            // Without any recipients the banner is shown with an explanation and nothing is sent.
            if (m_recipientList.Count == 0)
            {
                ShowEmailConfigError(true);
                ValidationText = "In order to send an email, there should be at least one recipient in the list.";
                ProgressBarVisibility = false;
                return;
            }
            else
            {
                ShowEmailConfigError(false);
            }
            // Takes everything after the first dot, so a server "a.b.c" gives "b.c". A name
            // without a dot gives IndexOf -1 + 1 = 0, which keeps the whole name.
            string ServerName = m_emailServer.Substring(m_emailServer.IndexOf(".") + 1);
            // A user name that already contains '@' is used as the sender. Otherwise the sender is
            // built as user@domain, with the domain taken from the server name.
            string senderId = m_userName.Contains('@') ? m_userName : string.Format("{0}@{1}", m_userName, ServerName);
            string subject = "IxraNo VALVATRO2 Test Email.";
            StringBuilder messageBody = new StringBuilder();
            messageBody.Append("This is a test email sent by the IxraNo VALVATRO2 control software.");
            try
            {
                MailMessage mail = new MailMessage();
                // Builds the SMTP client with a 5000 ms timeout, network delivery and SSL on.
                SmtpClient mSmtpServer = new SmtpClient(m_emailServer);

                mSmtpServer.Timeout = 5000;
                mSmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;

                mail.From = new MailAddress(senderId);
                // Recipients come from ClientApplication.RecipientList, which load, add and delete
                // all keep equal to m_recipientList.
                foreach (string strEmail in ClientApplication.ClientApplication.Instance().RecipientList)
                {
                    mail.To.Add(strEmail);
                }
                mail.Subject = subject;
                mail.Body = string.IsNullOrEmpty(messageBody.ToString()) ? subject : messageBody.ToString();

                // A non-numeric port makes Convert.ToInt32 throw FormatException inside the try
                // block, and the failure message box reports it.
                mSmtpServer.Port = Convert.ToInt32(m_port);
                mSmtpServer.UseDefaultCredentials = false;
                mSmtpServer.Credentials = new NetworkCredential(m_userName, m_password);
                mSmtpServer.EnableSsl = true;
                mSmtpServer.Send(mail);

            }
            catch (Exception e)
            {
                CommonUIControl.ValvatroMessageBox.Show(string.Format("Message sending failed with the following error:\n{0}", e.Message)
                    , "VALVATRO2", Buttons.OK, Icons.Warning);
            }
            finally
            {
                // Hides the progress bar whether the send succeeded or threw.
                ProgressBarVisibility = false;
            }
        }

        public bool CanExecuteSendTestEmailCommand(object sender)
        {
            return true;
        }

        public void ExecuteAddRecipientCommand(object sender)
        {

            // An address that fails the pattern is dropped silently. The indexer's "not a valid
            // email address" message is what the user sees.
            if (!ValidateReceiverMail(ReceiverMail))
            {
                return;
            }
            // Duplicates are not rejected. The new entry becomes the selection, which also enables
            // delete.
            m_recipientList.Add(m_receiverMail);
            RecipientSelectedItem = m_recipientList.LastOrDefault();

            // The key is numbered by the new count, so adding a third recipient writes R3.
            m_Objfile.IniWriteValue("RecipientList", string.Format("R{0}", m_recipientList.Count), m_receiverMail);

            //Clear recipient text box for next entry
            ReceiverMail = string.Empty;

            // Mirrors the list into ClientApplication, which is what the send command reads.
            ClientApplication.ClientApplication.Instance().RecipientList = m_recipientList.ToList<string>();

        }

        public bool CanExecuteAddRecipientCommand(object sender)
        {
            return true;
        }

        public void ExecuteDeleteRecipientCommand(object sender)
        {
            // The index is taken before removal because it decides both the INI key to clear and
            // which item to select next.
            int index = m_recipientList.IndexOf(RecipientSelectedItem);

            m_recipientList.Remove(RecipientSelectedItem);

            //Removing from ini file
            m_Objfile.IniWriteValue("RecipientList", string.Format("R{0}", index + 1), null);

            // Rewrites R1..Rn from the current list so the keys have no gaps, then writes null for
            // the key after the last entry. For example, deleting b from [a, b, c] leaves R1=a,
            // R2=c and writes null to R3.
            RearrangeRecipientList();

            //If list is not empty select one item from the list
            if (m_recipientList.Count > 0)
            {
                // IndexOf returns -1 when nothing was selected, so selection falls back to the
                // first item.
                if (index < 0)
                    index = 0;
                // Deleting the last item makes the index equal to the new count, so the previous
                // item is selected. For example, deleting c from [a, b, c] selects b.
                if (m_recipientList.Count == index)
                    index--;
                RecipientSelectedItem = m_recipientList[index];
            }

            ClientApplication.ClientApplication.Instance().RecipientList = m_recipientList.ToList<string>();

        }

        public bool CanExecuteDeleteRecipientCommand(object sender)
        {
            return true;
        }
         
        public void ExecuteScanForInstrumentCommand(object sender)
        {
            // Only calls GetDeviceService; the returned service is not kept.
            ClientApplication.ClientApplication.Instance().GetDeviceService();
        }

        /// <summary>
        /// Test communication
        /// </summary>
        /// <param name="sender">The object sender</param>
        public void ExecuteTestCommunicationsCommand(object sender)
        {
            IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            // The command toggles: it connects when disconnected and disconnects when connected.
            if (IsConnected == false)
            {
                string selectedComPort = SelectedComPort.PortName;

                // Try to configure com port
                deviceService.ConfigurePort(selectedComPort, 115200, 8, 1, 0);

                string strStartFailReason = string.Empty;
                string firmwareVersion = string.Empty;
                // StartServer returns whether the link opened and fills the failure reason and the
                // firmware version. Setting IsConnected to true then reads the instrument's
                // registers through m_deviceService, so Initialize must have run first.
                IsConnected = deviceService.StartServer(ref strStartFailReason, out firmwareVersion);
                if (IsConnected)
                {
                    // The port is saved to the INI file only after a successful connection.
                    m_Objfile.IniWriteValue("ComPortSelection", "ComPort", selectedComPort);
                }
                else
                {
                    string requiredFirmwareVersion = deviceService.RequiredFirmwareVersion();
                    // No firmware version means the instrument never answered. A version that
                    // differs from the one required leads to an offer to upload it. Any other
                    // failure shows the reason StartServer returned.
                    if (string.IsNullOrEmpty(firmwareVersion))
                    {
                        CommonUIControl.ValvatroMessageBox.Show("Connection failed. Please check the instrument is powered on.", "VALVATRO2", Buttons.OK, Icons.Error);
                    }
                    else if (firmwareVersion != requiredFirmwareVersion)
                    {
                        ValvatroDialogResult result = CommonUIControl.ValvatroMessageBox.Show(string.Format("The instrument is currently running firmware version {0} but this application requires {1}. Do you want to install version {1}?", firmwareVersion, requiredFirmwareVersion),
                            "VALVATRO2", Buttons.YesNo, Icons.Question);
                        if (result == ValvatroDialogResult.Yes)
                        {
                            UploadFirmware(deviceService);
                        }
                    }
                    else
                    {
                        CommonUIControl.ValvatroMessageBox.Show(strStartFailReason, "VALVATRO2", Buttons.OK, Icons.Error);
                    }
                }
            }
            else
            {
                //Resetting the device temperatures to default 
                ClientApplication.ClientApplication.Instance().ResetDeviceToDefault();
                // Logs the loss of communication, then stops the server.
                InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.COMMUNICATION_LOST, "Communication lost");
                deviceService.StopServer();
                // Reads the real port state back rather than assuming false, so the UI stays
                // connected if the port did not close.
                IsConnected = deviceService.IsOpen();
            }
            // ClientApplication is told the final connection state on both the connect path and
            // the disconnect path.
            ClientApplication.ClientApplication.Instance().OnDeviceConnectionStatus(this.IsConnected);
        }

        /// <summary>
        /// Uploads the firmware the application ships to the instrument, on a worker thread that
        /// reports through m_firmwareProgress.
        /// </summary>
        private void UploadFirmware(IDeviceService deviceService)
        {
            // The firmware image is loaded from an application resource through a pack URI and
            // read into memory before the worker starts.
            Uri resourceLocater = new System.Uri("pack://application:,,,/Resources/ValvatroGen2-MAIN.hex", System.UriKind.Absolute);
            byte[] arFirmwareData = CommonLibrary.ResourceHelper.ReadStreamFromResource(resourceLocater);

            // Set visible before the thread starts, so CanExecuteUpdateFirmwareCommand already
            // returns false while the upload runs. FWProgress.ProgressDone hides it again.
            FWProgressVisibility = Visibility.Visible;
            new Thread(() =>
                       {
                           // A background thread does not keep the process alive if the
                           // application exits mid-upload.
                           Thread.CurrentThread.IsBackground = true;
                           deviceService.UploadFirmware(arFirmwareData, m_firmwareProgress);
                       }).Start();
        }

        public void ExecuteUpdateFirmwareCommand(object sender)
        {
            UploadFirmware(ClientApplication.ClientApplication.Instance().GetDeviceService());
        }

        /// <summary>
        /// Enabled while an instrument is connected and no upload runs.
        /// </summary>
        public bool CanExecuteUpdateFirmwareCommand(object sender)
        {
            // Both conditions must hold: an instrument connected, and no upload already showing
            // progress.
            return IsConnected && FWProgressVisibility != Visibility.Visible;
        }

        /// <summary>
        /// Can execute test communication command
        /// </summary>
        /// <param name="sender">The object sender</param>
        /// <returns>True for can execute command</returns>
        public bool CanExecuteTestCommunicationsCommand(object sender)
        {
            return true;
        }


        /// <summary>
        /// Manifold cleaning command execution
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteManifoldCleaningDialogCommand(object sender)
        {
            // The window is created through ClientApplication.GetWindow, owned by the main window
            // and centred on it.
            System.Windows.Window wnd = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.ManifoldCleaningView", "InstrumentConfigurationView");
            wnd.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as System.Windows.Window;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Always-on-top windows are turned off while the modal dialog is open and turned back
            // on once ShowDialog returns.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            wnd.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        /// <summary>
        /// Can execute manifold cleaning command 
        /// </summary>
        /// <param name="sender">The object sender</param>
        /// <returns>True for can execute command</returns>
        public bool CanManifoldCleaningDialogCommand(object sender)
        {
            return true;
        }


        /// <summary>
        /// Temperature calibration command execution
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteTemperatureCalibrationCommand(object sender)
        {
            System.Windows.Window wnd = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.TemperatureCalibrationView", "InstrumentConfigurationView");
            wnd.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as System.Windows.Window;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            wnd.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        /// <summary>
        /// Can execute temperature calibration
        /// </summary>
        /// <param name="sender">The object sender</param>
        /// <returns>True for can execute command</returns>
        public bool CanExecuteTemperatureCalibrationCommand(object sender)
        {
            return true;
        }

        #endregion

        public void Initialize(object sender)
        {
            try
            {
                // The first GetDeviceService result is not kept. The service is fetched again for
                // m_deviceService below.
                ClientApplication.ClientApplication.Instance().GetDeviceService();
                m_parentWindow = sender;
                // Safe before m_deviceService is assigned, because the false branch of IsConnected
                // never uses the service.
                IsConnected = false;

                m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                // Every call to Initialize adds this handler to the event once more.
                m_deviceService.OnDeviceConnectionStatus += service_OnDeviceConnectionStatus;

                // Reflects a connection that was already open when the dialog was opened, and
                // reads its registers through the true branch of IsConnected.
                IsConnected = m_deviceService.IsOpen();

                // Must run after m_deviceService is set, since it reads both the port list and the
                // current port from it.
                UpdatePortList();

                // The INI names go through the setters, which write them back only when they
                // differ from the current value.
                GasAName = GetSavedGasName("GasName", "GasA");
                GasBName = GetSavedGasName("GasName", "GasB");

                EmailConfigErrorVisibility = Visibility.Hidden;
                m_emailErrors = new List<int>();
                // Resetting the counter makes the indexer skip its first five queries again, so
                // the freshly loaded form shows no errors.
                flagCount = 0;
                ProgressBarVisibility = false;

                // Each flag is read with "false" as the default and assigned through its setter,
                // which writes it back to the INI file.
                IsWarningSelected = Convert.ToBoolean(m_Objfile.IniReadValue("Events", "Warnings", "false"));
                IsErrorsSelected = Convert.ToBoolean(m_Objfile.IniReadValue("Events", "Error", "false"));
                IsWaitAndPauseSelected = Convert.ToBoolean(m_Objfile.IniReadValue("Events", "WaitAndPause", "false"));
                IsSavePDFReportChecked = Convert.ToBoolean(m_Objfile.IniReadValue("SaveExperimentReport", "AutomaticSaveToPDF", "false"));

                WebServicePort = m_Objfile.IniReadValue("Automation", "WebServicePort", "8888");

                // Only a server that is not already running is restored from the INI file.
                // Starting the web server can prompt for port registration.
                if (!RemoteServiceManager.Instance().IsWebServiceEnable)
                {
                    IsWebServiceEnable = Convert.ToBoolean(m_Objfile.IniReadValue("Automation", "IsWebServiceEnable", "false"));
                }
                if (!RemoteServiceManager.Instance().IsOCXServerStarted)
                {
                    IsOCXServerEnabled = Convert.ToBoolean(m_Objfile.IniReadValue("Automation", "IsOCXServerEnabled", "false"));
                }
            }
            catch (Exception ex)
            {//Exception can occured in one of the following scenario:
                //1. Notify("ConnectedCOMPort") is called when Instrument setting is called frm experiment control and IS_INSTRUMENT_ACQUIRED is false
                //Devicemanager interface's IsOpen will be false. Connected COM port is stored in DeviceManager.
                //2. Accessing Device manager
                CommonUIControl.ValvatroMessageBox.Show(string.Format("Error while loading Instrument setting : {0}", ex.Message));
            }
        }

        #region Private Variables

        private bool m_IsConnectDisconnectButtonEnabled;

        #endregion
        #region Public Properties
        public bool IsConnectDisconnectButtonEnabled
        {
            get
            {
                return m_IsConnectDisconnectButtonEnabled;
            }
            set
            {
                m_IsConnectDisconnectButtonEnabled = value;
                Notify("IsConnectDisconnectButtonEnabled");
            }
        }
        #endregion
        #region Methods
        public void UpdatePortList()
        {
            m_comPortCollection.Clear();
            // A null or empty array leaves the collection empty and, further down, disables the
            // connect button.
            Port[] portList = m_deviceService.GetPortList();
            if (portList != null && portList.Length > 0)
            {
                foreach (Port port in portList)
                {
                    m_comPortCollection.Add(port);
                }
            }

            string portName = m_deviceService.DeviceCommunicationPort;
            // Prefers the port the device service is already using. Single needs exactly one
            // match, so two ports with the same name would throw InvalidOperationException.
            if (ComPortCollection.Count() > 0 && m_comPortCollection.Any(c => c.PortName == portName))
            {
                SelectedComPort = ComPortCollection.Single(c => c.PortName == portName);

                ConnectedCOMPort = portName;
            }
            else if (m_comPortCollection.Count > 0)
            {
                // Otherwise the first listed port is chosen and recorded as ConnectedCOMPort.
                SelectedComPort = ComPortCollection.FirstOrDefault();

                ConnectedCOMPort = SelectedComPort.PortName;
            }

            // The connect/disconnect button is enabled only when at least one port exists.
            IsConnectDisconnectButtonEnabled = m_comPortCollection.Count > 0 ? true : false;
        }
        /// <summary>
        /// Deletes all registrations on web healthservice.
        /// </summary>
        public void PurgeRegistrations()
        {
            ServiceManager.RemoteServiceManager.Instance().PurgeWebRegistrations();
        }

        /// <summary>
        /// Shows which ports are registered to the user
        /// </summary>
        /// <returns>Returns list of ports registered to the user</returns>
        public List<string> RegisteredPortList()
        {
            return ServiceManager.RemoteServiceManager.Instance().RegisteredPortList();
        }
        private void service_OnDeviceConnectionStatus(bool isConnected)
        {
            // Reacts only to a reported disconnect while the view still shows connected. It asks
            // the service for the real port state instead of forcing false.
            if (!isConnected && IsConnected == true)
                IsConnected = m_deviceService.IsOpen();
        }

        private void ShowEmailConfigError(bool show)
        {
            // The setter already raises this notification, so the extra Notify call only repeats
            // it.
            EmailConfigErrorVisibility = show == true ? Visibility.Visible : Visibility.Hidden;
            Notify("EmailConfigErrorVisibility");
        }


        private string GetSavedGasName(string Section, string Key)
        {
            string gasName = string.Empty;
            gasName = m_Objfile.IniReadValue(Section, Key, "");
            return gasName;
        }
        private void SaveGasName(string Section, string Key, string Value)
        {
            m_Objfile.IniWriteValue(Section, Key, Value);
        }

        /// <summary>
        /// Save details of user in xml file
        /// </summary>
        /// <param name="configDocument">Document element</param>
        /// <param name="currentPath">Current path</param>
        private void CreateConfig(XmlDocument configDocument, string currentPath)
        {
            // Builds a Preference root holding ModbusConnection (IsSelected "True", with an empty
            // ComPort child), DirectSimulator (IsSelected "False", with an empty Simulator child),
            // and empty ReadLog and WriteLog elements.
            if (configDocument == null)
            {
                configDocument = new XmlDocument();
            }

            XmlNode root = configDocument.CreateElement("Preference");
            configDocument.AppendChild(root);

            // set the system mode settings to ModbusConnection.
            XmlElement modeSetting = configDocument.CreateElement("ModbusConnection");
            modeSetting.SetAttribute("IsSelected", "True");
            root.AppendChild(modeSetting);

            XmlElement portSetting = configDocument.CreateElement("ComPort");
            modeSetting.AppendChild(portSetting);

            // set the system mode settings to DirectSimulator.
            XmlElement modeSetting1 = configDocument.CreateElement("DirectSimulator");
            modeSetting1.SetAttribute("IsSelected", "False");
            root.AppendChild(modeSetting1);

            XmlElement portSetting1 = configDocument.CreateElement("Simulator");
            modeSetting1.AppendChild(portSetting1);

            // set the experiment log path.
            XmlElement readLogPath = configDocument.CreateElement("ReadLog");
            root.AppendChild(readLogPath);

            //set the write log path
            XmlElement writeLogPath = configDocument.CreateElement("WriteLog");
            root.AppendChild(writeLogPath);
        }

        /// <summary>
        /// Sets the default colors for ploting
        /// </summary>
        private void SetDefaultColors()
        {
            PressureXColor = GetColorFromIniFile("UserPressureColors", "PressureX");
            PressureYColor = GetColorFromIniFile("UserPressureColors", "PressureY");

        }

        private Color GetColorFromIniFile(string Section, string Key)
        {
            // BitConverter.GetBytes on a little-endian machine yields {B, G, R, 0}, which is why
            // the bytes are passed to FromRgb in reverse. For example, 1193046 becomes R=0x12,
            // G=0x34, B=0x56.
            byte[] bColor = BitConverter.GetBytes(System.Convert.ToInt32(m_Objfile.IniReadValue(Section, Key, "")));
            return new SolidColorBrush(Color.FromRgb(bColor[2], bColor[1], bColor[0])).Color;
        }

        /// <summary>
        /// Encrypt password before saving it
        /// </summary>
        /// <param name="password">Password to be encrypted</param>
        /// <returns>Encrypted password</returns>
        private string EncryptPassword(string password)
        {
            string encodedData = string.Empty;
            byte[] password1 = new byte[password.Length];
            // Takes the UTF-8 bytes and Base64-encodes them. The array allocated on the line above
            // is replaced by GetBytes.
            password1 = UTF8Encoding.UTF8.GetBytes(password);
            encodedData = Convert.ToBase64String(password1);
            return encodedData;
        }

        /// <summary>
        /// Decrypt password before retrieving it
        /// </summary>
        /// <param name="encryptedPassword">Encrypted password</param>
        /// <returns>Password</returns>
        private string DecryptPassword(string encryptedPassword)
        {
            string decrypted = string.Empty;
            UTF8Encoding encoder = new UTF8Encoding();
            Decoder utf8Decode = encoder.GetDecoder();

            // Reverses EncryptPassword: Base64 to bytes, then a UTF-8 decoder to text. Text that
            // is not valid Base64 makes FromBase64String throw FormatException.
            byte[] todecode_byte = Convert.FromBase64String(encryptedPassword);
            int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
            char[] decoded_char = new char[charCount];
            utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
            decrypted = new String(decoded_char);
            return decrypted;
        }


        /// <summary>
        /// Method to Load mail receivers from ini file
        /// </summary>
        private void LoadEmailDetails()
        {
            string recipient = string.Empty;
            // Reads keys R1 to R49. Empty values are skipped, so gaps in the numbering do not stop
            // the load, and at most 49 recipients are loaded.
            for (int index = 1; index < 50; index++)
            {
                recipient = m_Objfile.IniReadValue("RecipientList", string.Format("R{0}", index), "");
                if (!string.IsNullOrEmpty(recipient))
                {
                    m_recipientList.Add(recipient);
                }
            }
            //Loaded each mail address from ini file and added to the list of mail addresses
            ClientApplication.ClientApplication.Instance().RecipientList = m_recipientList.ToList<string>();
        }

        /// <summary>
        /// Rearrage recipient list so that we don't leave holes while saving in ini file 
        /// </summary>
        private void RearrangeRecipientList()
        {
            int index = 1;
            foreach (string strReceiver in m_recipientList)
            {
                m_Objfile.IniWriteValue("RecipientList", string.Format("R{0}", index), strReceiver);

                index++;
            }
            // Writes null to the key after the last entry, which held the last recipient before
            // the list shrank by one.
            m_Objfile.IniWriteValue("RecipientList", string.Format("R{0}", index), null);

        }

        private void Notify(string propertyName)
        {
            // Raises PropertyChanged only when there are subscribers, and does so on the calling
            // thread.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IDataErrorInfo Members

        public string Error
        {
            // No object-level error is reported; each property's errors come only from the
            // indexer.
            get { return String.Empty; }
        }

        /// <summary>
        /// Adapts the device service's IProgress callbacks to this view model. Each setter forwards
        /// its value to a FWProgress* property, which updates on the UI thread.
        /// </summary>
        private class FWProgress : IProgress
        {
            private InstrumentSettingViewModel mModel;

            public FWProgress(InstrumentSettingViewModel model)
            {
                mModel = model;
            }
            public int ProgressMin
            {
                set { mModel.FWProgressMin = value; }
            }

            public int ProgressMax
            {
                set { mModel.FWProgressMax = value; }
            }

            public int ProgressValue
            {
                set
                {
                    mModel.FWProgressValue = value;
                }
            }

            public bool ProgressDone
            {
                set
                {
                    // Hides the progress bar first, which re-enables the update command, then
                    // reports success or failure in a message box on the UI thread.
                    mModel.FWProgressVisibility = Visibility.Hidden;
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        if (value)
                        {
                            CommonUIControl.ValvatroMessageBox.Show("Firmware upload complete. Please wait a minute. You should hear a chirp followed by two startup chimes. At that point the system will be ready to use.", "VALVATRO2", Buttons.OK, Icons.Warning); 
                        }
                        else
                        {
                            CommonUIControl.ValvatroMessageBox.Show("Firmware upload failed.", "VALVATRO2", Buttons.OK, Icons.Error);
                        }
                    }));
                }
            }
        }

        private int m_fwProgressMin;
        /// <summary>
        /// The maximum defaults to 100 until the uploader reports its own range through
        /// ProgressMax.
        /// </summary>
        private int m_fwProgressMax = 100;
        private int m_fwProgressValue;
        private Visibility m_fwProgressVisibility = Visibility.Hidden;

        private FWProgress m_firmwareProgress;

        public int FWProgressMin
        {
            get { return m_fwProgressMin; }
            set
            {
                // Dispatcher.Invoke is synchronous, so the upload thread blocks until the UI
                // thread has stored the value and raised the notification. The same holds for the
                // other FWProgress* setters.
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(
                    delegate
                        {
                            m_fwProgressMin = value;
                            Notify("FWProgressMin");
                        }));
            }
        }

        public int FWProgressMax
        {
            get { return m_fwProgressMax; }
            set
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(
                    delegate
                    {
                        m_fwProgressMax = value;
                        Notify("FWProgressMax");
                    }));
            }
        }

        public int FWProgressValue
        {
            get { return m_fwProgressValue; }
            set
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(
                    delegate
                    {
                        m_fwProgressValue = value;
                        Notify("FWProgressValue");
                    }));
            }
        }

        public Visibility FWProgressVisibility
        {
            get { return m_fwProgressVisibility; }
            set
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(
                    delegate
                    {
                        m_fwProgressVisibility = value;
                        Notify("FWProgressVisibility");
                    }));
            }
        }

        /// <summary>
        /// Gets index
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <returns>Returnss property name</returns>
        public string this[string propertyName]
        {
            get
            {
                string errorMessage = string.Empty;

                // The first five queries after Initialize return no error. For example, with five
                // bound fields the initial pass is silent, and the sixth query on is validated.
                if (flagCount < 5)
                {
                    flagCount++;
                    return errorMessage;
                }

                // Error codes kept in m_emailErrors: 1 password, 2 user name, 4 receiver address,
                // 5 e-mail server, 6 port.
                if (propertyName == "Password" && string.IsNullOrEmpty(Password))
                {
                    errorMessage = "Password cannot be empty.";
                    AddErrorToList(1);
                }
                else
                {
                    RemoveErrorFromList(1);
                }

                if (propertyName == "UserName")
                {
                    // A user name made only of spaces counts as empty, because of the Trim check.
                    if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(UserName.Trim()))
                    {
                        errorMessage = "User name cannot be empty.";
                        AddErrorToList(2);
                    }
                    else
                    {
                        RemoveErrorFromList(2);
                    }
                }

                if (propertyName == "ReceiverMail" && !string.IsNullOrEmpty(ReceiverMail))
                {
                    // Runs only for a non-empty address, so an empty box shows no error. It uses
                    // the same pattern as ValidateReceiverMail.
                    Regex mailRegex = new Regex("[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\\.)+(?:[A-Za-z]{2}|com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)\\b");
                    bool isMail = mailRegex.IsMatch(ReceiverMail);
                    if (!isMail)
                    {
                        errorMessage = "This is not a valid email address.";
                        AddErrorToList(4);
                    }
                    else
                    {
                        RemoveErrorFromList(4);
                    }
                }

                if (propertyName == "EmailServer")
                {
                    if (string.IsNullOrEmpty(EmailServer))
                    {
                        errorMessage = "Email server cannot be empty.";
                        AddErrorToList(5);
                    }
                    else
                    {
                        // The server name passes if at least part of it matches the host-label
                        // pattern of alphanumeric characters and inner hyphens.
                        Regex regex = new Regex("(?:[A-Za-z0-9][A-Za-z0-9\\-]{0,61}[A-Za-z0-9]|[A-Za-z0-9])");
                        bool isValidSubDomain = regex.IsMatch(EmailServer);
                        if (!isValidSubDomain)
                        {
                            errorMessage = "Invalid subdomain.";
                            AddErrorToList(5);
                        }
                        else
                        {
                            RemoveErrorFromList(5);
                        }
                    }
                }

                if (propertyName == "EmailPort")
                {
                    if (string.IsNullOrEmpty(EmailPort))
                    {
                        errorMessage = "Port cannot be empty.";
                        AddErrorToList(6);
                    }
                    else
                    {
                        // Requires digits only, so "587" passes and "58a" reports "Port value
                        // should be numeric only."
                        Regex portNumberRegEx = new Regex("^\\d+$");
                        if (!portNumberRegEx.IsMatch(EmailPort))
                        {
                            errorMessage = "Port value should be numeric only.";
                            AddErrorToList(6);
                        }
                        else
                        {
                            RemoveErrorFromList(6);
                        }
                    }
                }
                return errorMessage;
            }
        }

        private void AddErrorToList(int errorNum)
        {
            // Each code is added at most once. Before Initialize creates the list, the call does
            // nothing.
            if (m_emailErrors != null && m_emailErrors.IndexOf(errorNum) == -1)
            {
                m_emailErrors.Add(errorNum);
            }
        }

        private void RemoveErrorFromList(int errorNum)
        {
            if (m_emailErrors != null)
            {
                m_emailErrors.Remove(errorNum);
            }
        }

        #endregion

    }
}
