/*
 * Drives the run screen for a plate whose well groups are switched by valves. It fills a table of
 * logged run rows and an error list, mirrors device registers into a plate view model, and turns
 * that view model's valve and pressure changes into holding-register writes. The constructor
 * subscribes to events from the device service, the shared Experiment and the singleton
 * DynamicTimelineViewModel, and OnClosingExperiment removes the same subscriptions, so the two
 * lists must be kept in step. Device callbacks are marshalled onto the dispatcher captured at
 * construction before they touch bound properties. On each timeline tick,
 * dynamicLineViewModel_startRunTimerChanged works out the current step or pause from the
 * timeline's progress value and writes the step label, comment, next-step text and times back into
 * the timeline model.
 */
using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using CommonUIControl;
using DataExport;
using ProtocolControlsViewModel;
using ProtocolUIControls;
using RemoteHandlerInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using DeviceManagerInterface;
using System.Windows.Threading;

namespace ProtocolViewModel
{
    /// <summary>
    /// View model bound to the run screen. Every settable property raises PropertyChanged through
    /// Notify so WPF bindings refresh. It keeps no run timer of its own and reads all timing state
    /// from the shared DynamicTimelineViewModel instance.
    /// </summary>
    public class StartRunViewModel : INotifyPropertyChanged
    {

        #region Properties

        /// <summary>
        /// Dispatcher of the thread that constructs this object. Device-service callbacks may
        /// arrive on other threads, so the handlers post their work through this dispatcher before
        /// they touch bound properties or PlateUnitVM.
        /// </summary>
        Dispatcher m_currentDispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Floating window opened by ExecuteMiniViewCommand. The check for an already open window
        /// goes by window name, not by this field.
        /// </summary>
        private FloatingInProgressRunView FloatingWindowDynamicTimeline;
        private DelegateCommand m_exportCommand = null;
        private DelegateCommand m_settingCommand = null;
        /// <summary>
        /// Column visibilities for the run-data table. All start Visible. ExecuteSettingCommand
        /// copies them into the settings dialog as booleans and writes the results back as Visible
        /// or Collapsed.
        /// </summary>
        private Visibility m_IsTimeVisible = Visibility.Visible;
        private Visibility m_IsStepVisible = Visibility.Visible;
        private Visibility m_IsRepetitionVisible = Visibility.Visible;
        private Visibility m_IsWellGroupsXVisible = Visibility.Visible;
        private Visibility m_IsWellGroupsYVisible = Visibility.Visible;
        private Visibility m_IsFlowXVisible = Visibility.Visible;
        private Visibility m_IsFlowYVisible = Visibility.Visible;
        private Visibility m_IsTempVisible = Visibility.Visible;
        private Visibility m_IsGasVisible = Visibility.Visible;

        /// <summary>
        /// Device connection taken from ClientApplication at construction. It may be null, so most
        /// uses check it first, and the same instance is used to unsubscribe in
        /// OnClosingExperiment.
        /// </summary>
        private IDeviceService m_deviceService;
        private DelegateCommand m_perfusionOffCommand;

        /// <summary>
        /// Created once on first read and also handed to PlateUnitVM, so the plate view shares this
        /// command object.
        /// </summary>
        public DelegateCommand PerfusionOffCommand
        {
            get
            {
                if (m_perfusionOffCommand == null)
                {
                    m_perfusionOffCommand = new DelegateCommand(new Action<Object>(this.ExecutePerfusionOffCommand), new Predicate<Object>(this.CanExecutePerfusionOffCommand));

                }
                return m_perfusionOffCommand;
            }
        }

        public void ExecutePerfusionOffCommand(object sender)
        {

        }

        /// <summary>
        /// Enabled only while a device is connected and no run sequence is running. Both flags are
        /// written by the device-service handlers further down, so this predicate reflects the
        /// latest events received.
        /// </summary>
        public bool CanExecutePerfusionOffCommand(object sender)
        {
            return m_isDeviceConnected && !m_isSequenceRunning;
        }

        /// <summary>
        /// Export is enabled only when the experiment has a save path and no procedure-mode run is
        /// in progress. The rule is recomputed in the constructor and on every device refresh.
        /// </summary>
        private bool m_IsExportEnabled = false;
        public bool IsExportEnabled
        {
            get
            {
                return m_IsExportEnabled;

            }
            set
            {
                m_IsExportEnabled = value;
                Notify("IsExportEnabled");
            }
        }

        /// <summary>
        /// Within this class it is only cleared on close. The settings dialog gets its own new view
        /// model in ExecuteSettingCommand.
        /// </summary>
        private DataTableSettingsViewModel m_DataTableSettingVM = null;
        public DataTableSettingsViewModel DataTableSettingVM
        {
            get { return m_DataTableSettingVM; }
            set
            {
                m_DataTableSettingVM = value;
                Notify("DataTableSettingVM");
            }

        }

        /// <summary>
        /// Row highlighted in the run-data table. Loading and appending set it to the last row, so
        /// the newest entry is selected.
        /// </summary>
        private DynamicTimelineBasedPlateLayoutValues m_SelectedDataTableItem = null;
        public DynamicTimelineBasedPlateLayoutValues SelectedDataTableItem
        {
            get { return m_SelectedDataTableItem; }
            set
            {
                m_SelectedDataTableItem = value;
                Notify("SelectedDataTableItem");
            }

        }
        /// <summary>
        /// Rows of the run-data table, one per kept line of the run log. LoadRunData and protocol
        /// start replace the whole collection. The timeline's new-line event appends to it, and
        /// closing sets it to null.
        /// </summary>
        private ObservableCollection<DynamicTimelineBasedPlateLayoutValues> m_ObjDataTableBasedValue = null;
        public ObservableCollection<DynamicTimelineBasedPlateLayoutValues> ObjDataTableBasedValue
        {
            get { return m_ObjDataTableBasedValue; }
            set
            {
                m_ObjDataTableBasedValue = value;
                Notify("ObjDataTableBasedValue");
            }

        }
        /// <summary>
        /// Points at the collection returned by Experiment.Instance().ErrorWarningsList. It is
        /// re-read from there on load, on error events and when a protocol starts.
        /// </summary>
        private ObservableCollection<ErrorsAndWarnings> m_ObjErrorDataTableBasedValue = null;
        public ObservableCollection<ErrorsAndWarnings> ObjErrorDataTableBasedValue
        {
            get { return m_ObjErrorDataTableBasedValue; }
            set
            {
                m_ObjErrorDataTableBasedValue = value;
                Notify("ObjErrorDataTableBasedValue");
            }
        }

        /// <summary>
        /// Plate view model holding the valve images and pressure controls. The constructor
        /// subscribes to its valve and pressure events, which this class turns into device writes,
        /// and OnClosingExperiment closes it and drops those subscriptions.
        /// </summary>
        private PlateUnitViewModel m_PlateUnitVM;
        public PlateUnitViewModel PlateUnitVM
        {
            get { return m_PlateUnitVM; }
            set
            {
                m_PlateUnitVM = value; Notify("PlateUnitVM");
            }
        }

        /// <summary>
        /// Starts true. The device handlers set it to false while a sequence runs or is suspended
        /// or resumed, and back to true when the sequence stops.
        /// </summary>
        private bool m_DisableControlsOnRunSequence = true;
        public bool DisableControlsOnRunSequence
        {
            get { return m_DisableControlsOnRunSequence; }
            set
            {
                m_DisableControlsOnRunSequence = value; Notify("DisableControlsOnRunSequence");
            }
        }

