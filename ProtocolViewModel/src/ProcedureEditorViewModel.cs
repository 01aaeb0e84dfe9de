/*
 * Holds the state behind a procedure editor for data binding: the list of procedure steps, the
 * steps currently selected, and properties for temperature, gas, keep-flow, comments and a
 * duration split into days, hours, minutes and seconds. The gas, temperature and keep-flow setters
 * copy the new value into the first selected ProcedureStep, raise PropertyChanged through Notify,
 * mark the singleton Experiment file as changed unless m_isLoading is set, and call
 * NotifyProtocolUpdate. The four duration setters instead rewrite the selected step's
 * colon-separated Duration text and then call SetTotalDurationToDurationControl. Several getters
 * call ResetAction on a single selected step before returning their cached flag, so reading a
 * property can also act on that step. Assigning PlateUnitVM moves three event subscriptions to the
 * new plate unit, and TemperatureMin and TemperatureMax read from it when one is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ApplicationModel;
using CommonLibrary;
using ConfigAccess;
using DeviceManagerInterface;
using System.Windows;
using System.Windows.Input;
using ProtocolControlsViewModel;

namespace ProtocolViewModel
{
    public partial class ProcedureEditorViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// Text names for the four kinds of step: perfusion, temperature set, gas set and pause.
        /// </summary>
        private const string TYPE_PERFUSION = "Perfusion";
        private const string TYPE_TEMPERATURE = "Temperature Set";
        private const string TYPE_GAS = "Gas Set";
        private const string TYPE_PAUSE = "Pause";
        public event ExperimentFileViewModelChanged experimentFileViewModelChanged;

        /// <summary>
        /// Assigning this property replaces the collection without raising a change notification,
        /// so only changes made inside the ObservableCollection itself reach bindings.
        /// </summary>
        public ObservableCollection<PlateUnitViewModel> PlateUnitViewModelList
        {
            get { return m_plateUnitViewModelList; }
            set { m_plateUnitViewModelList = value; }
        }
        /// <summary>
        /// Only read here by IsDeleteEnabled, whose getter allows it to be null.
        /// </summary>
        private IDeviceService m_deviceService;
        private Dictionary<string, string> m_stepTypes;
        private ObservableCollection<ProcedureStep> m_procedureSteps;
        /// <summary>
        /// The steps currently selected in the editor; the step-editing setters write only to the
        /// first of them, and the flag getters act only when exactly one is selected. Count() walks
        /// the sequence again on each call.
        /// </summary>
        private IEnumerable<ProcedureStep> m_selectedItems;
        private Visibility m_stepsVisibility;
        private Visibility m_editorFrameHeaderVisibility;

        private Visibility m_pressureVisibility;

        private bool m_isGroupCopied = false;
        private bool m_isGroupCut = false;

        private bool m_isDeleteEnable = false;
        private bool m_isGasFlowSelected = false;
        private bool m_isGasSourceSelected = false;
        private bool m_isGasFlowRateSelected = false;
        /// <summary>
        /// Cached temperature that the TempNumericControlValue getter and setter both copy into the
        /// first selected step.
        /// </summary>
        private double m_tempNumericControlValue;
        private Cursor m_ProcedureEditorCursor;
        private ProcedureStep m_procedureStep;
        private ProcedureStep m_PreviousState;
        private bool m_isPasteEnabled = false;
        private bool m_isGroupEnabled = false;
        private bool m_isUnGropEnabled = false;
        /// <summary>
        /// The four parts of the selected step's duration, edited separately; each setter writes
        /// its part back into the step's Duration text in a days:hours:minutes:seconds layout.
        /// </summary>
        private int m_daysNumericControlValue;
        private int m_hoursNumericControlValue;
        private int m_minutesNumericControlValue;
        private int m_secondsNumericControlValue;

        private string m_TotalDuration;
        public string TotalDuration
        {
            get { return m_TotalDuration; }
            set { m_TotalDuration = value; Notify("TotalDuration"); }
        }
        private string m_CurrentTime;
        public string CurrentTime
        {
            get { return m_CurrentTime; }
            set { m_CurrentTime = value; Notify("CurrentTime"); }
        }
        public CurrentProtocol CurrentProtocol;
        public bool IsOkClicked;
        private bool m_isStepAdding;

        /// <summary>
        /// Backing fields for the editor's DelegateCommand instances.
        /// </summary>
        private DelegateCommand m_copyCommand;
        private DelegateCommand m_cutCommand;
        private DelegateCommand m_pasteCommand;
        private DelegateCommand m_groupCommand;
        private DelegateCommand m_ungroupCommand;
        private DelegateCommand m_insertSequenceBeforeCommand;
        private DelegateCommand m_addStepCommand;
        private DelegateCommand m_deleteStepCommand;
        private DelegateCommand m_ImportCommand;
        private DelegateCommand m_ExportCommand;
        private DelegateCommand m_RepeatCntValueChangedCommand;
        private DelegateCommand m_resetCommand;

        private ProtocolControlsViewModel.PlateUnitViewModel m_PlateUnitVM;
        public ProtocolControlsViewModel.PlateUnitViewModel PlateUnitVM
        {
            get { return m_PlateUnitVM; }
            set
            {
                // Detaching from the old plate unit first means its events no longer reach this
                // view model once it is replaced; a null value leaves nothing subscribed.
                UnSubscribePlateUnitEvents();
                m_PlateUnitVM = value;
                if (value != null) { SubscribePlateUnitEvents(); }
                Notify("PlateUnitVM");
            }
        }

        /// <summary>
        /// Attaches the three handlers for valve, valve pressure and pressure changes to the
        /// current plate unit; does nothing when none is set.
        /// </summary>
        private void SubscribePlateUnitEvents()
        {
            if (m_PlateUnitVM != null)
            {
                m_PlateUnitVM.OnWellGroupValveChanged += new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                m_PlateUnitVM.OnWellGroupValvePressureChanged += new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
                m_PlateUnitVM.OnPressureValueChanged += new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
            }
        }
        private void UnSubscribePlateUnitEvents()
        {
            if (m_PlateUnitVM != null)
            {
                // Removing works with new delegate instances because C# delegates compare equal
                // when they wrap the same method on the same target.
                m_PlateUnitVM.OnWellGroupValveChanged -= new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                m_PlateUnitVM.OnWellGroupValvePressureChanged -= new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
                m_PlateUnitVM.OnPressureValueChanged -= new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
            }
        }

        public System.Windows.Input.Cursor ProcedureEditorCursor
        {
            get { return m_ProcedureEditorCursor; }
            set 
            { 
                m_ProcedureEditorCursor = value;
                Notify("ProcedureEditorCursor");
            }
        }
        public bool DisableControlsOnRunSequence
        {
            get { return m_DisableControlsOnRunSequence; }
            set
            {
                m_DisableControlsOnRunSequence = value;
                Notify("DisableControlsOnRunSequence");
            }
        }

        public Visibility IsProtocolNameVisible
        {
            get { return m_IsProtocolNameVisible; }
            set
            {
                m_IsProtocolNameVisible = value;
                Notify("IsProtocolNameVisible");
            }
        }
        public Visibility IsOkCancelVisible
        {
            get { return m_IsOkCancelVisible; }
            set
            {
                m_IsOkCancelVisible = value;
                Notify("IsOkCancelVisible");
            }
        }

        public Visibility IsInsertSequenceVisible
        {
            get { return m_IsInsertSequenceVisible; }
            set
            {
                m_IsInsertSequenceVisible = value;
                Notify("IsInsertSequenceVisible");
            }
        }
        public bool IsDeleteEnabled
        {
            get
            {
                // While the device service reports a running sequence, this returns false whatever
                // the stored flag holds; the stored flag is used only when no sequence runs or
                // there is no service.
                if (m_deviceService != null && m_deviceService.IsSequenceRunning) return false;
                return (m_isDeleteEnable);
            }
            set
            {
                m_isDeleteEnable = value;
                Notify("IsDeleteEnabled");
            }
        }

        public bool IsGasFlowSelected
        {
            get 
            {
                // With exactly one step selected, ResetAction is called on it before the cached
                // flag is returned, so reading this property is not free of side effects.
                if (m_selectedItems != null && m_selectedItems.Count() == 1)
                {
                    ResetAction(m_selectedItems.FirstOrDefault());
                }
                return (m_isGasFlowSelected); 
            }
            set 
            {
                // An unchanged value returns early, so re-assigning the same flag neither notifies
                // nor marks the experiment file as changed.
                if (m_isGasFlowSelected == value) return;
                m_isGasFlowSelected = value;
                // Only the first selected step receives the flag, even when several steps are
                // selected.
                if (m_selectedItems.Any())
                {
                    m_selectedItems.FirstOrDefault().IsGasFlowOn = m_isGasFlowSelected;
                }

                Notify("IsGasFlowSelected");
                // m_isLoading keeps values pushed in while a step is being loaded from marking the
                // experiment file as modified.
                if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                NotifyProtocolUpdate();
            }
        }
        public bool IsGasSourceSelected
        {
            get
            {
                if (m_selectedItems != null && m_selectedItems.Count() == 1)
                {
                    ResetAction(m_selectedItems.FirstOrDefault());
                }
                return (m_isGasSourceSelected);
            }
            set
            {
                if (m_isGasSourceSelected == value) return;
                m_isGasSourceSelected = value;
                if (m_selectedItems.Any())
                {
                    // The flag is stored on the step as a letter: true becomes "B", false becomes
                    // "A".
                    m_selectedItems.FirstOrDefault().GasSource = value ? "B" : "A";
                }
                Notify("IsGasSourceSelected");
                if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                NotifyProtocolUpdate();
            }
        }
        public bool IsGasFlowRateSelected
        {
            get 
            {
                if (m_selectedItems != null && m_selectedItems.Count() == 1)
                {
                    ResetAction(m_selectedItems.FirstOrDefault());
                }
                return (m_isGasFlowRateSelected);
            }
            set 
            {
                if (m_isGasFlowRateSelected == value) return;
                m_isGasFlowRateSelected = value;
                if (m_selectedItems.Any())
                {
                    // The flag is stored on the step as text: true becomes "Fast", false becomes
                    // "Slow".
                    m_selectedItems.FirstOrDefault().GasFlow = value ? "Fast" : "Slow";
                }
                Notify("IsGasFlowRateSelected");
                if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                NotifyProtocolUpdate();
            }
        }
        public string InsertStepsHeader
        {
            get
            {
                return m_insertStepsHeader;
            }
            set
            {
                m_insertStepsHeader = value;
                Notify("InsertStepsHeader");
            }
        }
        public double TempNumericControlValue
        {
            get 
            {
                // The getter writes the cached temperature into the first selected step each time
                // it is read, and then calls ResetAction on that step, before returning the value.
                if (m_selectedItems != null && m_selectedItems.Count() > 0)
                {
                    m_selectedItems.FirstOrDefault().Temperature = m_tempNumericControlValue;
                    ResetAction(m_selectedItems.FirstOrDefault());
                }
                return m_tempNumericControlValue; 
            }
            set 
            {
                // Unlike the gas setters, this does not return early on an equal value; the step
                // is still written, notifications are raised and the file is marked changed.
                if (m_tempNumericControlValue != value)
                {
                    m_tempNumericControlValue = value;
                }
                if (m_selectedItems.Any())
                {
                    m_selectedItems.FirstOrDefault().Temperature = m_tempNumericControlValue;
                }
                Notify("TempNumericControlValue");
                if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true;}
                NotifyProtocolUpdate();
            }
        }
        public double TemperatureMin
        {
            get
            {
                // Limits come from the current plate unit when one is assigned, otherwise from the
                // manifold limits in ConfigTool.
                if (m_PlateUnitVM != null)
                {
                    return m_PlateUnitVM.TemperatureMin;
                }
                else
                {
                    return ConfigTool.getMinManifoldTemperature();
                }
            }
        }
        public double TemperatureMax
        {
            get
            {
                if (m_PlateUnitVM != null)
                {
                    return m_PlateUnitVM.TemperatureMax;
                }
                else
                {
                    return ConfigTool.getMaxManifoldTemperature();
                }
            }
        }

        public string DurationLabel
        {
            get
            {
                // A single selected pause step gets the longer label, since for that step a
                // duration of 0 means waiting for the user to resume; any other selection,
                // including several steps, gets the plain label.
                if (m_selectedItems != null && m_selectedItems.Count() == 1 && m_selectedItems.First().TypeOfStep == StepType.TPauseStep)
                {
                    return "Duration (specify 0 to wait for user to manually resume)";
                }
                else
                {
                    return "Duration";
                }
            }
        }
        public int DaysNumericControlValue
        {
            get 
            {
                return m_daysNumericControlValue;
            }
            set 
            {
                // Only a changed value updates the step; a null Duration or an empty selection
                // still stores and notifies the new value but leaves the step alone.
                if (m_daysNumericControlValue != value)
                {
                    m_daysNumericControlValue = value;

                    Notify("DaysNumericControlValue");
                    if (m_selectedItems != null && m_selectedItems.Count() > 0 && m_selectedItems.FirstOrDefault().Duration != null)
                    {
                        // Splitting an empty Duration yields one empty field, so it takes the
                        // one-field branch and becomes, for days 3, "03:00:00:00".
                        string[] strarr = m_selectedItems.FirstOrDefault().Duration.Split(':');
                        // With one field the old value is dropped entirely: "5" with days 3
                        // becomes "03:00:00:00".
                        if (strarr.Count() == 1)
                        {
                            m_selectedItems.FirstOrDefault().Duration = m_daysNumericControlValue.ToString("00") + ":00:00:00";
                        }
                        else if (strarr.Count() == 2)
                        {
                            // With two fields the second is kept and the rest filled with zeros:
                            // "01:02" with days 3 becomes "03:02:00:00"; three fields "01:02:03"
                            // become "03:02:03:00".
                            m_selectedItems.FirstOrDefault().Duration = m_daysNumericControlValue.ToString("00") + ":" + strarr[1] + ":00:00";
                        }
                        else if (strarr.Count() == 3)
                        {
                            m_selectedItems.FirstOrDefault().Duration = m_daysNumericControlValue.ToString("00") + ":" + strarr[1] + ":" + strarr[2] + ":00";
                        }
                        else if (strarr.Count() == 4)
                        {
                            // With four fields only the first changes: "01:02:03:04" with days 3
                            // becomes "03:02:03:04". ToString("00") pads to two digits but does
                            // not cut longer numbers, so 123 gives "123". With more than four
                            // fields no branch matches and Duration stays as it was.
                            m_selectedItems.FirstOrDefault().Duration = m_daysNumericControlValue.ToString("00") + ":" + strarr[1] + ":" + strarr[2] + ":" + strarr[3];
                        }
                        // Runs whenever a selected step has a Duration, even if no branch above
                        // rewrote it.
                        SetTotalDurationToDurationControl();
                    }
                    if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                }
            }
        }
        public int HoursNumericControlValue
        {
            get 
            {
                return m_hoursNumericControlValue;
            }
            set 
            {
                if (m_hoursNumericControlValue != value)
                {
                    m_hoursNumericControlValue = value;
                    Notify("HoursNumericControlValue");
                    if (m_selectedItems != null && m_selectedItems.Count() > 0 && m_selectedItems.FirstOrDefault().Duration != null)
                    {
                        string[] strarr = m_selectedItems.FirstOrDefault().Duration.Split(':');
                        // The first field is kept as written, not padded: "5" with hours 7 becomes
                        // "5:07:00:00", and "01:02" becomes "01:07:00:00".
                        if (strarr.Count() == 1)
                        {
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + m_hoursNumericControlValue.ToString("00") + ":00:00";
                        }
                        else if (strarr.Count() == 2)
                        {
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + m_hoursNumericControlValue.ToString("00") + ":00:00";
                        }
                        else if (strarr.Count() == 3)
                        {
                            // A three-field duration stays three fields here: "01:02:03" with
                            // hours 7 becomes "01:07:03", while "01:02:03:04" becomes
                            // "01:07:03:04".
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + m_hoursNumericControlValue.ToString("00") + ":" + strarr[2];
                        }
                        else if (strarr.Count() == 4)
                        {
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + m_hoursNumericControlValue.ToString("00") + ":" + strarr[2] + ":" + strarr[3];
                        }
                        SetTotalDurationToDurationControl();
                    }
                    if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true;}
                }
            }
        }
        public int MinutesNumericControlValue
        {
            get 
            {
                return m_minutesNumericControlValue;
            }
            set 
            {
                if (m_minutesNumericControlValue != value)
                {
                    m_minutesNumericControlValue = value;

                    Notify("MinutesNumericControlValue");
                    if (m_selectedItems != null && m_selectedItems.Count() > 0 && m_selectedItems.FirstOrDefault().Duration != null)
                    {
                        string[] strarr = m_selectedItems.FirstOrDefault().Duration.Split(':');
                        if (strarr.Count() == 1)
                        {
                            // The hours field is filled with "00": "5" with minutes 30 becomes
                            // "5:00:30:00", and "01:02" becomes "01:02:30:00".
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":00:" + m_minutesNumericControlValue.ToString("00") + ":00";
                        }
                        else if (strarr.Count() == 2)
                        {
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + strarr[1] + ":" + m_minutesNumericControlValue.ToString("00") + ":00";
                        }
                        else if (strarr.Count() >= 3)
                        {
                            // This branch keeps the fourth field when there is one, and pads a
                            // three-field duration such as "01:02:03" with "00" seconds.
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + strarr[1] + ":" + m_minutesNumericControlValue.ToString("00") + ":" + (strarr.Count() > 3 ? strarr[3] : "00");
                        }
                        SetTotalDurationToDurationControl();
                    }
                    if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                }
            }
        }
        public int SecondsNumericControlValue
        {
            get 
            {
                return m_secondsNumericControlValue;
            }
            set 
            {
                if (m_secondsNumericControlValue != value)
                {
                    m_secondsNumericControlValue = value;

                    Notify("SecondsNumericControlValue");
                    if (m_selectedItems != null && m_selectedItems.Count() > 0 && m_selectedItems.FirstOrDefault().Duration != null)
                    {
                        string[] strarr = m_selectedItems.FirstOrDefault().Duration.Split(':');
                        if (strarr.Count() == 1)
                        {
                            // Hours and minutes are filled with "00": "5" with seconds 9 becomes
                            // "5:00:00:09".
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":00:00:" + m_secondsNumericControlValue.ToString("00");
                        }
                        else if (strarr.Count() == 2)
                        {
                            // This branch pads the missing minutes field with "00" and writes the
                            // seconds into the fourth field.
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + strarr[1] + ":00:" + m_secondsNumericControlValue.ToString("00");
                        }
                        else if (strarr.Count() >= 3)
                        {
                            // The first three fields are kept and the fourth replaced; any fields
                            // past the fourth are dropped. "01:02:03" with seconds 9 becomes
                            // "01:02:03:09".
                            m_selectedItems.FirstOrDefault().Duration = strarr[0] + ":" + strarr[1] + ":" + strarr[2] + ":" + m_secondsNumericControlValue.ToString("00");
                        }
                        SetTotalDurationToDurationControl();
                    }
                    if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                }
            }
        }
        public string SelectedGasName
        {
            get { return m_selectedGasName; }
            set { m_selectedGasName = value; Notify("SelectedGasName"); }
        }
        public bool IsToolTipEnabled
        {
            get { return m_isToolTipEnabled; }
            set { m_isToolTipEnabled = value; Notify("IsToolTipEnabled"); }
        }

        public string ProtocolName 
        {
            get { return m_protocolName;}
            set
            {
                m_protocolName = value;
                Notify("ProtocolName");
            }
        }

        private bool m_IsTemperatureSelected;
        public bool IsTemperatureSelected
        {
            get 
            {
                if (m_selectedItems != null && m_selectedItems.Count() == 1)
                {
                    ResetAction(m_selectedItems.FirstOrDefault());
                }
                return m_IsTemperatureSelected; 
            }
            set 
            {
                if (m_IsTemperatureSelected != value)
                {
                    m_IsTemperatureSelected = value;
                }
                // Written to the first selected step on every assignment, even when the flag did
                // not change, which requires a selection to exist.
                m_selectedItems.FirstOrDefault().IstemperatureOn = m_IsTemperatureSelected;

                Notify("IsTemperatureSelected");
                if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                NotifyProtocolUpdate();
            }
        }
        /// <summary>
        /// Gets or sets whether the procedure steps are displayed in the stepcontrol's listbox
        /// </summary>
        public Visibility StepsVisibility
        {
            get
            {
                return m_stepsVisibility;
            }
            set
            {
                m_stepsVisibility = value;
                Notify("StepsVisibility");
            }
        }

        /// <summary>
        /// Gets or sets whether the current step {Duration, Temperature, 
        /// step type and  its associated UI controls} is  displayed.
        /// </summary>
        public Visibility EditorFrameHeaderVisibility
        {
            get 
            {
                return m_editorFrameHeaderVisibility;
            }
            set 
            {
                m_editorFrameHeaderVisibility = value;
                Notify("EditorFrameHeaderVisibility");
            }
        }

        public ObservableCollection<ProcedureStep> ProcedureSteps
        {
            get
            {
                return m_procedureSteps;
            }
            set
            {
                // The handler is taken off the old collection so its changes stop reaching this
                // view model after the swap.
                if (m_procedureSteps != null)
                {
                    m_procedureSteps.CollectionChanged -= (ProcedureSteps_CollectionChanged);
                }
                m_procedureSteps = value;
                // The value must be non-null, since the handler is attached to it without a check.
                m_procedureSteps.CollectionChanged += (ProcedureSteps_CollectionChanged);
                // Recomputed on every assignment so group boundaries match the new list before any
                // change event fires.
                UpdateGroupFirstLastProcedureStep();
           }
        }

        public Dictionary<string, string> StepTypes
        {
            get { return m_stepTypes; }
            set { m_stepTypes = value; }
        }
        public bool IsCopyEnabled
        {
            get { return m_isCopyEnabled; }
            set
            {
                m_isCopyEnabled = value;
                Notify("IsCopyEnabled");
            }
        }
        public ProcedureStep PreviousState
        {
            get
            {
                return m_PreviousState;
            }
            set
            {
                m_PreviousState = value;
                Notify("PreviousState");
            }
        }
        public bool IsPasteEnabled
        {
            get { return m_isPasteEnabled; }
            set
            {
                m_isPasteEnabled = value;
                Notify("IsPasteEnabled");
            }
        }
        public bool IsGroupEnabled
        {
            get { return m_isGroupEnabled; }
            set
            {
                m_isGroupEnabled = value;
                Notify("IsGroupEnabled");
            }
        }
        public bool IsUnGroupEnabled
        {
            get { return m_isUnGropEnabled; }
            set
            {
                m_isUnGropEnabled = value;
                Notify("IsUnGroupEnabled");
            }
        }
        public string Comments
        {
            get
            {
                return m_comments;
            }
            set
            {
                // An equal value returns early; otherwise the text goes to the first selected
                // step, NotifyProtocolUpdate runs and only then is PropertyChanged raised.
                if (m_comments == value) 
                    return;
                m_comments = value;
                if (m_selectedItems != null)
                {
                    m_selectedItems.FirstOrDefault().Comments = m_comments;
                }
                NotifyProtocolUpdate();
                Notify("Comments");
            }
        }
        private bool m_isKeepFlowChecked;
        public bool IsKeepFlowChecked
        {
            get
            {
                return m_isKeepFlowChecked;
            }
            set
            {
                // Same order as Comments, but this setter also marks the experiment file as
                // changed when not loading.
                if (m_isKeepFlowChecked == value)
                    return;
                m_isKeepFlowChecked = value;
                if (m_selectedItems != null)
                {
                    m_selectedItems.FirstOrDefault().IsKeepFlowOn = m_isKeepFlowChecked;
                }
                if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true;}
                NotifyProtocolUpdate();
                Notify("IsKeepFlowChecked");
            }
        }
        /// <summary>
        /// The visibility properties below only store the value and raise PropertyChanged; they do
        /// not read or change any step.
        /// </summary>
        public Visibility FlowControlVisibility
        {
            get
            {
                return m_flowControlVisibility;
            }
            set
            {
                m_flowControlVisibility = value;
                Notify("FlowControlVisibility");
            }
        }
        public Visibility CommentsVisibility
        {
            get
            {
                return m_commentsVisibility;
            }
            set
            {
                m_commentsVisibility = value;
                Notify("CommentsVisibility");
            }
        }
        public Visibility IncubatorVisibility
        {
            get
            {
                return m_incubatorVisibility;
            }
            set
            {
                m_incubatorVisibility = value;
                Notify("IncubatorVisibility");
            }
        }
        public Visibility KeepFlowVisibility
        {
            get
            {
                return m_keepFlowVisibility;
            }
            set
            {
                m_keepFlowVisibility = value;
                Notify("KeepFlowVisibility");
            }
        }
        public Visibility GasFlowVisibility
        {
            get
            {
                return m_gasFlowVisibility;
            }
            set
            {
                m_gasFlowVisibility = value;
                Notify("GasFlowVisibility");
            }
        }
        /// <summary>
        /// Backed by m_pressureVisibility, which, unlike the other visibility fields, is declared
        /// in this file.
        /// </summary>
        public Visibility PressureVisibility
        {
            get
            {
                return m_pressureVisibility;
            }
            set
            {
                m_pressureVisibility = value;
                Notify("PressureVisibility");
            }
        }

        /// <summary>
        /// Like the other visibility properties, this does not check the selected step type;
        /// whatever sets it decides when the duration controls show.
        /// </summary>
        public Visibility DurationVisibility
        {
            get
            {
                return m_durationVisibility;
            }
            set
            {
                m_durationVisibility = value;
                Notify("DurationVisibility");
            }
        }

    }
}
