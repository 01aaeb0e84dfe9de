/*
 * Handles the procedure editor's commands and change callbacks: adding, deleting, importing and
 * exporting steps, reacting to well group pressure changes, and recomputing the protocol's total
 * duration. Most handlers edit ProcedureSteps or the current m_procedureStep, set
 * Experiment.Instance().IsExperimentFileChanged, and call NotifyProtocolUpdate, which raises
 * experimentFileViewModelChanged unless m_isLoading is set. Each step holds its duration as a
 * days:hours:minutes:seconds string. SetTotalDurationToDurationControl sums these durations,
 * multiplying each grouped step by its group's repeat count from GroupList. LoadDefaultValues
 * fills one step from an XML step node and turns the node's seconds count into that string form.
 * Perfusion steps are paired with a PlateUnitViewModel in m_plateUnitViewModelList through
 * StepKey, and both adding and deleting a step keep that list in line.
 */
namespace ProtocolViewModel
{
    using ApplicationModel;
    using CommonLibrary;
    using CommonUIControl;
    using DataExport;
    using DeviceManagerInterface;
    using Microsoft.Win32;
    using ProtocolControlsViewModel;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml;

    //Events of the class ProcedureEditorViewModel
    public partial class ProcedureEditorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Reacts to a well group's pressure direction being flipped in the plate view. WG1 to WG8
        /// map to Valve1 to Valve8, and the valve number is passed on as the string "1" to "8". A
        /// group's valve is touched only when a step is current and its stored direction differs
        /// from the new one. In that case the direction is stored, the action fields for that valve
        /// are reset, and a bonded valve also gets the bonded direction. After the switch the plate
        /// view is resynced from the model and the change is reported.
        /// </summary>
        void m_PlateUnitVM_OnWellGroupValvePressureChanged(WellGroup wellGroup, bool isDirectedTo_Y)
        {
            switch (wellGroup)
            {
                case WellGroup.WG1:
                    // An unchanged direction skips the store and the reset, so repeating the
                    // current state leaves the valve's action fields as they are.
                    if (m_procedureStep != null && m_procedureStep.Valve1.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve1.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("1");
                        if (CheckValveIsBondedValve("1"))
                        {
                            ActivateBondedXYDirectedValues("1", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG2:
                    if (m_procedureStep != null && m_procedureStep.Valve2.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve2.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("2");
                        if (CheckValveIsBondedValve("2"))
                        {
                            ActivateBondedXYDirectedValues("2", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG3:
                    if (m_procedureStep != null && m_procedureStep.Valve3.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve3.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("3");
                        if (CheckValveIsBondedValve("3"))
                        {
                            ActivateBondedXYDirectedValues("3", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG4:
                    if (m_procedureStep != null && m_procedureStep.Valve4.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve4.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("4");
                        if (CheckValveIsBondedValve("4"))
                        {
                            ActivateBondedXYDirectedValues("4", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG5:
                    if (m_procedureStep != null && m_procedureStep.Valve5.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve5.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("5");
                        if (CheckValveIsBondedValve("5"))
                        {
                            ActivateBondedXYDirectedValues("5", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG6:
                    if (m_procedureStep != null && m_procedureStep.Valve6.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve6.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("6");
                        if (CheckValveIsBondedValve("6"))
                        {
                            ActivateBondedXYDirectedValues("6", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG7:
                    if (m_procedureStep != null && m_procedureStep.Valve7.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve7.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("7");
                        if (CheckValveIsBondedValve("7"))
                        {
                            ActivateBondedXYDirectedValues("7", isDirectedTo_Y);
                        }
                    }
                    break;
                case WellGroup.WG8:
                    if (m_procedureStep != null && m_procedureStep.Valve8.IsSecondaryPressure != isDirectedTo_Y)
                    {
                        m_procedureStep.Valve8.IsSecondaryPressure = isDirectedTo_Y;

                        ResetActionFieldsForPressure("8");
                        if (CheckValveIsBondedValve("8"))
                        {
                            ActivateBondedXYDirectedValues("8", isDirectedTo_Y);
                        }
                    }
                    break;
            }
            // Runs even when m_procedureStep is null; syncModel then skips the update.
            syncModel(m_procedureStep);
            // While a protocol is being loaded, changes made by the load itself do not mark the
            // experiment file as edited.
            if (!m_isLoading)
                Experiment.Instance().IsExperimentFileChanged = true;
            NotifyProtocolUpdate();
        }

        /// <summary>
        /// Synchronize ViewModel with Model data
        /// </summary>
        /// <param name="ps">Procedure Step</param>
        void syncModel(ProcedureStep ps)
        {
            // Copies every well group's active state and pressure direction from the step's valves
            // into the plate view, so the view shows the model's values rather than its own. If
            // either the plate view or the step is null, nothing is copied. Enum.GetValues walks
            // every WellGroup member, so getValve is asked for each group in turn.
            if (m_PlateUnitVM != null && ps != null)
            {
                // don't trust ViewModel to get the right values of Valve state or pressure direction
                foreach (WellGroup w in Enum.GetValues(typeof(WellGroup)))
                {
                    m_PlateUnitVM.UpdateWellGroup(w, ps.getValve(w).IsvalActive, ps.getValve(w).IsSecondaryPressure);
                }
            }
        }

        /// <summary>
        /// Listeners are told about edits only outside loading and only when someone has subscribed
        /// to experimentFileViewModelChanged.
        /// </summary>
        void NotifyProtocolUpdate()
        {
            if (!m_isLoading && experimentFileViewModelChanged != null)
            {
                experimentFileViewModelChanged();
            }
        }

        /// <summary>
        /// A repeat count change alters the total, because grouped step durations are multiplied by
        /// their group's repeat count. Any exception is written to the console and the file is then
        /// not marked changed.
        /// </summary>
        public void ExecuteRepeatCntValueChangedCommand(Object sender)
        {
            try
            {
                SetTotalDurationToDurationControl();
                Experiment.Instance().IsExperimentFileChanged = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public bool CanExecuteRepeatCntValueChangedCommand(Object sender)
        {
            return true;
        }

        /// <summary>
        /// Adds one step of the type named by the sender and places it right after the last
        /// selected step, or at the end of the list when nothing is selected. m_isStepAdding makes
        /// a second call return at once while an add is still running. Both the normal path and the
        /// exception path clear that flag and restore the cursor.
        /// </summary>
        public void ExecuteAddProcedureStep(Object sender)
        {
            try
            {
                if (m_isStepAdding)
                    return;

                ProcedureEditorCursor = Cursors.Wait;
                m_isStepAdding = true;

                lock (m_stepLoc)
                {
                    // The sender's text must equal TYPE_PERFUSION, "TemperatureSet", "GasSet" or
                    // TYPE_PAUSE. Any other text leaves selectedProcedure null, so setting
                    // IsRepeatEnabled throws, and the catch below only logs it.
                    string buttonName = sender.ToString();
                    ProcedureStep selectedProcedure = null;
                    switch (buttonName)
                    {
                        case TYPE_PERFUSION:
                            // The duration uses the same days:hours:minutes:seconds layout the
                            // loader writes, so "00:01:00:00" is one hour. The initializer sets
                            // PressureX and PressureY to 0 and IsUniversalMode to false.
                            selectedProcedure = new ProcedureStep
                            {
                                Step = "1",
                                TypeOfStep = StepType.TPerfusionStep,
                                Action = string.Empty,
                                Type = TYPE_PERFUSION,
                                Comments = "",
                                Duration = "00:01:00:00",
                                PressureX = 0,
                                PressureY = 0,
                                IsUniversalMode = false
                            };
                            // Each perfusion step gets its own plate view model carrying the
                            // step's StepKey. Delete uses that key to find the model and drop it.
                            // The key is assigned before Load is called.
                            PlateUnitViewModel plateUnitVM = createNewPlateUnitVM();
                            plateUnitVM.StepKey = selectedProcedure.StepKey;
                            plateUnitVM.Load();
                            m_plateUnitViewModelList.Add(plateUnitVM);
                            break;
                        case "TemperatureSet":
                            selectedProcedure = new ProcedureStep
                            {
                                Step = "1",
                                TypeOfStep = StepType.TTemperatureSetStep,
                                Action = string.Empty,
                                Type = TYPE_TEMPERATURE,
                                Comments = "",
                                IstemperatureOn = false,
                                Temperature = 37
                            };
                            break;
                        case "GasSet":
                            selectedProcedure = new ProcedureStep
                            {
                                Step = "1",
                                TypeOfStep = StepType.TGasFlowSetStep,
                                Action = string.Empty,
                                Type = TYPE_GAS,
                                Comments = "",
                                IsGasFlowOn = false,
                                GasSource = "A",
                                GasFlow = "Slow",
                            };
                            break;
                        case TYPE_PAUSE:
                            selectedProcedure = new ProcedureStep
                            {
                                Step = "1",
                                TypeOfStep = StepType.TPauseStep,
                                Duration = "00:00:00:00",
                                Action = string.Empty,
                                Type = TYPE_PAUSE,
                                Comments = "",
                            };
                            break;
                    }

                    //Insert step into list
                    var lastSelectedItem = m_selectedItems == null ? null : m_selectedItems.LastOrDefault();
                    // For example, if the last selected step is at position 2, the new step goes
                    // in at 3; with no selection and 5 steps, it goes in at 5, which appends it. A
                    // selected item missing from ProcedureSteps makes IndexOf return -1, which
                    // puts the step at 0.
                    var index = (lastSelectedItem == null) ? ProcedureSteps.Count : (ProcedureSteps.IndexOf(lastSelectedItem) + 1);
                    selectedProcedure.IsRepeatEnabled = true;

                    // A step added after a grouped step joins that step's group, and it does so
                    // before it enters ProcedureSteps.
                    if (lastSelectedItem != null && lastSelectedItem.IsGrouped && ProcedureSteps.Count > 0)
                    {
                        AddItemToExistingGroup(selectedProcedure, lastSelectedItem.GroupName);
                    }

                    ProcedureSteps.Insert(index, selectedProcedure);

                    Experiment.Instance().IsExperimentFileChanged = true;

                    // The total is recomputed once the new step is in the list, and the editor
                    // panels are set for the new step's type. ResetSteps runs last, after the list
                    // has its final order.
                    SetTotalDurationToDurationControl();
                    MakeAllPanelsVisible();
                    ControlVisibility(selectedProcedure);
                    ResetSteps();
                }
                m_isStepAdding = false;
                ProcedureEditorCursor = null;
            }
            catch (Exception ex)
            {
                m_isStepAdding = false;
                ProcedureEditorCursor = null;
                Console.WriteLine("Error while adding step: " + ex.Message);
                Console.WriteLine("Stacktrace for step adding : " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Set Total Duration Value To Duration Control
        /// </summary>
        public void SetTotalDurationToDurationControl()
        {
            try
            {
                // Sums TotalSeconds over every step in list order. An ungrouped step counts once.
                // A grouped step counts its own duration times the RepeatCount of the first member
                // of its group in GroupList. For example, two grouped steps of 600 seconds each,
                // with repeat count 3, add 2 × 600 × 3 = 3600 seconds.
                double totalSeconds = 0;
                string sDuration = string.Empty;

                foreach (var d in ProcedureSteps)
                {
                    if (d.IsGrouped)
                    {
                        List<ProcedureStep> listProtocol;
                        // A grouped step whose group name is not in GroupList adds nothing to the
                        // total.
                        GroupList.TryGetValue(d.GroupName, out listProtocol);
                        sDuration = d.Duration;
                        if (listProtocol != null)
                        {
                            var repeatCount = listProtocol.FirstOrDefault().RepeatCount;
                            if (!string.IsNullOrEmpty(sDuration))
                            {
                                totalSeconds += TimeSpan.Parse(sDuration).TotalSeconds * repeatCount;
                            }
                        }
                    }
                    else
                    {
                        sDuration = d.Duration;
                        // An empty duration on an ungrouped step counts as zero, because "0"
                        // parses to a zero TimeSpan.
                        if (string.IsNullOrEmpty(sDuration))
                        {
                            sDuration = "0";
                        }
                        totalSeconds += TimeSpan.Parse(sDuration).TotalSeconds;
                    }
                }
                // The cast to int drops fractional seconds before formatting. CurrentTime is the
                // expected finish time: now plus the total.
                TotalDuration = ExperimentReport.humanFormattedDuration(((int)totalSeconds));
                CurrentTime = ExperimentReport.humanFormattedTimeDelta(DateTime.Now.AddSeconds(totalSeconds));

                // A parse failure anywhere skips both assignments and this notification, so the
                // previous TotalDuration stays; the catch only logs the message.
                NotifyProtocolUpdate();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Loads the datas from the model
        /// </summary>
        /// <param name="step">Procedure Step</param>
        /// <param name="stepNode">ProtocolSchemaSessionStep</param>
        /// <param name="manager">XML namespace manager for the XmlDocument</param>
        void LoadDefaultValues(ProcedureStep step, XmlNode stepNode, XmlNamespaceManager manager)
        {
            // Reads the step type from the "xsi:type" attribute and falls back to "type" when that
            // is absent. It then reads the type's child elements through the "on" prefix that the
            // manager must map. An exception stops the load part way: fields already set stay,
            // later ones keep their earlier values, and only the message is logged.
            try
            {
                // read attribute of StepType
                var stepType = (stepNode.Attributes["xsi:type"] != null) ? stepNode.Attributes["xsi:type"].Value : string.Empty;
                if (string.IsNullOrEmpty(stepType))
                {
                    stepType = (stepNode.Attributes["type"] != null) ? stepNode.Attributes["type"].Value : string.Empty;
                }

                // Sets the display Type from the type text. Text that matches none of these names
                // leaves Type unchanged. Load cells steps get the literal "Load Cells" and an
                // empty Action.
                if (stepType == StepType.TPerfusionStep.ToString())
                {
                    step.Type = TYPE_PERFUSION;
                }
                else if (stepType == StepType.TTemperatureSetStep.ToString())
                {
                    step.Type = TYPE_TEMPERATURE;
                }
                else if (stepType == StepType.TGasFlowSetStep.ToString())
                {
                    step.Type = TYPE_GAS;
                }
                else if (stepType == StepType.TPauseStep.ToString())
                {
                    step.Type = TYPE_PAUSE;
                }
                else if (stepType == StepType.TLoadCellsStep.ToString())
                {
                    step.Type = "Load Cells";
                    step.Action = string.Empty;
                }

                StepType tempStepType;
                // TypeOfStep changes only when the text parses as a StepType name. Otherwise the
                // step keeps its earlier TypeOfStep, and the branches below follow that earlier
                // value.
                if (Enum.TryParse(stepType, out tempStepType))
                {
                    step.TypeOfStep = tempStepType;
                }

                var duration = stepNode.SelectSingleNode("on:Duration", manager);
                var durationInnerText = (duration != null) ? duration.InnerText : string.Empty;
                bool result;
                if (step.TypeOfStep == StepType.TPerfusionStep || step.TypeOfStep == StepType.TLoadCellsStep)
                {
                    // In the XML the duration is a count of seconds. For example, 3725 seconds
                    // becomes 0 days, 1 hour, 2 minutes and 5 seconds, written as "00:01:02:05".
                    // D2 is only a minimum width, so 100 days or more take three digits.
                    double sec = NumberUtil.stringToDouble(durationInnerText, out result);
                    TimeSpan ts = TimeSpan.FromSeconds(sec);
                    int days = ts.Days;
                    int hours = ts.Hours;
                    int minutes = ts.Minutes;
                    int seconds = ts.Seconds;
                    step.Duration = String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", days, hours, minutes, seconds);
                }
                // The comment node is found here but only assigned at the end, so an exception in
                // any branch below leaves Comments unset.
                var comment = stepNode.SelectSingleNode("on:Comment", manager);
                if (step.TypeOfStep == StepType.TTemperatureSetStep)
                {
                    // TemperatureConfig, with its OffOrOn and Temperature children, must be
                    // present; a missing node throws and ends this step's load. OffOrOn counts as
                    // on only for "true" in any case. The temperature read is also mirrored into
                    // m_tempNumericControlValue.
                    var temperatureConfig = stepNode.SelectSingleNode("on:TemperatureConfig", manager);
                    var onorOff = temperatureConfig.SelectSingleNode("on:OffOrOn", manager);
                    step.IstemperatureOn = string.Equals(onorOff.InnerText, "true", StringComparison.CurrentCultureIgnoreCase);
                    var temperature = temperatureConfig.SelectSingleNode("on:Temperature", manager);
                    step.Temperature = NumberUtil.stringToDouble(temperature.InnerText, out result);
                    m_tempNumericControlValue = step.Temperature;
                }
                if (step.TypeOfStep == StepType.TPauseStep)
                {
                    var keepFlow = stepNode.SelectSingleNode("on:KeepFlow", manager);
                    // A missing KeepFlow node means false. Convert.ToBoolean accepts only "true"
                    // or "false", ignoring case, and throws on any other text.
                    step.IsKeepFlowOn = (keepFlow != null) ? Convert.ToBoolean(keepFlow.InnerText) : false;

                    // Pause durations go through the same seconds-to-string conversion as
                    // perfusion steps.
                    double sec = NumberUtil.stringToDouble(durationInnerText, out result);
                    TimeSpan ts = TimeSpan.FromSeconds(sec);
                    int days = ts.Days;
                    int hours = ts.Hours;
                    int minutes = ts.Minutes;
                    int seconds = ts.Seconds;
                    step.Duration = String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", days, hours, minutes, seconds);
                }
                if (step.TypeOfStep == StepType.TGasFlowSetStep)
                {
                    // Each flag uses a one-sided match. GasSource is "B" only when the text is B
                    // in any case, otherwise "A". GasFlow is "Fast" only when the text is Fast in
                    // any case, otherwise "Slow".
                    var gasFlowConfig = stepNode.SelectSingleNode("on:GasFlowConfig", manager);
                    var onorOff = gasFlowConfig.SelectSingleNode("on:OffOrOn", manager);
                    step.IsGasFlowOn = string.Equals(onorOff.InnerText, "true", StringComparison.CurrentCultureIgnoreCase);
                    onorOff = gasFlowConfig.SelectSingleNode("on:AOrB", manager);
                    step.GasSource = string.Equals(onorOff.InnerText, "B", StringComparison.CurrentCultureIgnoreCase) ? "B" : "A";
                    onorOff = gasFlowConfig.SelectSingleNode("on:SlowOrFast", manager);
                    step.GasFlow = string.Equals(onorOff.InnerText, "Fast", StringComparison.CurrentCultureIgnoreCase) ? "Fast" : "Slow";
                }
                if (step.TypeOfStep == StepType.TPerfusionStep || step.TypeOfStep == StepType.TLoadCellsStep)
                {
                    var pressureConfig = stepNode.SelectSingleNode("on:PressureConfig", manager);
                    XmlNode pressure;
                    // Pressures are rounded to one decimal, so 2.46 becomes 2.5. UniversalMode is
                    // read from the step node, not from PressureConfig, yet only when
                    // PressureConfig exists. A value that Boolean.TryParse rejects yields false.
                    if (pressureConfig != null)
                    {
                        pressure = pressureConfig.SelectSingleNode("on:PressureX", manager);
                        double temp = NumberUtil.stringToDouble(pressure.InnerText, out result);
                        step.PressureX = Math.Round(temp, 1);
                        pressure = pressureConfig.SelectSingleNode("on:PressureY", manager);
                        temp = NumberUtil.stringToDouble(pressure.InnerText, out result);
                        step.PressureY = Math.Round(temp, 1);
                        pressure = stepNode.SelectSingleNode("on:UniversalMode", manager);
                        bool universalMode;
                        Boolean.TryParse(pressure.InnerText, out universalMode);
                        step.IsUniversalMode = universalMode;
                    }

                    // Each ValveConfig under ValveSetConfig is passed to ActivateValves together
                    // with its Index node, whether or not there was a PressureConfig.
                    var valveConfigs = stepNode.SelectNodes("on:ValveSetConfig/on:ValveConfig", manager);
                    foreach (XmlNode valveConfig in valveConfigs)
                    {
                        var index = valveConfig.SelectSingleNode("on:Index", manager);
                        ActivateValves(valveConfig, index, step);
                    }
                }
                // A missing Comment node gives an empty string.
                step.Comments = comment != null ? comment.InnerText : string.Empty;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Set the duration to the duration control
        /// </summary>
        /// <param name="duration">Duration</param>
        void SetValueToDurationControl(string duration)
        {
            // A value containing a colon is split as days:hours:minutes:seconds. A part that fails
            // int.TryParse becomes 0. Fewer than four parts makes the indexing throw
            // IndexOutOfRangeException, and this method does not catch it.
            if (duration.Contains(":"))
            {
                var strings = duration.Split(':');
                int intVal;
                int.TryParse(strings[0], out intVal);
                DaysNumericControlValue = intVal;
                int.TryParse(strings[1], out intVal);
                HoursNumericControlValue = intVal;
                int.TryParse(strings[2], out intVal);
                MinutesNumericControlValue = intVal;
                int.TryParse(strings[3], out intVal);
                SecondsNumericControlValue = intVal;
            }
            else
            {
                // A value without a colon is read as seconds. For example, 90061 becomes 1 day, 1
                // hour, 1 minute and 1 second, written as "01:01:01:01". Only this branch also
                // sets TotalDuration and CurrentTime. Here CurrentTime uses DateTime.ToString, not
                // the report formatter used for the protocol total.
                bool result;
                double sec = NumberUtil.stringToDouble(duration, out result);
                TimeSpan ts = TimeSpan.FromSeconds(sec);
                int days = ts.Days;
                int hours = ts.Hours;
                int minutes = ts.Minutes;
                int seconds = ts.Seconds;
                DaysNumericControlValue = days;
                HoursNumericControlValue = hours;
                MinutesNumericControlValue = minutes;
                SecondsNumericControlValue = seconds;

                TotalDuration = String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", days, hours, minutes, seconds);
                DateTime dt = DateTime.Now.AddSeconds(sec);
                CurrentTime = dt.ToString();
            }
        }

        public bool CanExecuteAddProcedureStepCommand(Object sender)
        {
            return true;
        }

        /// <summary>
        /// Does nothing unless IsDeleteEnabled. Each selected step is removed from its group's list
        /// in GroupList, then from m_plateUnitViewModelList when it is a perfusion or load cells
        /// step, and then from ProcedureSteps. The group's repeat control and the group itself are
        /// tidied up after each removal.
        /// </summary>
        public void ExecuteDeleteProcedureStep(Object sender)
        {
            if (!IsDeleteEnabled)
                return;
            try
            {
                ProcedureStep firstSelectedStep = m_selectedItems.FirstOrDefault();
                var index = ProcedureSteps.IndexOf(firstSelectedStep);

                foreach (var item in m_selectedItems)
                {
                    List<ProcedureStep> listProtocol;
                    GroupList.TryGetValue(item.GroupName, out listProtocol);
                    if (listProtocol != null)
                    {
                        listProtocol.Remove(item);
                    }

                    if (item.TypeOfStep == StepType.TLoadCellsStep ||
                        item.TypeOfStep == StepType.TPerfusionStep)
                    {
                        // The plate view model is matched by StepKey, the same key set on it when
                        // the step was added.
                        var plateUnitListItem = m_plateUnitViewModelList.FirstOrDefault(c => c.StepKey == item.StepKey);
                        if (plateUnitListItem != null)
                            m_plateUnitViewModelList.Remove(plateUnitListItem);
                    }

                    ProcedureSteps.Remove(item);

                    // Only the step that showed its group's repeat control needs it handed on.
                    // This runs after the step has left both GroupList and ProcedureSteps.
                    if (item.IsGrouped && item.IsRepeatControlVisible)
                    {
                        SetRepeatControlToNextStep(item);
                    }

                    // If repeat control is not visible and it is grouped and there is only step in 
                    // the group then repeat control should also be removed.
                    CheckAndRemoveLastItemFromGroup(item.GroupName);
                }

                //Reorder the steps map
                ResetSteps();
                // The total is recomputed once, after all selected steps are gone.
                SetTotalDurationToDurationControl();
                // With no steps left, the editor returns to its empty state: the step panels are
                // hidden, the insert header reads "Append Step", copy is disabled, and both
                // duration texts are cleared.
                if (ProcedureSteps.Count() == 0)
                {
                    StepsVisibility = Visibility.Collapsed;
                    EditorFrameHeaderVisibility = Visibility.Collapsed;
                    InsertStepsHeader = "Append Step";
                    IsCopyEnabled = false;
                    TotalDuration = string.Empty;
                    CurrentTime = string.Empty;
                }
                UpdatePasteEnabled();
                Experiment.Instance().IsExperimentFileChanged = true;
                NotifyProtocolUpdate();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public bool CanExecuteDeleteProcedureStep(Object sender)
        {
            return true;
        }

        public void ExecuteImportCommand(Object sender)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, XmlDocument.Load does not fetch external resources that the chosen
            // file refers to.
            xmlDoc.XmlResolver = null;
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.AddExtension = false;
                openFileDialog.DefaultExt = ".xml";
                openFileDialog.Filter = "xml (*.xml)|*.xml";
                openFileDialog.Title = "Import protocol XML File";
                openFileDialog.RestoreDirectory = true;
                openFileDialog.Multiselect = false;
                // Always-on-top windows are turned off so they cannot cover the modal file dialog.
                // The flag is set back to true on both the normal and the exception path.
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                // The dialog returns true only when a file was picked. On cancel the document is
                // never loaded.
                if (openFileDialog.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window) == true)
                {
                    // If the picked path no longer exists, LoadProtocol still runs, but with an
                    // empty document.
                    if (File.Exists(openFileDialog.FileName))
                    {
                        xmlDoc.Load(openFileDialog.FileName);
                    }
                    LoadProtocol(xmlDoc, false);
                    // The protocol takes the file name without its extension, so "Run.xml" gives
                    // "Run".
                    ProtocolName = Path.GetFileNameWithoutExtension(openFileDialog.SafeFileName);
                }
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                // The experiment file is marked changed whether or not a file was picked.
                Experiment.Instance().IsExperimentFileChanged = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                // Any failure in picking, reading or loading ends here after the always-on-top
                // flag is restored.
                CommonUIControl.ValvatroMessageBox.Show("Unable to import the protocol file", "VALVATRO2", Buttons.OK, Icons.Warning);
            }
        }

        public bool CanExecuteImportCommand(Object sender)
        {
            return true;
        }

        /// <summary>
        /// Exports only when there is at least one step. Builds a Protocol root with namespace,
        /// schema, Name, Author and Version attributes, then one Step element per step in list
        /// order. A grouped step showing the repeat control first adds a TStepGroup element with
        /// RepeatCount and a StepList, and the grouped steps after it go into that StepList.
        /// Exceptions are rethrown to the caller.
        /// </summary>
        public void ExecuteExportCommand(Object sender)
        {
            try
            {
                if (m_procedureSteps.Count > 0)
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    saveFileDialog.Filter = "xml (*.xml)|*.xml";
                    saveFileDialog.DefaultExt = ".xml";
                    saveFileDialog.FilterIndex = 1;
                    saveFileDialog.FileName = this.ProtocolName;
                    // Always-on-top windows are turned off so they cannot cover the save dialog.
                    ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                    if (saveFileDialog.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window) == true)
                    {
                        Console.WriteLine(saveFileDialog.FileName);

                        #region Create XML Document

                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml("<Protocol ></Protocol>");
                        XmlAttribute attribute = xmlDoc.CreateAttribute("xmlns");
                        attribute.Value = "Valvatro";
                        xmlDoc.DocumentElement.SetAttributeNode(attribute);

                        attribute = xmlDoc.CreateAttribute("xmlns:xsi");
                        attribute.Value = "http://www.w3.org/2001/XMLSchema-instance'";
                        xmlDoc.DocumentElement.SetAttributeNode(attribute);

                        attribute = xmlDoc.CreateAttribute("xsi:schemaLocation");
                        attribute.Value = "Valvatro file:X800Protocol.xsd";
                        xmlDoc.DocumentElement.SetAttributeNode(attribute);

                        attribute = xmlDoc.CreateAttribute("Name");
                        attribute.Value = "Sample Protocol";
                        xmlDoc.DocumentElement.SetAttributeNode(attribute);

                        attribute = xmlDoc.CreateAttribute("Author");
                        // Author is the current Windows account name, as WindowsIdentity reports
                        // it.
                        attribute.Value = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                        xmlDoc.DocumentElement.SetAttributeNode(attribute);

                        attribute = xmlDoc.CreateAttribute("Version");
                        attribute.Value = "1.0";
                        xmlDoc.DocumentElement.SetAttributeNode(attribute);

                        #endregion

                        #region Create Step Elements
                        // pn holds the StepList of the group being written. Grouped steps depend
                        // on their group's repeat-control step coming before them in
                        // m_procedureSteps.
                        XmlNode pn = new XmlDocument();
                        foreach (var step in m_procedureSteps)
                        {
                            var xnode = xmlDoc.DocumentElement;

                            if (step.IsGrouped)
                            {
                                if (step.IsRepeatControlVisible)
                                {
                                    //Grouping Step
                                    var steptag = (XmlElement)xnode.AppendChild(xmlDoc.CreateElement("Step"));
                                    steptag.SetAttribute("xsi:type", "TStepGroup");
                                    steptag.AppendChild(xmlDoc.CreateElement("RepeatCount")).InnerText = step.RepeatCount.ToString();
                                    pn = steptag.AppendChild(xmlDoc.CreateElement("StepList"));
                                }

                                // The element is first appended under the root and then passed to
                                // pn.AppendChild. Because AppendChild moves a node that is already
                                // in the tree, the step ends up only inside the group's StepList.
                                var stepgroup = (XmlElement)xnode.AppendChild(xmlDoc.CreateElement("Step"));
                                AppendStepAttributes(step, xmlDoc, stepgroup);
                                pn.AppendChild(stepgroup);
                            }
                            else
                            {
                                var steptag = (XmlElement)xnode.AppendChild(xmlDoc.CreateElement("Step"));
                                AppendStepAttributes(step, xmlDoc, steptag);
                            }
                            // The file is written after each step is appended, so once the loop
                            // ends it holds every step.
                            xmlDoc.Save(saveFileDialog.FileName);
                        }
                        #endregion
                    }
                }
                else
                {
                    CommonUIControl.ValvatroMessageBox.Show("Insert atleast one step", "VALVATRO2", Buttons.OK, Icons.Warning);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Reached only when no exception escapes, whether a file was saved, the dialog was
            // cancelled or there were no steps.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }
    }
}
