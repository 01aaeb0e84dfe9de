/*
 * Builds and serves the data behind a run timeline: live device snapshots, the current run status,
 * and a second-by-second plan of protocol steps. LoadTimeLinesAsPerUnit walks the protocol's step
 * list, carrying gas and temperature settings forward. It hands each timed step to
 * UpdatePerfusionStep or UpdatePauseStep, which add entries to ProcedureStepList (drawing),
 * objtimelinebasedvalues (perfusion details) or PauseTimeSet (pauses), placed by a running start
 * offset. UpdatePauseList then marks pauses before the device's current step as executed, which
 * Status relies on when auto-paused. A layout change re-derives the drug names of the built
 * entries, so the timeline must be loaded before that handler runs.
 */
using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using DeviceManagerInterface;
using RemoteHandlerInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Timer = System.Timers.Timer;

namespace ProtocolControlsViewModel
{
    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler,INotifyPropertyChanged
    {
        /// <summary>
        /// Load status data and push to run data.
        /// </summary>
        /// <returns>List to run data</returns>
        public List<RunStatus> RunData()
        {
            // Reads a fresh snapshot only while no sequence runs or no record exists yet; during a
            // run with records present the list is returned as it stands. While idle, each call
            // appends one more snapshot to the same list.
            if (!DeviceService.IsSequenceRunning || m_runStatusList.Count == 0)
            {
                // The two valve registers are read together because WellGroupUtil takes both to
                // tell whether a well group is open and whether it sits in the Y position.
                short valves = DeviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                short valvesPos = DeviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                short f0 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                short f1 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);
                short f2 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);
                short dInput = DeviceService.getInputRegister(InputRegisters.MBI_discr_inp);
                short status = DeviceService.getInputRegister(InputRegisters.MBI_status);

                // Stays ": Off" with zeros for temperature and both pressures when the plate is
                // not sealed, so an unsealed plate never reads the analog channels.
                String gas = ": Off";
                double temp = 0;
                double primaryPressure = 0;
                double secondaryPressure = 0;
                if (IsPlateSealed)
                {
                    // Raw register values are in tenths; a reading of 372 becomes 37.2.
                    temp = DeviceService.getInputRegister(InputRegisters.MBI_MM_THERM_A) / 10.0;
                    primaryPressure = DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_C) / 10.0;
                    secondaryPressure = DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_D) / 10.0;

                    // Bits 6, 7 and 8 of flags2, as DeviceDataUtil.GetBitValue reads them, mean
                    // gas on, fast flow and source select.
                    bool statusRegOn = DeviceDataUtil.GetBitValue(f2, 6);
                    bool statusRegGasFast = DeviceDataUtil.GetBitValue(f2, 7);
                    bool statusRegSourceA = DeviceDataUtil.GetBitValue(f2, 8);
                    gas = ": ";

