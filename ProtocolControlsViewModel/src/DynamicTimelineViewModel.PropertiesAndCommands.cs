/*
 * Lets the user start, pause and abort a timed protocol run, and keeps the run's timer, timeline,
 * valve-colour and readout state bound to the view. The constructor sets up two one-second
 * dispatcher timers, registers the instance with the client application and opens the user INI
 * file. Initalize wires device and experiment events and creates PlateManifoldVM, and the
 * closing-experiment handler undoes that wiring, then closes and nulls the timeline collections
 * and blanks the run display strings. Commands are built lazily, and starting a run ends in a
 * pre-run dialog whose run event starts the sequence once.
 */
using CommonLibrary;
using CommonUIControl;
using ConfigAccess;
using DataExport;
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ApplicationModel;
using ClientApplication;
using RemoteHandlerInterface;

namespace ProtocolControlsViewModel
{
    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler, INotifyPropertyChanged
    {
        #region Declaration
        /// <summary>
        /// Starts as the string "1"; no code in this part reads or changes it.
        /// </summary>
        private string m_LastRunStatus = "1";
        /// <summary>
        /// Ticks ObjTimer_Elapsed once a second, but only after something calls Start, because the
        /// constructor stops it before attaching the handler.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer ObjTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Second one-second timer, driving m_objTimelineTimer_Elapsed; like ObjTimer it is stopped
        /// on construction.
        /// </summary>
        DispatcherTimer m_objTimelineTimer = new DispatcherTimer();
        public string RundataFile = string.Empty;
        string m_SendMailBody = string.Empty;
        public List<RemoteHandlerInterface.RunStatus> m_runStatusList = new List<RemoteHandlerInterface.RunStatus>();
        /// <summary>
        /// Dispatcher.CurrentDispatcher returns the dispatcher of the constructing thread, so this
        /// refers to the UI dispatcher only when the view model is created on the UI thread.
        /// </summary>
        Dispatcher mCurrentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        #endregion
        #region Constructor
        /// <summary>
        /// Builds a view model that is idle with no timer running; Initalize must still run before
        /// PlateManifoldVM and the event handlers exist.
        /// </summary>
        public DynamicTimelineViewModel()
        {
            // Creates an empty step list only if none exists yet, so a list that is already set is
            // kept.
            if (ProcedureStepList == null)
            {
                ProcedureStepList = new List<DynamicTimelineProcedureSteps>();
            }
            // Reading ComboboxList builds its four entries on first use, so this selects "Unit A";
            // First throws InvalidOperationException if the list were ever empty.
            ComboboxSelectedValue = ComboboxList.First();
            RunState = RunState.idle;
            // Passes this instance, which implements IRemoteRunSequenceHandler, to the client
            // application singleton.
            ClientApplication.ClientApplication.Instance().InitializeRemoteSequenceHandler(this);

            // TimeSpan(0, 0, 0, 1) is 0 days, 0 hours, 0 minutes and 1 second, so each tick comes
            // one second apart.
            ObjTimer.Interval = new TimeSpan(0, 0, 0, 1);
            m_objTimelineTimer.Stop();
            ObjTimer.Stop();
            ObjTimer.Tick += new EventHandler(ObjTimer_Elapsed);

            m_objTimelineTimer.Interval = new TimeSpan(0, 0, 0, 1);
            m_objTimelineTimer.Tick += new EventHandler(m_objTimelineTimer_Elapsed);

            // Opens the INI file at the per-user path given by ConfigTool.
            m_objfile = new INIFile(ConfigTool.GetUserINIPath());

        }
        /// <summary>
        /// Prepares the view model for one experiment; because the closing handler removes these
        /// subscriptions and nulls PlateManifoldVM, this has to run again for each newly opened
        /// experiment.
        /// </summary>
        public void Initalize()
        {
            // Fresh list of queued dispatcher operations, which the closing handler aborts and
            // then sets back to null.
            m_dispatcherList = new List<DispatcherOperation>();

            ClientApplication.ClientApplication.Instance().OnClosingExperiment += DynamicTimelineViewModel_OnClosingExperiment;
            // With no device service the device events are simply not wired, and
            // ExecuteStartRunCommand later returns at once.
            if (DeviceService != null)
            {
                DeviceService.OnRefreshDeviceData += new DeviceManagerInterface.RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                DeviceService.OnLogCommunicationMessage += new DeviceManagerInterface.LogCommunicationMessage(m_deviceService_OnLogCommunicationMessage);
                DeviceService.OnRemoveCommunicationMessage += new RemoveCommunicationMessage(m_deviceService_OnRemoveCommunicationMessage);
            }
            ApplicationModel.Experiment.Instance().OnWellGroupColorChangedEvent += new OnWellGroupColorChangedEvent(ProtocolViewControl_OnWellGroupColorChangedEvent);
            ApplicationModel.Experiment.Instance().PlateConfiguration.OnChangedPlatePressureColor += new ChangedPlatePressureColor(PlateConfiguration_OnChangedPlatePressureColor);
            ApplicationModel.Experiment.Instance().OnPlateLayoutSolutionChanged -= new PlateLayoutSolutionChanged(DynamicTimelineViewModel_OnPlateLayoutSolutionChanged);
            // Removing before adding keeps at most one plate-layout subscription even if Initalize
            // runs twice; the other handlers here are added without that step.
            ApplicationModel.Experiment.Instance().OnPlateLayoutSolutionChanged += new PlateLayoutSolutionChanged(DynamicTimelineViewModel_OnPlateLayoutSolutionChanged);
            // A new dialog view model on every call; ExecuteStartRunCommand and
            // ShowDialogInstrumentConnection dereference it, so they depend on this line having
            // run.
            PlateManifoldVM = new PlateManifoldCheckViewModel();
            m_runComplete = false;
            // Resets the completion flag and run state so a reinitialised experiment begins idle.
            RunState = RunState.idle;
        }

        /// <summary>
        /// Tears down everything Initalize set up, then releases the timeline objects and clears
        /// the run display.
        /// </summary>
        private void DynamicTimelineViewModel_OnClosingExperiment()
        {
            if (m_dispatcherList != null)
            {
                // Aborting queued operations first stops pending dispatcher work from running
                // after the collections below are closed and nulled.
                foreach (DispatcherOperation op in m_dispatcherList)
                    op.Abort();
                m_dispatcherList.Clear();
                m_dispatcherList = null;
            }
            // Removes its own subscription, so this runs once per Initalize; a later experiment
            // needs Initalize again to be notified.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= DynamicTimelineViewModel_OnClosingExperiment;
            if (DeviceService != null)
            {
                // Unsubscribing with a new delegate works because delegates compare equal when
                // target and method match.
                DeviceService.OnRefreshDeviceData -= new DeviceManagerInterface.RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                DeviceService.OnLogCommunicationMessage -= new DeviceManagerInterface.LogCommunicationMessage(m_deviceService_OnLogCommunicationMessage);
                DeviceService.OnRemoveCommunicationMessage -= new RemoveCommunicationMessage(m_deviceService_OnRemoveCommunicationMessage);
            }
            ApplicationModel.Experiment.Instance().OnWellGroupColorChangedEvent -= new OnWellGroupColorChangedEvent(ProtocolViewControl_OnWellGroupColorChangedEvent);
            ApplicationModel.Experiment.Instance().PlateConfiguration.OnChangedPlatePressureColor -= new ChangedPlatePressureColor(PlateConfiguration_OnChangedPlatePressureColor);
            ApplicationModel.Experiment.Instance().OnPlateLayoutSolutionChanged -= new PlateLayoutSolutionChanged(DynamicTimelineViewModel_OnPlateLayoutSolutionChanged);
            // The null check only protects the dereference; removing a handler that was never
            // added does nothing.
            if (ApplicationModel.Experiment.Instance().RunProtocolData != null)
            {
                ApplicationModel.Experiment.Instance().RunProtocolData.OnProtocolStepUpdate -= new ProtocolStepUpdate(RunProtocolData_OnProtocolStepUpdate);
                ApplicationModel.Experiment.Instance().RunProtocolData.OnProtocolStepCollectionChanged -= new ProtocolStepCollectionChanged(RunProtocolData_OnProtocolStepCollectionChanged);
            }
            if (ProcedureStepList != null)
            {
                // Each element is closed before the list is cleared; after this the list is null
                // rather than empty.
                foreach (DynamicTimelineProcedureSteps value in ProcedureStepList)
                    value.Close();
                ProcedureStepList.Clear();
                ProcedureStepList = null;
            }
            if (m_objtimelinebasedvalues != null)
            {
                foreach (DynamicTimelineBasedPlateLayoutValues value in m_objtimelinebasedvalues)
                    value.Close();
                m_objtimelinebasedvalues.Clear();
                m_objtimelinebasedvalues = null;
            }
            // PauseTimeSet is also null after this, which matters to the duration sum in
            // ExecuteStartRunCommand.
            if (PauseTimeSet != null)
            {
                foreach (DynamicTimelineBasedPlateLayoutValues value in PauseTimeSet)
                    value.Close();

                PauseTimeSet.Clear();
                PauseTimeSet = null;
            }
            if (ManualPauseTimeSet != null)
            {
                foreach (DynamicTimelineBasedPlateLayoutValues value in ManualPauseTimeSet)
                    value.Close();
                ManualPauseTimeSet.Clear();
                ManualPauseTimeSet = null;
            }
            if (m_objSelectedtimelinebasedvalue != null)
            {
                m_objSelectedtimelinebasedvalue.Close();
                m_objSelectedtimelinebasedvalue = null;
            }
            if (PlateManifoldVM != null)
            {
                PlateManifoldVM.Close();
                PlateManifoldVM = null;
            }
            // Resets the saved-run timestamp and blanks every time and step string so the view
            // shows no leftover run data.
            m_LastSavedRunTimestamp = 0;
            NextStepTime = string.Empty;
            CurrentStepComment = string.Empty;
            CurrentStepOfAllStep = string.Empty;
            ElapsedTime = string.Empty;
            RemainingTime = string.Empty;
            StartTime = string.Empty;
            TimeAtFinish = string.Empty;
        }

        /// <summary>
        /// Any change to the run's step collection rebuilds the timelines for the current unit.
        /// </summary>
        private void RunProtocolData_OnProtocolStepCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            LoadTimeLinesAsPerUnit();
        }

