/*
 * Reads device holding and input registers during a protocol run to build manifold warnings, to
 * record a timestamped status sample on each update, and to write the collected samples into the
 * experiment archive. UpdateRundataSequence is the sampling point. ManualPauseIfErrors and
 * AbortSequence each call it with a run state before they change timers and flags, and every call
 * that finds a matching timeline entry appends to m_runStatusList and raises
 * RunSequenceTextFileChanged. UpdateRunDataFile turns the new entries of that list into
 * tab-separated lines appended to RundataFile. It uses m_LastSavedRunTimestamp as the shared mark
 * that picks which entries are new. The remaining methods set colours, read plate-layout contents
 * from the experiment XML, and subscribe to protocol step events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using DeviceManagerInterface;
using ProtocolControlsViewModel;
using RemoteHandlerInterface;
using System.Windows.Threading;
using System.Windows;
using InstrumentLogger;
using DataExport;
using CommonUIControl;
using System.Collections.ObjectModel;

namespace ProtocolControlsViewModel
{
    /// <summary>
    /// Timeline view Model
    /// </summary>
    /// 
    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler, INotifyPropertyChanged
    {
        /// <summary>
        /// ChecK any PalteManifold errors and Warnings
        /// </summary>
        public void CheckPalteManifoldErrorsAndWarnings()
        {
            // Nothing is checked when there is no plate manifold view model, and the registers are
            // read only after this test. Flags0 holds the manifold temperature bit. Flags1 holds
            // the gas presence and gas low bits, and flags2 holds the heater, blower and gas flow
            // fault bits used below.
            if (PlateManifoldVM != null)
            {
                short inputRegister = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                short gasRegister = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);
                short flowRegister = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);

                // The warning list is replaced by a new empty collection on every call. The
                // warnings shown therefore reflect only the registers read just above, and a
                // condition that has cleared on the device does not reappear.
                PlateManifoldVM.WarningList = new ObservableCollection<ErrorsAndWarnings>();
                bool tempcontrol;
                // Temperature checks apply only when at least one step of the running protocol has
                // temperature on; otherwise FirstOrDefault gives null. RunProtocolData and its
                // StepList must be set, since they are dereferenced without a check.
                ProcedureStep step = Experiment.Instance().RunProtocolData.StepList.Where(item => item.IstemperatureOn).FirstOrDefault();

                if (step != null)
                {
                    // Bit 1 of flags0 is the manifold temperature connection flag. When it is
                    // clear the manifold is reported disconnected; when it is set, the
                    // experiment's own temperature-control setting is checked instead. Both
                    // warnings share the FLG_SYS_MANIFOLD_CONNECTED event type, but only one
                    // branch can run per call.
                    tempcontrol = DeviceDataUtil.GetBitValue(inputRegister, 1);

                    if (!tempcontrol)
                    {
                        // Each add is guarded by a lookup on the event type, so a given type
                        // appears at most once in the list within one call.
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_SYS_MANIFOLD_CONNECTED).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Manifold is disconnected", ErrorEventType = EventType.FLG_SYS_MANIFOLD_CONNECTED });
                        }
                    }
                    else
                    {
                        if (!Experiment.Instance().IsTemperatureControl)
                        {
                            if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_SYS_MANIFOLD_CONNECTED).Count() == 0)
                            {
                                PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Experiment does not support temperature", ErrorEventType = EventType.FLG_SYS_MANIFOLD_CONNECTED });
                            }
                        }
                    }

                    // The flags2 fault bits are tested independently: bit 11 is the target
                    // temperature timeout, bit 1 overtemperature, bit 4 lower blower timeout and
                    // bit 5 upper blower timeout. For example, flags2 = 0x0802 sets bits 11 and 1
                    // and yields the timeout and overheating warnings.
                    tempcontrol = DeviceDataUtil.GetBitValue(flowRegister, 11);

                    if (tempcontrol)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_MM_H_TEMP_TIMEOUT).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Manifold unable to reach target temperature ", ErrorEventType = EventType.FLG_MM_H_TEMP_TIMEOUT });
                        }
                    }

                    tempcontrol = DeviceDataUtil.GetBitValue(flowRegister, 1);

                    if (tempcontrol)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_MM_H_OVERTEMP).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Manifold overheating", ErrorEventType = EventType.FLG_MM_H_OVERTEMP });
                        }
                    }

                    tempcontrol = DeviceDataUtil.GetBitValue(flowRegister, 4);

                    if (tempcontrol)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_MM_H_BLOWER_B_TIMEOUT).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Manifold lower blower timed out", ErrorEventType = EventType.FLG_MM_H_BLOWER_B_TIMEOUT });
                        }
                    }

                    tempcontrol = DeviceDataUtil.GetBitValue(flowRegister, 5);

                    if (tempcontrol)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_MM_H_BLOWER_T_TIMEOUT).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Manifold upper blower timed out", ErrorEventType = EventType.FLG_MM_H_BLOWER_T_TIMEOUT });
                        }
                    }

                }
                // Gas A checks run only if some step has gas flow on with source "A", matched
                // ignoring case, so "a" also counts. Here the duplicate lookups also require
                // IsErrorCleared to be false, unlike the temperature checks.
                ProcedureStep stepGasDetails = Experiment.Instance().RunProtocolData.StepList.Where(item => item.IsGasFlowOn && string.Equals(item.GasSource, "A", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                if (stepGasDetails != null)
                {
                    // Bit 0 of flags1 is a presence flag, so a clear bit raises the empty or not
                    // connected warning. Bit 2 is a low flag and raises its warning when set.
                    tempcontrol = DeviceDataUtil.GetBitValue(gasRegister, 0);

                    if (!tempcontrol && PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_FM_GAS_A_PRESENT && t.IsErrorCleared == false).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Gas A empty or not connected", ErrorEventType = EventType.FLG_FM_GAS_A_PRESENT });
                        }
                    }
                    tempcontrol = DeviceDataUtil.GetBitValue(gasRegister, 2);

                    if (tempcontrol && PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_FM_GAS_A_LOW && t.IsErrorCleared == false).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Gas A low", ErrorEventType = EventType.FLG_FM_GAS_A_LOW });
                        }
                    }
                }
                // Gas B mirrors gas A, with presence on flags1 bit 1 and low on bit 3. For
                // example, flags1 = 0b0110 means A absent, B present, A low and B not low. With
                // steps on both sources it yields only "Gas A empty or not connected" and "Gas A
                // low".
                ProcedureStep stepGasDetailsBsourse = Experiment.Instance().RunProtocolData.StepList.Where(item => item.IsGasFlowOn && string.Equals(item.GasSource, "B", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (stepGasDetailsBsourse != null)
                {
                    tempcontrol = DeviceDataUtil.GetBitValue(gasRegister, 1);

                    if (!tempcontrol && PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_FM_GAS_B_PRESENT && t.IsErrorCleared == false).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Gas B empty or not connected", ErrorEventType = EventType.FLG_FM_GAS_B_PRESENT });
                        }
                    }
                    tempcontrol = DeviceDataUtil.GetBitValue(gasRegister, 3);

                    if (tempcontrol && PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_FM_GAS_B_LOW && t.IsErrorCleared == false).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Gas B low", ErrorEventType = EventType.FLG_FM_GAS_B_LOW });
                        }
                    }
                }
                // The gas flow timeout on flags2 bit 10 is checked once when either gas source is
                // used, so it is not repeated per source.
                if (stepGasDetails != null || stepGasDetailsBsourse != null)
                {
                    tempcontrol = DeviceDataUtil.GetBitValue(flowRegister, 10);

                    if (tempcontrol && PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                    {
                        if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == EventType.FLG_FM_GASFLOW_TIMEOUT && t.IsErrorCleared == false).Count() == 0)
                        {
                            PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings { ErrorDateTime = DateTime.Now, Type = WARNINGSTR, Reason = "Incorrect gas flow detected", ErrorEventType = EventType.FLG_FM_GASFLOW_TIMEOUT });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// New device error occurs, mark the old error as cleared
        /// </summary>
        /// <param name="eventType"></param>
        void m_deviceService_OnRemoveCommunicationMessage(EventType eventType)
        {
            // Each call marks only the most recent uncleared entry of the given event type in the
            // experiment-wide list as cleared; older uncleared entries of that type stay open.
            // With no match, or a null list, nothing changes.
            if (Experiment.Instance().ErrorWarningsList != null)
            {
                if (Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && t.IsErrorCleared == false).Count() > 0)
                    Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && t.IsErrorCleared == false).LastOrDefault().IsErrorCleared = true;
            }
        }

        /// <summary>
        /// Pause the protocol durning the errors
        /// </summary>
        void ManualPauseIfErrors()
        {
            // Runs only when no manual pause is in effect and none has been released, so repeated
            // calls do not stack pauses. The flags set at the end make further calls do nothing
            // until those flags change.
            if (!ManualPaused && !ManualReleased)
            {
                // The pause marker starts and ends at the current progress second with zero
                // duration, records TypeofStep 1, and is not yet executed. It copies step,
                // repetition and group repeat count from the selected timeline entry when there is
                // one; otherwise those keep their defaults.
                DynamicTimelineBasedPlateLayoutValues objtimelinebasedValues = new DynamicTimelineBasedPlateLayoutValues();
                objtimelinebasedValues.StartSecond = XYProgressValue;
                objtimelinebasedValues.EndSecond = XYProgressValue;
                objtimelinebasedValues.IsPausedExecuted = false;
                objtimelinebasedValues.TypeofStep = 1;
                objtimelinebasedValues.Duration = 0;

                if (objSelectedtimelinebasedvalue != null)
                {
                    objtimelinebasedValues.Step = objSelectedtimelinebasedvalue.Step;
                    objtimelinebasedValues.Repetition = objSelectedtimelinebasedvalue.Repetition;
                    objtimelinebasedValues.GroupRepeatCount = objSelectedtimelinebasedvalue.GroupRepeatCount;
                }

                if (OnLogMainProtocolFile != null)
                {
                    OnLogMainProtocolFile(EventType.PROTOCOL_PAUSED);
                }

                ManualPauseTimeSet.Add(objtimelinebasedValues);

                RunState = RunState.Paused;

                // The conditional terms reduce to the values themselves, so Duration is progress
                // plus manual pause plus pause durations, and ArrayIndex is progress plus pause
                // duration. With progress 120, manual pause 30 and pause 10, this records a
                // ManualPause sample with Duration 160 and ArrayIndex 130. The sample is looked up
                // in the timeline entries because IsPausedMethod is false.
                UpdateRundataSequence((XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration)) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), RunState.ManualPause, false);
                PauseSamplingCount = 0;
                // The sample is taken before the timer stops and before the device is told to
                // pause, so it holds register values read before the pause command.
                ObjTimer.Stop();
                ManualPaused = true;
                ManualReleased = false;

                if (DeviceService != null)
                {
                    DeviceService.PauseRun(false);
                }
            }
        }

        /// <summary>
        /// Abort sequence
        /// </summary>
        public void AbortSequence()
        {
            // The slider handler is removed and both timers are stopped before the device sequence
            // is cancelled, so no further tick or slider update acts on the run during teardown.
            DeviceService.OnAdjustDynamicTimeLineSliderPosition -= new AdjustDynamicTimeLineSliderPosition(DeviceService_OnAdjustDynamicTimeLineSliderPosition);
            ObjTimer.Stop();
            m_objTimelineTimer.Stop();

            DeviceService.CancelRunSequence();
            LogDeviceMessage(EventType.PROTOCOL_ABORTED, "Protocol aborted");

            RunState = DeviceManagerInterface.RunState.idle;
            // ArrayIndex subtracts 2 from the pause duration only when that duration is non-zero.
            // Progress 100 with pause 10 gives ArrayIndex 108, and with pause 0 it gives 100. The
            // final sample is stored with state AbortedByUser, while RunState itself was set to
            // idle just before.
            UpdateRundataSequence((XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration)) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 2),
               DeviceManagerInterface.RunState.AbortedByUser, false);
            IsAborted = true;
            IsAbortEnable = false;
            IsPauseEnable = false;

            Experiment.Instance().IsProcedureModeRunSequenseRunning = false;
            // m_runComplete and RunEndTime must be set before UpdateRunDataFile. That method
            // appends the acquisition-ended line only when m_runComplete is true, and it takes the
            // line's date parts from RunEndTime.
            m_runComplete = true;

            Experiment.Instance().RunEndTime = DateTime.Now;

            if (StartRunTimerChanged != null)
            {
                StartRunTimerChanged();
            }

            if (OnLogMainProtocolFile != null)
            {
                OnLogMainProtocolFile(EventType.PROTOCOL_ABORTED);
            }

            // Writes the samples selected as new, including the AbortedByUser one recorded above,
            // followed by the end marker.
            UpdateRunDataFile();

            // A PDF report is exported only when the client setting asks for automatic saving;
            // ExportDocument receives false.
            if (ClientApplication.ClientApplication.Instance().IsAutomaticallyPdfSave)
                DataExport.ExperimentReport.Instance().ExportDocument(false);
        }

        /// <summary>
        /// Update Rundata on.txt
        /// </summary>
        private void UpdateRunDataFile()
        {
            // This resets to "1" on every call, so the equal-timestamp test for the first
            // candidate compares against "1" rather than the state written by an earlier call.
            // After that it tracks the state of the last line added in this call.
            string lastSavedRunState = "1";
            if (m_runStatusList != null)
            {
                StringBuilder newRunData = new StringBuilder();
                foreach (RunStatus rs in m_runStatusList)
                {
                    // An entry is written when it is later than the last saved timestamp, or when
                    // it falls in the same second but with a different run state than the previous
                    // line. With the saved timestamp at 40, entries (40,"1"), (40,"3"), (41,"1")
                    // write only the last two. Entries are taken in list order, so an entry older
                    // than one already written in this pass is skipped.
                    if (rs.TimeStamp > m_LastSavedRunTimestamp || (rs.TimeStamp == m_LastSavedRunTimestamp && lastSavedRunState != rs.RunState))
                    {
                        m_LastSavedRunTimestamp = rs.TimeStamp;
                        lastSavedRunState = rs.RunState;

                        // Columns are timestamp, step, repetition, eight valve states, X, Y,
                        // temperature, gas, the three flag words as binary text, then discrete
                        // input, status and run state. They are joined by tabs into one line per
                        // sample.
                        List<string> runStatus = new List<string>();
                        runStatus.Add(rs.TimeStamp.ToString());
                        runStatus.Add(rs.Step);
                        runStatus.Add(rs.Repetition);
                        runStatus.Add(rs.V1);
                        runStatus.Add(rs.V2);
                        runStatus.Add(rs.V3);
                        runStatus.Add(rs.V4);
                        runStatus.Add(rs.V5);
                        runStatus.Add(rs.V6);
                        runStatus.Add(rs.V7);
                        runStatus.Add(rs.V8);
                        runStatus.Add(rs.X);
                        runStatus.Add(rs.Y);
                        runStatus.Add(rs.Temperature);
                        runStatus.Add(rs.Gas);
                        runStatus.Add(rs.Flags0);
                        runStatus.Add(rs.Flags1);
                        runStatus.Add(rs.Flags2);
                        // These two columns show each sample's stored Discrete_Input and
                        // StatusRegister values, written as decimal numbers. The column order
                        // here is discrete input first, then status register.
                        runStatus.Add(Convert.ToInt16(rs.Discrete_Input, 2).ToString());
                        // Convert.ToInt16 with base 2 reads the 16-character binary text back as a
                        // signed value. "0000000000000101" becomes 5, and a string with the top
                        // bit set, such as "1000000000000000", becomes -32768.
                        runStatus.Add(Convert.ToInt16(rs.StatusRegister, 2).ToString());
                        runStatus.Add(rs.RunState);

                        newRunData.AppendLine(string.Join("\t", runStatus));
                    }
                }
                // The end marker is appended only once the run is complete. It holds year, month,
                // day, hour, minute and second, without zero padding.
                if (m_runComplete)
                {
                    DateTime endTime = Experiment.Instance().RunEndTime;
                    newRunData.AppendLine(tabJoin(new string[] { "### Acquisition Ended", endTime.Year.ToString(),
                        endTime.Month.ToString(), endTime.Day.ToString(), endTime.Hour.ToString(), endTime.Minute.ToString(), endTime.Second.ToString() }));
                }
                // RundataFile keeps growing across calls: only the new lines are appended here,
                // but the whole accumulated text is saved below.
                RundataFile += newRunData.ToString();
            }

            // save data
            var v = Experiment.Instance().objValvatroZip;
            // The full text is encoded with Encoding.ASCII, which turns any non-ASCII character
            // into '?' in the bytes.
            byte[] byteArray = Encoding.ASCII.GetBytes(RundataFile);

            // When no archive object exists the write is skipped, and the text stays only in
            // RundataFile.
            if (Experiment.Instance().objValvatroZip != null)
            {
                v.AddFile(Experiment.Instance().SelectedFilePath, "/RunData.txt", byteArray);

                // This reads the file back from the archive, so the cached text matches what was
                // stored.
                Experiment.Instance().RunDatatxtfileData = Experiment.Instance().objValvatroZip.GetTextFile("RunData.txt");
            }
        }

        /// <summary>
        /// Update Rundata sequence details live during the execution
        /// </summary>
        /// <param name="Duration"></param>
        /// <param name="ArrayIndex"></param>
        /// <param name="RunState"></param>
        public void UpdateRundataSequence(int Duration, int ArrayIndex, RunState RunState, bool IsPausedMethod = false)
        {
            // The entry that decides whether a sample is recorded comes from the auto pause set,
            // the manual pause set or the normal timeline. The pause sets match the first
            // unexecuted entry starting at or before ArrayIndex, while the timeline matches the
            // first entry whose start and end span ArrayIndex. If IsPausedMethod is true but
            // neither pause flag is set, the timeline is used.
            DynamicTimelineBasedPlateLayoutValues objSelecteditem = null;

            if (IsPausedMethod && AutoPaused == true)
            {
                objSelecteditem = PauseTimeSet.Where(t => t.StartSecond <= ArrayIndex && t.IsPausedExecuted == false).FirstOrDefault();
            }
            else if (IsPausedMethod && ManualPaused == true)
            {
                objSelecteditem = ManualPauseTimeSet.Where(t => t.StartSecond <= ArrayIndex && t.IsPausedExecuted == false).FirstOrDefault();
            }
            else
            {
                objSelecteditem = objtimelinebasedvalues.Where(t => t.StartSecond <= ArrayIndex && t.EndSecond >= ArrayIndex).FirstOrDefault();
            }

            // With no matching entry the call records nothing and raises no event.
            if (objSelecteditem != null)
            {
                bool Seccus;

                // Step and repetition come from the device, not from the matched entry. The entry
                // supplies only the set-point temperature and pressures, parsed with the success
                // flag ignored.
                string Step = DeviceService.CurrentStep.ToString();

                string Repetition = DeviceService.CurrentRepetition.ToString();

                double temperature = NumberUtil.stringToDouble(objSelecteditem.Temperature, out Seccus);
                double pressureX = NumberUtil.stringToDouble(objSelecteditem.PressureX, out Seccus);
                double pressureY = NumberUtil.stringToDouble(objSelecteditem.PressureY, out Seccus);
                short holdingReg1 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                short holdingReg2 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);
                short flowRegister = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);
                short inputFlags0 = DeviceService.getInputRegister(InputRegisters.MBI_status);

                // When the plate is sealed, the set points are replaced by live readings in
                // tenths, so an input register of 253 becomes 25.3. Temperature reads as 0.0
                // unless flags0 bit 1 is set.
                if (IsPlateSealed)
                {
                    bool isTemperatureOn = DeviceDataUtil.GetBitValue(holdingReg1, 1);
                    temperature = isTemperatureOn ? DeviceService.getInputRegister(InputRegisters.MBI_MM_THERM_A) / 10.0 : 0.0;
                    double pressureXActual = DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_C) / 10.0;
                    pressureX = pressureXActual;
                    double pressureYActual = DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_D) / 10.0;
                    pressureY = pressureYActual;
                }

                // The eight slots are filled by enum value minus one, so WellGroup values must run
                // from 1 to 8. A closed group leaves an empty string in its slot and is left out
                // of wellGroupDetails.
                string[] wellGroups = new string[8];
                short holdintReg3 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                short holdingReg4 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                short dInputRegister1 = DeviceService.getInputRegister(InputRegisters.MBI_discr_inp);

                // The gas text comes from flags2: with bit 6 clear it is "Off". Otherwise bit 8
                // chooses B over A, and bit 7 gives upper case when flow is on and lower case when
                // it is not. For example, bits 6 and 8 set with bit 7 clear give "b".
                bool isGasOn = DeviceDataUtil.GetBitValue(flowRegister, 6);
                bool isFlowOn = DeviceDataUtil.GetBitValue(flowRegister, 7);
                bool isGasB = DeviceDataUtil.GetBitValue(flowRegister, 8);
                string gas = isGasOn ? (isFlowOn ? (isGasB ? "B" : "A") : (isGasB ? "b" : "a")) : "Off";

                Dictionary<WellGroup, string> wellGroupDetails = new Dictionary<WellGroup, string>();

                foreach (WellGroup wellGroup in Enum.GetValues(typeof(WellGroup)))
                {
                    string wellGroupValue = string.Empty;
                    if (WellGroupUtil.IsWellGroupOpen(holdintReg3, wellGroup))
                    {
                        wellGroupValue = WellGroupUtil.IsWellGroupY(holdintReg3, holdingReg4, wellGroup) ? "Y" : "X";
                        wellGroupDetails.Add(wellGroup, wellGroupValue);
                    }
                    wellGroups[(int)wellGroup - 1] = wellGroupValue;
                }

                // Seconds since RunStartTime, truncated by the cast; UpdateRunDataFile compares
                // this value against m_LastSavedRunTimestamp.
                ulong timeStamp = (ulong)(DateTime.Now - Experiment.Instance().RunStartTime).TotalSeconds;

                // Each register word is stored as 16-character binary text. Convert.ToString on a
                // short gives the 16-bit two's complement form for negative values, and PadLeft
                // fills shorter ones, so 5 becomes "0000000000000101". RunState is stored as its
                // integer value.
                m_runStatusList.Add(new RunStatus
                {
                    TimeStamp = timeStamp,
                    Step = Step,
                    Repetition = Repetition,
                    V1 = wellGroups[0],
                    V2 = wellGroups[1],
                    V3 = wellGroups[2],
                    V4 = wellGroups[3],
                    V5 = wellGroups[4],
                    V6 = wellGroups[5],
                    V7 = wellGroups[6],
                    V8 = wellGroups[7],
                    X = NumberUtil.doubleToString(pressureX, "0.0"),
                    Y = NumberUtil.doubleToString(pressureY, "0.0"),
                    Temperature = NumberUtil.doubleToString(temperature, "0.0"),
                    Gas = gas,
                    Flags0 = Convert.ToString(holdingReg1, 2).PadLeft(16, '0'),
                    Flags1 = Convert.ToString(holdingReg2, 2).PadLeft(16, '0'),
                    Flags2 = Convert.ToString(flowRegister, 2).PadLeft(16, '0'),
                    Discrete_Input = Convert.ToString(dInputRegister1, 2).PadLeft(16, '0'),
                    StatusRegister = Convert.ToString(inputFlags0, 2).PadLeft(16, '0'),
                    RunState = ((int)RunState).ToString()
                });

                DynamicTimelineBasedPlateLayoutValues obj = new DynamicTimelineBasedPlateLayoutValues();

                // The display copy shows elapsed time as days:hours:minutes:seconds, so 3725
                // seconds become "0:01:02:05". It also lists the open well group numbers for each
                // pressure side.
                obj.Time = TimeSpan.FromSeconds(timeStamp).ToString(@"d\:hh\:mm\:ss");
                obj.Step = Step;
                obj.Repetition = Repetition;
                obj.GasSource = gas;
                obj.Temperature = NumberUtil.doubleToString(temperature, "0.0");
                obj.PressureX = NumberUtil.doubleToString(pressureX, "0.0");
                obj.PressureY = NumberUtil.doubleToString(pressureY, "0.0");
                obj.WellGroupsX = GetWellGroupNumber(wellGroupDetails, "X");
                obj.WellGroupsY = GetWellGroupNumber(wellGroupDetails, "Y");

                // Listeners get the display row only if subscribed; the stored sample is kept
                // either way.
                if (RunSequenceTextFileChanged != null)
                {
                    RunSequenceTextFileChanged(obj);
                }
            }
        }

        /// <summary>
        /// Get the well group number only open well groups
        /// </summary>
        /// <param name="wellGroupDetails"></param>
        /// <param name="directedPressure"></param>
        /// <returns></returns>
        private string GetWellGroupNumber(Dictionary<WellGroup, string> wellGroupDetails, string directedPressure)
        {
            // Collects the numeric value of each well group whose letter matches exactly, then
            // joins them with commas. With {1:"X", 3:"Y", 4:"X"} and "X" the result is "1,4", and
            // with no match it is an empty string.
            List<string> wellGroupValues = new List<string>();

            foreach (WellGroup wellGroup in wellGroupDetails.Keys)
            {

                if (wellGroupDetails[wellGroup] == directedPressure)
                {
                    wellGroupValues.Add(((int)wellGroup).ToString());
                }
            }

            return string.Join(",", wellGroupValues);
        }

        /// <summary>
        /// Set different brushes to a the run control wells S1, S2
        /// </summary>
        public void SetColor()
        {
            // Each well group's valve gets the colour the experiment gives for it, then the two
            // pressure colours are taken from the plate configuration.
            foreach (WellGroup wellgroup in Enum.GetValues(typeof(WellGroup)))
            {
                setValveColor(wellgroup, Experiment.Instance().GetColor(wellgroup));
            }

            this.PressureXcolor = Experiment.Instance().PlateConfiguration.PressureXcolor;
            this.PressureYcolor = Experiment.Instance().PlateConfiguration.PressureYcolor;
        }

        /// <summary>
        /// Check whether the plate layout's compound assigned
        /// </summary>
        /// <param name="wg">Well group</param>
        /// <param name="unitIndex">unit index</param>
        /// <returns></returns>
        private string GetDrugFromPlateLayoutForUnit(WellGroup wg, int UnitIndex)
        {
            // ExperimentFile must be loaded, since its NameTable is used without a check. The "on"
            // prefix is bound to the namespace the experiment XML uses, so the XPath below can
            // select its elements.
            XmlDocument doc = Experiment.Instance().ExperimentFile;
            XmlNamespaceManager xmlnsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
            xmlnsManager.AddNamespace("on", "Valvatro");
            xmlnsManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xmlnsManager.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

            // Finds the first Well whose UnitIndex and WellGroupIndex text equal the arguments,
            // with the group written as its number. Unit 2 with a group of value 3 queries
            // on:Well[on:UnitIndex='2' and on:WellGroupIndex='3']. A missing Well or Contents
            // element yields an empty string.
            XmlNode Well = doc.SelectSingleNode(string.Format("on:Experiment/on:Wells/on:Well[on:UnitIndex='{0}' and on:WellGroupIndex='{1}']", UnitIndex, (int)wg), xmlnsManager);
            string wellContents = string.Empty;
            if (Well != null)
            {
                XmlNode compoundNode = Well.SelectSingleNode("on:Contents", xmlnsManager);
                wellContents = (compoundNode != null) ? compoundNode.InnerText : string.Empty;
            }
            return wellContents;
        }
        /// <summary>
        /// Does nothing when no run protocol is loaded. Each call adds another pair of
        /// subscriptions, so calling it twice makes both handlers run twice per event.
        /// </summary>
        public void InitalizeProtocolStepChange()
        {
            if (Experiment.Instance().RunProtocolData != null)
            {

                Experiment.Instance().RunProtocolData.OnProtocolStepUpdate += new ProtocolStepUpdate(RunProtocolData_OnProtocolStepUpdate);
                Experiment.Instance().RunProtocolData.OnProtocolStepCollectionChanged += new ProtocolStepCollectionChanged(RunProtocolData_OnProtocolStepCollectionChanged);
            }
        }
    }
}
