/*
 * Provides one shared application object, created lazily under a lock, that owns the navigator and
 * the device communication service and passes UI requests on through events. Screens subscribe to
 * its events, and methods such as ShowMessage, CloseApplication or SetMainWindowOpacity raise them
 * only when a subscriber exists. At construction it registers itself as the run-sequence handler
 * with the remote device monitor. It answers remote status queries by reading device registers and
 * formatting them as text. Email details, window geometry and alert choices sit in public fields
 * that other code reads and writes directly.
 */
using NavigatorInterface;
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ClientApplication
{
    public delegate void ClosingApplication();
    public delegate void ClosingExperiment();
    public delegate void CloseExperiment();
    /// <summary>
    /// Carries the event kind, caption, message text and a status string; the short ShowMessage
    /// overload fills these with EventType.OTHERS and an empty status.
    /// </summary>
    public delegate void ShowMessageWindow(EventType eventType, string caption, string message, string status);
    public delegate void ShowErrorNotifyTray();
    public delegate void RemoveMessage(EventType eventType);
    public delegate void OpenExperimentBasedOnPrevious(string fileNameToOpen);
    /// <summary>
    /// True asks open always-on-top windows to release that state, false asks them to restore it.
    /// </summary>
    public delegate void ReleaseAlwaysOnTopWindows(bool trueReleaseFalseRestore);
    public delegate void SetMainWindowOpacity(bool setDefaultOpacity);


    /// <summary>
    /// Only one instance is meant to exist: the constructor is private and Instance() creates the
    /// object on first use. It also serves as its own default remote sequence handler.
    /// </summary>
    public class ClientApplication : RemoteHandlerInterface.IRemoteRunSequenceHandler
    {
        #region Members
        /// <summary>
        /// Null until the first Instance() call, which creates the object while holding m_lock so
        /// concurrent callers cannot build two copies.
        /// </summary>
        private static ClientApplication m_uniqueInstance = null;
        private static Object m_lock = new Object();
        public const String COMMON_WINDOWTITLE = "VALVATRO2";

        public event ClosingApplication OnClosingApplication;           // Event to signal closing the complete application and any running threads. 
        public event ClosingExperiment OnClosingExperiment;             // Event to signal closing on-going experiment only.
        public event ShowMessageWindow OnShowMessageWindow;             // Event to request showing a message window.
        public event ShowErrorNotifyTray OnShowErrorNotifyTray;         // Event to request showing the error Notify Tray message box
        public event RemoveMessage OnRemoveMessage;                     // Event to request removing pop up message.
        public event CloseExperiment OnCloseExperiment;                 // Event to request closing of experiment.
        public event OpenExperimentBasedOnPrevious OnOpenExperimentBasedOnPrevious;            //Event to request message box to open based on previous
        public event SetMainWindowOpacity OnSetMainWindowOpacity;
        public bool IsErrorSelected;
        public bool IsWarningSelected;
        public bool IsWaitPauseSelected;
        public bool IsAutomaticallyPdfSave;
        public List<String> RecipientList = new List<String>();
        public string UserEmailId = String.Empty;
        public string EmailServer = String.Empty;
        public string Password = String.Empty;
        public string Port = String.Empty;
        public string ApplicationVersion = String.Empty;

        // Alwways on top windows
        public event ReleaseAlwaysOnTopWindows OnReleaseAlwaysOnTopWindows;     // Event to release always on top windows
        /// <summary>
        /// Starts true. The event is raised only when the setter changes the value, so it stays
        /// quiet until a caller first turns it off.
        /// </summary>
        private bool m_allowAlwaysOnTopWindows = true;

        private INavigator m_navigate;
        private IDeviceService m_DeviceService;

        private Object m_mainWindowRef;
        private bool m_isSimulatorActivated;
        public Double MainWindowWidth;
        public Double MainWindowHeight;
        public Double MainWindowLeft;
        public Double MainWindowTop;

        // Manifold diagram
        private string m_instrumentSerialNumber = string.Empty;
        private bool m_isExperimentOpen;
        /// <summary>
        /// Both images are built from application pack resources when the object is constructed.
        /// SealHowtoImg picks one of them each time it is read.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage m_ManifoldBasicSealImg = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/SealHowtoManifoldBasic.png", UriKind.RelativeOrAbsolute));
        private System.Windows.Media.Imaging.BitmapImage m_ManifoldXTSealImg =  new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/SealHowtoManifoldXT.png", UriKind.RelativeOrAbsolute));
        #endregion Members

        #region Remote handler
        /// <summary>
        /// Remembered so UpdateRemoteHandlers can register the same handlers with the remote
        /// monitor again.
        /// </summary>
        private RemoteHandlerInterface.IRemoteRunSequenceHandler m_sequenceHandler;
        private RemoteHandlerInterface.IRemoteExperimentHandler m_experimentHandler;
        #endregion Remote handler

        public object MainWindowRef
        {
            get { return m_mainWindowRef; }

            // Write-once. A second assignment throws even if it passes the same object, while
            // assigning null leaves the slot open for a later real value.
            set
            {
                if (m_mainWindowRef == null)
                {
                    m_mainWindowRef = value;
                }
                else
                {
                    throw new Exception("MainWindow is already set.");
                }
            }
        }
        public bool IsSimulatorActivated
        {
            get { return m_isSimulatorActivated;}
            set { m_isSimulatorActivated = value; }
        }

        public System.Windows.Media.Imaging.BitmapImage SealHowtoImg
        {
            get
            {
                // Each read of this property queries the device again, so the image can change
                // when the manifold state changes.
                if (isManifoldConnected())
                {
                    return m_ManifoldXTSealImg;
                }
                else
                {
                    return m_ManifoldBasicSealImg;
                }
            }
        }
        public bool AllowAlwaysOnTopWindows
        {
            get
            {
                return m_allowAlwaysOnTopWindows;
            }
            set
            {                
                // The event argument is the inverse of the new value. Setting false raises the
                // event with true (release), and setting true raises it with false (restore).
                if (m_allowAlwaysOnTopWindows != value)
                {
                    m_allowAlwaysOnTopWindows = value;

                    if (OnReleaseAlwaysOnTopWindows != null)
                    {
                        // tell whichever alwaysontop windows are open to release themselves from being always on top
                        OnReleaseAlwaysOnTopWindows(!m_allowAlwaysOnTopWindows);
                    }
                }
            }             
        }
        /// <summary>
        /// Runs inside Instance() while the lock is held. It subscribes to connection-status
        /// changes before registering this object as the sequence handler with the remote monitor
        /// singleton.
        /// </summary>
        private ClientApplication()
        {            
            m_navigate = new Navigator.ApplicationLoader();
            m_DeviceService = new DeviceManager.DeviceCommunicationManager();
            m_DeviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(OnDeviceConnectionStatus);

            // default to self as sequence handler
            InitializeRemoteSequenceHandler(this);
        }

        /// <summary>
        /// Reads one input register and treats any non-zero first value as a connected manifold. An
        /// empty result or a zero value both count as not connected, as does a missing device
        /// service.
        /// </summary>
        bool isManifoldConnected()
        {
            bool isManifoldConnected = false;

            if (m_DeviceService != null)
            {
                List<short> regvalues = new List<short>();
                m_DeviceService.ReadInputRegisters(31, regvalues, 1);
                if (regvalues.Count > 0 && regvalues.ElementAt(0) != 0)
                {
                    isManifoldConnected = true;
                }
            }

            return isManifoldConnected;
        }

            #region Run Controls
            public bool StartRun()
        {
            return false;
        }

        public bool Pause(bool keepflow)
        {
            return false;
        }

        public bool Resume()
        {
            return false;
        }

        public bool Abort()
        {
            return false;
        }

        /// <summary>
        /// Returns false only when there is no open device. Otherwise it returns true, whether it
        /// wrote the seal command or found the sealed flag already set.
        /// </summary>
        public bool Seal()
        {
            if (m_DeviceService == null || !m_DeviceService.IsOpen())
                return false;

            short Flags0 = m_DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);

            // The command word goes to holding register 0 only when the sealed-flag test on flags0
            // comes back false. This avoids writing the command again to an instrument that is
            // already sealed.
            if (!DeviceDataUtil.GetBitValue(Flags0, (int)MBR_flags0.FLG_SYS_SEALED))
            {
                List<short> regvalue = new List<short>();
                short sealMessage = 0x000D;
                regvalue.Add(sealMessage);
                m_DeviceService.WriteHoldingRegisters(0, regvalue, 1);
            }

            return true;
        }
        
        /// <summary>
        /// Always reports success; the device reinitialisation result is not checked, and nothing
        /// happens when there is no device service.
        /// </summary>
        public bool ClearErrors()
        {
            ReInitializeDevice();
            return true;
        }
        #endregion

        #region Run Data Update
        // To get the data of run for Admin screens
        public List<RemoteHandlerInterface.RunStatus> RunData()
        {
            return new List<RemoteHandlerInterface.RunStatus>();
        }
        #endregion

        #region Instrument Status update
        // To get the current status of Instrument for Admin screens
        public RemoteHandlerInterface.RunStatus Status()
        {
            // Assumes m_DeviceService is set, since this method calls it without a null check. All
            // register reads happen before any formatting.
            RemoteHandlerInterface.RunStatus status = new RemoteHandlerInterface.RunStatus();

            string gas = "Off";
            double temperature = 0;
            double xstation = 0;
            double ystation = 0;

            // status registers
            short Wells0102031FValue = m_DeviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
            short Wells0102YXSettingValue = m_DeviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);
            short Flags0Value = m_DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
            short Flags1Value = m_DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);
            short Flags2Value = m_DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);
            short Status = m_DeviceService.getInputRegister(InputRegisters.MBI_status);
            short DiscretInputs = m_DeviceService.getInputRegister(InputRegisters.MBI_discr_inp);

            // status - initialized (valid)
            if (DeviceDataUtil.GetBitValue(Flags0Value, (int)MBR_flags0.FLG_SYS_READY))
            {
                // Raw register values are divided by 10.0, so a raw 253 becomes 25.3 and is later
                // shown as "25.3".
                temperature = m_DeviceService.getInputRegister(InputRegisters.MBI_MB_OBJ_H_A_T) / 10.0;
                xstation = m_DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_C) / 10.0;
                ystation = m_DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_D) / 10.0;
                bool gasBasic1 = DeviceDataUtil.GetBitValue(Flags2Value, (int)MBR_flags2.FLG_FM_GASFLOW_ON);
                bool gasBasic2 = DeviceDataUtil.GetBitValue(Flags2Value, (int)MBR_flags2.FLG_FM_GASFLOW_FAST);
                bool gasA = DeviceDataUtil.GetBitValue(Flags2Value, (int)MBR_flags2.FLG_FM_GASFLOW_B);

                // Gas letter from three flag bits: ON and FAST with B set gives "B", ON and FAST
                // without B gives "A", ON alone with B set gives "b", ON alone without B gives
                // "a", and ON cleared leaves "Off".
                if (gasBasic1)
                {
                    if (gasBasic2)
                    {
                        gas = gasA ? "B" : "A";
                    }
                    else
                    {
                        gas = gasA ? "b" : "a";
                    }
                }
            }

            // well group states
            string[] well_states = new string[8];

            // The index (int)wellgroup - 1 requires every WellGroup value to lie between 1 and 8,
            // so that each fills one of the eight slots. A closed group yields an empty string,
            // and an open one yields "Y" or "X".
            foreach(WellGroup wellgroup in Enum.GetValues(typeof(WellGroup)))
            {
                string s = string.Empty;

                if (WellGroupUtil.IsWellGroupOpen(Wells0102031FValue, wellgroup))
                {
                    s = WellGroupUtil.IsWellGroupY(Wells0102031FValue, Wells0102YXSettingValue, wellgroup) ? "Y" : "X";
                }
                well_states[(int)wellgroup - 1] = s;
            }

            status.TimeStamp = 0;
            status.Step = "";
            status.Repetition = "";
            status.V1 = well_states[0];
            status.V2 = well_states[1];
            status.V3 = well_states[2];
            status.V4 = well_states[3];
            status.V5 = well_states[4];
            status.V6 = well_states[5];
            status.V7 = well_states[6];
            status.V8 = well_states[7];

            status.X = xstation.ToString("0.0");
            status.Y = ystation.ToString("0.0");
            // A temperature of exactly 0 is shown as empty. This also covers the not-ready case,
            // where temperature keeps its default of 0.
            status.Temperature = (temperature == 0 ? "" : temperature.ToString("0.0"));
            status.Gas = gas;
            // Each register is rendered as 16 binary digits: 5 becomes "0000000000000101", and a
            // negative short such as -1 becomes "1111111111111111" in two's complement.
            status.Flags0 = System.Convert.ToString(Flags0Value, 2).PadLeft(16, '0');
            status.Flags1 = System.Convert.ToString(Flags1Value, 2).PadLeft(16, '0');
            status.Flags2 = System.Convert.ToString(Flags2Value, 2).PadLeft(16, '0');
            status.Discrete_Input = System.Convert.ToString(DiscretInputs, 2).PadLeft(16, '0');
            status.StatusRegister = System.Convert.ToString(Status, 2).PadLeft(16, '0');
            status.RunState = 0.ToString();

            return status;
        }
        #endregion

        #region Device communication management
        public void OnDeviceConnectionStatus(bool isConnected)
        {

        }

        public string InstrumentSerialNumber
        {
            get
            {
                // The serial number is read only from an open device. A value of 0 yields an empty
                // string, and 1234 becomes "001234" after padding to six digits.
                if (m_DeviceService.IsOpen())
                {
                    ushort serialNumber = (ushort)m_DeviceService.InstrumentSerialNumber;
                    if (serialNumber > 0)
                    {
                        return serialNumber.ToString().PadLeft(6, '0');
                    }                   
                }

                return string.Empty;
            }
        }

        #endregion

        #region Experiment management
        public bool IsExperimentOpen
        {
            get { return m_isExperimentOpen; }
            set { m_isExperimentOpen = value; }
        }
        #endregion        

        #region ClientApplication singleton
        public static ClientApplication Instance()
        {
            // Waits up to 15 seconds for the lock and throws ApplicationException if it is not
            // obtained. The finally block releases the lock on both the return and the exception
            // path.
            if (Monitor.TryEnter(m_lock, TimeSpan.FromSeconds(15)) == false)
            {
                throw new ApplicationException("Timeout occurred waiting for the lock (getting the ClientApplication instance)");
            }

            try
            {
                if (m_uniqueInstance == null)
                {
                    m_uniqueInstance = new ClientApplication();
                }
                return m_uniqueInstance;
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }
        #endregion

        #region Navigation
        public INavigator NavigationService()
        {
            return m_navigate;
        }

        public void Navigate(string screenName)
        {
            try
            {
                m_navigate.Navigate(screenName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Navigate(string screenName, object[] parameter)
        {
            try
            {
                m_navigate.Navigate(screenName, parameter);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Window GetWindow(string windowType, string windowAssemblyName)
        {
            try
            {
                return m_navigate.GetWindow(windowType, windowAssemblyName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private IWindowControl GetCustomWindow(string windowType, string windowAssemblyName)
        {
            try
            {
                return m_navigate.GetCustomWindow(windowType, windowAssemblyName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The cast holds because the constructor always assigns an ApplicationLoader to
        /// m_navigate; it would fail if another INavigator were ever stored there.
        /// </summary>
        public void ConfigureModules(Dictionary<string, ScreenDetails> dictionary)
        {
            ((Navigator.ApplicationLoader)m_navigate).NavigationModules = dictionary;
        }

        public IDeviceService GetDeviceService()
        {
            return m_DeviceService;
        }
        #endregion 

        #region Event Handlers 
        /// <summary>
        /// The device server is stopped first, and only then are subscribers told that the whole
        /// application is closing.
        /// </summary>
        public void CloseApplication()
        {
            if(m_DeviceService != null)
                m_DeviceService.StopServer();

            if (OnClosingApplication != null)
            {
                OnClosingApplication();
            }
        }
        /// <summary>
        /// Unlike the handlers below, this one lets exceptions thrown by subscribers propagate to
        /// the caller.
        /// </summary>
        public void CloseExperiment()
        {
            if (OnClosingExperiment != null)
            {
                OnClosingExperiment();
            }
        }
        /// <summary>
        /// Any exception from a subscriber is swallowed, so the caller cannot tell whether the
        /// close happened.
        /// </summary>
        public void CloseExperimentFile()
        {
            try
            {
                if (OnCloseExperiment != null)
                {
                    OnCloseExperiment();
                }
            }
            catch (Exception)
            {
                //Ignore all the exceptions.
            }
        }

        public void OpenExperiment(string fileNameToOpen)
        {
            try
            {
                if (OnOpenExperimentBasedOnPrevious != null)
                {
                    OnOpenExperimentBasedOnPrevious(fileNameToOpen);
                }
            }
            catch (Exception)
            {
                //Ignore all the exceptions.
            }
        }

        public void SetMainWindowOpacity(bool setDefaultOpacity)
        {
            try
            {
                if (OnSetMainWindowOpacity != null)
                {
                    OnSetMainWindowOpacity(setDefaultOpacity);
                }
            }
            catch (Exception)
            {
                //Ignore all the exceptions.
            }
        }
        #endregion

        #region RemoteHandler Initialization
        /// <summary>
        /// Stores the handler and registers it with the remote device monitor singleton. The
        /// constructor calls this with the instance itself, so a handler is always set.
        /// </summary>
        public void InitializeRemoteSequenceHandler(RemoteHandlerInterface.IRemoteRunSequenceHandler sequenceHandler)
        {
            m_sequenceHandler = sequenceHandler;

            RemoteHandler.RemoteDeviceMonitor.Instance().InitializeSequenceHandler(sequenceHandler);
        }

        public void InitializeRemoteExperimentHandler(RemoteHandlerInterface.IRemoteExperimentHandler experimentHandler)
        {
            m_experimentHandler = experimentHandler;

            RemoteHandler.RemoteDeviceMonitor.Instance().InitializeExperimentHandler(experimentHandler);
        }

        /// <summary>
        /// Registers the stored handlers with the monitor again. The experiment handler is passed
        /// as it stands, which is null if InitializeRemoteExperimentHandler was never called.
        /// </summary>
        public void UpdateRemoteHandlers()
        {
            RemoteHandler.RemoteDeviceMonitor.Instance().InitializeSequenceHandler(m_sequenceHandler);
            RemoteHandler.RemoteDeviceMonitor.Instance().InitializeExperimentHandler(m_experimentHandler);
        }
        #endregion

        #region Notification management
        /// <summary>
        /// Shortcut that reports the message as EventType.OTHERS with an empty status.
        /// </summary>
        public void ShowMessage(String caption, String message)
        {
            if (OnShowMessageWindow != null)
            {
                OnShowMessageWindow(EventType.OTHERS, caption, message, String.Empty);
            }
        }
        public void ShowMessage(EventType eventType, String caption, String message, String status)
        {
            if (OnShowMessageWindow != null)
            {
                OnShowMessageWindow(eventType, caption, message, status);
            }
        }
        public void ShowErrorTray()
        {
            if (OnShowErrorNotifyTray != null)
            {
                OnShowErrorNotifyTray();
            }
        }
        public void RemoveMessage(EventType eventType)
        {
            if (OnRemoveMessage != null)
            {
                OnRemoveMessage(eventType);
            }
        }
        #endregion
        #region Device functions
        /// <summary>
        /// Both device functions do nothing when no device service exists, so callers such as
        /// ClearErrors need no null check of their own.
        /// </summary>
        public void ReInitializeDevice()
        {
            if(m_DeviceService != null)
            {
                m_DeviceService.ReInitializeDevice();
            }
        }
        public void ResetDeviceToDefault()
        {
            if (m_DeviceService != null)
            {
                m_DeviceService.ResetDeviceToDefault();
            }
        }
        #endregion
    }
}