        /// <summary>
        /// Returns the singleton on every read, so all work through this property touches shared
        /// state that other code may also change. No instance is cached in this class.
        /// </summary>
        public DynamicTimelineViewModel DynamicTimelineViewModel
        {
            get { return DynamicTimelineViewModel.Instance(); }

        }


        /// <summary>
        /// The getter falls back to false when PlateUnitVM is null, but the setter dereferences
        /// PlateUnitVM and so needs it set. After updating both flags the setter reloads the valve
        /// nodes, because LoadValves picks its XML section from the Experiment flag.
        /// </summary>
        public bool IsUniversalMode
        {
            get { return PlateUnitVM!= null ? PlateUnitVM.IsUniversalMode:false; }
            set
            {
                PlateUnitVM.IsUniversalMode = value;
                Notify("IsUniversalMode");
                // The Experiment flag is assigned only when it differs, so the Experiment is never
                // given a value it already holds.
                if (Experiment.Instance().AllWellGroupAccessMode != value)
                {
                    Experiment.Instance().AllWellGroupAccessMode = PlateUnitVM.IsUniversalMode;
                }
                LoadValves();
            }
        }
        #endregion

        #region constructor

        /// <summary>
        /// Order matters here. PlateUnitVM is created and loaded before LoadValves uses it.
        /// LoadRunData fills ObjDataTableBasedValue before a completed run passes it to
        /// LoadRunStatusList.
        /// </summary>
        public StartRunViewModel()
        {
            ObjDataTableBasedValue = new ObservableCollection<DynamicTimelineBasedPlateLayoutValues>();

            // Each subscription made here has a matching removal in OnClosingExperiment. Without
            // that removal, the publishing singletons would keep this object reachable through
            // their event lists.
            Experiment.Instance().OnWellGroupColorChangedEvent += new OnWellGroupColorChangedEvent(StartRunViewModel_OnWellGroupColorChangedEvent);
            IsExportEnabled = string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath) || Experiment.Instance().IsProcedureModeRunSequenseRunning ? false : true;
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            if (m_deviceService != null)
            {
                m_deviceService.OnRefreshDeviceData += new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                m_deviceService.OnRunSequenceProgressStatus += new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
                m_deviceService.OnSuspendSequence += new SuspendSequence(m_deviceService_OnSuspendSequence);
                m_deviceService.OnResumeSequence += new ResumeSequence(m_deviceService_OnResumeSequence);
                m_deviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
            }
            PlateUnitVM = new PlateUnitViewModel();
            if (m_PlateUnitVM != null)
            {
                PlateUnitVM.IsDualPressureModeButtonAlwaysHidden = false;
                PlateUnitVM.Load();
                PlateUnitVM.PerfusionOffCommand = this.PerfusionOffCommand;
                PlateUnitVM.OnPressureValueChanged += new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
                PlateUnitVM.OnWellGroupValveChanged += new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                PlateUnitVM.OnWellGroupValvePressureChanged += new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
            }
            Experiment.Instance().OnAllWellGroupAccessModeChanged += new AllWellGroupAccessModeChanged(StartRunViewModel_OnAllWellGroupAccessModeChanged);
            Notify("IsGasFlowSelected");
            Notify("IsGasSourceSelected");
            // Raised again now that PlateUnitVM exists, because any earlier read of
            // IsUniversalMode returned false while PlateUnitVM was null.
            Notify("IsUniversalMode");

            if (DynamicTimelineViewModel != null)
            {
                DynamicTimelineViewModel.RunSequenceTextFileChanged += new RunSequenceTextFileChanged(dynamicLineViewModel_runSequenceTextFileChanged);
                DynamicTimelineViewModel.StartRunTimerChanged += new StartRunTimerChanged(dynamicLineViewModel_startRunTimerChanged);
                DynamicTimelineViewModel.OnLogMainProtocolFile += dynamicLineViewModel_onLogMainProtocolFile;
                DynamicTimelineViewModel.OnErrorGenerated += DynamicTimelineViewModel_onErrorGenerated;
                DynamicTimelineViewModel.LoadTimeLinesAsPerUnit();
            }
            LoadRunData();
            LoadErrorWarningData();
            LoadValves();
            // A finished run that is not a new run based on a previous one is replayed. Its status
            // list and history are loaded from the rows just read, the last row is selected, and
            // the stored start and end times are shown in the "f" (long date, short time) format.
            if (Experiment.Instance().IsExperimentRunComplete && !Experiment.Instance().IsExperimentBasedOnPrevious)
            {
                DynamicTimelineViewModel.LoadRunStatusList(ObjDataTableBasedValue.ToList());
                DynamicTimelineViewModel.LoadLastRunHistory();

                SelectedDataTableItem = ObjDataTableBasedValue.LastOrDefault();

                DynamicTimelineViewModel.StartTime = string.Format("{0:f}", Experiment.Instance().RunStartTime);
                DynamicTimelineViewModel.TimeAtFinish = string.Format("{0:f}", Experiment.Instance().RunEndTime);
                DynamicTimelineViewModel.RemainingTime = string.Empty;


            }
            else
            {
                // Otherwise the timeline starts with an empty status list and with its slider and
                // progress at zero, ready for a new run.
                DynamicTimelineViewModel.m_runStatusList = new List<RunStatus>();

                DynamicTimelineViewModel.XYSliderValue = 0;
                DynamicTimelineViewModel.XYProgressValue = 0;

            }


        }

        /// <summary>
        /// Re-reads the Experiment's error list whenever the timeline reports an error, which
        /// re-assigns the bound table and raises a change notification.
        /// </summary>
        void DynamicTimelineViewModel_onErrorGenerated()
        {
            ObjErrorDataTableBasedValue = Experiment.Instance().ErrorWarningsList;
        }

        /// <summary>
        /// Routes Experiment mode changes through the IsUniversalMode setter, so the plate flag and
        /// the valve layout follow.
        /// </summary>
        void StartRunViewModel_OnAllWellGroupAccessModeChanged(bool isUniversalMode)
        {
              IsUniversalMode = isUniversalMode;
        }