                    if (statusRegOn)
                    {
                        if (statusRegGasFast)
                        {
                            // Fast flow gives an upper-case letter: bit 8 set gives "B", clear
                            // gives "A", so the text reads ": B" or ": A".
                            gas = gas + (statusRegSourceA ? "B" : "A");                            
                        }
                        else
                        {
                            // Slow flow gives the same letter in lower case, e.g. ": b".
                            gas = gas + (statusRegSourceA ? "b" : "a");
                        }
                    }
                    else
                    {
                        gas += "Off"; // Off - lower case letter means Slow.
                    }
                }

                // Holds one colour code per well group for columns V1 to V8.
                String[] currentStatus = new String[8];

                // update X and Y wells

                foreach (WellGroup terator in System.Enum.GetValues(typeof(WellGroup)))
                {
                    // A closed group keeps an empty string, an open one becomes "Y" or "X".
                    string wellColor = string.Empty; // clear the color - well is off
                    if (WellGroupUtil.IsWellGroupOpen(valves, terator))
                    {
                        wellColor = (WellGroupUtil.IsWellGroupY(valves, valvesPos, terator)) ? "Y" : "X"; // update color depending whether the in X or Y position

                    }

                    // The index subtracts one, so WellGroup values are expected to run from 1 to
                    // 8; any other value falls outside this eight-slot array.
                    currentStatus[(int)terator - 1] = wellColor;
                }

                // add the newly created record to the list of records in the run
                m_runStatusList.Add(new RunStatus()
                {
                    TimeStamp = 0,
                    Step = "0",
                    Repetition = "0",
                    V1 = currentStatus[0],
                    V2 = currentStatus[1],
                    V3 = currentStatus[2],
                    V4 = currentStatus[3],
                    V5 = currentStatus[4],
                    V6 = currentStatus[5],
                    V7 = currentStatus[6],
                    V8 = currentStatus[7],
                    X = NumberUtil.doubleToString(primaryPressure,"0.0"),
                    Y = NumberUtil.doubleToString(secondaryPressure, "0.0"),
                    Temperature = temp==0? "": NumberUtil.doubleToString(temp, "0.0"),
                    Gas = gas,
                    Flags0 = Convert.ToString(f0, 2).PadLeft(16,'0'),
                    Flags1 = Convert.ToString(f1, 2).PadLeft(16,'0'),
                    Flags2 = Convert.ToString(f2, 2).PadLeft(16,'0'),
                    Discrete_Input = Convert.ToString(dInput, 2).PadLeft(16,'0'),
                    StatusRegister = Convert.ToString(status, 2).PadLeft(16,'0'),
                    RunState =((int)(RunState.idle)).ToString()
                });
            }

            // The same list instance is returned each time, so callers see records added by later
            // calls.
            return m_runStatusList;
        }


        /// <summary>
        /// Gets the current run status.
        /// </summary>
        /// <returns>current status</returns>
        public RunStatus Status()
        {
            // Update the current status
            RunStatus status = ClientApplication.ClientApplication.Instance().Status();
            // Step, repetition, elapsed time and run state are filled only while a procedure-mode
            // run sequence is running; otherwise only the run state is set, to idle.
            bool isPReocedureRunning = Experiment.Instance().IsProcedureModeRunSequenseRunning;

            DynamicTimelineBasedPlateLayoutValues currentItem = new DynamicTimelineBasedPlateLayoutValues();

            if (isPReocedureRunning)
            {
                if(AutoPaused)
                {
                   currentItem= PauseTimeSet.Where(t => t.StartSecond <= XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration) && !t.IsPausedExecuted).FirstOrDefault();                    
                }
                else
                {
                    currentItem = objtimelinebasedvalues.Where(t => t.StartSecond <= XYTimerValue - ManualPauseDuration && !(t.EndSecond<(XYTimerValue - ManualPauseDuration))).FirstOrDefault();                    
                }

                // Whole seconds since the run start, truncated by the cast: 95.8 s elapsed gives
                // 95.
                status.TimeStamp = (ulong)(DateTime.Now - Experiment.Instance().RunStartTime).TotalSeconds;

                status.Step = DeviceService.CurrentStep.ToString();
                status.Repetition = DeviceService.CurrentRepetition.ToString();
                // Uses the RunState property's current value, not the idle member chosen in the
                // other branch.
                status.RunState = ((int)(RunState)).ToString();

            }
            else
            {
                status.RunState = ((int)(RunState.idle)).ToString();

            }
           
            return status;
        }

        /// <summary>
        /// Rebuilds every timeline list from the protocol's step list, then picks the entry under
        /// the slider, raises OnLoadControls, totals the run length and refreshes pause flags. Any
        /// exception is written to the console and leaves whatever lists were built so far in
        /// place.
        /// </summary>
        public void LoadTimeLinesAsPerUnit()
        {
            try
            {
                    // Colours are set before the steps are processed because UpdatePerfusionStep
                    // reads each valve's colour through getValveColor.
                    SetColor();
                    ProcedureStepList = new List<DynamicTimelineProcedureSteps>();
                    IsDualPressureActive = Experiment.Instance().IsDualPressureMode ? Visibility.Visible : Visibility.Collapsed;
                    // Running start offset in seconds; each timed step starts where the previous
                    // ones ended.
                    int durationinSeconds = 0;

                    // These values carry forward: every later timed step is stamped with the gas
                    // and temperature last set by an earlier gas or temperature step.
                    string gasIfSaved = string.Empty;
                    string gasSource = string.Empty;
                    string lastCollectedTemp = string.Empty;
                    string savedGasName = string.Empty;
                    // Unit-control step number, raised by every processed step including gas and
                    // temperature steps; dynamicStepNumber counts only timed steps.
                    int numberofunitcontrol = 0;
                    int dynamicStepNumber = 0;

                    objSelectedtimelinebasedvalue = null;
                    objtimelinebasedvalues = new List<DynamicTimelineBasedPlateLayoutValues>();
                    PauseTimeSet = new List<DynamicTimelineBasedPlateLayoutValues>();

                    // The loop index is also moved forward inside the body, so a repeat group is
                    // handled once, at its first step.
                    for (int count = 0; count < Experiment.Instance().RunProtocolData.StepList.Count; count++)
                    {
                        var protocolStep = Experiment.Instance().RunProtocolData.StepList.ElementAt(count);
                        if (protocolStep.IsRepeatControlVisible)
                        {
                            // All steps sharing the group name form the group, and count skips
                            // past them. This assumes the group's steps follow the head step in
                            // the list; stepsInGroup is re-queried on each enumeration.
                            var stepsInGroup = Experiment.Instance().RunProtocolData.StepList.Where(c => c.GroupName == protocolStep.GroupName);
                            count = count + (stepsInGroup.Count() - 1);
                            var numberofunitcontrolinitialvalue = numberofunitcontrol;
                            int groupRepeatCount = 0;
                            for (int repeatloop = 0; repeatloop < protocolStep.RepeatCount; repeatloop++)
                            {
                                // The step number is reset at the start of each repetition so
                                // every pass reuses the same numbers. For a three-step group after
                                // two earlier steps, repeated twice, both passes number their
                                // steps 3, 4 and 5, while durationinSeconds keeps growing.
                                numberofunitcontrol = numberofunitcontrolinitialvalue;
                                // One-based pass counter passed to the timed steps as their
                                // GroupRepeatCount; top-level steps leave it at its default of 0.
                                groupRepeatCount++;

                                foreach (ProcedureStep item in stepsInGroup)
                                {
                                    numberofunitcontrol++;
                                    // Each member step is stamped with the head step's repeat
                                    // count, which then appears as the timeline entry's Repetition
                                    // text.
                                    item.RepeatCount = protocolStep.RepeatCount;
                                    if (item.TypeOfStep == StepType.TPauseStep)
                                    {
                                        var stepDuration = UpdatePauseStep(item, numberofunitcontrol, durationinSeconds, dynamicStepNumber, gasIfSaved, lastCollectedTemp, gasSource, groupRepeatCount);
                                        durationinSeconds = durationinSeconds + stepDuration;
                                    }
                                    if (item.TypeOfStep == StepType.TTemperatureSetStep)
                                    {
                                        UpdateTemperature(item, numberofunitcontrol, out lastCollectedTemp);
                                    }
                                    if (item.TypeOfStep == StepType.TGasFlowSetStep)
                                    {
                                        string gassource;
                                        string gasflow;
                                        UpdateGasFlowStep(item, numberofunitcontrol, ref savedGasName, out gassource, out gasflow);
                                        gasSource = gassource;

                                        // Without a configured gas name the text is "SOURCE,flow",
                                        // e.g. "A,Fast"; with a name it is "name,flow". If the
                                        // step's gas is off but a name was saved earlier, the
                                        // result is the name followed by a comma and an empty
                                        // flow.
                                        if (!string.IsNullOrEmpty(gasflow) && !string.IsNullOrEmpty(gassource) && string.IsNullOrEmpty(savedGasName))
                                            gasIfSaved = gassource.ToUpper() + "," + gasflow;
                                        else if ((!string.IsNullOrEmpty(gasflow) && !string.IsNullOrEmpty(gassource)) || !string.IsNullOrEmpty(savedGasName))
                                            gasIfSaved = savedGasName + "," + gasflow;
                                    }
                                    // Inside a group, universal and perfusion steps both take the
                                    // perfusion path; dynamicStepNumber is raised only here, so
                                    // pauses inside a group reuse the number of the last timed
                                    // step.
                                    if (item.TypeOfStep == StepType.TUniversalStep || item.TypeOfStep == StepType.TPerfusionStep)
                                    {
                                        dynamicStepNumber++;
                                        var stepDuration = UpdatePerfusionStep(item, numberofunitcontrol, durationinSeconds, dynamicStepNumber, gasIfSaved, lastCollectedTemp, gasSource, groupRepeatCount);
                                        durationinSeconds = durationinSeconds + stepDuration;
                                    }
                                }
                            }
                        }
                        else if (protocolStep.TypeOfStep == StepType.TPauseStep)
                        {
                            // Outside a group both counters are raised for a pause.
                            numberofunitcontrol++;
                            dynamicStepNumber++;
                            var stepDuration = UpdatePauseStep(protocolStep, numberofunitcontrol, durationinSeconds, dynamicStepNumber, gasIfSaved, lastCollectedTemp, gasSource);
                            durationinSeconds = durationinSeconds + stepDuration;
                        }
                        else if (protocolStep.TypeOfStep == StepType.TPerfusionStep)
                        {
                            numberofunitcontrol++;
                            dynamicStepNumber++;
                            var stepDuration = UpdatePerfusionStep(protocolStep, numberofunitcontrol, durationinSeconds, dynamicStepNumber, gasIfSaved, lastCollectedTemp, gasSource);
                            durationinSeconds = durationinSeconds + stepDuration;
                        }
                        else if (protocolStep.TypeOfStep == StepType.TGasFlowSetStep)
                        {
                            numberofunitcontrol++;
                            string gassource;
                            string gasflow;
                            UpdateGasFlowStep(protocolStep, numberofunitcontrol, ref savedGasName, out gassource, out gasflow);

                            gasSource = gassource;

                            // Same gas text rules as inside a repeat group.
                            if (!string.IsNullOrEmpty(gasflow) && !string.IsNullOrEmpty(gassource) && string.IsNullOrEmpty(savedGasName))
                                gasIfSaved = gassource.ToUpper() + "," + gasflow;
                            else if ((!string.IsNullOrEmpty(gasflow) && !string.IsNullOrEmpty(gassource)) || !string.IsNullOrEmpty(savedGasName))
                                gasIfSaved = savedGasName + "," + gasflow;
                        }
                        else if (protocolStep.TypeOfStep == StepType.TTemperatureSetStep)
                        {
                            numberofunitcontrol++;
                            // A temperature step with temperature off clears the carried value, so
                            // later steps show no temperature.
                            UpdateTemperature(protocolStep, numberofunitcontrol, out lastCollectedTemp);
                        }
                    }

                    if (objtimelinebasedvalues != null)
                    {
                        // The slider position is matched only while it lies before the end of the
                        // summed perfusion durations, which leave out pauses.
                        if (XYSliderValue < objtimelinebasedvalues.Sum(t => t.Duration))
                        {
                            // A step covers StartSecond to EndSecond inclusive, so at a shared
                            // boundary the earlier step wins: with steps 0 to 60 and 60 to 120, a
                            // slider at 60 selects the first.
                            objSelectedtimelinebasedvalue = objtimelinebasedvalues.Where(t => t.StartSecond <= XYSliderValue && !(t.EndSecond < XYSliderValue)).FirstOrDefault();
                            if (objSelectedtimelinebasedvalue != null)
                            {
                                DisplayBoxTemperature = objSelectedtimelinebasedvalue.Temperature;
                                DisplayBoxPressureX = objSelectedtimelinebasedvalue.PressureX;
                                DisplayBoxPressureY = objSelectedtimelinebasedvalue.PressureY;
                            }

                            // Without an open device the refresh handler is called directly so the
                            // display still updates.
                            if (!DeviceService.IsOpen())
                            {
                                m_deviceService_OnRefreshDeviceData();
                            }
                        }
                    }

                    if (OnLoadControls != null)
                    {
                        OnLoadControls();
                    }

                    // Run length counts entries of type 6 (universal steps as tagged by
                    // UpdatePerfusionStep), pauses and perfusion steps; other step types add no
                    // duration.
                    m_totalRunDuration = ProcedureStepList.ToList().Where(t => t.TypeOfStep == 6 || t.TypeOfStep == (int)StepType.TPauseStep || t.TypeOfStep == (int)StepType.TPerfusionStep).Sum(t => Convert.ToInt32(t.Duration));
                    // Must follow the rebuild, since it searches the newly built lists.
                    UpdatePauseList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed while loading time line as per unit: " + ex.Message);
                Console.WriteLine("Stacktrace: " +ex.StackTrace);
            }
        }

        /// <summary>
        /// Splits the text on colons and feeds the four fields, in order, to the days, hours,
        /// minutes and seconds arguments of TimeSpan. "1:02:03:04" gives 86400 + 7200 + 180 + 4 =
        /// 93784. Text with no colon gives 0, and a field that does not parse counts as 0.
        /// </summary>
        private int StepDurationInSeconds(string duration)
        {
            if(!duration.Contains(":"))
                return 0;

            string[] timevalues = duration.Split(':');

            int days = 0;
            int.TryParse(timevalues[0],out days);
            int hours = 0;
            int.TryParse(timevalues[1], out hours);
            int seconds =0;
            int.TryParse(timevalues[2], out seconds);
            int minutes = 0;
            int.TryParse(timevalues[3], out minutes);


            TimeSpan lastsettimespan = new TimeSpan(days,hours,seconds,minutes);

            return (int)lastsettimespan.TotalSeconds;
        }


        /// <summary>
        /// Adds one drawable step and one detail entry for a timed step and returns its length in
        /// seconds, which the caller adds to its offset. A zero-length step adds nothing and
        /// returns 0, so it leaves no gap or entry.
        /// </summary>
        private int UpdatePerfusionStep(ProcedureStep protocolStep, int stepNumber, int durationindex, int dynamicStepNumber, string lastcollectedGas, string lastCollectedTemp, string gasSource, int groupRepeatCount = 0)
        {
            DynamicTimelineProcedureSteps timelineitem = new DynamicTimelineProcedureSteps();
            timelineitem.xAxisColorList = new List<Color>();
            timelineitem.yAxisColorList = new List<Color>();

            Dictionary<WellGroup, bool> wellgroups = new Dictionary<WellGroup, bool>();
            List<string> wellGroupsX = new List<string>();
            List<string> wellGroupsY = new List<string>();

            

            // The Type text "TPerfusionStep" maps to 3, and anything else, including universal
            // steps, to 6; the run-length total in LoadTimeLinesAsPerUnit relies on these codes.
            timelineitem.TypeOfStep = protocolStep.Type == "TPerfusionStep" ? 3 : 6;
            timelineitem.Duration = 0;

            timelineitem.Duration = StepDurationInSeconds(protocolStep.Duration);

            // if duration is 0, dont even consider the step in the timeline
            if (timelineitem.Duration == 0)
                return 0;

            ProcedureStep protocolStepToSave = protocolStep;
            protocolStepToSave.PressureX = protocolStep.PressureX;
            protocolStepToSave.PressureY = protocolStep.PressureY;

            string comments = string.Empty;

            comments = protocolStep.Comments;

            // One-based index of the selected layout; a selection not in the list gives IndexOf
            // -1, hence 0.
            int platformLayout = ComboboxList.IndexOf(ComboboxSelectedValue) + 1;
            // Each active valve is sorted by pressure: secondary pressure goes to the Y axis,
            // primary to X. The dictionary records that choice (true for Y), which the
            // layout-change handler reads back.
            foreach (WellGroup wellGroup in System.Enum.GetValues(typeof(WellGroup)))
            {
                var valve = protocolStepToSave.getValve(wellGroup);

                if (valve.IsvalActive)
                {
                    if (valve.IsSecondaryPressure)
                    {                       
                        timelineitem.yAxisColorList.Add(((SolidColorBrush)(getValveColor(wellGroup))).Color);
                        // Add throws on a duplicate key, so each well group may appear only once,
                        // which holds because every enum value is visited once.
                        wellgroups.Add(wellGroup, true);

                        wellGroupsY.Add(GetDrugFromPlateLayoutForUnit(wellGroup,platformLayout));
                    }
                    else
                    {
                        timelineitem.xAxisColorList.Add(((SolidColorBrush)(getValveColor(wellGroup))).Color);
                        wellgroups.Add(wellGroup, false);

                        wellGroupsX.Add(GetDrugFromPlateLayoutForUnit(wellGroup, platformLayout));
                    }
                }
            }

            DynamicTimelineBasedPlateLayoutValues timelineBasedPlateValues = new DynamicTimelineBasedPlateLayoutValues();

            if (!string.IsNullOrEmpty(lastcollectedGas))
            {
                timelineBasedPlateValues.Gas = lastcollectedGas;
                timelineBasedPlateValues.GasSource = gasSource;
            }
            double numericvalue;
            bool isconvertible;
            // The parsed temperature is written only when text is present, so an unset temperature
            // stays blank rather than showing 0.0.
            numericvalue = NumberUtil.stringToDouble(lastCollectedTemp, out isconvertible);

            if(!string.IsNullOrEmpty(lastCollectedTemp))
            {
                timelineBasedPlateValues.Temperature = NumberUtil.doubleToString((numericvalue), "0.0");                
            }

            timelineBasedPlateValues.PressureX = NumberUtil.doubleToString(protocolStepToSave.PressureX, "0.0");
            timelineBasedPlateValues.PressureY = NumberUtil.doubleToString(protocolStepToSave.PressureY, "0.0");

            // Two or more groups show "Multiple" with the names joined by ", " in the tooltip; one
            // shows that name; none leaves both null.
            if (wellGroupsX.Count > 1)
            {
                timelineBasedPlateValues.XDrugNames = "Multiple";
                timelineBasedPlateValues.XDrugNamesTooltip = String.Join(", ", wellGroupsX.ToArray());
            }
            else
            {
                timelineBasedPlateValues.XDrugNames = wellGroupsX.FirstOrDefault();
                timelineBasedPlateValues.XDrugNamesTooltip = wellGroupsX.FirstOrDefault();
            }

            if (wellGroupsY.Count > 1)
            {
                timelineBasedPlateValues.YDrugNames = "Multiple";
                timelineBasedPlateValues.YDrugNamesTooltip = String.Join(", ", wellGroupsY.ToArray());
            }
            else
            {
                timelineBasedPlateValues.YDrugNames = wellGroupsY.FirstOrDefault();
                timelineBasedPlateValues.YDrugNamesTooltip = wellGroupsY.FirstOrDefault();
            }

            timelineBasedPlateValues.Step = stepNumber.ToString();
            timelineBasedPlateValues.DynamicStep = dynamicStepNumber;
            timelineBasedPlateValues.Comments = comments;
            timelineBasedPlateValues.WellGroupList = wellgroups;
            // With a start offset of 120 s and a 60 s step, the entry spans 120 to 180.
            timelineBasedPlateValues.StartSecond = durationindex;
            timelineBasedPlateValues.Repetition = protocolStep.RepeatCount.ToString();
            timelineBasedPlateValues.GroupRepeatCount = groupRepeatCount;

            timelineBasedPlateValues.Duration =Convert.ToInt32(timelineitem.Duration);
            timelineBasedPlateValues.EndSecond = durationindex + Convert.ToInt32(timelineitem.Duration);

            // Kept in parallel: each detail entry here pairs with the drawable step added to
            // ProcedureStepList.
            objtimelinebasedvalues.Add(timelineBasedPlateValues);
            ProcedureStepList.Add(timelineitem);
            

            return timelineitem.Duration;
        }

        /// <summary>
        /// Recomputes the X and Y drug names of every perfusion entry for the newly selected plate
        /// layout, using the axis stored in each entry's well-group map.
        /// </summary>
        void DynamicTimelineViewModel_OnPlateLayoutSolutionChanged()
        {
            int platformLayout = ComboboxList.IndexOf(ComboboxSelectedValue) + 1;
            // The selected entry is found before the names change, then matched again below by
            // step number.
            var selectedValue = objtimelinebasedvalues.Where(t => t.StartSecond <= XYSliderValue && !(t.EndSecond < XYSliderValue)).FirstOrDefault();

            foreach (var timelineitems in objtimelinebasedvalues)
            {
                List<string> wellGroupsX = new List<string>();
                List<string> wellGroupsY = new List<string>();

                // Names are reassigned after each well group, so the values left after the last
                // group are the ones kept; an entry with no well groups keeps its old names.
                foreach (KeyValuePair<WellGroup, bool> item in timelineitems.WellGroupList)
                {
                    if (item.Value != true)
                    {
                        wellGroupsX.Add(GetDrugFromPlateLayoutForUnit(item.Key, platformLayout));
                    }
                    else
                    {
                        wellGroupsY.Add(GetDrugFromPlateLayoutForUnit(item.Key, platformLayout));
                    }

                    if (wellGroupsX.Count > 1)
                    {
                        timelineitems.XDrugNames = "Multiple";
                        timelineitems.XDrugNamesTooltip = String.Join(", ", wellGroupsX.ToArray());
                    }
                    else
                    {
                        timelineitems.XDrugNames = wellGroupsX.FirstOrDefault();
                        timelineitems.XDrugNamesTooltip = wellGroupsX.FirstOrDefault();
                    }

                    if (wellGroupsY.Count > 1)
                    {
                        timelineitems.YDrugNames = "Multiple";
                        timelineitems.YDrugNamesTooltip = String.Join(", ", wellGroupsY.ToArray());
                    }
                    else
                    {
                        timelineitems.YDrugNames = wellGroupsY.FirstOrDefault();
                        timelineitems.YDrugNamesTooltip = wellGroupsY.FirstOrDefault();
                    }

                    // Repeated group passes share step numbers, so the last entry with a matching
                    // Step becomes the selection.
                    if (selectedValue != null && String.Equals(selectedValue.Step,timelineitems.Step))
                    {
                        objSelectedtimelinebasedvalue = timelineitems;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the set temperature as text with one decimal, e.g. 37 becomes "37.0", or an empty
        /// string when the step's temperature is off.
        /// </summary>
        private void UpdateTemperature(ProcedureStep protocolStep, int stepNumber, out string lastCollectedTemp)
        {

            lastCollectedTemp = string.Empty;
            if (protocolStep.IstemperatureOn)
            {
                lastCollectedTemp = NumberUtil.doubleToString(((double)protocolStep.Temperature), "0.0");
            }
        }

        /// <summary>
        /// Reports source and flow as empty when gas flow is off and then leaves savedGasName
        /// unchanged. When on, slow flow turns the source into lower case and anything else into
        /// upper case, matching the device's convention for the gas letter.
        /// </summary>
        private void UpdateGasFlowStep(ProcedureStep protocolStep, int stepNumber, ref string savedGasName, out string GasSource, out string GasFlow)
        {

            GasSource = string.Empty;
            GasFlow = string.Empty;
            if (protocolStep.IsGasFlowOn)
            {
                GasSource = protocolStep.GasFlow.ToUpper() == "SLOW" ? protocolStep.GasSource.ToLower() : protocolStep.GasSource.ToUpper();
                // Only "SLOW", in any case, counts as slow; any other text counts as Fast.
                GasFlow = protocolStep.GasFlow.ToUpper() == "SLOW" ? "Slow" : "Fast";
                // Source "A" loads the configured name for gas A; any other source loads the name
                // for gas B.
                if (GasSource.ToUpper() == "A")
                { savedGasName = Experiment.Instance().GetCurrentGasName("GasName", "GasA"); }
                else
                { savedGasName = Experiment.Instance().GetCurrentGasName("GasName", "GasB"); }
            }
        }

        /// <summary>
        /// Builds a pause entry for PauseTimeSet and a drawable step tagged 1, and returns the
        /// pause length. Unlike perfusion steps, a zero-length pause is still added.
        /// </summary>
        private int UpdatePauseStep(ProcedureStep protocolStep, int stepNumber, int durationindex, int dynamicStepNumber, string lastcollectedGas, string lastCollectedTemp, string gasSource, int groupRepeatCount = 0)
        {
            string comments = string.Empty;

            comments = protocolStep.Comments;

            DynamicTimelineProcedureSteps timelineitem = new DynamicTimelineProcedureSteps() { TypeOfStep = 1 };
            timelineitem.xAxisColorList = new List<Color>();
            timelineitem.yAxisColorList = new List<Color>();

            int stepDuration = 0;

            stepDuration = StepDurationInSeconds(protocolStep.Duration);

            DynamicTimelineBasedPlateLayoutValues timelineBasedPlateValues = new DynamicTimelineBasedPlateLayoutValues();
            timelineBasedPlateValues.TypeofStep = 1;

            bool isconvertible;
            
           double numericvalue= NumberUtil.stringToDouble(lastCollectedTemp, out isconvertible);

            if (!string.IsNullOrEmpty(lastcollectedGas))
            {
                timelineBasedPlateValues.Gas = lastcollectedGas;
                timelineBasedPlateValues.GasSource = gasSource;
            }

            if (!string.IsNullOrEmpty(lastCollectedTemp))
            {
                timelineBasedPlateValues.Temperature = NumberUtil.doubleToString(numericvalue, "0.0");
            }

            timelineBasedPlateValues.IsKeepFlow = protocolStep.IsKeepFlowOn;

            // Keep-flow copies the previous timed step's colours, well groups, drug names and
            // pressures so the pause shows the flow continuing. Lists and dictionaries are copied
            // by reference, so both entries share the same instances; pauses are not added to
            // objtimelinebasedvalues, so its last entry is always a perfusion step.
            if (protocolStep.IsKeepFlowOn && ProcedureStepList.Count > 0 && objtimelinebasedvalues.Count > 0)
            {
                timelineitem.xAxisColorList = ProcedureStepList.Last().xAxisColorList;
                timelineitem.yAxisColorList = ProcedureStepList.Last().yAxisColorList;

                timelineBasedPlateValues.WellGroupList = objtimelinebasedvalues.Last().WellGroupList;
                timelineBasedPlateValues.WellGroupsX = objtimelinebasedvalues.Last().WellGroupsX;
                timelineBasedPlateValues.WellGroupsY = objtimelinebasedvalues.Last().WellGroupsY;
                timelineBasedPlateValues.XDrugNames = objtimelinebasedvalues.Last().XDrugNames;
                timelineBasedPlateValues.YDrugNames = objtimelinebasedvalues.Last().YDrugNames;
                timelineBasedPlateValues.XDrugNamesTooltip = objtimelinebasedvalues.Last().XDrugNamesTooltip;
                timelineBasedPlateValues.YDrugNamesTooltip = objtimelinebasedvalues.Last().YDrugNamesTooltip;

                timelineBasedPlateValues.PressureX = objtimelinebasedvalues.Last().PressureX;
                timelineBasedPlateValues.PressureY = objtimelinebasedvalues.Last().PressureY;               
            }

            timelineBasedPlateValues.Comments = comments;
            timelineBasedPlateValues.Step = stepNumber.ToString();
            timelineBasedPlateValues.DynamicStep = dynamicStepNumber;
            timelineBasedPlateValues.StartSecond = durationindex;
            timelineBasedPlateValues.Duration = stepDuration;
            timelineBasedPlateValues.Repetition = protocolStep.RepeatCount.ToString();
            timelineBasedPlateValues.GroupRepeatCount = groupRepeatCount;
            timelineBasedPlateValues.EndSecond = durationindex + stepDuration;

            // Pauses go only to PauseTimeSet, which Status searches when auto-paused and
            // UpdatePauseList marks as executed.
            PauseTimeSet.Add(timelineBasedPlateValues);

            timelineitem.Duration = stepDuration;

            ProcedureStepList.Add(timelineitem);

            return stepDuration;
        }

        /// <summary>
        /// Selects the perfusion entry whose step number equals the device's current step and,
        /// during a running procedure, marks every pause with a lower step number as executed.
        /// Pauses at or after the current step stay as they were, and nothing changes when no entry
        /// matches.
        /// </summary>
        public void UpdatePauseList()
        {
            objSelectedtimelinebasedvalue = objtimelinebasedvalues.Where(t => Convert.ToInt32(t.Step) == DeviceService.CurrentStep).FirstOrDefault();

            if (Experiment.Instance().IsProcedureModeRunSequenseRunning && objSelectedtimelinebasedvalue != null)
            {
                foreach (var item in PauseTimeSet)
                {
                    // With the current step at 5, pauses at steps 2 and 4 become executed and one
                    // at step 7 does not; this comparison also clears the flag again when the
                    // current step is lower.
                    item.IsPausedExecuted = Convert.ToInt32(objSelectedtimelinebasedvalue.Step) > Convert.ToInt32(item.Step);
                }
            }
        }
    }
}
