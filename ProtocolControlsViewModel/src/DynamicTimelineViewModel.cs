/*
 * Holds the bindable state behind a run timeline view: run state, display-box texts, device error
 * flags, pause bookkeeping, slider and progress values and valve colours. Each property setter
 * stores its value and raises a change notification by name so WPF bindings refresh, and RunState
 * also re-raises the derived IsPaused and IsStartRepeat. One shared instance is created lazily by
 * Instance(). Most data flows through the XY slider setter, which maps a slider second onto a
 * timeline segment and fills the temperature and pressure boxes from recorded run status samples,
 * or from the segment's planned values when no sample is at or after that second. Experiment state
 * read from the ApplicationModel singleton drives the plate-sealed, saved and repeat flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using RemoteHandlerInterface;
using ConfigAccess;
using CommonLibrary;
using System.Windows.Media.Animation;
using System.Timers;
using ApplicationModel;
using System.Windows.Media;
using ClientApplication;
using DeviceManagerInterface;
namespace ProtocolControlsViewModel
{
    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler,INotifyPropertyChanged
    {
        /// <summary>
        /// Shared label texts, public so other code can compare against the same strings.
        /// </summary>
        public const string ERRORSTR = "Error";
        public const string WARNINGSTR = "Warning";

        /// <summary>
        /// Stays null until Instance() is first called, which then fills it for the rest of the
        /// process.
        /// </summary>
        private static DynamicTimelineViewModel m_DynamicTimelineViewModel = null;

        #region Private Variables
        private INIFile m_objfile = null;
        #endregion

        /// <summary>
        /// Counters kept as plain public fields, so unlike the properties below, changing them
        /// raises no notification to the view.
        /// </summary>
        public ulong SamplingCount = 0;
        public int PauseSamplingCount = 0;
        public int ProgressBarCount = 0;
        /// <summary>
        /// Field-like events, each null until a handler subscribes, so raising one needs a null
        /// check.
        /// </summary>
        public event StartRunTimerChanged StartRunTimerChanged;
        public event RunSequenceTextFileChanged RunSequenceTextFileChanged;
        public event OnLogMainProtocolFile OnLogMainProtocolFile;
        public event OnLoadControls OnLoadControls;
        public event OnLoadControls OnShowPlateManifold;
        public event OnErrorGenerated OnErrorGenerated;
        public event LoadRunTab OnLoadRunTab;
        public event OnLoadControls OnAircontrollerStateChanged;
        public int CurrentExecutedStep = 0;

        private int m_sendMailDispatcherCount = 0;
        private ulong m_LastSavedRunTimestamp = 0;
        
        //Stage Collision check
        public PlateManifoldCheckViewModel PlateManifoldVM = new PlateManifoldCheckViewModel();
        public bool ShowPlateManifoldDialog = false;

        private bool m_runComplete = false;
        private TimeSpan m_sequenceLeftTime = new TimeSpan();
        private int m_totalRunDuration;
        private int m_totalExecutedStepsDuration;
        public int ZeroPauseDuration = 0;
        public bool IsZeroDurationExcuted = false;

        /// <summary>
        /// Resolved from the ClientApplication singleton on every read rather than cached, so it
        /// always returns whatever service that singleton currently hands out.
        /// </summary>
        public IDeviceService DeviceService
        {
            get
            {
                return ClientApplication.ClientApplication.Instance().GetDeviceService();
            }
        }
        private List<System.Windows.Threading.DispatcherOperation> m_dispatcherList = null;

        #region DisplayBoxes bindings
        private string m_startTime;
        /// <summary>
        /// Display-box texts share one pattern: store the value, then notify under the property's
        /// own name. There is no equality check, so assigning the same text still raises a
        /// notification.
        /// </summary>
        public string StartTime
        {
            get { return m_startTime; }
            set
            {
                m_startTime = value;
                Notify("StartTime");
            }
        }
        private string m_timeAtFinish;
        public string TimeAtFinish
        {
            get { return m_timeAtFinish; }
            set
            {
                m_timeAtFinish = value;
                Notify("TimeAtFinish");
            }
        }
        public bool IsStartRunEnabled
        {
            get { return m_isStartRunEnabled; }
            set
            {
                m_isStartRunEnabled = value;
                Notify("IsStartRunEnabled");
            }
        }
        private string m_currentStepOfAllStep;
        public string CurrentStepOfAllStep
        {
            get { return m_currentStepOfAllStep; }
            set
            {
                m_currentStepOfAllStep = value;
                Notify("CurrentStepOfAllStep");
            }
        }
        private string m_currentStepComment;
        public string CurrentStepComment
        {
            get { return m_currentStepComment; }
            set
            {
                m_currentStepComment = value;
                Notify("CurrentStepComment");
            }
        }
        private string m_nextStepTime;
        public string NextStepTime
        {
            get { return m_nextStepTime; }
            set
            {
                m_nextStepTime = value;
                Notify("NextStepTime");
            }
        }
        private string m_elapsedTime;
        public string ElapsedTime
        {
            get { return m_elapsedTime; }
            set
            {
                m_elapsedTime = value;
                Notify("ElapsedTime");
            }
        }
        private string m_remainingTime;
        public string RemainingTime
        {
            get { return m_remainingTime; }
            set
            {
                m_remainingTime = value;
                Notify("RemainingTime");
            }
        }

        /// <summary>
        /// Device error and status flags. Each setter notifies under a literal string that must
        /// match the property name exactly, or bound controls stop updating after a rename.
        /// </summary>
        private bool m_isCEPC_CLEAK_ERROR;
        public bool IsCEPC_CLEAK_ERROR
        {
            get { return m_isCEPC_CLEAK_ERROR; }
            set
            {
                m_isCEPC_CLEAK_ERROR = value;
                Notify("IsCEPC_CLEAK_ERROR");
            }
        }

        private bool m_isCEPC_DLEAK_ERROR;
        public bool IsCEPC_DLEAK_ERROR
        {
            get { return m_isCEPC_DLEAK_ERROR; }
            set
            {
                m_isCEPC_DLEAK_ERROR = value;
                Notify("IsCEPC_DLEAK_ERROR");
            }
        }

        private bool m_isSYS_MANIFOLD_CONNECTED;
        public bool IsSYS_MANIFOLD_CONNECTED
        {
            get { return m_isSYS_MANIFOLD_CONNECTED; }
            set
            {
                m_isSYS_MANIFOLD_CONNECTED = value;
                Notify("IsSYS_MANIFOLD_CONNECTED");
            }
        }

        private bool m_isSYS_MANIFOLD_INCOMP;
        public bool IsSYS_MANIFOLD_INCOMP
        {
            get { return m_isSYS_MANIFOLD_INCOMP; }
            set
            {
                m_isSYS_MANIFOLD_INCOMP = value;
                Notify("IsSYS_MANIFOLD_INCOMP");
            }
        }

        private bool m_isFLG_PM_PUMP_TIMEOUT;
        public bool IsFLG_PM_PUMP_TIMEOUT
        {
            get { return m_isFLG_PM_PUMP_TIMEOUT; }
            set
            {
                m_isFLG_PM_PUMP_TIMEOUT = value;
                Notify("IsFLG_PM_PUMP_TIMEOUT");
            }
        }

        private bool m_isPlateSealed;
        public bool IsPlateSealed
        {
            get { return m_isPlateSealed; }
            set
            {
                // && binds tighter than ||, so this reads (value && file changed) || no save path.
                // An empty save path therefore clears ExperimentSaved even when value is false.
                // Example: value true, file unchanged, path set makes the first test false and the
                // second true, so ExperimentSaved becomes true. Value false with a path set leaves
                // ExperimentSaved as it was.
                if (value && ApplicationModel.Experiment.Instance().IsExperimentFileChanged
                    || string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath))
                {
                    ExperimentSaved = false;
                }
                else if (value && !ApplicationModel.Experiment.Instance().IsExperimentFileChanged)
                {
                    ExperimentSaved = true;
                }

                // The flag is stored after ExperimentSaved is updated, so listeners receive the
                // ExperimentSaved notification before this one.
                m_isPlateSealed = value;
                Notify("IsPlateSealed");
            }
        }

        private bool m_experimentSaved;
        public bool ExperimentSaved
        {
            get { return m_experimentSaved; }
            set
            {
                m_experimentSaved = value;
                Notify("ExperimentSaved");
            }
        }

        private bool m_isAlwayonTop;
        public bool IsAlwayonTop
        {
            get { return m_isAlwayonTop; }
            set
            {
                m_isAlwayonTop = value;
                Notify("IsAlwayonTop");
            }
        }

        private bool _isAborted = false;
        public bool IsAborted
        {
            get { return _isAborted; }
            set
            {
                _isAborted = value;
                Notify("IsAborted");
            }
        }

        private bool m_isAbortEnable;
        public bool IsAbortEnable
        {
            get { return m_isAbortEnable; }
            set
            {
                m_isAbortEnable = value;
                Notify("IsAbortEnable");
            }
        }

        private bool m_isPauseEnable;
        public bool IsPauseEnable
        {
            get { return m_isPauseEnable; }
            set
            {
                m_isPauseEnable = value;
                Notify("IsPauseEnable");
            }
        }

        private bool m_manualPaused;
        public bool ManualPaused
        {
            get { return m_manualPaused; }
            set
            {
                m_manualPaused = value;
                Notify("ManualPaused");
            }
        }

        private bool m_keepFlow;
        /// <summary>
        /// Unlike its neighbours, this setter raises no notification, so a bound control will not
        /// refresh when code changes the value.
        /// </summary>
        public bool KeepFlow
        {
            get { return m_keepFlow; }
            set
            {
                m_keepFlow = value;
            }
        }

        private bool m_autoPaused;
        public bool AutoPaused
        {
            get { return m_autoPaused; }
            set
            {
                m_autoPaused = value;
                Notify("AutoPaused");
            }
        }

        private bool m_manualReleased;
        public bool ManualReleased
        {
            get { return m_manualReleased; }
            set
            {
                m_manualReleased = value;
                Notify("ManualReleased");
            }
        }

        private bool m_autoReleased;
        public bool AutoReleased
        {
            get { return m_autoReleased; }
            set
            {
                m_autoReleased = value;
                Notify("AutoReleased");
            }
        }

        private SolidColorBrush m_pressureXcolor;
        /// <summary>
        /// Brushes for the two pressure readouts, exposed as properties so the view can recolour
        /// them through bindings.
        /// </summary>
        public SolidColorBrush PressureXcolor
        {
            get { return m_pressureXcolor; }
            set
            {
                m_pressureXcolor = value;
                Notify("PressureXcolor");
            }
        }
        private SolidColorBrush m_pressureYcolor;
        public SolidColorBrush PressureYcolor
        {
            get { return m_pressureYcolor; }
            set
            {
                m_pressureYcolor = value;
                Notify("PressureYcolor");
            }
        }

        #endregion
        #region Global Variables

       
        private List<DynamicTimelineProcedureSteps> m_procedureStepList = null;
        public List<DynamicTimelineProcedureSteps> ProcedureStepList
        {
            get
            {
                return m_procedureStepList;
            }
            set
            {
                m_procedureStepList = value;
                Notify("ProcedureStepList");
            }
        }

        private List<DynamicTimelineBasedPlateLayoutValues> m_objtimelinebasedvalues;
        public List<DynamicTimelineBasedPlateLayoutValues> objtimelinebasedvalues
        {
            get
            {
                return m_objtimelinebasedvalues;
            }
            set
            {
                m_objtimelinebasedvalues = value;
                Notify("objtimelinebasedvalues");
            }
        }

        private List<DynamicTimelineBasedPlateLayoutValues> m_pauseTimeSet;
        /// <summary>
        /// Created empty on first read, so callers such as the slider setter can sum over it
        /// without a null check. Assigning null is allowed; the next read then creates a fresh
        /// empty list.
        /// </summary>
        public List<DynamicTimelineBasedPlateLayoutValues> PauseTimeSet
        {
            get
            {
                if (m_pauseTimeSet == null)
                {
                    m_pauseTimeSet = new List<DynamicTimelineBasedPlateLayoutValues>();
                }
                return m_pauseTimeSet;
            }
            set
            {
                m_pauseTimeSet = value;
                Notify("PauseTimeSet");
            }
        }
        private List<DynamicTimelineBasedPlateLayoutValues> m_manualPauseTimeSet;
        /// <summary>
        /// Lazily created in the same way as PauseTimeSet, so a read never returns null.
        /// </summary>
        public List<DynamicTimelineBasedPlateLayoutValues> ManualPauseTimeSet
        {
            get
            {
                if (m_manualPauseTimeSet == null)
                {
                    m_manualPauseTimeSet = new List<DynamicTimelineBasedPlateLayoutValues>();
                }
                return m_manualPauseTimeSet;
            }
            set
            {
                m_manualPauseTimeSet = value;
                Notify("ManualPauseTimeSet");
            }
        }

        private DynamicTimelineBasedPlateLayoutValues m_objSelectedtimelinebasedvalue;
        public DynamicTimelineBasedPlateLayoutValues objSelectedtimelinebasedvalue
        {
            get { return m_objSelectedtimelinebasedvalue; }
            set
            {
                m_objSelectedtimelinebasedvalue = value;
                Notify("objSelectedtimelinebasedvalue");
            }
        }
        /// <summary>
        /// Computed from the Experiment singleton with no backing field. The view sees a new value
        /// only when the RunState setter raises this name.
        /// </summary>
        public bool IsStartRepeat
        {
            get
            {
                return ApplicationModel.Experiment.Instance().IsExperimentRunComplete;
            }
        }
        /// <summary>
        /// True for either pause kind, the automatic Paused state or ManualPause.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return RunState == RunState.Paused
                    || RunState == RunState.ManualPause;
            }
        }

        /// <summary>
        /// Starts idle, before any run has begun.
        /// </summary>
        private DeviceManagerInterface.RunState m_RunState = DeviceManagerInterface.RunState.idle;
        public DeviceManagerInterface.RunState RunState
        {
            get
            {
                return m_RunState;
            }
            set
            {
                m_RunState = value;
                Notify("RunState");
                // IsPaused and IsStartRepeat have no setters of their own, so they are raised
                // here. Without these calls the view would keep their old values after a state
                // change.
                Notify("IsPaused"); // This property is also raised when notify the RunState property
                Notify("IsStartRepeat");
            }
        }


        private int m_pauseDuration;
        /// <summary>
        /// Also used by the slider setter as a forward offset when no segment contains the slider
        /// second.
        /// </summary>
        public int PauseDuration
        {
            get
            {
                return m_pauseDuration;
            }
            set
            {
                m_pauseDuration = value;
                Notify("PauseDuration");
            }
        }

        private int m_manualPauseDuration;
        public int ManualPauseDuration
        {
            get
            {
                return m_manualPauseDuration;
            }
            set
            {
                m_manualPauseDuration = value;
                Notify("ManualPauseDuration");
            }
        }
        #endregion

        #region UI variables
        private string m_comboboxSelectedValue;

        public string ComboboxSelectedValue
        {
            get
            {
                return m_comboboxSelectedValue;
            }
            set
            {
                m_comboboxSelectedValue = value;
                Notify("ComboboxSelectedValue");
            }
        }

        private int m_xySliderValue;

        public int XYSliderValue
        {
            get
            {
                return m_xySliderValue;
            }
            set
            {
                // The lookup runs only when the second actually changes and a timeline is loaded.
                // The value itself is stored and notified in every case.
                if (m_xySliderValue != value)
                {
                    if (objtimelinebasedvalues != null)
                    {
                        // Seconds at or beyond the total of step plus pause durations skip the
                        // lookup and keep the previous selection. Example: steps of 60 s and 120 s
                        // plus a 30 s pause give 210, so a value of 210 leaves the old selection
                        // in place.
                        if (value < (objtimelinebasedvalues.Sum(t => t.Duration) + PauseTimeSet.Sum(t => t.Duration)))
                        {
                            // Both bounds are inclusive, so at a second shared by two segments the
                            // one earlier in list order wins.
                            objSelectedtimelinebasedvalue = objtimelinebasedvalues.Where(t => (t.StartSecond <= value && t.EndSecond >= value)).FirstOrDefault();
                            if (objSelectedtimelinebasedvalue == null)
                            {
                                // When no segment covers the second, the search is retried with
                                // the second shifted forward by PauseDuration. The ternary yields
                                // PauseDuration in both branches. Example: value 100 with
                                // PauseDuration 30 looks for a segment covering 130.
                                objSelectedtimelinebasedvalue = objtimelinebasedvalues.Where(t => (t.StartSecond <= (value + (PauseDuration == 0 ? 0 : PauseDuration)) && t.EndSecond >= (value + (PauseDuration == 0 ? 0 : PauseDuration)))).FirstOrDefault();
                            }
                        }

                        if (objSelectedtimelinebasedvalue != null)
                        {
                            // current step pre points time.
                            var runStatusPreStep = m_runStatusList.Where(t => (Convert.ToInt32(t.TimeStamp) <= value));

                            // current step all points time.
                            var runStatus = m_runStatusList.Where(t => (Convert.ToInt32(t.TimeStamp) >= value));
                            
                            // Both queries are deferred LINQ over m_runStatusList. They are re-run
                            // by Count, LastOrDefault and FirstOrDefault, and each pass converts
                            // every TimeStamp with Convert.ToInt32.
                            if(runStatus.Count() > 0)
                            {
                                var preRunStatus = runStatusPreStep.LastOrDefault();
                                var firstStatus = runStatus.FirstOrDefault();

                                // The first sample at or after the second is preferred if it
                                // belongs to the selected step. Otherwise the last sample at or
                                // before it is used if its step matches, and if neither matches
                                // the boxes are blanked. Example: samples at 65 and 75, both step
                                // 2, with value 70 selects the one at 75.
                                if (firstStatus != null && firstStatus.Step == objSelectedtimelinebasedvalue.Step)
                                {
                                    DisplayBoxTemperature = firstStatus.Temperature;
                                    DisplayBoxPressureX = firstStatus.X;
                                    DisplayBoxPressureY = firstStatus.Y;
                                }
                                else if (preRunStatus != null && preRunStatus.Step == objSelectedtimelinebasedvalue.Step)
                                {
                                    DisplayBoxTemperature = preRunStatus.Temperature;
                                    DisplayBoxPressureX = preRunStatus.X;
                                    DisplayBoxPressureY = preRunStatus.Y;
                                }
                                else
                                {
                                    // Blanking avoids showing a reading from a neighbouring step
                                    // against this segment.
                                    DisplayBoxTemperature = "";
                                    DisplayBoxPressureX = "";
                                    DisplayBoxPressureY = "";
                                }
                            }
                            else
                            {
                                // With no sample at or after the second, for example past the
                                // recorded data, the segment's planned temperature and pressures
                                // are shown instead.
                                DisplayBoxTemperature = objSelectedtimelinebasedvalue.Temperature;
                                DisplayBoxPressureX = objSelectedtimelinebasedvalue.PressureX;
                                DisplayBoxPressureY = objSelectedtimelinebasedvalue.PressureY;
                            }
                            
                        }
                        // When the device service is not open, the refresh handler is called
                        // directly so the display still refreshes without device traffic.
                        if(!DeviceService.IsOpen())
                        {
                            m_deviceService_OnRefreshDeviceData();
                        }
                    }
                }
                
                m_xySliderValue = value;
                Notify("XYSliderValue");
            }
        }


        private int m_xyProgressValue;

        /// <summary>
        /// The progress and timer values only store and notify; unlike XYSliderValue they do no
        /// lookup.
        /// </summary>
        public int XYProgressValue
        {
            get
            {
                return m_xyProgressValue;
            }
            set
            {
                m_xyProgressValue = value;
                Notify("XYProgressValue");
            }
        }

        private int m_xyTimerValue;

        public int XYTimerValue
        {
            get
            {
                return m_xyTimerValue;
            }
            set
            {
                m_xyTimerValue = value;
                Notify("XYTimerValue");
            }
        }


        /// <summary>
        /// Backing fields for bound readouts, five TimeSpan and five DateTime tick-mark slots, the
        /// run start time and the dual-pressure visibility.
        /// </summary>
        private List<string> m_comboboxList;

        private string m_readSetTemperature;

        private string m_DisplayBoxTemperature;

        private string m_ReadPressureX;

        private string m_DisplayBoxPressureX;

        private string m_ReaPressureY;

        private string m_DisplayBoxPressureY;

        private TimeSpan m_readTickMark1;

        private TimeSpan m_readTickMark2;

        private TimeSpan m_readTickMark3;

        private TimeSpan m_readTickMark4;

        private TimeSpan m_readTickMark5;

        private DateTime m_clockTickMark1;

        private DateTime m_clockTickMark2;

        private DateTime m_clockTickMark3;

        private DateTime m_clockTickMark4;

        private DateTime m_clockTickMark5;

        private DateTime m_runStartTime;

        private System.Windows.Visibility m_IsDualPressureActive;
        #endregion

        #region UI Commands

        /// <summary>
        /// Command backing fields; all three start null.
        /// </summary>
        private DelegateCommand m_startRunCommand;

     
        private DelegateCommand m_abortCommand;

       
        private DelegateCommand m_pauseCommand;
       
        #endregion

        /// <summary>
        /// Well groups map to slots by subtracting one, so WG1 uses index 0. A group value below 1
        /// or past the end of the colour store gives an out-of-range index and throws.
        /// </summary>
        public System.Windows.Media.Brush getValveColor(WellGroup wg)
        {
            return m_valveColors[(int)wg - 1];
        }
        /// <summary>
        /// The notification name is built from the group number, giving Valve1Color or Valve2Color.
        /// It must match the wrapper property names below for bindings to refresh.
        /// </summary>
        public void setValveColor(WellGroup wg, System.Windows.Media.Brush color)
        {
            m_valveColors[(int)wg - 1] = color;
            Notify(String.Format("Valve{0}Color", (int)wg));
        }
        /// <summary>
        /// Named wrappers let XAML bind to a property instead of calling the get and set methods.
        /// </summary>
        public System.Windows.Media.Brush Valve1Color
        {
            get { return getValveColor(WellGroup.WG1); }
            set { setValveColor(WellGroup.WG1, value); }
        }
        public System.Windows.Media.Brush Valve2Color
        {
            get { return getValveColor(WellGroup.WG2); }
            set { setValveColor(WellGroup.WG2, value); }
        }
        
        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on later
        /// calls. The catch passes any exception from the constructor on to the caller.
        /// </summary>
        public static DynamicTimelineViewModel Instance()
        {
            try
            {
                if (m_DynamicTimelineViewModel == null)
                {
                    m_DynamicTimelineViewModel = new DynamicTimelineViewModel();
                }
                return m_DynamicTimelineViewModel;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
    
   
}