        /// <summary>
        /// Called when the run screen is shown again. It recreates PlateUnitVM if it was cleared
        /// and loads images only when the collection exists but is empty. It reloads timelines when
        /// no procedure-mode run is active or when the run is complete; during an active unfinished
        /// run only the command and the valves are refreshed.
        /// </summary>
        public void LoadDynamicTimeline()
        {
            if (PlateUnitVM == null)
            {
                PlateUnitVM = new PlateUnitViewModel();

            }

            if (PlateUnitVM.ImagesCollection != null && PlateUnitVM.ImagesCollection.Count == 0)
            {
                PlateUnitVM.Load();
            }
            PlateUnitVM.PerfusionOffCommand = this.PerfusionOffCommand;
            if (!Experiment.Instance().IsExperimentRunComplete && !Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {
                DynamicTimelineViewModel.LoadTimeLinesAsPerUnit();
            }
            else if (Experiment.Instance().IsExperimentRunComplete)
            {
                DynamicTimelineViewModel.LoadTimeLinesAsPerUnit();
                LoadRunData();
                LoadErrorWarningData();
                DynamicTimelineViewModel.LoadRunStatusList(ObjDataTableBasedValue.ToList());
                DynamicTimelineViewModel.LoadLastRunHistory();
                SelectedDataTableItem = ObjDataTableBasedValue.LastOrDefault();
            }

            LoadValves();
        }

        /// <summary>
        /// Reads the plate definition XML held by Experiment and takes the Manifold element. It
        /// hands either the UniversalPressureWellGroups child or the PerfusionPressureWellGroups
        /// child to PlateUnitVM, depending on AllWellGroupAccessMode.
        /// </summary>
        private void LoadValves()
        {
            try
            {
                XmlDocument doc = Experiment.Instance().PlateDefinitionDoc;
                XmlNamespaceManager nameSpaceManger;
                nameSpaceManger = new XmlNamespaceManager(doc.NameTable);
                nameSpaceManger.AddNamespace("on", "Valvatro");
                nameSpaceManger.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                nameSpaceManger.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

                // The "on" prefix maps to the namespace "Valvatro", so the plate definition elements
                // must be in that namespace to be found.
                XmlNode manifold = doc.SelectSingleNode("on:PlateDefinition/on:Manifold", nameSpaceManger);

                XmlNode PerfusionPressureWellGroups = null;

                if (Experiment.Instance().AllWellGroupAccessMode)
                {
                    PerfusionPressureWellGroups = manifold.SelectSingleNode("on:UniversalPressureWellGroups", nameSpaceManger);
                }
                else
                {
                    PerfusionPressureWellGroups = manifold.SelectSingleNode("on:PerfusionPressureWellGroups", nameSpaceManger);
                }

                m_PlateUnitVM.LoadValves(PerfusionPressureWellGroups);
            }
            catch (Exception)
            {
                // Any failure, such as no loaded document, no Manifold element or an error inside
                // PlateUnitVM.LoadValves, ends in the same warning box and is not rethrown.
                ValvatroMessageBox.Show(" Invalid protocol File ", "VALVATRO2", Buttons.OK, Icons.Warning);
            }
        }

        /// <summary>
        /// Ends with the property pointing at Experiment.ErrorWarningsList. The empty collection
        /// created for a null property is replaced straight away by that assignment.
        /// </summary>
        public void LoadErrorWarningData()
        {
            if (ObjErrorDataTableBasedValue == null)
            {
                ObjErrorDataTableBasedValue = new ObservableCollection<ErrorsAndWarnings>();
            }
            
                ObjErrorDataTableBasedValue = Experiment.Instance().ErrorWarningsList;
            
           
        }

        /// <summary>
        /// Runs on each device data refresh. The work is queued with BeginInvoke, so the device
        /// thread does not wait. PlateUnitVM.IsRefreshing is true during the update and is cleared
        /// in finally even when a register read throws.
        /// </summary>
        void m_deviceService_OnRefreshDeviceData()
        {
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (m_PlateUnitVM != null)
                    {
                        m_PlateUnitVM.IsRefreshing = true;
                    }
                    // Re-evaluated on every refresh, so export availability follows changes to the
                    // save path and the run mode.
                    IsExportEnabled = string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath) || Experiment.Instance().IsProcedureModeRunSequenseRunning ? false : true;
                    short plateAllocation1 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    short plateAllocation2 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    short plateStatus = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                    // Bit 2 of MBR_flags0 is the sealed flag. It is only read here, and it feeds
                    // the valve-enable rule in the connection handler.
                    m_isPlateSealed = DeviceDataUtil.GetBitValue(plateStatus, 2);
                    m_PlateUnitVM.UpdateValves(plateAllocation1, plateAllocation2);
                    // Set-pressure registers hold tenths, so a register value of 15 becomes 1.5.
                    // This is the inverse of the scaling in m_PlateUnitVM_OnPressureValueChanged.
                    double pressureX_Control = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_CEPC_C_SETPRES) / 10.0;
                    PlateUnitVM.PressureXControlValue = pressureX_Control;
                    double pressureY_Control = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_CEPC_D_SETPRES) / 10.0;
                    PlateUnitVM.PressureYControlValue = pressureY_Control;

                }
                catch (Exception ex)
                {
                    // Exceptions from the reads are discarded here. Values assigned before the
                    // failure stay in place, and the rest keep their previous values.
                    ex.ToString();
                }

                finally
                {
                    if (m_PlateUnitVM != null)
                    {
                        m_PlateUnitVM.IsRefreshing = false;
                    }
                }
            }));



        }

        /// <summary>
        /// Recolours the image for the changed well group, using the enum's integer value as the
        /// index into ImagesCollection. Nothing happens while the collection is empty, but the
        /// collection must not be null.
        /// </summary>
        void StartRunViewModel_OnWellGroupColorChangedEvent(WellGroup WellGroup, System.Windows.Media.SolidColorBrush Color)
        {
            if (PlateUnitVM != null && PlateUnitVM.ImagesCollection.Count > 0)
            {
                PlateUnitVM.ResetColor(WellGroup, Color, PlateUnitVM.ImagesCollection[Convert.ToInt32(WellGroup)]);
            }

        }
        /// <summary>
        /// Appends a row reported by the timeline and selects it. Setting the selection to null
        /// first means bound views see the selection leave the old row before it moves to the new
        /// last row.
        /// </summary>
        void dynamicLineViewModel_runSequenceTextFileChanged(DynamicTimelineBasedPlateLayoutValues objvalues)
        {

            SelectedDataTableItem = null;
            ObjDataTableBasedValue.Add(objvalues);
            SelectedDataTableItem = ObjDataTableBasedValue.LastOrDefault();
        }


        /// <summary>
        /// Only stored and notified here. The step label shown during a run is written to
        /// DynamicTimelineViewModel by updateCurrentStep instead.
        /// </summary>
        public string StepNo
        {
            get
            {
                return m_stepNo;
            }

            set
            {
                m_stepNo = value;
                Notify("StepNo");

            }
        }

        public Visibility IsTimeVisible
        {
            get
            {
                return m_IsTimeVisible;
            }

            set
            {
                m_IsTimeVisible = value;
                Notify("IsTimeVisible");
            }
        }

        public Visibility IsStepVisible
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

        public Visibility IsRepetitionVisible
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

        public Visibility IsWellGroupsXVisible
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

        public Visibility IsWellGroupsYVisible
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

        public Visibility IsFlowXVisible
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

        public Visibility IsFlowYVisible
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

        public Visibility IsTempVisible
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

        public Visibility IsGasVisible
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

        /// <summary>
        /// Export writes the TSV report through ExperimentReport. The command itself is always
        /// executable; IsExportEnabled is a separate property for binding.
        /// </summary>
        public DelegateCommand ExportCommand
        {
            get
            {
                if (m_exportCommand == null)
                {
                    m_exportCommand = new DelegateCommand(new Action<Object>(this.ExecuteExportCommand), new Predicate<Object>(this.CanExecuteExportCommand));

                }
                return m_exportCommand;
            }

        }

        public DelegateCommand SettingCommand
        {
            get
            {
                if (m_settingCommand == null)
                {
                    m_settingCommand = new DelegateCommand(new Action<Object>(this.ExecuteSettingCommand), new Predicate<Object>(this.CanExecuteSettingCommand));

                }
                return m_settingCommand;
            }

        }

        private DelegateCommand m_plateUnitMiniViewCommand = null;
        public DelegateCommand PlateUnitMiniViewCommand
        {
            get
            {
                if (m_plateUnitMiniViewCommand == null)
                {
                    m_plateUnitMiniViewCommand = new DelegateCommand(new Action<Object>(this.ExecutePlateUnitMiniViewCommand), new Predicate<Object>(this.CanExecutePlateUnitMiniViewCommand));

                }
                return m_plateUnitMiniViewCommand;
            }

        }

        private DelegateCommand m_miniViewCommand = null;

        /// <summary>
        /// If a window named FloatingInRunView is already open, it is restored and activated.
        /// Otherwise a new FloatingInProgressRunView is made at its minimum size and placed in the
        /// bottom-right corner of the primary screen. On a 1920 by 1080 screen with a 400 by 300
        /// minimum, it opens at Left 1520, Top 780.
        /// </summary>
        public void ExecuteMiniViewCommand(object sender)
        {
            if (this.IsWindowOpen<Window>("FloatingInRunView"))
            {
                this.WindowOpen<Window>("FloatingInRunView");
            }
            else
            {
                if (FloatingWindowDynamicTimeline == null)
                    FloatingWindowDynamicTimeline = new FloatingInProgressRunView();

                FloatingWindowDynamicTimeline = new FloatingInProgressRunView();
                FloatingWindowDynamicTimeline.WindowStartupLocation = WindowStartupLocation.Manual;

                FloatingWindowDynamicTimeline.Width = FloatingWindowDynamicTimeline.MinWidth;
                FloatingWindowDynamicTimeline.Height = FloatingWindowDynamicTimeline.MinHeight;
                FloatingWindowDynamicTimeline.Left = SystemParameters.PrimaryScreenWidth - FloatingWindowDynamicTimeline.Width;
                FloatingWindowDynamicTimeline.Top = SystemParameters.PrimaryScreenHeight - FloatingWindowDynamicTimeline.Height;
                FloatingWindowDynamicTimeline.Show();
            }
        }

        /// <summary>
        /// Delegates to Experiment to open the plate mini view. The command is always executable.
        /// </summary>
        public void ExecutePlateUnitMiniViewCommand(object sender)
        {
            Experiment.Instance().OpenPlateUnitMiniView();
        }

        public bool CanExecutePlateUnitMiniViewCommand(object sender)
        {
            return true;
        }

        public DelegateCommand MiniViewCommand
        {
            get
            {
                if (m_miniViewCommand == null)
                {
                    m_miniViewCommand = new DelegateCommand(new Action<Object>(this.ExecuteMiniViewCommand), new Predicate<Object>(this.CanExecuteMiniViewCommand));

                }
                return m_miniViewCommand;
            }

        }

        public bool CanExecuteMiniViewCommand(object sender)
        {
            return true;
        }

        public void ExecuteExportCommand(object sender)
        {
            ExperimentReport.Instance().ExportTSVDocument();
        }

        public bool CanExecuteExportCommand(object sender)
        {
            return true;
        }

        /// <summary>
        /// Opens the column settings as a modal dialog over the main window. The current
        /// visibilities go in as booleans, and always-on-top windows are switched off while
        /// ShowDialog blocks. Afterwards each boolean is mapped back, true to Visible and false to
        /// Collapsed, however the dialog was closed.
        /// </summary>
        public void ExecuteSettingCommand(object sender)
        {
            DataTableSettingsView ObjView = new DataTableSettingsView();
            if (ObjView != null)
            {
                DataTableSettingsViewModel ObjdataTableSettingsViewModel = new DataTableSettingsViewModel
                                          {
                                              IsTimeVisible = IsTimeVisible == Visibility.Visible,
                                              IsStepVisible = IsStepVisible == Visibility.Visible,
                                              IsRepetitionVisible = IsRepetitionVisible == Visibility.Visible,
                                              IsWellGroupsXVisible = IsWellGroupsXVisible == Visibility.Visible,
                                              IsFlowXVisible = IsFlowXVisible == Visibility.Visible,
                                              IsWellGroupsYVisible = IsWellGroupsYVisible == Visibility.Visible,
                                              IsFlowYVisible = IsFlowYVisible == Visibility.Visible,
                                              IsTempVisible = IsTempVisible == Visibility.Visible,
                                              IsGasVisible = IsGasVisible == Visibility.Visible,
                                          };
                // LoadColumnNames runs after the initializer has set the flags and before the view
                // model becomes the dialog's DataContext.
                ObjdataTableSettingsViewModel.LoadColumnNames();
                ObjView.DataContext = ObjdataTableSettingsViewModel;
                ObjView.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
                ObjView.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                ObjView.ShowDialog();
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                IsTimeVisible = ObjdataTableSettingsViewModel.IsTimeVisible ? Visibility.Visible : Visibility.Collapsed;
                IsStepVisible = ObjdataTableSettingsViewModel.IsStepVisible ? Visibility.Visible : Visibility.Collapsed;
                IsRepetitionVisible = ObjdataTableSettingsViewModel.IsRepetitionVisible ? Visibility.Visible : Visibility.Collapsed;
                IsWellGroupsXVisible = ObjdataTableSettingsViewModel.IsWellGroupsXVisible ? Visibility.Visible : Visibility.Collapsed;
                IsFlowXVisible = ObjdataTableSettingsViewModel.IsFlowXVisible ? Visibility.Visible : Visibility.Collapsed;
                IsWellGroupsYVisible = ObjdataTableSettingsViewModel.IsWellGroupsYVisible ? Visibility.Visible : Visibility.Collapsed;
                IsFlowYVisible = ObjdataTableSettingsViewModel.IsFlowYVisible ? Visibility.Visible : Visibility.Collapsed;
                IsTempVisible = ObjdataTableSettingsViewModel.IsTempVisible ? Visibility.Visible : Visibility.Collapsed;
                IsGasVisible = ObjdataTableSettingsViewModel.IsGasVisible ? Visibility.Visible : Visibility.Collapsed;

            }
        }

        public bool CanExecuteSettingCommand(object sender)
        {
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged for the named property; with no subscribers nothing happens.
        /// Names are passed as strings, so renaming a property needs the matching string changed as
        /// well.
        /// </summary>
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Remaining time is the sum of all step durations, auto pauses, recorded manual pauses and
        /// the running ManualPauseDuration, minus the seconds elapsed on the timeline. With 600 s
        /// of steps, 60 s of auto pauses, no manual pauses and XYTimerValue 200, elapsed is 200 s
        /// and remaining is 460 s, both formatted by humanFormattedDuration.
        /// </summary>
        public void updateElapsedTime()
        {
            int sumOfStepDuration = DynamicTimelineViewModel.objtimelinebasedvalues.Sum(t => t.Duration);
            int sumOfAutoPauseDuration = DynamicTimelineViewModel.PauseTimeSet.Sum(t => t.Duration);
            int sumOfManualPauseDuration = DynamicTimelineViewModel.ManualPauseTimeSet.Sum(t => t.Duration);
            int timelineProgressValue = DynamicTimelineViewModel.XYTimerValue;
            int remainingtime = sumOfStepDuration + sumOfAutoPauseDuration + sumOfManualPauseDuration + DynamicTimelineViewModel.ManualPauseDuration - timelineProgressValue;
            string elaspedtime = ExperimentReport.humanFormattedDuration(timelineProgressValue);
            string remainingtime1 = ExperimentReport.humanFormattedDuration(sumOfStepDuration + sumOfAutoPauseDuration + sumOfManualPauseDuration + DynamicTimelineViewModel.ManualPauseDuration - timelineProgressValue);
            DynamicTimelineViewModel.ElapsedTime = elaspedtime;

            // Remaining is blanked once the total has been reached or passed, so zero or a
            // negative span is never shown.
            DynamicTimelineViewModel.RemainingTime = remainingtime > 0 ? remainingtime1 : string.Empty;

        }

        /// <summary>
        /// Builds a header such as "Step 3 of 12: ". The total is the number of steps in the run
        /// protocol, and stepIndex is used as given.
        /// </summary>
        public void updateCurrentStep(string stepIndex)
        {
            DynamicTimelineViewModel.CurrentStepOfAllStep = string.Format("Step {0} of {1}: ", stepIndex, Experiment.Instance().RunProtocolData.StepList.Count.ToString());
        }
        private string m_stepNo;

        /// <summary>
        /// Builds the run-data rows from the run log table. A row is kept only while timestamps do
        /// not go backwards: with 0, 10, 5, 10 the row at 5 is dropped and the rest are kept, since
        /// ties pass the &gt;= test. An unparsable timestamp reads as 0. Any exception, including a
        /// missing column, leaves the previous rows in place and shows an error box.
        /// </summary>
        public void LoadRunData()
        {
            try
            {
                List<DynamicTimelineBasedPlateLayoutValues> data = new List<DynamicTimelineBasedPlateLayoutValues>();
                DataTable runDataTable = ExperimentReport.Instance().GetTableDetailsFromRunText();
                if (runDataTable != null && runDataTable.Rows.Count > 0)
                {
                    ulong maxDuration = 0;
                    foreach (DataRow dr in runDataTable.Rows)
                    {
                        ulong timeStamp = 0;
                        ulong.TryParse(dr["Timestamp"].ToString(), out timeStamp);
                        if (timeStamp >= maxDuration)
                        {
                            maxDuration = timeStamp;
                            DynamicTimelineBasedPlateLayoutValues item = new DynamicTimelineBasedPlateLayoutValues();
                            // Timestamps are seconds and are shown days first, so 90061 becomes
                            // 1:01:01:01.
                            TimeSpan timeSpan = TimeSpan.FromSeconds(timeStamp);
                            item.Time = timeSpan.ToString(@"d\:hh\:mm\:ss");
                            item.Duration = (int)(long)timeStamp;
                            item.Step = dr["Step"].ToString();
                            item.Repetition = dr["Repetition"].ToString();
                            double xpressure = NumberUtil.stringToDouble(dr["X"].ToString(), out bool isValidxPressure);
                            item.PressureX = NumberUtil.doubleToString(xpressure, "0.0");
                            double ypressure = NumberUtil.stringToDouble(dr["Y"].ToString(), out bool isValidyPressure);
                            item.PressureY = NumberUtil.doubleToString(ypressure, "0.0");
                            item.GasSource = dr["Gas"].ToString();
                            double temperature = NumberUtil.stringToDouble(dr["Temperature"].ToString(), out bool isValidTemperature);
                            // A temperature of exactly 0 is shown as an empty cell rather than
                            // 0.0. Pressures always show one decimal.
                            item.Temperature = temperature == 0 ? "" : NumberUtil.doubleToString(temperature, "0.0");
                            item.WellGroupsX = GetWellGroupNumber(dr, "X");
                            item.WellGroupsY = GetWellGroupNumber(dr, "Y");
                            data.Add(item);
                        }

                    }
                }
                ObjDataTableBasedValue = new ObservableCollection<DynamicTimelineBasedPlateLayoutValues>(data);
            }
            catch (Exception)
            {
                ValvatroMessageBox.Show("Invalid run data file", "VALVATRO2", Buttons.OK, Icons.Error);
            }
        }

        /// <summary>
        /// Lists the well groups whose valve column matches the given direction. Columns are named
        /// v plus the enum's integer value: if v1 and v3 hold X, the X call returns "1,3", and with
        /// no match it returns an empty string. Every WellGroup value needs a column, because
        /// DataRow throws for an unknown column name.
        /// </summary>
        private string GetWellGroupNumber(DataRow row, string directedPressure)
        {
            List<string> wellgroup = new List<string>();
            foreach (WellGroup group in Enum.GetValues(typeof(WellGroup)))
            {
                if (row[string.Format("v{0}", (int)group)].ToString() == directedPressure)
                {
                    wellgroup.Add(((int)group).ToString());
                }
            }
            return string.Join(",", wellgroup);
        }


        /// <summary>
        /// Countdown in seconds, shown as the next-step time during an automatic pause. It is
        /// seeded from the duration of the pause being entered, reset to 0 when the executed step
        /// changes, and decremented once per tick while AutoPaused holds and a current step exists.
        /// </summary>
        private int m_nextStepStartTimeAfterPause = 0;

        /// <summary>
        /// Handles each timeline tick in three parts. An abort disables every valve image and
        /// zeroes both pressure set values. An unsealed plate outside a manual pause records a
        /// pause and stops the timer. A sealed, non-aborted plate updates the step label, comment,
        /// next-step text and times. Lookups use XYProgressValue shifted by PauseDuration, so
        /// seconds spent in pauses move the lookup point along the timeline.
        /// </summary>
        void dynamicLineViewModel_startRunTimerChanged()
        {
            /**The ManalPauseTimeSet and the PauseTimeSet is being evaluated.
             * If the time stamp in run.txt log file falls in these time range and the plate is not sealed then the
             * State has to Changed to PAUSED 
             **/
            if (DynamicTimelineViewModel.IsAborted && PlateUnitVM != null)
            {
                // Runs on every tick while IsAborted stays true. Each valve image is disabled,
                // closed, not Y-directed and not clickable.
                foreach (PlateData plateData in PlateUnitVM.ImagesCollection)
                {
                    plateData.IsValveEnable = false;
                    plateData.IsValveOpen = false;
                    plateData.IsValveYDirected = false;
                    plateData.IsHitTestVisible = false;
                }

                PlateUnitVM.PressureXControlValue = 0;
                PlateUnitVM.PressureYControlValue = 0;
            }
            // The manual pause entry has equal start and end at the current progress, Duration 0
            // and TypeofStep 1, which is the shape the manual-pause lookup further down matches.
            // ManualPaused is set afterwards, so the next tick does not add a second entry.
            if (!DynamicTimelineViewModel.IsPlateSealed && DynamicTimelineViewModel != null && DynamicTimelineViewModel.ManualPauseTimeSet != null && !DynamicTimelineViewModel.ManualPaused && !DynamicTimelineViewModel.ManualReleased)
            {
                DynamicTimelineViewModel.ManualPauseTimeSet.Add(new DynamicTimelineBasedPlateLayoutValues() { StartSecond = DynamicTimelineViewModel.XYProgressValue, EndSecond = DynamicTimelineViewModel.XYProgressValue, IsPausedExecuted = false, TypeofStep = 1, Duration = 0 });
                // The run-state change and the rundata update run synchronously on the application
                // dispatcher at Background priority, and they finish before the timer is stopped.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    DynamicTimelineViewModel.RunState = RunState.Paused;
                    DynamicTimelineViewModel.UpdateRundataSequence(DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.ManualPauseDuration == 0 ? 0 : DynamicTimelineViewModel.ManualPauseDuration) + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration), DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration), RunState.Running, false);
                }));
                DynamicTimelineViewModel.PauseSamplingCount = 0;
                DynamicTimelineViewModel.ObjTimer.Stop();
                DynamicTimelineViewModel.ManualPaused = true;
                DynamicTimelineViewModel.ManualReleased = false;
            }
            if (PlateUnitVM != null && DynamicTimelineViewModel.IsPlateSealed && !DynamicTimelineViewModel.IsAborted)
            {
                // The run counts as past its end once progress reaches the total of normal steps
                // (TypeofStep 0) plus pauses (TypeofStep 1) not yet executed; then only the times
                // are refreshed. For 600 s of steps and one pending 30 s pause, the cut-off is 630
                // s.
                if (DynamicTimelineViewModel.XYProgressValue >= DynamicTimelineViewModel.objtimelinebasedvalues.Where(t => t.TypeofStep == 0).Sum(t => t.Duration) + DynamicTimelineViewModel.PauseTimeSet.Where(t => t.TypeofStep == 1 && !t.IsPausedExecuted).Sum(t => t.Duration))
                {
                    updateElapsedTime();
                    return;
                }
                /**
                 * Find which the current step has to be executed 
                 * **/
                var objvalues = DynamicTimelineViewModel.objtimelinebasedvalues.Where(t => t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue + DynamicTimelineViewModel.PauseDuration > 0 ? DynamicTimelineViewModel.XYProgressValue + DynamicTimelineViewModel.PauseDuration : DynamicTimelineViewModel.XYProgressValue + DynamicTimelineViewModel.PauseDuration) && t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + DynamicTimelineViewModel.PauseDuration).FirstOrDefault();
                // objvalues is the first step, in list order, whose start and end bracket
                // XYProgressValue + PauseDuration. With progress 200 and 30 s of pauses, the step
                // covering second 230 is chosen. A null result means no step covers that point,
                // and the else branch then looks for a pause.
                if (objvalues != null)
                {
                    // CurrentExecutedStep is compared as text with the row's Step. On a change,
                    // Step is converted to int, which throws if it is not a number, and the pause
                    // countdown restarts.
                    if (DynamicTimelineViewModel.CurrentExecutedStep.ToString() != objvalues.Step)
                    {
                        DynamicTimelineViewModel.CurrentExecutedStep = Convert.ToInt32(objvalues.Step);
                        m_nextStepStartTimeAfterPause = 0;
                    }

                    // Checks for an unexecuted pause (TypeofStep 1) covering the shifted time.
                    // While XYProgressValue is 0 the start bound is 0, so only a pause starting at
                    // second 0 can match then.
                    if (DynamicTimelineViewModel.PauseTimeSet.Where(t =>
                        (t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                            && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1)
                        .Where(t => !(t.IsPausedExecuted)).Count() > 0
                    )
                    {
                        // The countdown is seeded once per pause from that pause's Duration, and
                        // only when no zero-duration pause is being executed.
                        if (m_nextStepStartTimeAfterPause <= 0 && !DynamicTimelineViewModel.IsZeroDurationExcuted)
                        {
                            m_nextStepStartTimeAfterPause = (DynamicTimelineViewModel.PauseTimeSet.Where(
                                     t => (t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                             && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1).FirstOrDefault()).Duration;
                        }
                        // The countdown is shown only when the current step is not the last
                        // DynamicStep. Otherwise an active zero-duration pause shows "Paused", and
                        // in any other case the text keeps its previous value.
                        if (m_nextStepStartTimeAfterPause > 0 && DynamicTimelineViewModel.objtimelinebasedvalues.Max(t => t.DynamicStep) != objvalues.DynamicStep)
                        {
                            DynamicTimelineViewModel.NextStepTime = ExperimentReport.humanFormattedDuration(m_nextStepStartTimeAfterPause);
                        }
                        else if (DynamicTimelineViewModel.IsZeroDurationExcuted)
                        {
                            DynamicTimelineViewModel.NextStepTime = "Paused";
                        }
                        // Comment and step number come from the matching pause entry, not from
                        // objvalues.
                        DynamicTimelineViewModel.CurrentStepComment = DynamicTimelineViewModel.PauseTimeSet.Where(
                                  t => ((t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                                  && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1)).FirstOrDefault().Comments;

                        updateCurrentStep(DynamicTimelineViewModel.PauseTimeSet.Where(
                                  t => ((t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                                  && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1)).FirstOrDefault().Step);
                        updateElapsedTime();
                    }
                    else
                    {
                        // Looks for the zero-length manual pause entries added by the unsealed
                        // branch that start at or before the shifted time and are not yet
                        // executed.
                        var manualPauseTimeItem = DynamicTimelineViewModel.ManualPauseTimeSet.Where(
                                  t => (t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0)) && (t.StartSecond == t.EndSecond) && t.Duration == 0 && t.TypeofStep == 1 && !(t.IsPausedExecuted)).ToList();
                        if (manualPauseTimeItem.Count() > 0)
                        {
                            // While the user pause is held, the next-step time is undetermined.
                            // The finish estimate is recomputed as now plus all step and pause
                            // durations, so it moves later with every tick; 600 s of steps and 60
                            // s of pauses give now plus 11 minutes.
                            if (!DynamicTimelineViewModel.ManualReleased && DynamicTimelineViewModel.ManualPaused)
                            {
                                DynamicTimelineViewModel.NextStepTime = "Undetermined";

                                DynamicTimelineViewModel.CurrentStepComment = "Paused by user";
                                updateCurrentStep(objvalues.Step);
                                updateElapsedTime();
                                DynamicTimelineViewModel.TimeAtFinish = string.Format("{0:f}", DateTime.Now.AddSeconds(DynamicTimelineViewModel.objtimelinebasedvalues.Sum(t => t.Duration) + DynamicTimelineViewModel.PauseTimeSet.Sum(t => t.Duration)));
                            }
                        }
                        else
                        {
                            // Outside any pause, an automatic zero-duration pause shows "Paused"
                            // and clears the countdown. Otherwise the time to the next step is the
                            // summed duration of all steps up to and including the current
                            // DynamicStep, minus progress. Steps of 120 s and 300 s with progress
                            // 200 in the second step give 420 - 200 = 220 s.
                            if (DynamicTimelineViewModel.IsZeroDurationExcuted && DynamicTimelineViewModel.AutoPaused)
                            {
                                DynamicTimelineViewModel.NextStepTime = "Paused";
                                m_nextStepStartTimeAfterPause = 0;
                            }
                            else
                            {

                                var o = DynamicTimelineViewModel.objtimelinebasedvalues.Where(t => t.DynamicStep <= objvalues.DynamicStep).Sum(t => t.Duration);
                                DynamicTimelineViewModel.NextStepTime = ExperimentReport.humanFormattedDuration((int)(o - DynamicTimelineViewModel.XYProgressValue));

                            }
                            DynamicTimelineViewModel.CurrentStepComment = objvalues.Comments;
                            updateCurrentStep(objvalues.Step);
                            updateElapsedTime();
                            // The last DynamicStep has no next step, so the text is replaced by
                            // "Paused" or "Last step".
                            if (DynamicTimelineViewModel.objtimelinebasedvalues.Max(t => t.DynamicStep) == objvalues.DynamicStep)
                            {
                                if (DynamicTimelineViewModel.AutoPaused)
                                {
                                    DynamicTimelineViewModel.NextStepTime = "Paused";
                                }
                                else
                                {
                                    DynamicTimelineViewModel.NextStepTime = "Last step";
                                }
                            }

                        }


                    }
                }
                else
                {
                    // No step brackets the shifted time, so this looks for an unexecuted pause of
                    // non-zero duration covering it. If one is found, it shows the countdown or
                    // "Paused" with that pause's comment and step.
                    var pausetimeset = DynamicTimelineViewModel.PauseTimeSet.Where(
                                  t => t.Duration != 0 && (t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                                  && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1).Where(t => !(t.IsPausedExecuted)).ToList();
                    if (pausetimeset.Count() > 0)
                    {
                        updateElapsedTime();
                        if (m_nextStepStartTimeAfterPause > 0)
                        {
                            DynamicTimelineViewModel.NextStepTime = ExperimentReport.humanFormattedDuration(m_nextStepStartTimeAfterPause);
                        }
                        else
                        {
                            DynamicTimelineViewModel.NextStepTime = "Paused";
                        }
                        DynamicTimelineViewModel.CurrentStepComment = DynamicTimelineViewModel.PauseTimeSet.Where(
                            t => (t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                              && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1).FirstOrDefault().Comments;

                        updateCurrentStep(DynamicTimelineViewModel.PauseTimeSet.Where(
                                  t => ((t.StartSecond <= (DynamicTimelineViewModel.XYProgressValue > 0 ? DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration) : 0))
                                  && (t.EndSecond >= DynamicTimelineViewModel.XYProgressValue + (DynamicTimelineViewModel.PauseDuration == 0 ? 0 : DynamicTimelineViewModel.PauseDuration)) && t.TypeofStep == 1)).FirstOrDefault().Step);
                    }
                }
                // Runs after the branches above on every tick with an automatic pause and a
                // current step. The countdown drops by one here each time, so at one tick per
                // second a 30 s pause shows 30, 29, 28 and so on. It can go below zero, and the
                // displays above only use it while it is positive.
                if (DynamicTimelineViewModel.AutoPaused && objvalues != null)
                {

                    if (m_nextStepStartTimeAfterPause > 0 && DynamicTimelineViewModel.objtimelinebasedvalues.Max(t => t.DynamicStep) != objvalues.DynamicStep)
                    {
                        DynamicTimelineViewModel.NextStepTime = ExperimentReport.humanFormattedDuration(m_nextStepStartTimeAfterPause);
                    }
                    else if (DynamicTimelineViewModel.IsZeroDurationExcuted)
                    {
                        m_nextStepStartTimeAfterPause = 0;
                        DynamicTimelineViewModel.NextStepTime = "Paused";
                        // ZeroPauseDuration counts the ticks spent in a zero-duration automatic
                        // pause.
                        if (DynamicTimelineViewModel.IsZeroDurationExcuted)
                            DynamicTimelineViewModel.ZeroPauseDuration++;
                    }
                   
                    m_nextStepStartTimeAfterPause--;

                }

            }
            else if (!DynamicTimelineViewModel.IsPlateSealed)
            {
                // For an unsealed plate, the valve display is refreshed straight from the
                // allocation registers and the next-step text shows "Paused". Neither
                // m_deviceService nor m_PlateUnitVM is checked here, so both must be set.
                short plateAllocation1 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                short plateAllocation2 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                m_PlateUnitVM.UpdateValves(plateAllocation1, plateAllocation2);
                DynamicTimelineViewModel.NextStepTime = "Paused";
            }


        }

        /// <summary>
        /// On PROTOCOL_STARTED during a procedure-mode run, the run-data rows are cleared, start
        /// and finish times are set, and the error list is re-read. On PROTOCOL_RESUMED only the
        /// tick marks are refreshed.
        /// </summary>
        void dynamicLineViewModel_onLogMainProtocolFile(EventType eventtype)
        {
            if (eventtype == EventType.PROTOCOL_STARTED && DynamicTimelineViewModel != null && Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {


                ObjDataTableBasedValue = new ObservableCollection<DynamicTimelineBasedPlateLayoutValues>();

                DynamicTimelineViewModel.StartTime = string.Format("{0:f}", DateTime.Now);
                // The finish estimate is now plus the sum of step and pause durations. With 600 s
                // of steps and 60 s of pauses, a start at 10:00 gives 10:11.
                DynamicTimelineViewModel.TimeAtFinish = string.Format("{0:f}", DateTime.Now.AddSeconds(DynamicTimelineViewModel.objtimelinebasedvalues.Sum(t => t.Duration) + DynamicTimelineViewModel.PauseTimeSet.Sum(t => t.Duration)));

                ObjErrorDataTableBasedValue = Experiment.Instance().ErrorWarningsList;

            }
            if (eventtype == EventType.PROTOCOL_RESUMED && DynamicTimelineViewModel != null && Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {
                DynamicTimelineViewModel.UpdateTimeTickMarks();
            }
        }


        #endregion
        #region Implement INotifyPropertyChanged interface

        /// <summary>
        /// Undoes the constructor's wiring and drops the view model references. Removing a newly
        /// built delegate works because delegates compare equal when their target and method match.
        /// After this call PlateUnitVM and the data collections are null.
        /// </summary>
        public void OnClosingExperiment()
        {

            Experiment.Instance().OnWellGroupColorChangedEvent -= new OnWellGroupColorChangedEvent(StartRunViewModel_OnWellGroupColorChangedEvent);
            Experiment.Instance().OnAllWellGroupAccessModeChanged -= new AllWellGroupAccessModeChanged(StartRunViewModel_OnAllWellGroupAccessModeChanged);
            if (m_PlateUnitVM != null)
            {
                m_PlateUnitVM.Close();
                m_PlateUnitVM.OnPressureValueChanged -= new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
                m_PlateUnitVM.OnWellGroupValveChanged -= new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                m_PlateUnitVM.OnWellGroupValvePressureChanged -= new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
            }
            if (m_deviceService != null)
            {
                m_deviceService.OnRefreshDeviceData -= new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                m_deviceService.OnRunSequenceProgressStatus -= new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
                m_deviceService.OnSuspendSequence -= new SuspendSequence(m_deviceService_OnSuspendSequence);
                m_deviceService.OnResumeSequence -= new ResumeSequence(m_deviceService_OnResumeSequence);
                m_deviceService.OnDeviceConnectionStatus -= new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
            }
            if (DynamicTimelineViewModel != null)
            {
                DynamicTimelineViewModel.RunSequenceTextFileChanged -= new RunSequenceTextFileChanged(dynamicLineViewModel_runSequenceTextFileChanged);
                DynamicTimelineViewModel.StartRunTimerChanged -= new StartRunTimerChanged(dynamicLineViewModel_startRunTimerChanged);
                DynamicTimelineViewModel.OnLogMainProtocolFile -= dynamicLineViewModel_onLogMainProtocolFile;
                DynamicTimelineViewModel.OnErrorGenerated -= DynamicTimelineViewModel_onErrorGenerated;
                // The status list on the shared timeline is cleared too, because that singleton
                // outlives this view model.
                DynamicTimelineViewModel.m_runStatusList = null;
            }
            ObjDataTableBasedValue = null;
            DataTableSettingVM = null;
            ObjErrorDataTableBasedValue = null;
            FloatingWindowDynamicTimeline = null;
            PlateUnitVM = null;
        }
        /// <summary>
        /// The PropertyChanged event occurs when changing the value of property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True when an open window of type T has exactly this Name. A null or empty name returns
        /// false without searching.
        /// </summary>
        public bool IsWindowOpen<T>(string name) where T : Window
        {
            return !string.IsNullOrEmpty(name) && Application.Current.Windows.OfType<T>().Any(w => w.Name.Equals(name));
        }

        /// <summary>
        /// Restores and activates each open window of type T with this Name. A minimized window is
        /// set to Normal first so it becomes visible.
        /// </summary>
        public void WindowOpen<T>(string name) where T : Window
        {
            foreach (T win in Application.Current.Windows.OfType<T>())
            {
                if (win.Name == name)
                {
                    if (win.WindowState == WindowState.Minimized)
                        win.WindowState = WindowState.Normal;

                    win.Activate();
                    win.Show();
                }
            }
        }

        #endregion Implement INotifyPropertyChanged interface



        /// <summary>
        /// Sends a direction change for one well group as two words written from register 0: 9
        /// first, then a mask. The mask is built with DeviceDataUtil.SetBitValue, setting true at
        /// position wellGroupIndex (one below the enum value) and isDirectedTo_Y at position 8 +
        /// wellGroupIndex. WellGroup value 3 gives positions 2 and 10. Nothing is sent when there
        /// is no device service or it is not open.
        /// </summary>
        void m_PlateUnitVM_OnWellGroupValvePressureChanged(WellGroup wellGroup, bool isDirectedTo_Y)
        {
            if (m_deviceService == null)
            {
                return;
            }
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            Int32 wellGroupIndex = Convert.ToInt32(wellGroup) - 1;
            Int16 value = DeviceDataUtil.SetBitValue(0, wellGroupIndex, true);
            value = DeviceDataUtil.SetBitValue(value, 8 + wellGroupIndex, isDirectedTo_Y);

            // Binary form of the mask padded to 16 characters, used only for the console line
            // below.
            string painString = System.Convert.ToString(value, 2).PadLeft(16, '0');
            List<Int16> InvokeCommands = new List<Int16>();
            Int16 rotateTray = 9;
            InvokeCommands.Add(rotateTray);
            InvokeCommands.Add(value);
            m_deviceService.WriteHoldingRegisters(0, InvokeCommands, 2);

            Console.WriteLine(string.Format("Writing command 0 with parameter {0}", painString));

        }

        /// <summary>
        /// Same layout as the direction handler, but the first word is 8 and the upper position
        /// carries isOpen.
        /// </summary>
        void m_PlateUnitVM_OnWellGroupValveChanged(WellGroup wellGroup, bool isOpen)
        {
            if (m_deviceService == null)
            {
                return;
            }
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            Int32 wellGroupIndex = Convert.ToInt32(wellGroup) - 1;
            Int16 value = DeviceDataUtil.SetBitValue(0, wellGroupIndex, true);
            value = DeviceDataUtil.SetBitValue(value, 8 + wellGroupIndex, isOpen);

            string painString = System.Convert.ToString(value, 2).PadLeft(16, '0');
            List<Int16> InvokeCommands = new List<Int16>();
            Int16 rotateTray = 8;
            InvokeCommands.Add(rotateTray);
            InvokeCommands.Add(value);
            m_deviceService.WriteHoldingRegisters(0, InvokeCommands, 2);

            Console.WriteLine(string.Format("Writing command 0 with parameter {0}", painString));

        }

        /// <summary>
        /// Sends a pressure set value as two words from register 0. The first word is 10 for
        /// Pressure.X and 11 otherwise, and the second is the value in tenths. Nothing is sent when
        /// there is no device service or it is not open.
        /// </summary>
        void m_PlateUnitVM_OnPressureValueChanged(Pressure pressure, double value)
        {
            if (m_deviceService == null)
            {
                return;
            }
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            // The cast truncates, so 1.57 becomes 15. Values above 3276.7 do not fit in an Int16.
            Int16 roundedValue = (Int16)(value * 10);
            List<Int16> InvokeCommands = new List<Int16>();
            Int16 capacitance = (Int16)((pressure == Pressure.X) ? 10 : 11);
            InvokeCommands.Add(capacitance);
            InvokeCommands.Add(roundedValue);
            m_deviceService.WriteHoldingRegisters(0, InvokeCommands, 2);
        }

        /// <summary>
        /// Connection state from the last connection event. Besides the enable rules below, it also
        /// gates CanExecutePerfusionOffCommand.
        /// </summary>
        private bool m_isDeviceConnected = false;
        private bool m_isPlateSealed = false;
        /// <summary>
        /// Stores the flag, then synchronously recomputes the enables on the captured dispatcher.
        /// Valve control needs a connection, a sealed plate, no running sequence and an ErrorCount
        /// of zero or less; pressure control needs the same without the sealed check.
        /// </summary>
        void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            m_isDeviceConnected = isConnected;
            m_currentDispatcher.Invoke(new Action(() =>
                {
                    if (m_deviceService != null)
                    {
                        DisableControlsOnRunSequence = !m_deviceService.IsSequenceRunning;

                        if (PlateUnitVM != null)
                        {
                            PlateUnitVM.IsPlateValveControlEnabled = m_isDeviceConnected && m_isPlateSealed && !m_deviceService.IsSequenceRunning&& m_deviceService.ErrorCount <=0;
                            PlateUnitVM.IsPressureControlEnabled = m_isDeviceConnected && !m_deviceService.IsSequenceRunning && m_deviceService.ErrorCount <= 0;
                        }
                    }
                }));
        }

        /// <summary>
        /// Resume locks the screen controls and both plate controls. They are enabled again only by
        /// a progress or connection event.
        /// </summary>
        void m_deviceService_OnResumeSequence()
        {
            m_currentDispatcher.Invoke(new Action(() =>
                {
                    DisableControlsOnRunSequence = false;
                    PlateUnitVM.IsPlateValveControlEnabled = false;
                    PlateUnitVM.IsPressureControlEnabled = false;

                }));
        }

        /// <summary>
        /// Applies the same lock as resume, whatever the suspend reason.
        /// </summary>
        void m_deviceService_OnSuspendSequence(bool isPausedForUserIntervention)
        {
            m_currentDispatcher.Invoke(new Action(() =>
                    {
                        DisableControlsOnRunSequence = false;
                        PlateUnitVM.IsPlateValveControlEnabled = false;
                        PlateUnitVM.IsPressureControlEnabled = false;

                    }));
        }

        private bool m_isSequenceRunning = false;
        /// <summary>
        /// Stores the flag for CanExecutePerfusionOffCommand, then enables or disables the controls
        /// synchronously on the captured dispatcher.
        /// </summary>
        void m_deviceService_OnRunSequenceProgressStatus(bool isSequenceRunning)
        {
            m_isSequenceRunning = isSequenceRunning;
            m_currentDispatcher.Invoke(new Action(() =>
            {
                DisableControlsOnRunSequence = !isSequenceRunning;
                PlateUnitVM.IsPlateValveControlEnabled = !isSequenceRunning;
                PlateUnitVM.IsPressureControlEnabled = !isSequenceRunning;
            }));
            // When the sequence stops, the timeline's step, comment and time texts are cleared.
            // This runs on the calling thread after the dispatcher call has returned.
            if (!isSequenceRunning)
            {
                DynamicTimelineViewModel.CurrentStepOfAllStep = string.Empty;
                DynamicTimelineViewModel.CurrentStepComment = string.Empty;
                DynamicTimelineViewModel.ElapsedTime = string.Empty;
                DynamicTimelineViewModel.NextStepTime = string.Empty;
                DynamicTimelineViewModel.RemainingTime = string.Empty;
            }
        }

        /// <summary>
        /// Writes 8 and then 255 as two words from register 0, the same first word as the
        /// valve-change handler. It returns without writing only when there is no device service.
        /// </summary>
        public void CloseAllValves()
        {
            if (m_deviceService == null)
            {
                return;
            }

            List<Int16> InvokeCommands = new List<Int16>();
            InvokeCommands.Clear();
            Int16 turnOff = 8;
            InvokeCommands.Add(turnOff);
            InvokeCommands.Add(255);
            m_deviceService.WriteHoldingRegisters(0, InvokeCommands, 2);
        }

    }


}