        /// <summary>
        /// An update to a single step triggers the same full timeline rebuild.
        /// </summary>
        private void RunProtocolData_OnProtocolStepUpdate(ProcedureStep step)
        {
            LoadTimeLinesAsPerUnit();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Starts true; PlateManifoldVM_OnPlateManifoldRun sets IsStartRunEnabled to false after
        /// starting, which blocks a second start.
        /// </summary>
        private bool m_isStartRunEnabled = true;

        /// <summary>
        /// Eight brush slots; the valve colour properties below read and write them only through
        /// getValveColor and setValveColor, keyed by well group.
        /// </summary>
        Brush[] m_valveColors = new Brush[8];
        /// <summary>
        /// Valve3Color to Valve8Color all follow the same pattern, each bound to its own WellGroup
        /// value, WG3 to WG8.
        /// </summary>
        public System.Windows.Media.Brush Valve3Color
        {
            get
            {
                return getValveColor(WellGroup.WG3);
            }
            set
            {
                setValveColor(WellGroup.WG3, value);
            }
        }
        public System.Windows.Media.Brush Valve4Color
        {
            get
            {
                return getValveColor(WellGroup.WG4);
            }
            set
            {
                setValveColor(WellGroup.WG4, value);
            }
        }
        public System.Windows.Media.Brush Valve5Color
        {
            get
            {
                return getValveColor(WellGroup.WG5);
            }
            set
            {
                setValveColor(WellGroup.WG5, value);
            }
        }
        public System.Windows.Media.Brush Valve6Color
        {
            get
            {
                return getValveColor(WellGroup.WG6);
            }
            set
            {
                setValveColor(WellGroup.WG6, value);
            }
        }
        public System.Windows.Media.Brush Valve7Color
        {
            get
            {
                return getValveColor(WellGroup.WG7);
            }
            set
            {
                setValveColor(WellGroup.WG7, value);
            }
        }
        public System.Windows.Media.Brush Valve8Color
        {
            get
            {
                return getValveColor(WellGroup.WG8);
            }
            set
            {
                setValveColor(WellGroup.WG8, value);
            }
        }
        /// <summary>
        /// Built once and then returned as the same list instance, so changes made by a caller
        /// persist.
        /// </summary>
        public List<string> ComboboxList
        {
            get
            {
                if (m_comboboxList == null)
                {
                    m_comboboxList = new List<string>();
                    m_comboboxList.Add("Unit A");
                    m_comboboxList.Add("Unit B");
                    m_comboboxList.Add("Unit C");
                    m_comboboxList.Add("Unit D");
                }
                return m_comboboxList;
            }
        }
        /// <summary>
        /// Read the set temperature and showed in UI
        /// </summary>
        public string ReadSetTemperature
        {
            get { return m_readSetTemperature; }
            set
            {
                m_readSetTemperature = value;
                Notify("ReadSetTemperature");
            }
        }

        /// <summary>
        /// Like every property below, the setter stores the value and raises Notify even when it
        /// has not changed; the string passed must match the property name for bindings to refresh.
        /// </summary>
        public string DisplayBoxTemperature
        {
            get
            {
                return m_DisplayBoxTemperature;
            }
            set
            {
                m_DisplayBoxTemperature = value;
                Notify("DisplayBoxTemperature");
            }
        }

        public string ReadPressureX
        {
            get { return m_ReadPressureX; }
            set
            {
                m_ReadPressureX = value;
                Notify("ReadPressureX");
            }
        }

        public string DisplayBoxPressureX
        {
            get
            {
                return m_DisplayBoxPressureX;
            }
            set
            {
                m_DisplayBoxPressureX = value;

                Notify("DisplayBoxPressureX");
            }
        }

        public string ReadPressureY
        {
            // The backing field is m_ReaPressureY, while the notification uses the property name
            // "ReadPressureY".
            get { return m_ReaPressureY; }
            set
            {
                m_ReaPressureY = value;
                Notify("ReadPressureY");
            }
        }

        public string DisplayBoxPressureY
        {
            get
            {
                return m_DisplayBoxPressureY;
            }
            set
            {
                m_DisplayBoxPressureY = value;
                Notify("DisplayBoxPressureY");
            }
        }

        /// <summary>
        /// ReadTickMark1 to ReadTickMark5 hold TimeSpan offsets, while ClockTickMark1 to
        /// ClockTickMark5 below hold DateTime values.
        /// </summary>
        public TimeSpan ReadTickMark1
        {
            get { return m_readTickMark1; }
            set
            {
                m_readTickMark1 = value;
                Notify("ReadTickMark1");
            }
        }

        public TimeSpan ReadTickMark2
        {
            get { return m_readTickMark2; }
            set
            {
                m_readTickMark2 = value;
                Notify("ReadTickMark2");
            }
        }

        public TimeSpan ReadTickMark3
        {
            get { return m_readTickMark3; }
            set
            {
                m_readTickMark3 = value;
                Notify("ReadTickMark3");
            }
        }

        public TimeSpan ReadTickMark4
        {
            get { return m_readTickMark4; }
            set
            {
                m_readTickMark4 = value;
                Notify("ReadTickMark4");
            }
        }

        public TimeSpan ReadTickMark5
        {
            get { return m_readTickMark5; }
            set
            {
                m_readTickMark5 = value;
                Notify("ReadTickMark5");
            }
        }

        public DateTime ClockTickMark1
        {
            get { return m_clockTickMark1; }
            set
            {
                m_clockTickMark1 = value;
                Notify("ClockTickMark1");
            }
        }

        public DateTime ClockTickMark2
        {
            get { return m_clockTickMark2; }
            set
            {
                m_clockTickMark2 = value;
                Notify("ClockTickMark2");
            }
        }

        public DateTime ClockTickMark3
        {
            get { return m_clockTickMark3; }
            set
            {
                m_clockTickMark3 = value;
                Notify("ClockTickMark3");
            }
        }

        public DateTime ClockTickMark4
        {
            get { return m_clockTickMark4; }
            set
            {
                m_clockTickMark4 = value;
                Notify("ClockTickMark4");
            }
        }

        public DateTime ClockTickMark5
        {
            get { return m_clockTickMark5; }
            set
            {
                m_clockTickMark5 = value;
                Notify("ClockTickMark5");
            }
        }

        public DateTime RunStartTime
        {
            get { return m_runStartTime; }
            set
            {
                m_runStartTime = value;
                Notify("RunStartTime");
            }
        }

        /// <summary>
        /// If both valves used, such as in Modular tab
        /// </summary>
        public Visibility IsDualPressureActive
        {
            // Typed as Visibility rather than bool, so the view can bind it straight to element
            // visibility.
            get
            {
                return m_IsDualPressureActive;
            }
            set
            {
                m_IsDualPressureActive = value;
                Notify("IsDualPressureActive");
            }
        }
        #endregion

        #region Command
        /// <summary>
        /// Created on first access and cached; CanExecuteStartRunCommand always returns true, so
        /// all checks happen inside ExecuteStartRunCommand.
        /// </summary>
        public DelegateCommand StartRunCommand
        {
            get
            {
                if (m_startRunCommand == null)
                    m_startRunCommand = new DelegateCommand(ExecuteStartRunCommand, CanExecuteStartRunCommand);
                return m_startRunCommand;
            }
        }
        public DelegateCommand AbortCommand
        {
            get
            {
                if (m_abortCommand == null)
                    m_abortCommand = new DelegateCommand(ExecuteAbortCommand, CanExecuteAbortCommand);
                return m_abortCommand;
            }
        }
        public DelegateCommand PauseCommand
        {
            get
            {
                if (m_pauseCommand == null)
                    m_pauseCommand = new DelegateCommand(ExecutePauseCommand, CanExecutePauseCommand);
                return m_pauseCommand;
            }
        }

        /// <summary>
        /// Turns the pre-run dialog into a message with a single "Settings" button: images,
        /// warnings and duration are hidden and the run is disabled.
        /// </summary>
        void ShowDialogInstrumentConnection()
        {
            PlateManifoldVM.MessageContent = "No VALVATRO2 insrument connected." +
                        "You must connect to an VALVATRO2 instrument before running an experiment.";

            PlateManifoldVM.SaveBtnContent = "Settings";
            PlateManifoldVM.BtnGridVisibility = Visibility.Visible;
            PlateManifoldVM.SelfCheckBtnVisibility = Visibility.Collapsed;
            PlateManifoldVM.PlateImageVisibility = Visibility.Collapsed;
            PlateManifoldVM.WarningVisibility = Visibility.Collapsed;
            PlateManifoldVM.ProtocolDurationVisibility = Visibility.Collapsed;
            PlateManifoldVM.IsRunEnabled = false;
            if (OnShowPlateManifold != null)
            {
                OnShowPlateManifold();
                // Here the dialog event is raised before ShowPlateManifoldDialog is set, the
                // reverse of the order in ExecuteStartRunCommand, so a handler reading the flag
                // sees different values on the two paths.
                ShowPlateManifoldDialog = true;
            }
        }

        /// <summary>
        /// Either restarts the experiment as a repeat or prepares the pre-run dialog; the run
        /// itself only starts from PlateManifoldVM_OnPlateManifoldRun.
        /// </summary>
        public void ExecuteStartRunCommand(object sender)
        {
            // you cannot start run if no device
            if (DeviceService == null)
                return;
            // Removing before adding keeps one subscription for each event, however many times the
            // command runs.
            PlateManifoldVM.OnPlateManifoldRun -= PlateManifoldVM_OnPlateManifoldRun;
            PlateManifoldVM.OnPlateManifoldRun += PlateManifoldVM_OnPlateManifoldRun;
            PlateManifoldVM.OnCheckErrorAndWarnings -= PlateManifoldVM_OnCheckErrorAndWarnings;
            PlateManifoldVM.OnCheckErrorAndWarnings += PlateManifoldVM_OnCheckErrorAndWarnings;

            m_totalExecutedStepsDuration = 0;
            PlateManifoldVM.IsRepetExperimet = IsStartRepeat;
            // In the repeat path nothing is started here; the experiment is reopened and the view
            // is navigated with a "StartRun" message instead.
            if (PlateManifoldVM.IsRepetExperimet)
            {
                ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(false);
                ValvatroDialogResult result = ValvatroMessageBox.Show("This will save and close the current experiment file and create a new experiment based on it.  Would you like to proceed?", "VALVATRO2", Buttons.YesNo, Icons.Question);
                if (result == ValvatroDialogResult.Yes)
                {
                    // The path is read before saving and closing, so the same file is reopened.
                    string experimentfilename = ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath;
                    ApplicationModel.Experiment.Instance().SaveExperimentFile();
                    ClientApplication.ClientApplication.Instance().CloseExperimentFile();
                    ClientApplication.ClientApplication.Instance().OpenExperiment(experimentfilename);
                    string[] messages = { "StartRun" };
                    ClientApplication.ClientApplication.Instance().Navigate("PROTOCOL_VIEW_CONTROL", messages);
                    m_LastSavedRunTimestamp = 0;
                    StartTime = string.Empty;
                    NextStepTime = string.Empty;
                    CurrentStepComment = string.Empty;
                    CurrentStepOfAllStep = string.Empty;
                    ElapsedTime = string.Empty;
                    RemainingTime = string.Empty;
                    TimeAtFinish = string.Empty;
                    ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(true);
                    // Gives the reopened experiment an empty error and warning list and clears
                    // both manual pause flags before returning.
                    ApplicationModel.Experiment.Instance().ErrorWarningsList = new System.Collections.ObjectModel.ObservableCollection<ErrorsAndWarnings>();
                    ManualPaused = false;
                    ManualReleased = false;
                    return;
                }
                else
                {
                    // When the user declines, the window opacity is restored and nothing else
                    // changes.
                    ClientApplication.ClientApplication.Instance().SetMainWindowOpacity(true);
                    return;
                }
            }
            else
            {
                // Example: normal steps (TypeofStep 0) of 60 and 120 plus an unexecuted pause
                // (TypeofStep 1) of 30 give a ProtocolDuration of 210; PauseTimeSet must be
                // non-null here, or Where throws ArgumentNullException.
                if (objtimelinebasedvalues != null)
                {
                    //Sum total protocol duration 
                    PlateManifoldVM.ProtocolDuration = objtimelinebasedvalues.Where(t => t.TypeofStep == 0).Sum(t => t.Duration) +
                        PauseTimeSet.Where(t => t.TypeofStep == 1 && t.IsPausedExecuted == false).Sum(t => t.Duration);
                }
                else
                    PlateManifoldVM.ProtocolDuration = 0;
            }

            //verify if instrument is connected, if it's not show dialog telling user to do so
            if (!DeviceService.IsOpen())
            {
                // The duration is computed first, but an instrument that is not open leads to the
                // connection message instead of the pre-run dialog.
                ShowDialogInstrumentConnection();
                return;
            }
            //if an valvatro instrument is connected, show the pre-run dialog
            if (OnShowPlateManifold != null)
            {
                // The flag is set before the event is raised; without a subscriber to
                // OnShowPlateManifold neither happens.
                ShowPlateManifoldDialog = true;
                OnShowPlateManifold();
            }
        }

        /// <summary>
        /// Forwards the dialog's request to check errors and warnings to
        /// CheckPalteManifoldErrorsAndWarnings.
        /// </summary>
        private void PlateManifoldVM_OnCheckErrorAndWarnings()
        {
            CheckPalteManifoldErrorsAndWarnings();
        }

        /// <summary>
        /// Starts the sequence only while start is enabled, marks the experiment run complete, then
        /// disables start so a repeated event does not start the run again.
        /// </summary>
        void PlateManifoldVM_OnPlateManifoldRun()
        {
            if (IsStartRunEnabled)
            {
                StartRunSequence();

                ApplicationModel.Experiment.Instance().IsExperimentRunComplete = true;
                this.IsStartRunEnabled = false;
            }
        }
        public bool CanExecuteStartRunCommand(object sender)
        {
            return true;
        }
        #endregion
        #region AbortCommand
        /// <summary>
        /// Shows a confirmation box, and AbortSequence runs only when the result is
        /// ValvatroDialogResult.Yes; any other result leaves the run as it is.
        /// </summary>
        public void ExecuteAbortCommand(object sender)
        {
            ValvatroDialogResult result = ValvatroMessageBox.Show("Are you sure you want to abort?", "VALVATRO2", Buttons.OKCancel, Icons.Question);
            if (result == ValvatroDialogResult.Yes)
            {
                AbortSequence();
            }
        }

        public bool CanExecuteAbortCommand(object sender)
        {
            return true;
        }
        #endregion

        #region PauseCommand
        /// <summary>
        /// Executes Pause the sequence.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public void ExecutePauseCommand(object sender)
        {
            // The same command toggles: it resumes when paused and otherwise calls
            // PauseProtocolSequence with false.
            if (IsPaused)
                ResumeProtocolSequence();
            else
                PauseProtocolSequence(false);
        }
        /// <summary>
        /// Determines whether the pause command is executable.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <returns><c>true</c> if the pause command is executable; otherwise, <c>false</c>.</returns>
        public bool CanExecutePauseCommand(object sender)
        {
            return true;
        }
        #endregion
    }
}
