/*
 * Drives an instrument protocol run from the dynamic timeline view and rebuilds its display
 * afterwards. The public StartRun, Pause, Resume and Abort entry points check guard flags and then
 * run StartRunSequence, PauseProtocolSequence, ResumeProtocolSequence or AbortSequence through
 * mCurrentDispatcher. Run progress is held in XYProgressValue, XYTimerValue and XYSliderValue,
 * which are shared by the device's slider event, the tick-mark calculation and the pause-mark
 * replay. Pause history comes from ExperimentReport's tab-separated pause details, or is rebuilt
 * from m_runStatusList when the report has none. Starting a run writes the RunData.txt header into
 * the experiment zip, and the repeat handler resets this state for a fresh run.
 */
using ApplicationModel;
using ClientApplication;
using CommonUIControl;
using DataExport;
using DeviceManagerInterface;
using InstrumentLogger;
using RemoteHandlerInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;

namespace ProtocolControlsViewModel
{
    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler, INotifyPropertyChanged
    {
        # region LoadRunStatusList
        /// <summary>
        /// Replaces m_runStatusList with one RunStatus per timeline value. The four device
        /// registers are read once, before the projection, so every row carries the same flag
        /// snapshot. For each valve column V1 to V8, X is tested before Y: a group listed in both
        /// gives "X", and a group in neither gives an empty string.
        /// </summary>
        public void LoadRunStatusList(List<DynamicTimelineBasedPlateLayoutValues> objlist)
        {
            // Each register is turned into a base-2 string padded to 16 characters, so 5 becomes
            // "0000000000000101" and every flag column has the same width.
            short MBR_FLAGS0 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);//mb_pid: 2
            short MBR_FLAGS1 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);//mb_pid: 3
            short MBR_FLAGS2 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);//mb_pid: 4
            short MBI_disc_inp = DeviceService.getInputRegister(InputRegisters.MBI_discr_inp);//mb_pid: 10
            m_runStatusList = objlist.Select(t => new RunStatus
            {
                TimeStamp = (ulong)t.Duration,
                Step = t.Step,
                Repetition = t.Repetition,
                V1 = t.WellGroupsX.Contains("1") ? "X" : t.WellGroupsY.Contains("1") ? "Y" : string.Empty,
                V2 = t.WellGroupsX.Contains("2") ? "X" : t.WellGroupsY.Contains("2") ? "Y" : string.Empty,
                V3 = t.WellGroupsX.Contains("3") ? "X" : t.WellGroupsY.Contains("3") ? "Y" : string.Empty,
                V4 = t.WellGroupsX.Contains("4") ? "X" : t.WellGroupsY.Contains("4") ? "Y" : string.Empty,
                V5 = t.WellGroupsX.Contains("5") ? "X" : t.WellGroupsY.Contains("5") ? "Y" : string.Empty,
                V6 = t.WellGroupsX.Contains("6") ? "X" : t.WellGroupsY.Contains("6") ? "Y" : string.Empty,
                V7 = t.WellGroupsX.Contains("7") ? "X" : t.WellGroupsY.Contains("7") ? "Y" : string.Empty,
                V8 = t.WellGroupsX.Contains("8") ? "X" : t.WellGroupsY.Contains("8") ? "Y" : string.Empty,
                X = t.PressureX,
                Y = t.PressureY,
                Temperature = t.Temperature,
                Gas = t.GasSource,
                Flags0 = Convert.ToString(MBR_FLAGS0, 2).PadLeft(16, '0'),
                Flags1 = Convert.ToString(MBR_FLAGS1, 2).PadLeft(16, '0'),
                Flags2 = Convert.ToString(MBR_FLAGS2, 2).PadLeft(16, '0'),
                Discrete_Input = Convert.ToString(MBI_disc_inp, 2).PadLeft(16, '0'),
            }).ToList();
        }

        #endregion

        #region UpdateTimeTickMarks
        /// <summary>
        /// Spreads five timeline ticks over the programmed run. Tick 1 is the run start, and ticks
        /// 2 to 4 are placed at one, two and three quarters of the summed step durations. Tick 5 is
        /// pushed to the full total. Example: type-1 steps summing to 10 and type-3/6 steps summing
        /// to 95 give a total of 105 and a quarter of 26, so the ticks fall at 0, 26, 52, 78 and
        /// 105 seconds, each shifted by the offset.
        /// </summary>
        public void UpdateTimeTickMarks()
        {
            int totalInitialDelayDuration = ProcedureStepList.Where(t => t.TypeOfStep == 1)
               .ToList().Sum(t => Convert.ToInt32(t.Duration));
            // Integer division, so any remainder of the quarter is dropped. The i == 5 branch
            // makes up for this.
            int avgTotalReadAndClockDuration = (ProcedureStepList.Where(t => t.TypeOfStep == 6 || t.TypeOfStep == 3)
                .ToList().Sum(t => Convert.ToInt32(t.Duration)) + totalInitialDelayDuration) / 4;

            int maxTotalRead2ClockDuration = ProcedureStepList.Where(t => t.TypeOfStep == 6 || t.TypeOfStep == 3).ToList()
                                .Sum(t => Convert.ToInt32(t.Duration));

            DateTime startTime = ApplicationModel.Experiment.Instance().RunStartTime;

            int totalDelayDuration = 0;
            // Offset added to ticks 2 to 5. For a finished run it is the total manual pause time.
            // During a run it is the gap between the timer and the progress values, which the
            // slider handler keeps constant as steps complete.
            int computedTickMarkValue = (Experiment.Instance().IsExperimentRunComplete ? ManualPauseDuration : XYTimerValue - XYProgressValue);

            for (int i = 1; i < 6; i++)
            {
                // Four times the truncated quarter can never be more than the total, so this
                // raises the last tick exactly to the full total (104 becomes 105 in the example
                // above).
                if ((i == 5) && (maxTotalRead2ClockDuration + totalInitialDelayDuration) > totalDelayDuration)
                {
                    totalDelayDuration += ((maxTotalRead2ClockDuration + totalInitialDelayDuration) - totalDelayDuration);
                }
                var t = TimeSpan.FromSeconds(totalDelayDuration);
                TimeSpan j = TimeSpan.FromSeconds(computedTickMarkValue);
                var updatedStartTime = startTime.AddSeconds(totalDelayDuration);

                switch (i)
                {
                    case 1:
                        // The first clock tick is the run start itself, with no offset applied.
                        ClockTickMark1 = startTime;
                        break;
                    case 2:
                        ReadTickMark2 = t.Add(j);
                        ClockTickMark2 = updatedStartTime.AddSeconds(computedTickMarkValue);
                        break;
                    case 3:
                        ReadTickMark3 = t.Add(j);
                        ClockTickMark3 = updatedStartTime.AddSeconds(computedTickMarkValue);
                        break;
                    case 4:
                        ReadTickMark4 = t.Add(j);
                        ClockTickMark4 = updatedStartTime.AddSeconds(computedTickMarkValue);
                        break;
                    case 5:
                        ReadTickMark5 = t.Add(j);
                        ClockTickMark5 = updatedStartTime.AddSeconds(computedTickMarkValue);
                        break;
                    default:
                        break;
                }

                totalDelayDuration += avgTotalReadAndClockDuration;
            }
        }

        #endregion

        # region ProtocolViewControl_OnWellGroupColorChangedEvent

        /// <summary>
        /// Handles the OnWellGroupColorChangedEvent event of the ProtocolViewControl control.
        /// </summary>
        /// <param name="WellGroup">The well group.</param>
        /// <param name="Color">The color.</param>
        private void ProtocolViewControl_OnWellGroupColorChangedEvent(WellGroup WellGroup, SolidColorBrush Color)
        {
            // Colours and timelines are only redrawn while no run sequence is running. A colour
            // change during a run is not applied by this handler.
            if (!Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {
                SetColor();
                LoadTimeLinesAsPerUnit();
            }
        }

        /// <summary>
        /// Plates the configuration_ on changed plate pressure color.
        /// </summary>
        /// <param name="color">The color.</param>
        private void PlateConfiguration_OnChangedPlatePressureColor(System.Windows.Media.Color color)
        {
            if (!Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {
                SetColor();
                LoadTimeLinesAsPerUnit();
            }
        }

        #endregion

        # region ResumeProtocolSequence

        /// <summary>
        /// Resumes the protocol sequence.
        /// </summary>
        private void ResumeProtocolSequence()
        {
            // Clearing KeepFlow and resetting CurrentExecutedStep to 0 comes before the device is
            // told to resume, so the local state is already in its resumed form when ResumeRun is
            // called.
            ManualReleased = true;
            KeepFlow = false;
            CurrentExecutedStep = 0;
            DeviceService.ResumeRun();
            LogDeviceMessage(EventType.PROTOCOL_RESUMED, "Protocol resumed");
        }

        # endregion

        # region PauseProtocolSequence

        /// <summary>
        /// Pauses the protocol sequence.
        /// </summary>
        private void PauseProtocolSequence(bool keepFlow)
        {
            // Builds a zero-length marker for the manual pause at the current progress second,
            // with start and end equal, and adds it to ManualPauseTimeSet. Step, repetition, group
            // count and gas are copied from the selected timeline value only when one exists.
            DynamicTimelineBasedPlateLayoutValues dtb = new DynamicTimelineBasedPlateLayoutValues();
            dtb.StartSecond = XYProgressValue;
            dtb.EndSecond = XYProgressValue;
            dtb.IsPausedExecuted = false;
            dtb.TypeofStep = 1;
            dtb.Duration = 0;

            if (objSelectedtimelinebasedvalue != null)
            {
                dtb.Step = objSelectedtimelinebasedvalue.Step;
                dtb.Repetition = objSelectedtimelinebasedvalue.Repetition;
                dtb.GroupRepeatCount = objSelectedtimelinebasedvalue.GroupRepeatCount;
                dtb.GasSource = objSelectedtimelinebasedvalue.GasSource;
            }

            ManualPauseTimeSet.Add(dtb);

            // The view state and the run data row both become ManualPause.
            RunState = RunState.ManualPause;

            // Each ternary yields the value itself, so the first argument is progress plus manual
            // plus programmed pause seconds and the second is progress plus programmed pause
            // seconds. Example: progress 120, manual 30, programmed 15 give 165 and 135.
            UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration),
                XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), RunState.ManualPause, false);
            PauseSamplingCount = 0;
            // The sampling timer is stopped and its pause sample count reset before the pause
            // flags are set and the device is paused.
            ObjTimer.Stop();
            ManualPaused = true;
            KeepFlow = keepFlow;
            ManualReleased = false;

            // The pause notification mail is only sent when the client has wait-pause mails
            // enabled. It is sent on a new thread so the dispatcher thread does not wait for the
            // mail to go out.
            if (ClientApplication.ClientApplication.Instance().IsWaitPauseSelected)
            {
                new Thread(x => ApplicationModel.Experiment.Instance().SendEmail("Experiment Pause: Manual pause occured at " +
                    DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"), "Manual Pause: " + Path.GetFileName(Experiment.Instance().SelectedSaveExperimentFilePath))).Start();
            }

            // keepFlow is passed to the device as well as being stored in KeepFlow.
            DeviceService.PauseRun(keepFlow);

            XYTimerValue -= 1;
            LogDeviceMessage(EventType.PROTOCOL_PAUSED, "Protocol paused");
            if (OnLogMainProtocolFile != null) OnLogMainProtocolFile(EventType.PROTOCOL_PAUSED);
        }

        # endregion

        # region LogDeviceMessage

        /// <summary>
        /// Logs the device message.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="message">The message.</param>
        private void LogDeviceMessage(EventType eventType, string message)
        {
            // Every protocol audit message in this class goes through this single call to the
            // instrument logger.
            InstrumentLogger.InstrumentLogger.Instance().LogMessage(eventType, message);
        }

        # endregion

        #region StartRunSequence
        /// <summary>
        /// Starts a run, assuming that StartRun's checks have passed. RunStartTime is set before
        /// CreateRunTextFile because the file header writes that time. The progress counters are
        /// zeroed while both timers are stopped, and the timers are only started again after all
        /// the reset steps.
        /// </summary>
        public void StartRunSequence()
        {

            // Subscribes the handler that advances the slider as the device reports each executed
            // step's duration.
            DeviceService.OnAdjustDynamicTimeLineSliderPosition += DeviceService_OnAdjustDynamicTimeLineSliderPosition;

            KeepFlow = false;
            m_runStatusList.Clear();

            Experiment.Instance().IsProcedureModeRunSequenseRunning = true;
            Experiment.Instance().RunStartTime = DateTime.Now;
            m_runComplete = false;

            if (DeviceService != null)
            {
                // A fresh error and warning list is created for the run. SendEmail at the end of
                // this method reads it.
                Experiment.Instance().ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();

                DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);//mb_pid: 2
                DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);//mb_pid: 3
                DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);//mb_pid: 4
                DeviceService.getHoldingRegister(HoldingRegisters.MBR_MM_H_CNTRL);//mb_pid: 27

                string auditLogMsg = string.Format("Protocol started (ExpManifold: {0} ExpPlate: {1} ExpPlateSN: {2})",
                    Experiment.Instance().SelectedManiFoldName, Experiment.Instance().SelectedPlateName, Experiment.Instance().PlateBarcode);

                LogDeviceMessage(EventType.PROTOCOL_STARTED, auditLogMsg);
                DeviceService.RunProtocolSequence(Experiment.Instance().RunProtocol);
                RunState = RunState.Running;
                // The remaining-time counter begins at the device's total wait duration, read
                // after the protocol has been handed to the device.
                m_sequenceLeftTime = DeviceService.TotalWaitDuration;
            }

            if (OnLogMainProtocolFile != null) OnLogMainProtocolFile(EventType.PROTOCOL_STARTED);

            CreateRunTextFile();

            SamplingCount = 0;
            XYProgressValue = 0;
            XYTimerValue = 0;
            XYSliderValue = 0;
            IsAborted = false;
            ObjTimer.Stop();

            m_objTimelineTimer.Stop();

            IsAbortEnable = true;
            IsPauseEnable = true;
            ManualPauseTimeSet = new List<DynamicTimelineBasedPlateLayoutValues>();
            PauseDuration = 0;
            ManualPauseDuration = 0;
            CurrentExecutedStep = 0;
            ZeroPauseDuration = 0;

            // Marks every programmed pause as not yet executed, so each one can fire again in this
            // run.
            foreach (DynamicTimelineBasedPlateLayoutValues eachPauseTimeSet in PauseTimeSet)
            {
                eachPauseTimeSet.IsPausedExecuted = false;
            }

            // Repeat controls that are visible are locked for the duration of the run. The repeat
            // handler unlocks all steps again.
            foreach (ProcedureStep procedureStep in Experiment.Instance().RunProtocolData.StepList)
            {
                if (procedureStep.IsRepeatControlVisible)
                {
                    procedureStep.IsRepeatEnabled = false;
                }
            }

            ObjTimer.Start();
            m_objTimelineTimer.Start();

            SendEmail();

            if (OnAircontrollerStateChanged != null) OnAircontrollerStateChanged();
        }
        #endregion

        #region DynamicTimelineViewModel_OnAdjustDynamicTimeLineSliderPosition
        /// <summary>
        /// Adds the reported duration to the running total of executed step time and moves the
        /// slider to that total. The timer is advanced by the same amount the progress moves, which
        /// keeps the timer-minus-progress gap fixed. Example: progress 100, timer 500 and a new
        /// total of 120 give a diff of 20, so the timer becomes 520 and progress becomes 120.
        /// </summary>
        void DeviceService_OnAdjustDynamicTimeLineSliderPosition(int duration)
        {
            m_totalExecutedStepsDuration += duration;

            if (XYSliderValue != m_totalExecutedStepsDuration)
            {
                XYSliderValue = m_totalExecutedStepsDuration;
                int diff = XYSliderValue - XYProgressValue;
                XYTimerValue += diff;
                XYProgressValue = m_totalExecutedStepsDuration;
            }
        }
        #endregion

        #region SendEmail
        /// <summary>
        /// Builds one mail from the uncleared errors and warnings, limited to the kinds the client
        /// has chosen to receive. The first kind found opens the subject, and the other kind is
        /// appended with a slash, for example ERRORSTR followed by "/Warning". Nothing is sent when
        /// no entry qualifies.
        /// </summary>
        private void SendEmail()
        {
            try
            {
                if (Experiment.Instance().ErrorWarningsList.Count > 0)
                {
                    string subject = string.Empty, messageBody = string.Empty;
                    foreach (ErrorsAndWarnings errAndwarning in Experiment.Instance().ErrorWarningsList)
                    {
                        if (string.Equals(errAndwarning.Type, ERRORSTR) && !errAndwarning.IsErrorCleared && ClientApplication.ClientApplication.Instance().IsErrorSelected)
                        {
                            if (!subject.Contains(ERRORSTR))
                            {
                                subject += string.IsNullOrEmpty(subject) ? ERRORSTR : "/Error";
                            }

                            messageBody += errAndwarning.ErrorDateTime.ToString("dd-MMM-yyyy HH:mm:ss") + ": " + errAndwarning.Type + ": " + errAndwarning.Reason + "\n";
                        }
                        else if (string.Equals(errAndwarning.Type, WARNINGSTR) && !errAndwarning.IsErrorCleared && ClientApplication.ClientApplication.Instance().IsWarningSelected)
                        {
                            if (!subject.Contains(WARNINGSTR))
                            {
                                subject += string.IsNullOrEmpty(subject) ? WARNINGSTR : "/Warning";
                            }

                            messageBody += errAndwarning.ErrorDateTime.ToString("dd-MMM-yyyy HH:mm:ss") + ": " + errAndwarning.Type + ": " + errAndwarning.Reason + "\n";
                        }
                    }

                    // The experiment file name is appended to the subject, and the mail goes out
                    // on a new thread. An exception thrown inside that thread is outside this try
                    // block.
                    if (!string.IsNullOrEmpty(messageBody))
                    {
                        subject = subject + ": " + Path.GetFileName(Experiment.Instance().SelectedSaveExperimentFilePath);
                        new Thread(x => SendMail(messageBody, subject)).Start();
                    }
                }
            }
            catch (Exception)
            {
                // Only failures while building the message or starting the thread reach this
                // message box.
                CommonUIControl.ValvatroMessageBox.Show("Check your internet connection or Provide correct username and password", "VALVATRO2", Buttons.OK, Icons.Error);
            }
        }
        #endregion

        /// <summary>
        /// Sends the collected error and warning mail; the same job as Experiment.SendEmail.
        /// </summary>
        private void SendMail(string body, string subject)
        {
            // A thin wrapper, so the mail thread in SendEmail has a method to call.
            Experiment.Instance().SendEmail(body, subject);
        }

        # region LoadProgrammedPauseExecutedSteps

        /// <summary>
        /// Loads the programmed pause executed steps.
        /// </summary>
        public void LoadProgrammedPauseExecutedSteps()
        {
            // Each pause row has tab-separated fields: start second, step, repetition, a constant
            // 0, duration in seconds and kind. The durations of "Programmed" rows are added to
            // PauseDuration, which this method never resets; LoadLastRunHistory sets it to 0
            // first. The comparison here is case-sensitive.
            string result = ExperimentReport.Instance().GetPauseDetails();
            string[] results = result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in results)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    string[] values = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (values[5] == "Programmed")
                    {
                        PauseDuration += Convert.ToInt32(values[4]);
                    }
                }
            }
        }

        # endregion

        # region LoadPauseMarks

        /// <summary>
        /// Loads the pause marks.
        /// </summary>
        public void LoadPauseMarks()
        {
            // Replays recorded pauses for the timeline. For each row XYProgressValue is set to
            // that pause's position before PROTOCOL_PAUSED is raised, and the original value is
            // restored at the end.
            int tempXYProgressValue = XYProgressValue;
            Console.WriteLine("tempXYProgressValue" + tempXYProgressValue);
            string result = ExperimentReport.Instance().GetPauseDetails();

            // When the report has no pause rows, they are rebuilt from m_runStatusList in the same
            // format.
            if (string.IsNullOrEmpty(result))
            {
                result = GetPauseDetails();
            }

            int pauseTotalSeconds = 0;

            string[] results = result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in results)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    string[] values = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int totalSeconds;

                    // Rows whose first field is not an integer are skipped entirely and add
                    // nothing to pauseTotalSeconds.
                    if (int.TryParse(values[0], out totalSeconds))
                    {
                        if (string.Equals(values[5], "Programmed", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // A programmed pause is placed at its StartSecond in PauseTimeSet when
                            // a pause with the same step exists there. Otherwise the row's start
                            // second is used.
                            DynamicTimelineBasedPlateLayoutValues objPauseValues = PauseTimeSet.Where(item => item.Step == values[1]).FirstOrDefault();
                            if (objPauseValues != null)
                            {
                                XYProgressValue = objPauseValues.StartSecond;
                            }
                            else
                            {
                                // Removes the pause time already accumulated, so positions are
                                // given in run time rather than wall time. Example: rows starting
                                // at 50 (10 s) and 200 (20 s) give 49 for the first, then 200 - 10
                                // + 1 = 191 for the second.
                                XYProgressValue = pauseTotalSeconds == 0 ? Convert.ToInt32(values[0]) - 1 : Convert.ToInt32(values[0]) - pauseTotalSeconds + 1;
                            }
                        }
                        else
                        {
                            XYProgressValue = pauseTotalSeconds == 0 ? Convert.ToInt32(values[0]) - 1 : Convert.ToInt32(values[0]) - pauseTotalSeconds + 1;
                        }

                        pauseTotalSeconds += Convert.ToInt32(values[4]);


                        if (OnLogMainProtocolFile != null) OnLogMainProtocolFile(EventType.PROTOCOL_PAUSED);
                    }
                }
            }

            // Restores the live progress after the replay has moved it.
            XYProgressValue = tempXYProgressValue;

            // When the run is paused now, by the user or by the device sequence, one more
            // PROTOCOL_PAUSED is raised for the current pause.
            if (ManualPaused || (DeviceService != null && DeviceService.IsSequencePaused))
            {
                if (OnLogMainProtocolFile != null) OnLogMainProtocolFile(EventType.PROTOCOL_PAUSED);
            }
        }
        # endregion

        # region GetPauseDetails

        /// <summary>
        /// Gets the pause details.
        /// </summary>
        /// <returns></returns>
        private string GetPauseDetails()
        {
            // Each pause-start row (manual or programmatic) records a start. Each later resume row
            // emits one line measured from that start: resumed by the user gives "Paused", resumed
            // by the program gives "Programmed".
            string pauseDetails = string.Empty;
            // Holds the start of the most recent pause. A resume row with no earlier pause row is
            // measured from 0. Example: a pause at 120 followed by a user resume at 150 gives
            // "120, step, repetition, 0, 30, Paused" separated by tabs.
            int previousTimeStamp = 0;

            foreach (RunStatus run in m_runStatusList)
            {
                if (Convert.ToInt32(run.RunState) == (int)RunState.ManualPause || Convert.ToInt32(run.RunState) == (int)RunState.ProgramaticPauseKeepFlow
                    || Convert.ToInt32(run.RunState) == (int)RunState.ProgramaticPauseOffFlow)
                {
                    previousTimeStamp = Convert.ToInt32(run.TimeStamp);
                }

                if (Convert.ToInt32(run.RunState) == (int)RunState.ResumeByUser)
                {
                    pauseDetails += previousTimeStamp + "\t" + run.Step + "\t" + run.Repetition + "\t" + "0" + "\t" +
                        (Convert.ToInt32(run.TimeStamp) - previousTimeStamp) + "\t" + "Paused" + "\n";
                }
                else if (Convert.ToInt32(run.RunState) == (int)RunState.ResumeByProgram)
                {
                    pauseDetails += previousTimeStamp + "\t" + run.Step + "\t" + run.Repetition + "\t" + "0" + "\t" +
                        (Convert.ToInt32(run.TimeStamp) - previousTimeStamp) + "\t" + "Programmed" + "\n";
                }
            }

            return pauseDetails;
        }

        # endregion

        #region CreateRunTextFile

        /// <summary>
        /// Joins the given fields with tabs to make one line of the run data file.
        /// </summary>
        string tabJoin(string[] strs)
        {
            return string.Join("\t", strs);
        }

        /// <summary>
        /// Returns def when str is null or empty, otherwise str.
        /// </summary>
        string defaultStrVal(string str, string def)
        {
            if (!string.IsNullOrEmpty(str))
                return str;
            else
                return def;
        }

        /// <summary>
        /// Writes the RunData.txt header into the experiment zip. The header holds the instrument,
        /// version and gas lines, then the start time as six separate fields (not zero-padded),
        /// then a 21-column heading row. The text is also kept in RundataFile. ASCII encoding turns
        /// any non-ASCII character, for example in a gas name, into '?'.
        /// </summary>
        public void CreateRunTextFile()
        {

            m_objfile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", "");
            DateTime startTime = Experiment.Instance().RunStartTime;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("### Valvatro G2 Data");
            // The version falls back to "1.0.0" when the application reports none.
            sb.AppendLine(tabJoin(new string[] {"### Version", defaultStrVal(ClientApplication.ClientApplication.Instance().ApplicationVersion, "1.0.0") }));
            sb.AppendLine(tabJoin(new string[] {"### Instrument Serial Number", ClientApplication.ClientApplication.Instance().InstrumentSerialNumber }));
            sb.AppendLine(tabJoin(new string[] { "### Gas A", Experiment.Instance().GetCurrentGasName("GasName", "GasA") }));
            sb.AppendLine(tabJoin(new string[] { "### Gas B", Experiment.Instance().GetCurrentGasName("GasName", "GasB") }));

            sb.AppendLine(tabJoin(new string[] {
                "### Acquisition Started", startTime.Year.ToString(), startTime.Month.ToString(), startTime.Day.ToString(),
                        startTime.Hour.ToString(), startTime.Minute.ToString(), startTime.Second.ToString()}));
            sb.AppendLine(tabJoin(new string[] { "TimeStamp", "Step", "Repetition", "V1", "V2", "V3", "V4", "V5", "V6", "V7", "V8", "X", "Y", "Temperature",
                        "Gas", "Flags0", "Flags1", "Flags2", "Discrete_Input", "StatusRegister", "RunState" }));
            RundataFile = sb.ToString();
            byte[] rundataText = ASCIIEncoding.ASCII.GetBytes(RundataFile);

            Experiment.Instance().objValvatroZip.AddFile(Experiment.Instance().SelectedFilePath, "/RunData.txt", rundataText);
        }

        #endregion

        #region LoadLastRunHistory

        /// <summary>
        /// Loads the history of the last run.
        /// </summary>
        public void LoadLastRunHistory()
        {
            // Rebuilds the timeline for a finished run. PauseDuration must be zeroed first because
            // LoadProgrammedPauseExecutedSteps only adds to it.
            PauseDuration = 0;
            ManualPauseDuration = ExperimentReport.Instance().GetTotalManualPauseDuration();
            LoadProgrammedPauseExecutedSteps();

            // Timer length is the programmed step time plus all manual pause time.
            XYTimerValue = ProcedureStepList.Where(t => t.TypeOfStep == 1).ToList().Sum(t => Convert.ToInt32(t.Duration))
                + ProcedureStepList.Where(t => t.TypeOfStep == 6 || t.TypeOfStep == 3).ToList().Sum(t => Convert.ToInt32(t.Duration))
                + ManualPauseDuration;
            // Progress is wall time minus both kinds of pause, rounded to whole seconds. Example:
            // 400 s between start and end, with 30 s manual and 20 s programmed, gives 350.
            XYProgressValue = Convert.ToInt32((Experiment.Instance().RunEndTime - Experiment.Instance().RunStartTime).TotalSeconds)
                - ManualPauseDuration - PauseDuration;
            // The slider keeps this value because LoadPauseMarks moves XYProgressValue while it
            // runs. The final assignment sets progress back from the slider.
            XYSliderValue = XYProgressValue;

            UpdateTimeTickMarks();
            LoadPauseMarks();

            XYProgressValue = XYSliderValue;
        }

        #endregion

        /// <summary>
        /// Resets the view model so the same protocol can be run again. Clearing the save path and
        /// setting IsExperimentFileChanged make StartRun refuse to start until the experiment has
        /// been saved again.
        /// </summary>
        private void DynamicTimelineViewModel_OnRepeatExperiment()
        {
            m_LastSavedRunTimestamp = 0;

            Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
            StartTime = string.Empty;
            NextStepTime = string.Empty;
            CurrentStepComment = string.Empty;
            CurrentStepOfAllStep = string.Empty;
            ElapsedTime = string.Empty;
            RemainingTime = string.Empty;
            TimeAtFinish = string.Empty;
            m_runStatusList.Clear();
            Experiment.Instance().IsExperimentFileChanged = true;
            Experiment.Instance().IsExperimentRunComplete = false;
            Experiment.Instance().ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();
            Experiment.Instance().RunDatatxtfileData = string.Empty;
            m_objtimelinebasedvalues.Clear();
            m_objSelectedtimelinebasedvalue = null;
            XYProgressValue = 0;
            XYSliderValue = 0;
            XYTimerValue = 0;
            SamplingCount = 0;
            PauseTimeSet.Clear();
            objtimelinebasedvalues.Clear();
            objSelectedtimelinebasedvalue = new DynamicTimelineBasedPlateLayoutValues();
            LoadTimeLinesAsPerUnit();

            if (DeviceService != null)
            {
                // Device data, communication-log and message-removal events are subscribed again
                // here for the repeated run.
                DeviceService.OnRefreshDeviceData += new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                DeviceService.OnLogCommunicationMessage += new LogCommunicationMessage(m_deviceService_OnLogCommunicationMessage);
                DeviceService.OnRemoveCommunicationMessage += new RemoveCommunicationMessage(m_deviceService_OnRemoveCommunicationMessage);
            }

            // Unlike the run start, which locks only visible repeat controls, this re-enables
            // repeat on every step.
            foreach (ProcedureStep procedureStep in Experiment.Instance().RunProtocolData.StepList)
            {
                procedureStep.IsRepeatEnabled = true;
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify Property Changed
        /// </summary>
        /// <param name="propertyName">string PropertyNme</param>
        private void Notify(string propertyName)
        {
            // The event is only raised when at least one handler is attached.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Run

        /// <summary>
        /// Starts the run.
        /// </summary>
        /// <returns>True or False</returns>
        public bool StartRun()
        {
            // Refuses to start unless the plate is sealed, and then also unless a file and a save
            // path are set, the file is unchanged, no run is running or complete, and there is no
            // uncleared error other than the sealed flag. Otherwise the run is started through
            // mCurrentDispatcher.Invoke and true is returned.
            bool status = true;

            if (!IsPlateSealed)
            {
                return false;
            }

            if (string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath) || string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath)
                || Experiment.Instance().IsExperimentFileChanged || Experiment.Instance().IsProcedureModeRunSequenseRunning
                || Experiment.Instance().IsExperimentRunComplete || PlateManifoldVM.WarningList.Where(r => r.Type == ERRORSTR && r.ErrorEventType != EventType.FLG_SYS_SEALED && !r.IsErrorCleared).Count() > 0)
            {
                return false;
            }

            mCurrentDispatcher.Invoke(new Action(() =>
            {
                StartRunSequence();
                // Marks the run as complete straight after starting. This makes any further
                // StartRun return false until the repeat handler clears the flag.
                Experiment.Instance().IsExperimentRunComplete = true;
            }));
            return status;
        }

        /// <summary>
        /// Pause the Run.
        /// </summary>
        /// <returns>True or False</returns>
        public bool Pause(bool keepflow)
        {
            // Returns false only when pausing is disabled. Otherwise the pause runs through
            // mCurrentDispatcher.Invoke.
            bool status = true;
            if (!IsPauseEnable)
            {
                return false;
            }
            mCurrentDispatcher.Invoke(new Action(() => PauseProtocolSequence(keepflow)));
            return status;
        }

        /// <summary>
        /// Resume the Run.
        /// </summary>
        /// <returns>True or False</returns>
        public bool Resume()
        {
            // Returns true even when nothing is paused, in which case no resume is attempted.
            // Resuming is gated by IsPauseEnable.
            bool status = true;
            if (AutoPaused || ManualPaused)
            {
                if (!IsPauseEnable)
                {
                    return false;
                }
                mCurrentDispatcher.Invoke(new Action(() => ResumeProtocolSequence()));

            }
            return status;
        }

        /// <summary>
        /// Abort the Run.
        /// </summary>
        /// <returns>True or False</returns>
        public bool Abort()
        {
            // Returns false only when abort is disabled. Otherwise AbortSequence runs through
            // mCurrentDispatcher.Invoke.
            bool status = true;
            if (!IsAbortEnable)
            {
                return false;
            }
            mCurrentDispatcher.Invoke(new Action(() => AbortSequence()));
            return status;
        }

        /// <summary>
        /// To Seal the Clients instrument
        /// </summary>
        /// <returns>true or false</returns>
        public bool Seal()
        {

            // Sealing is delegated to the client application, and its result is returned
            // unchanged.
            return ClientApplication.ClientApplication.Instance().Seal();
        }

        public bool ClearErrors()
        {
            // Errors are cleared through mCurrentDispatcher.Invoke, and true is returned in all
            // cases.
            mCurrentDispatcher.Invoke(new Action(() => ClientApplication.ClientApplication.Instance().ClearErrors()));
            return true;
        }
        #endregion
    }
}
