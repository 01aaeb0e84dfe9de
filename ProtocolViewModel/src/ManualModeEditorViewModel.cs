/*
 * Backs the manual-mode screen of an instrument: it mirrors device holding registers into bindable
 * properties and writes user changes back as register commands. Initialize must run first; it
 * fetches the device service, builds the PlateUnitViewModel, loads its valve layout from the plate
 * definition XML and subscribes to device and experiment events, which CloseExperiment later
 * removes. Device refreshes run on the UI dispatcher with m_isRefreshing set, so the gas and
 * temperature setters take the device-to-screen path and hold off briefly after a manual edit.
 * Sequence commands start protocol runs, and progress, suspend and resume events drive a countdown
 * timer and the enable state of the controls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.ComponentModel;


using ApplicationModel;
using CommonLibrary;
using CommonUIControl;
using DataExport;
using RemoteHandlerInterface;
using DeviceManagerInterface;
using System.Windows.Controls;
using ClientApplication;
using ConfigAccess;
using ProtocolControlsViewModel;


namespace ProtocolViewModel
{
    public class ManualModeEditorViewModel : INotifyPropertyChanged
    {
        #region Private Variables

        private String m_RunLeftTime = string.Empty;
        private String m_selectedGasName = string.Empty;
        private Boolean m_isToolTipEnabled = true;
        /// <summary>
        /// Captured when the view model is constructed; every Invoke and BeginInvoke below marshals
        /// onto this thread, so the object must be created on the UI thread that owns the bound
        /// controls.
        /// </summary>
        private Dispatcher m_currentDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Set by a suspend event that asks for user intervention; while true, the countdown tick
        /// returns at once and leaves the displayed time frozen.
        /// </summary>
        private Boolean m_isPausedForUserIntervention;
        IDeviceService m_deviceService;
        private bool m_isGasFlowSelected = false;
        private bool m_isGasSourceSelected = false;
        private bool m_isGasFlowRateSelected = false;
        private bool m_IsPlateUnitViewEnabled = false;
        /// <summary>
        /// True only for the length of a device refresh; the gas, temperature and plate setters and
        /// handlers check it to tell a value read from the device from a value the user entered.
        /// </summary>
        private bool m_isRefreshing = false;
        private bool m_isCancelButtonEnabled = false;
        private bool m_isPauseEnabled = false;
        private bool m_isRunSequenceSuspended = false;
        private Boolean m_isDeviceConnected;
        private DelegateCommand m_loadCellsCommand;
        private DelegateCommand m_primeChannelsCommand;
        private DelegateCommand m_customCommand;
        private DelegateCommand m_miniViewCommand;
        private DelegateCommand m_cancelSequenceCommand;
        private DelegateCommand m_PauseCommand;
        private DelegateCommand m_perfusionOffCommand;
        DispatcherTimer m_timer = new DispatcherTimer();
        /// <summary>
        /// Stamped on every manual edit and by touchScrollers; refreshes compare against it to hold
        /// a just-edited value. Starting at MinValue means the first refresh is always accepted.
        /// </summary>
        DateTime m_LastManualAccessTime = DateTime.MinValue;
        private Double m_TemperatureControlValue = 25;
        private Boolean m_DisableControlsOnRunSequence = true;
        /// <summary>
        /// Local countdown for the running sequence, seeded from TotalWaitDuration when a run
        /// starts and reduced by one second per timer tick.
        /// </summary>
        private TimeSpan m_sequenceLeftTime;
        public bool m_isPlateSealed = false;
        private Boolean m_IsTemperatureSelected = false;
        private Boolean m_IsEnvironmentControlEnabled = true;
        private PlateUnitViewModel m_PlateUnitVM = null;
        private Visibility m_SequenceControlVisibility = Visibility.Collapsed;
        private string m_sequenceRunningHeader = "";

        public event SetFocus OnSetFocus;
        #endregion Private Variables
        #region Properties

        public bool IsUniversalMode
        {
            get
            {
                return m_PlateUnitVM != null && m_PlateUnitVM.IsUniversalMode;
            }
            // Requires m_PlateUnitVM to be non-null. The view-model flag is set first, then the
            // experiment's mode, then LoadProtocol reloads the valves from the well-group section
            // that matches the new mode.
            set
            {
                m_PlateUnitVM.IsUniversalMode = value;
                Notify("IsUniversalMode");
                // The inequality check skips the write when the experiment already holds this
                // value, as it does when this setter is reached from
                // ManualModeEditorViewModel_OnAllWellGroupAccessModeChanged.
                if(Experiment.Instance().AllWellGroupAccessMode!= value)
                {
                    Experiment.Instance().AllWellGroupAccessMode = m_PlateUnitVM.IsUniversalMode;
                }
                LoadProtocol();
            }
        }

        public bool IsPlateUnitViewEnabled
        {
            get
            {
                return m_IsPlateUnitViewEnabled;
            }
            set
            {
                m_IsPlateUnitViewEnabled = value;
                Notify("IsPlateUnitViewEnabled");
            }
        }

        public Boolean IsPlateSealed
        {
            get
            {
                return m_isPlateSealed;
            }
            set
            {
                // Notifies only on an actual change, and also notifies IsPlateSetupSequenceAllowed
                // because that property is derived from this one.
                if (value != m_isPlateSealed)
                {
                    m_isPlateSealed = value;
                    Notify("IsPlateSealed");
                    Notify("IsPlateSetupSequenceAllowed");
                }
            }
        }
        public bool IsGasFlowSelected
        {
            get
            {
                return m_isGasFlowSelected;
            }
            // Two paths share this setter. During a refresh the device value is taken only if the
            // last manual edit was more than one second ago, so an edit the device has not yet
            // reflected is not snapped back. Otherwise the edit is stamped and, only when the
            // device is open and the value differs, stored and sent; the user path raises no
            // notification.
            set
            {
                if (m_isRefreshing)
                {
                    if ((DateTime.Now - m_LastManualAccessTime).TotalSeconds > 1.0)
                    {
                        m_isGasFlowSelected = value;
                        Notify("IsGasFlowSelected");

                        // All three gas notifications are raised because the gas name and tooltip
                        // shown on screen depend on the combination of flags, not just the one
                        // that changed.
                        Notify("IsGasSourceSelected");
                        Notify("IsGasFlowRateSelected");
                    }
                }
                else
                {
                    m_LastManualAccessTime = DateTime.Now;
                    if (m_deviceService != null && m_deviceService.IsOpen() && m_isGasFlowSelected != value)
                    {
                        m_isGasFlowSelected = value;
                        SendGasFlowSelectedCommand();
                    }
                }

            }
        }


        public bool IsGasSourceSelected
        {
            get
            {
                return m_isGasSourceSelected;
            }
            // Same refresh-versus-user logic as IsGasFlowSelected; a user change resends all three
            // gas bits together through SendGasFlowSelectedCommand.
            set
            {
                if (m_isRefreshing)
                {
                    if ((DateTime.Now - m_LastManualAccessTime).TotalSeconds > 1.0)
                    {
                        m_isGasSourceSelected = value;
                        Notify("IsGasFlowSelected");
                        Notify("IsGasSourceSelected");
                        Notify("IsGasFlowRateSelected");
                    }
                }
                else
                {
                    m_LastManualAccessTime = DateTime.Now;
                    if (m_deviceService != null && m_deviceService.IsOpen() && m_isGasSourceSelected != value)
                    {
                        m_isGasSourceSelected = value;
                        SendGasFlowSelectedCommand();
                    }
                }

            }
        }


        public bool IsGasFlowRateSelected
        {
            get
            {
                return m_isGasFlowRateSelected;
            }
            // Same refresh-versus-user logic as IsGasFlowSelected. When the device is closed, a
            // user change is neither stored nor sent.
            set
            {
                if (m_isRefreshing)
                {
                    if ((DateTime.Now - m_LastManualAccessTime).TotalSeconds > 1.0)
                    {
                        m_isGasFlowRateSelected = value;
                        Notify("IsGasFlowSelected");
                        Notify("IsGasSourceSelected");
                        Notify("IsGasFlowRateSelected");
                    }
                }
                else
                {
                    m_LastManualAccessTime = DateTime.Now;
                    if (m_deviceService != null && m_deviceService.IsOpen() && m_isGasFlowRateSelected != value)
                    {
                        m_isGasFlowRateSelected = value;
                        SendGasFlowSelectedCommand();
                    }
                }
            }
        }


        /// <summary>
        /// Packs the three gas flags into one word, with flow selection at bit 0, flow rate at bit
        /// 1 and source at bit 2, and sends it as the argument of CMD_GAS_FLOW_STATE. All three
        /// bits are always sent, so the stored fields must already hold the new value before this
        /// is called.
        /// </summary>
        private void SendGasFlowSelectedCommand()
        {
            Int16 writeArgument = 0;
            writeArgument = DeviceManagerInterface.DeviceDataUtil.SetBitValue((Int16)writeArgument, 0, m_isGasFlowSelected);
            writeArgument = DeviceManagerInterface.DeviceDataUtil.SetBitValue((Int16)writeArgument, 1, m_isGasFlowRateSelected);
            writeArgument = DeviceManagerInterface.DeviceDataUtil.SetBitValue((Int16)writeArgument, 2, m_isGasSourceSelected);
            List<Int16> arg = new List<Int16>();
            //write to register
            Int16 regarg = (Int16)DeviceManagerInterface.Commands.CMD_GAS_FLOW_STATE;  // gas flow selection
            arg.Add(regarg);
            arg.Add(writeArgument);
            // The command code and its argument go out as a two-element list with address argument
            // 0 and count 2, the same framing used by the valve and pressure commands below.
            m_deviceService.WriteHoldingRegisters(0, arg, 2);
            arg.Clear();
        }


        /// <summary>
        /// Reads the gas state back from MBR_flags2, where flow is bit 6, flow rate bit 7 and
        /// source bit 8, a different layout from the command word. It writes the fields directly,
        /// so unlike the setters it ignores the one-second hold after a manual edit, and notifies
        /// only for flags that changed.
        /// </summary>
        private void updateGasFlow()
        {
            short selectedgas = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);
            bool bsheath = DeviceManagerInterface.DeviceDataUtil.GetBitValue(selectedgas, 6);
            if (bsheath != m_isGasFlowSelected)
            {
                m_isGasFlowSelected = bsheath;
                Notify("IsGasFlowSelected");
            }
            bool bsample = DeviceManagerInterface.DeviceDataUtil.GetBitValue(selectedgas, 7);
            if (bsample != m_isGasFlowRateSelected)
            {
                m_isGasFlowRateSelected = bsample;
                Notify("IsGasFlowRateSelected");
            }
            bool bWagon = DeviceManagerInterface.DeviceDataUtil.GetBitValue(selectedgas, 8);
            if (bWagon != m_isGasSourceSelected)
            {
                m_isGasSourceSelected = bWagon;
                Notify("IsGasSourceSelected");
            }
        }

        /// <summary>
        /// Refreshing the manual-access stamp lets a scrolling control postpone refresh overwrites:
        /// the next second of gas and flag refreshes, or five seconds for temperature, will not
        /// replace what the user is adjusting.
        /// </summary>
        public void touchScrollers()
        {
            m_LastManualAccessTime = DateTime.Now;
        }


        /// <summary>
        /// Temperature is selected or not. True indicates the monitoring and control of manifold temperature is activated. 
        /// </summary>
        public Boolean IsTemperatureSelected
        {
            get
            {
                return m_IsTemperatureSelected;
            }
            // During a refresh the device value is accepted after a one-second hold. A user change
            // writes the value GetShortValue returns for "FFFF" to MBR_MM_H_CNTRL when enabling
            // and 0 when disabling; the refresh later compares the register against the same kind
            // of value to read it back.
            set
            {
                if (m_isRefreshing)
                {
                    //Let it stay there for a second
                    if ((DateTime.Now - m_LastManualAccessTime).TotalSeconds > 1.0)
                    {
                        m_IsTemperatureSelected = value;
                        Notify("IsTemperatureSelected");
                    }
                }
                else
                {
                    m_LastManualAccessTime = DateTime.Now;
                    if (m_deviceService != null && m_deviceService.IsOpen() && m_IsTemperatureSelected != value)
                    {
                        m_IsTemperatureSelected = value;

                        List<Int16> arg = new List<Int16>();
                        arg.Add(value ? DeviceManagerInterface.DeviceDataUtil.GetShortValue("FFFF") : (Int16)0);
                        //write to register
                        m_deviceService.WriteHoldingRegisters((short)HoldingRegisters.MBR_MM_H_CNTRL, arg, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Temperature control value.
        /// </summary>
        public Double TemperatureControlValue
        {
            get
            {
                return m_TemperatureControlValue;
            }
            // The hold after a manual edit is five seconds here rather than one. The user path
            // stores and writes the value only when the device is open and the value differs.
            set
            {
                if (m_isRefreshing)
                {
                    //Let it stay there for 5 seconds, the manifold temperature is changing with a pretty slow rate so it's OK to wait 
                    //longer for refreshing.
                    if ((DateTime.Now - m_LastManualAccessTime).TotalSeconds > 5.0)
                    {
                        m_TemperatureControlValue = value;
                        Notify("TemperatureControlValue");
                    }
                }
                else
                {
                    m_LastManualAccessTime = DateTime.Now;
                    if (m_deviceService != null && m_deviceService.IsOpen() && m_TemperatureControlValue != value)
                    {
                        m_TemperatureControlValue = value;

                        List<Int16> arg = new List<Int16>();
                        //Serial protocol accepts temperature value in 10 times smaller unit
                        arg.Add((Int16)(value * 10));
                        //write to register
                        m_deviceService.WriteHoldingRegisters((short)HoldingRegisters.MBR_MM_H_SETTEMP, arg, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to the configured manifold limit until PlateUnitVM exists, that is before
        /// Initialize and after CloseExperiment.
        /// </summary>
        public Double TemperatureMin
        {
            get
            {
                return m_PlateUnitVM != null ? m_PlateUnitVM.TemperatureMin : ConfigTool.getMinManifoldTemperature();
            }
        }

        public Double TemperatureMax
        {
            get
            {
                return m_PlateUnitVM != null ? m_PlateUnitVM.TemperatureMax : ConfigTool.getMaxManifoldTemperature();
            }
        }

        /// <summary>
        /// True means the manual controls are usable; the temperature, gas and plate-setup
        /// properties derive from it, so all three are notified with it. Sequence start, suspend
        /// and resume events set it false.
        /// </summary>
        public Boolean DisableControlsOnRunSequence
        {
            get
            {
                return m_DisableControlsOnRunSequence;
            }
            set
            {
                m_DisableControlsOnRunSequence = value;
                Notify("DisableControlsOnRunSequence");
                Notify("IsTemperatureControlEnabled");
                Notify("IsGasControlEnabled");
                Notify("IsPlateSetupSequenceAllowed");
            }
        }

        public bool IsPlateSetupSequenceAllowed
        {
            get
            {
                // Plate setup needs both usable controls and a sealed plate.
                return DisableControlsOnRunSequence && IsPlateSealed;
            }
        }
        public Boolean IsTemperatureControlEnabled
        {
            get
            {
                return DisableControlsOnRunSequence;
            }
        }

        public Boolean IsGasControlEnabled
        {
            get
            {
                return DisableControlsOnRunSequence;
            }
        }

        /// <summary>
        /// Returns the first reason that applies, checked in the order shown, or null when none
        /// does. The last two checks dereference m_deviceService, so it must be set whenever the
        /// device is connected and the plate is sealed.
        /// </summary>
        public string ControlDisabledTooltip
        {
            get
            {
                if (!m_isDeviceConnected)
                {
                    return "The instrument is not connected.";
                }
                if (!IsPlateSealed)
                {
                    return "The plate is not sealed.";
                }
                if (m_deviceService.IsSequenceRunning)
                {
                    return "A sequence is currently running.";
                }
                if (m_deviceService.ErrorCount > 0)
                {
                    return "The instrument reports an error.";
                }


                return null;
            }
        }

        public Boolean IsEnvironmentControlEnabled
        {
            get
            {
                return m_IsEnvironmentControlEnabled;
            }
            set
            {
                m_IsEnvironmentControlEnabled = value;
                Notify("IsEnvironmentControlEnabled");
            }
        }

        public Visibility SequenceControlVisibility
        {
            get
            {
                return m_SequenceControlVisibility;
            }
            set
            {
                m_SequenceControlVisibility = value;
                Notify("SequenceControlVisibility");
            }
        }

        public Boolean IsPauseEnabled
        {
            get
            {
                return m_isPauseEnabled;
            }
            set
            {
                m_isPauseEnabled = value;
                Notify("IsPauseEnabled");
            }
        }
        public Boolean IsCancelButtonEnabled
        {
            get
            {
                return m_isCancelButtonEnabled;
            }
            set
            {
                m_isCancelButtonEnabled = value;
                Notify("IsCancelButtonEnabled");
            }
        }

        public Boolean IsRunSequenceSuspended
        {
            get
            {
                // True only while a sequence is paused for user intervention; ExecutePauseCommand
                // reads it to decide between pausing and resuming.
                return m_isRunSequenceSuspended;
            }
            set
            {
                m_isRunSequenceSuspended = value;
                Notify("IsRunSequenceSuspended");
            }
        }

        /// <summary>
        /// Formatted by the timer as days:hours:minutes:seconds and cleared when a run ends or the
        /// countdown reaches zero.
        /// </summary>
        public String RunLeftTime
        {
            get
            {
                return m_RunLeftTime;
            }
            set
            {
                m_RunLeftTime = value;
                Notify("RunLeftTime");
            }
        }

        public String SequenceRunningHeader
        {
            get { return m_sequenceRunningHeader; }
            set
            {
                m_sequenceRunningHeader = value;
                Notify("SequenceRunningHeader");
            }
        }
        public string SelectedGasName
        {
            get
            {
                return m_selectedGasName;
            }
            set
            {
                m_selectedGasName = value;
                Notify("SelectedGasName");
            }
        }
        public bool IsToolTipEnabled
        {
            get
            {
                return m_isToolTipEnabled;
            }
            set
            {
                m_isToolTipEnabled = value;
                Notify("IsToolTipEnabled");
            }
        }

        public PlateUnitViewModel PlateUnitVM
        {
            get
            {
                return m_PlateUnitVM;
            }
            set { m_PlateUnitVM = value; Notify("PlateUnitVM"); }
        }
        #endregion Properties

        #region Command


        /// <summary>
        /// Each command below is created on first access and reused afterwards; every CanExecute
        /// method returns true, so enable state comes from the bound Is...Enabled properties
        /// instead.
        /// </summary>
        public ICommand LoadCellsCommand
        {
            get
            {
                if (m_loadCellsCommand == null)
                    m_loadCellsCommand = new DelegateCommand(ExecuteLoadCellsCommand, CanExecuteLoadCellsCommand);

                return m_loadCellsCommand;
            }
        }

        public ICommand PrimeChannelsCommand
        {
            get
            {
                if (m_primeChannelsCommand == null)
                    m_primeChannelsCommand = new DelegateCommand(ExecutePrimeChannelsCommand, CanExecutePrimeChannelsCommand);

                return m_primeChannelsCommand;
            }
        }
        public ICommand CustomCommand
        {
            get
            {
                if (m_customCommand == null)
                    m_customCommand = new DelegateCommand(ExecuteCustomCommand, CanExecuteCustomCommand);

                return m_customCommand;
            }
        }
        public DelegateCommand MiniViewCommand
        {
            get
            {
                if (m_miniViewCommand == null)
                    m_miniViewCommand = new DelegateCommand(ExecuteMiniViewCommand, CanExecuteMiniViewCommand);

                return m_miniViewCommand;
            }
        }

        public DelegateCommand CancelSequenceCommand
        {
            get
            {
                if (m_cancelSequenceCommand == null)
                    m_cancelSequenceCommand = new DelegateCommand(ExecuteCancelSequenceCommand, CanExecuteCancelSequenceCommand);

                return m_cancelSequenceCommand;
            }
        }

        public DelegateCommand PauseCommand
        {
            get
            {
                if (m_PauseCommand == null)
                    m_PauseCommand = new DelegateCommand(ExecutePauseCommand, CanExecutePauseCommand);


                return m_PauseCommand;
            }
        }
        public DelegateCommand PerfusionOffCommand
        {
            get
            {
                if (m_perfusionOffCommand == null)
                    m_perfusionOffCommand = new DelegateCommand(ExecutePerfusionOffCommand, CanExecutePerfusionOffCommand);


                return m_perfusionOffCommand;
            }
        }

        #endregion Command

        


        #region Constructors

        /// <summary>
        /// The tick handler reads m_deviceService, so the timer is only started by sequence events
        /// after Initialize.
        /// </summary>
        public ManualModeEditorViewModel()
        {
            m_timer.Interval = TimeSpan.FromMilliseconds(995);
            m_timer.Tick += m_timer_Elapsed;
        }

        /// <summary>
        /// Each tick first resyncs to TotalWaitDuration whenever the local value differs, then
        /// shows the local value and subtracts a second. Because of the resync, the displayed time
        /// moves only as far as the device's duration moves; if that duration stays fixed, the tick
        /// after a decrement resets to it.
        /// </summary>
        void m_timer_Elapsed(object sender, EventArgs e)
        {
            if (m_isPausedForUserIntervention)
            {
                //Don't do anything while paused
                return;
            }

            if (m_sequenceLeftTime.TotalSeconds != m_deviceService.TotalWaitDuration.TotalSeconds)
            {
                m_sequenceLeftTime = m_deviceService.TotalWaitDuration;
            }

            // Both the local and the device durations must be zero or below before the text is
            // cleared and the timer stopped, so a stale local value alone cannot end the
            // countdown.
            if (m_sequenceLeftTime.TotalSeconds <= 0)
            {
                if (m_deviceService.TotalWaitDuration.TotalSeconds <= 0)
                {
                    RunLeftTime = String.Empty;
                    m_timer.Stop();
                    return;
                }
            }

            if (IsPlateSealed)
            {
                // Days use one-digit format and the rest two digits: 1 day, 2 hours, 3 minutes and
                // 4 seconds show as "1:02:03:04".
                RunLeftTime = string.Format("{0}:{1}:{2}:{3}", m_sequenceLeftTime.Days.ToString("0"), m_sequenceLeftTime.Hours.ToString("00"), m_sequenceLeftTime.Minutes.ToString("00"), m_sequenceLeftTime.Seconds.ToString("00"));
            }
            else
            {
                //Plate not sealed: cancel the sequence unless a procedure is running.
                if (!Experiment.Instance().IsProcedureModeRunSequenseRunning)
                {
                    m_deviceService.CancelRunSequence();
                }
            }
            m_sequenceLeftTime = m_sequenceLeftTime.Subtract(TimeSpan.FromSeconds(1));
        }


        #endregion Constructors

        #region Command Execution



        /// <summary>
        /// Starts the cell loading protocol only when no sequence is already running; otherwise the
        /// click just returns focus. The header and control flag are set before the run starts so
        /// the screen reflects it immediately.
        /// </summary>
        public void ExecuteLoadCellsCommand(Object sender)
        {
            try
            {

                if (m_deviceService != null)
                {
                    if (!m_deviceService.IsSequenceRunning)
                    {
                        //For Live Cell
                        SequenceRunningHeader = " Running Cell Loading Sequence ";
                        DisableControlsOnRunSequence = true;
                        m_deviceService.RunProtocolSequence(Experiment.Instance().LoadCellProtocol);
                    }
                }
                if(OnSetFocus!=null)
                {
                    OnSetFocus();
                }
            }
            catch (Exception ex)
            {
                // A failure to start is treated as the sequence ending: the progress handler stops
                // the timer and restores the manual controls.
                m_deviceService_OnRunSequenceProgressStatus(false);

            }
        }
       


        /// <summary>
        /// Same pattern as ExecuteLoadCellsCommand, running the experiment's priming protocol
        /// instead.
        /// </summary>
        public void ExecutePrimeChannelsCommand(Object sender)
        {
            try
            {
                if (m_deviceService != null)
                {
                    if (!m_deviceService.IsSequenceRunning)
                    {
                        //For Live Cell
                        SequenceRunningHeader = " Running Liquid Priming Sequence ";
                        DisableControlsOnRunSequence = true;
                        m_deviceService.RunProtocolSequence(Experiment.Instance().PrimeProtocol);
                    }
                }
                if(OnSetFocus!=null)
                {
                    OnSetFocus();
                }
            }
            catch (Exception ex)
            {
                m_deviceService_OnRunSequenceProgressStatus(false);
            }
        }

        /// <summary>
        /// Same pattern as ExecuteLoadCellsCommand; the custom sequence runs the experiment's
        /// WashProtocol.
        /// </summary>
        public void ExecuteCustomCommand(Object sender)
        {
            try
            {
                if (m_deviceService != null)
                {
                    if (!m_deviceService.IsSequenceRunning)
                    {
                        SequenceRunningHeader = " Running Custom Sequence ";
                        DisableControlsOnRunSequence = true;
                        m_deviceService.RunProtocolSequence(Experiment.Instance().WashProtocol);
                    }
                }
                if (OnSetFocus != null)
                {
                    OnSetFocus();
                }
            }
            catch (Exception ex)
            {
                m_deviceService_OnRunSequenceProgressStatus(false);
            }
        }
        public void ExecuteMiniViewCommand(Object sender)
        {
            Experiment.Instance().OpenPlateUnitMiniView();
        }
        /// <summary>
        /// Requires m_deviceService to be set. Focus is raised after the call whether or not a
        /// sequence was running.
        /// </summary>
        public void ExecuteCancelSequenceCommand(Object sender)
        {
            m_deviceService.CancelRunSequence();
            if (OnSetFocus != null)
            {
                OnSetFocus();
            }
        }
        /// <summary>
        /// Acts as a toggle: while suspended for user intervention it resumes, otherwise it pauses.
        /// The suspend and resume events, not this method, update IsRunSequenceSuspended.
        /// </summary>
        public void ExecutePauseCommand(Object sender)
        {
            if (IsRunSequenceSuspended)
            {
                m_deviceService.ResumeRun();
            }
            else
            {
                m_deviceService.PauseRun(false);
            }
            if (OnSetFocus != null)
            {
                OnSetFocus();
            }
        }

        public void ExecutePerfusionOffCommand(Object sender)
        {
            CloseAllValves();
        }

        public bool CanExecutePerfusionOffCommand(Object sender)
        {
            return true;
        }



        public Boolean CanExecuteLoadCellsCommand(Object sender)
        {
            return true;
        }
        public Boolean CanExecutePrimeChannelsCommand(Object sender)
        {
            return true;
        }

        public Boolean CanExecuteCustomCommand(Object sender)
        {
            return true;
        }
        public Boolean CanExecuteMiniViewCommand(Object sender)
        {
            return true;
        }
        public Boolean CanExecuteCancelSequenceCommand(Object sender)
        {
            return true;
        }
        public Boolean CanExecutePauseCommand(Object sender)
        {
            return true;
        }
        #endregion Command Execution



        #region Notify Events

        /// <summary>
        /// Raises PropertyChanged on the calling thread; device events reach it through the
        /// dispatcher so bindings are updated on the UI thread.
        /// </summary>
        private void Notify(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Notify Events
        #region INotifyPropertyChanged member

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods
        /// <summary>
        /// Order matters: the device service and plate view model must exist before LoadProtocol
        /// and the subscriptions. If GetDeviceService returns null, the device events stay
        /// unsubscribed and the manual setters never write.
        /// </summary>
        public void Initialize()
        {
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            PlateUnitVM = new PlateUnitViewModel();
            PlateUnitVM.Load();
            if(m_PlateUnitVM!=null)
            {
                LoadProtocol();
                m_PlateUnitVM.OnPressureValueChanged += new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
                m_PlateUnitVM.OnWellGroupValveChanged += new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                m_PlateUnitVM.OnWellGroupValvePressureChanged += new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
                ApplicationModel.Experiment.Instance().OnWellGroupColorChangedEvent += new ApplicationModel.OnWellGroupColorChangedEvent(ManualModeEditorViewModel_OnWellGroupColorChangedEvent);
                ApplicationModel.Experiment.Instance().OnAllWellGroupAccessModeChanged += new ApplicationModel.AllWellGroupAccessModeChanged(ManualModeEditorViewModel_OnAllWellGroupAccessModeChanged);
            }

            if (m_deviceService != null)
            {
                m_deviceService.OnRefreshDeviceData += new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                m_deviceService.OnRunSequenceProgressStatus += new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
                m_deviceService.OnSuspendSequence += new SuspendSequence(m_deviceService_OnSuspendSequence);
                m_deviceService.OnResumeSequence += new ResumeSequence(m_deviceService_OnResumeSequence);
                m_deviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
                m_deviceService.OnRunSequenceLeftTime += new RunSequenceLeftTime(m_deviceService_OnRunSequenceLeftTime);
                m_deviceService.OnLogCommunicationMessage += new LogCommunicationMessage(m_deviceService_OnLogCommunicationMessage);
            }
            // Pushes the initial gas flags to the bindings before the first device refresh
            // arrives.
            Notify("IsGasFlowSelected");
            Notify("IsGasSourceSelected");
        }

        /// <summary>
        /// Routes the experiment's mode change through the IsUniversalMode setter, which also
        /// reloads the valves for the new mode.
        /// </summary>
        void ManualModeEditorViewModel_OnAllWellGroupAccessModeChanged(bool isUniversalMode)
        {
            IsUniversalMode = isUniversalMode;
        }

        /// <summary>
        /// Selects the Manifold node of the plate definition and, depending on the mode, its
        /// UniversalPressureWellGroups or PerfusionPressureWellGroups child, and passes that node
        /// to LoadValves. The XPath steps use the "on" prefix registered here, so the document's
        /// elements must be in that namespace to match.
        /// </summary>
        private void LoadProtocol()
        {
            try
            {
                XmlDocument doc = Experiment.Instance().PlateDefinitionDoc;
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("on", "Valvatro");
                ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                ns.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");
                XmlNode manifold = doc.SelectSingleNode("on:PlateDefinition/on:Manifold", ns);
                XmlNode library = null;
                if (IsUniversalMode)
                {
                    library = manifold.SelectSingleNode("on:UniversalPressureWellGroups", ns);
                }
                else
                {
                    library = manifold.SelectSingleNode("on:PerfusionPressureWellGroups", ns);
                }
                m_PlateUnitVM.LoadValves(library);
            }
            catch (Exception ex)
            {
                ValvatroMessageBox.Show(" Invalid protocol File ", "VALVATRO2", Buttons.OK, Icons.Error);
            }
        }
        void ManualModeEditorViewModel_OnWellGroupColorChangedEvent(WellGroup WellGroup, System.Windows.Media.SolidColorBrush Color)
        {
            if (m_PlateUnitVM != null && m_PlateUnitVM.ImagesCollection.Count > 0)
            {
                // The well group's integer value indexes ImagesCollection directly, so the
                // collection must hold an entry at that index for every group that can change
                // colour.
                m_PlateUnitVM.ResetColor(WellGroup, Color, m_PlateUnitVM.ImagesCollection[Convert.ToInt32(WellGroup)]);
            }
        }
        /// <summary>
        /// Any manual fluid, pressure, valve or gas command cancels a running sequence unless a
        /// procedure-mode run owns it; other event types are ignored.
        /// </summary>
        void m_deviceService_OnLogCommunicationMessage(EventType eventType, string message, string status)
        {
            switch (eventType)
            {
                case EventType.ManFluid:
                case EventType.ManPressureX:
                case EventType.ManPressureY:
                case EventType.ManWellGroupValve:
                case EventType.ManGasFlow:
                    // A manual command cancels a running sequence unless a procedure is running
                    if (m_deviceService.IsSequenceRunning && Experiment.Instance().IsProcedureModeRunSequenseRunning == false)
                    {
                        m_deviceService.CancelRunSequence();
                    }
                    break;
                default:
                    break;

            }
        }
        #region Close ProtocolEditor
        /// <summary>
        /// Cancels a running sequence, closes the plate view model and removes every handler that
        /// Initialize added. Removing with a new delegate works because delegates built from the
        /// same target and method compare equal. Afterwards both references are null, so Initialize
        /// must run again before reuse.
        /// </summary>
        public void CloseExperiment()
        {
            if (m_deviceService != null)
            {
                if (m_deviceService.IsSequenceRunning)
                {
                    m_deviceService.CancelRunSequence();
                }
            }
            m_PlateUnitVM.Close();
            m_PlateUnitVM.OnPressureValueChanged -= new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
            m_PlateUnitVM.OnWellGroupValveChanged -= new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
            m_PlateUnitVM.OnWellGroupValvePressureChanged -= new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
            ApplicationModel.Experiment.Instance().OnWellGroupColorChangedEvent -= new ApplicationModel.OnWellGroupColorChangedEvent(ManualModeEditorViewModel_OnWellGroupColorChangedEvent);
            ApplicationModel.Experiment.Instance().OnAllWellGroupAccessModeChanged -= new ApplicationModel.AllWellGroupAccessModeChanged(ManualModeEditorViewModel_OnAllWellGroupAccessModeChanged);
            if (m_deviceService != null)
            {
                m_deviceService.OnRefreshDeviceData -= new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                m_deviceService.OnRunSequenceProgressStatus -= new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
                m_deviceService.OnSuspendSequence -= new SuspendSequence(m_deviceService_OnSuspendSequence);
                m_deviceService.OnResumeSequence -= new ResumeSequence(m_deviceService_OnResumeSequence);
                m_deviceService.OnDeviceConnectionStatus -= new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
                m_deviceService.OnRunSequenceLeftTime -= new RunSequenceLeftTime(m_deviceService_OnRunSequenceLeftTime);
                m_deviceService.OnLogCommunicationMessage -= new LogCommunicationMessage(m_deviceService_OnLogCommunicationMessage);
            }
            PlateUnitVM = null;
            m_deviceService = null;
        }
        #endregion Close ProtocolEditor
        void m_deviceService_OnRunSequenceLeftTime(TimeSpan leftTime)
        {

        }

        /// <summary>
        /// Stores the connection state before UpdateControlState reads it, then pauses a running
        /// sequence when the link drops.
        /// </summary>
        void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            m_isDeviceConnected = isConnected;
            UpdateControlState();

            if (!isConnected && m_deviceService.IsSequenceRunning)
            {
                // pause the sequence
                m_deviceService.PauseRun(false);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher. Environment control tolerates ErrorCount at or
        /// below zero; plate valves also need a sealed plate. The sequence panel stays visible
        /// while a run is active or suspended.
        /// </summary>
        private void UpdateControlState()
        {
            m_currentDispatcher.Invoke(new Action(() =>
                {
                    if (m_deviceService == null)
                    {
                        return;
                    }


                    IsEnvironmentControlEnabled = m_isDeviceConnected && !m_deviceService.IsSequenceRunning && m_deviceService.ErrorCount <= 0;
                    PlateUnitVM.IsPlateValveControlEnabled = m_isDeviceConnected && IsPlateSealed && DisableControlsOnRunSequence && !m_deviceService.IsSequenceRunning && m_deviceService.ErrorCount == 0;
                    PlateUnitVM.IsPressureControlEnabled = m_isDeviceConnected && DisableControlsOnRunSequence && !m_deviceService.IsSequenceRunning && m_deviceService.ErrorCount == 0;
                    SequenceControlVisibility = m_deviceService.IsSequenceRunning || IsRunSequenceSuspended ? Visibility.Visible : Visibility.Collapsed;


                }));
        }

        /// <summary>
        /// Clears the user-intervention pause so ticks resume, restarts the timer if a suspend
        /// stopped it, and locks the manual controls while re-enabling Pause and Cancel.
        /// </summary>
        void m_deviceService_OnResumeSequence()
        {
            m_isPausedForUserIntervention = false;
            if (!m_timer.IsEnabled)
            {
                m_timer.Start();
            }

            m_currentDispatcher.Invoke(
                   new Action(() =>
                   {
                       IsRunSequenceSuspended = false;
                       DisableControlsOnRunSequence = false;
                       PlateUnitVM.IsPlateValveControlEnabled = false;
                       PlateUnitVM.IsPressureControlEnabled = false;
                       IsPauseEnabled = true;
                       IsCancelButtonEnabled = true;
                   }));


        }

        /// <summary>
        /// Only a pause for user intervention stops the timer; then Pause is enabled (acting as
        /// Resume) and Cancel disabled. Any other suspension keeps the timer running with Pause
        /// disabled and Cancel enabled. Manual controls stay locked either way.
        /// </summary>
        void m_deviceService_OnSuspendSequence(bool isPausedForUserIntervention)
        {
            m_isPausedForUserIntervention = isPausedForUserIntervention;
            if (isPausedForUserIntervention && m_timer.IsEnabled)
            {
                m_timer.Stop();
            }

            m_currentDispatcher.Invoke(
                  new Action(() =>
                  {
                      DisableControlsOnRunSequence = false;
                      PlateUnitVM.IsPlateValveControlEnabled = false;
                      PlateUnitVM.IsPressureControlEnabled = false;
                      IsPauseEnabled = isPausedForUserIntervention;
                      IsRunSequenceSuspended = isPausedForUserIntervention;
                      IsCancelButtonEnabled = !isPausedForUserIntervention;
                  }));


        }

        /// <summary>
        /// The timer starts, seeded from TotalWaitDuration, only when a run is reported and the
        /// timer is idle; every other call, including a repeated running report, stops it. The UI
        /// then reflects the state and clears the countdown text.
        /// </summary>
        void m_deviceService_OnRunSequenceProgressStatus(bool isSequenceRunning)
        {
            if (isSequenceRunning && !m_timer.IsEnabled)
            {
                m_isPausedForUserIntervention = false;
                m_sequenceLeftTime = m_deviceService.TotalWaitDuration;
                m_timer.Start();
            }
            else
            {
                m_timer.Stop();
            }
            m_currentDispatcher.Invoke(
                   new Action(() =>
                   {
                       DisableControlsOnRunSequence = !isSequenceRunning;
                       PlateUnitVM.IsPlateValveControlEnabled = !isSequenceRunning;
                       PlateUnitVM.IsPressureControlEnabled = !isSequenceRunning;
                       IsPauseEnabled = isSequenceRunning;
                       IsCancelButtonEnabled = isSequenceRunning;
                       IsRunSequenceSuspended = false;
                       RunLeftTime = string.Empty;
                   }));
        }

        /// <summary>
        /// Queued with BeginInvoke so the device thread does not wait. The sealed bit is read
        /// before the control state because UpdateControlState uses it. Pressures, gas flags, the
        /// gas name, temperature and valves follow, all read while m_isRefreshing is set so that
        /// setting them does not write back to the device.
        /// </summary>
        void m_deviceService_OnRefreshDeviceData()
        {
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    m_isRefreshing = true;
                    if (m_PlateUnitVM != null)
                    {
                        m_PlateUnitVM.IsRefreshing = true;
                    }
                    Int16 arg = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);

                    // Bit 2 of MBR_flags0 (FLG_SYS_SEALED) is the plate-sealed state. It is read
                    // first because the control state below depends on it.
                    IsPlateSealed = DeviceDataUtil.GetBitValue(arg, 2);
                    
                    //update control state before updating controls.
                    DisableControlsOnRunSequence = m_isDeviceConnected && !m_deviceService.IsSequenceRunning && m_deviceService.ErrorCount == 0;
                    //If procedure is running, cell loading, priming in recipe editor or run procedure: Hide the Cancel and Pause button
                    if (m_deviceService.IsSequenceRunning && Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // A procedure-mode run is controlled elsewhere, so Cancel and Pause are
                        // turned off here.
                        IsCancelButtonEnabled = false;
                        IsPauseEnabled = false;
                    }
                    UpdateControlState();

                    // Registers hold tenths, so a value of 125 becomes 12.5; the plate view
                    // model's change handlers skip writing it back because IsRefreshing is set.
                    double pressurex = (double)m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_CEPC_C_SETPRES) / 10;
                    m_PlateUnitVM.PressureXControlValue = pressurex;
                    double pressurey = (double)m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_CEPC_D_SETPRES) / 10;
                    m_PlateUnitVM.PressureYControlValue = pressurey;

                    updateGasFlow();


                    if (IsGasFlowSelected)
                    {
                        // A set source bit chooses the GasB name and a clear one GasA; the tooltip
                        // is enabled only when that lookup returns a non-empty name.
                        SelectedGasName = IsGasSourceSelected ? Experiment.Instance().GetCurrentGasName("GasName", "GasB"): Experiment.Instance().GetCurrentGasName("GasName", "GasA");
                        IsToolTipEnabled = !string.IsNullOrEmpty(SelectedGasName);
                    }
                    else
                    {
                        SelectedGasName = String.Empty;
                        IsToolTipEnabled = false;
                    }

                    // Goes through the setter's refresh path, so a manual edit within the last one
                    // second (five for the temperature value) is not overwritten.
                    IsTemperatureSelected = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_MM_H_CNTRL) == DeviceDataUtil.GetShortValue("FFFF", 16);
                    TemperatureControlValue = (double)m_deviceService.getHoldingRegister(HoldingRegisters.MBR_MM_H_SETTEMP) / 10;

                    Int16 wellGroupValveSelector = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Int16 wellGroupPressureDirection = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);

                    // One register holds the valve selection and the other the pressure direction
                    // for the well groups.
                    m_PlateUnitVM.UpdateValves(wellGroupValveSelector, wellGroupPressureDirection);
                }
                catch(Exception ex)
                {
                }
                finally
                {
                    // Always cleared, even after an exception, so later user edits take the write
                    // path again.
                    m_isRefreshing = false;
                    if (m_PlateUnitVM != null)
                    {
                        m_PlateUnitVM.IsRefreshing = false;
                    }
                }

            }));



        }

        /// <summary>
        /// Skipped during a refresh so values read from the device are not sent back. Bit n selects
        /// the group and bit 8+n holds the direction: group 3 gives n=2, so bits 2 and 10 are used.
        /// </summary>
        void m_PlateUnitVM_OnWellGroupValvePressureChanged(WellGroup wellGroup, Boolean isDirectedTo_Y)
        {
            if (m_isRefreshing)
            {
                return;
            }
            if (m_deviceService == null)
            {
                return;
            }
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            int n = (int)wellGroup - 1;
            Int16 writeArgument = DeviceDataUtil.SetBitValue((Int16)0, n, true);
            writeArgument = DeviceDataUtil.SetBitValue(writeArgument, 8 + n, isDirectedTo_Y);
            // Binary form of the argument, padded to 16 digits, for the console trace below.
            string tracingValue = Convert.ToString(writeArgument, 2).PadLeft(16, '0');
            List<Int16> arg = new List<Int16>();
            //write to register
            Int16 regarg = (Int16)DeviceManagerInterface.Commands.CMD_OUTPUT_PRESSURESELECT;
            arg.Add(regarg);
            arg.Add(writeArgument);
            m_deviceService.WriteHoldingRegisters(0, arg, 2);
            System.Console.WriteLine(string.Format("Writing command 0 with parameter {0}", tracingValue));
        }

        /// <summary>
        /// Same word layout as the pressure direction handler, but bit 8+n carries the open state
        /// and the command is CMD_OUTPUT_STATE.
        /// </summary>
        void m_PlateUnitVM_OnWellGroupValveChanged(WellGroup wellGroup, Boolean isOpen)
        {
            if (m_deviceService == null)
            {
                return;
            }
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            int n = (int)wellGroup - 1;
            Int16 writeArgument = DeviceDataUtil.SetBitValue((Int16)0, n, true);
            writeArgument = DeviceDataUtil.SetBitValue(writeArgument, 8 + n, isOpen);
            string tracingValue = Convert.ToString(writeArgument, 2).PadLeft(16, '0');
            List<Int16> arg = new List<Int16>();
            //write to register
            Int16 regarg = (Int16)DeviceManagerInterface.Commands.CMD_OUTPUT_STATE;
            arg.Add(regarg);
            arg.Add(writeArgument);
            m_deviceService.WriteHoldingRegisters(0, arg, 2);
            System.Console.WriteLine(string.Format("Writing command 0 with parameter {0}", tracingValue));

        }

        void m_PlateUnitVM_OnPressureValueChanged(Pressure pressure, Double value)
        {
            if (m_isRefreshing)
            {
                return;
            }
            if (m_deviceService == null)
            {
                return;
            }
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            // The value is sent in tenths, truncated toward zero, so 12.57 becomes 125. Pressure X
            // goes to CMD_SET_PRESSURE_X and every other value goes to CMD_SET_PRESSURE_Y.
            Int16 writeArgument = (Int16)(value * 10);
            List<Int16> arg = new List<Int16>();
            // Pressure X goes to CMD_SET_PRESSURE_X and every other value to CMD_SET_PRESSURE_Y.
            Int16 regarg = pressure == DeviceManagerInterface.Pressure.X ? (Int16)DeviceManagerInterface.Commands.CMD_SET_PRESSURE_X : (Int16)DeviceManagerInterface.Commands.CMD_SET_PRESSURE_Y;
            arg.Add(regarg);   //write perfusion
            arg.Add(writeArgument);
            m_deviceService.WriteHoldingRegisters(0, arg, 2);
        }
        /// <summary>
        /// Under the layout used by m_PlateUnitVM_OnWellGroupValveChanged, 255 sets select bits 0
        /// to 7 and leaves all of bits 8 to 15 clear, so groups 1 to 8 are sent closed. Unlike the
        /// other writers, it does not check IsOpen before writing.
        /// </summary>
        public void CloseAllValves()
        {
            if (m_deviceService == null)
            {
                return;
            }
            List<Int16> command = new List<Int16>();
            command.Clear();
            Int16 commandarg = (Int16)DeviceManagerInterface.Commands.CMD_OUTPUT_STATE;
            command.Add(commandarg);
            command.Add(255);
            m_deviceService.WriteHoldingRegisters(0, command, 2);
        }
        #endregion
    }
}
