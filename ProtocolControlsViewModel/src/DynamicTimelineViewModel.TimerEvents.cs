/*
 * Runs a protocol from two timer callbacks that share this view model's pause bookkeeping.
 * ObjTimer_Elapsed is the run clock: each tick it advances XYProgressValue and XYSliderValue and
 * writes a run-data row every tenth tick. When it reaches a PauseTimeSet entry at the current
 * position, it stops itself and sets AutoPaused. m_objTimelineTimer_Elapsed tracks wall-clock time
 * since the run started, ends automatic pauses (timed and wait-for-user) and user pauses from
 * ManualPauseTimeSet, and restarts ObjTimer when a pause ends. Pause positions are compared
 * against XYProgressValue shifted by PauseDuration, the total of timed pauses already served.
 */
using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using DataExport;
using DeviceManagerInterface;
using InstrumentLogger;
using RemoteHandlerInterface;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace ProtocolControlsViewModel
{
    /// <summary>
    /// This code is used to display the complete 
    /// protocol timeline based values to the user.
    /// </summary>
    
    public partial class DynamicTimelineViewModel : INotifyPropertyChanged, IRemoteRunSequenceHandler
    {
        #region Event Handler

        /// <summary>
        /// Event handler for 'm_objTimelineTimer' timer
        /// works when auto pause and  manual pause is happening
        /// </summary>
        public void m_objTimelineTimer_Elapsed(object sender, EventArgs e)
        {
            // XYTimerValue is wall-clock seconds since Experiment.RunStartTime, so it keeps
            // growing during pauses, unlike XYProgressValue, which only ObjTimer_Elapsed advances.
            XYTimerValue = (int)(DateTime.Now - Experiment.Instance().RunStartTime).TotalSeconds;
            if (StartRunTimerChanged != null)
            {
                StartRunTimerChanged();
            }
            if (Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {
                // Redraws the tick marks whenever wall time and protocol progress differ by a
                // whole number of minutes, e.g. timer 190 and progress 130 give 60, which
                // triggers; a gap of 0 also triggers.
                if ((XYTimerValue - XYProgressValue) % 60 == 0)
                {
                    {
                        UpdateTimeTickMarks();
                    }
                }
            }
            else
            {
                // Once the experiment no longer reports the sequence running, the tick aborts and
                // skips all pause handling.
                AbortSequence();
                return;
            }

            // Looks for an unexecuted timed pause (step type 1, non-zero Duration) whose
            // StartSecond..EndSecond window holds the shifted position XYProgressValue +
            // PauseDuration; while progress is 0 only entries starting at or before 0 qualify.
            // Example: progress 120, PauseDuration 0, entry 120..180 matches.
            if (PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && t.Duration != 0 && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).Count() > 0)
            {
                DynamicTimelineBasedPlateLayoutValues objTimelineValues = PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).FirstOrDefault();
                if (objTimelineValues != null)
                {
                    // The pause ends once wall time, less manual and zero-duration pause time,
                    // reaches its EndSecond. Example: entry ends at 180, run started 190 s ago,
                    // ManualPauseDuration 5 and ZeroPauseDuration 0 give 185, so it resumes; at
                    // 175 it keeps waiting.
                    if ((objTimelineValues.EndSecond) <= (XYTimerValue - (ManualPauseDuration + ZeroPauseDuration)) && AutoPaused)
                    {
                        if (PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).FirstOrDefault() != null)
                        {
                            // Adding the served Duration to PauseDuration shifts every later
                            // position lookup past this entry, so the same window no longer
                            // matches on the next tick.
                            PauseDuration = PauseDuration + PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).FirstOrDefault().Duration;
                            RunState = RunState.Running;
                            // The resume row's first argument includes manual pause time and the
                            // second only timed pause time; PauseDuration here already includes
                            // the pause just ended.
                            UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), RunState.ResumeByProgram, true);
                            // Marks the first unexecuted type-1 entry in PauseTimeSet as executed,
                            // which removes it from later lookups and from the completion count in
                            // ObjTimer_Elapsed.
                            PauseTimeSet.Where(t => ((t.TypeofStep == 1) && !(t.IsPausedExecuted == true))).FirstOrDefault().IsPausedExecuted = true;
                        }
                        if (OnLogMainProtocolFile != null) { OnLogMainProtocolFile(EventType.PROTOCOL_RESUMED); }
                        PauseSamplingCount = 0;
                        // Restarting ObjTimer hands position tracking back to the run clock, which
                        // ObjTimer_Elapsed stopped on entering the pause.
                        ObjTimer.Start();
                        IsPauseEnable = true;
                        AutoPaused = false;
                        DeviceService.ResumeRun();
                    }
                    else if (AutoPaused)
                    {
                        // While a timed pause runs, a Paused row is written every tenth tick: the
                        // counter is 0 when the pause begins, so the first row comes on the
                        // eleventh tick and then every ten.
                        if (PauseSamplingCount == 10)
                        {
                            RunState = RunState.Paused;
                            UpdateRundataSequence(XYTimerValue - 1, XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), RunState.Paused, true);
                            PauseSamplingCount = 0;
                        }
                        PauseSamplingCount++;
                    }
                }
            }
            else if (PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.StartSecond == t.EndSecond) && (t.Duration == 0) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).Count() > 0 && !AutoReleased && AutoPaused)
            {
                // Handles a wait-for-user entry (StartSecond equal to EndSecond, Duration 0) that
                // the run clock stopped on; with no time bound, it stays paused until
                // ManualReleased is set.
                if (ManualReleased)
                {
                    RunState = RunState.Running;
                    // Resumes without adding to PauseDuration, since a zero-duration entry
                    // occupies no timeline seconds.
                    UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), RunState.ResumeByUser, true);
                    // Marks the matching zero-duration entry executed so the run clock does not
                    // stop on it again.
                    PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.StartSecond == t.EndSecond) && (t.Duration == 0) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).FirstOrDefault().IsPausedExecuted = true;
                    PauseSamplingCount = 0;
                    if (OnLogMainProtocolFile != null) { OnLogMainProtocolFile(EventType.PROTOCOL_RESUMED); }
                    ObjTimer.Start();
                    ManualPaused = false;
                    ManualReleased = false;
                    AutoPaused = false;
                    IsPauseEnable = true;
                    IsZeroDurationExcuted = false;
                }
                else
                {
                    if (PauseSamplingCount == 10)
                    {
                        RunState = RunState.Paused;
                        // The second argument is PauseDuration - 1 once any timed pause has been
                        // served, and 0 otherwise.
                        UpdateRundataSequence(XYTimerValue - 1, XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 1), RunState.Paused, true);
                        PauseSamplingCount = 0;
                    }
                    PauseSamplingCount++;
                }
            }

            /////////////////Programatic PAUSE//////////////////
            if (ManualPauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.StartSecond == t.EndSecond) && (t.Duration == 0) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).Count() > 0)
            {
                // User pauses come from ManualPauseTimeSet with the same zero-duration match; a
                // release resumes only while ManualPaused is set, and the early return ends the
                // tick.
                if (ManualReleased && ManualPaused)
                {
                    RunState = RunState.Running;
                    UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), RunState.ResumeByUser, false);
                    ManualPauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.StartSecond == t.EndSecond) && (t.Duration == 0) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).FirstOrDefault().IsPausedExecuted = true;
                    PauseSamplingCount = 0;
                    if (OnLogMainProtocolFile != null)
                        OnLogMainProtocolFile(EventType.PROTOCOL_RESUMED);

                    ObjTimer.Start();
                    ManualPaused = false;
                    ManualReleased = false;
                    IsPauseEnable = true;
                    return;

                }
                if (ManualPaused)
                {
                    if (PauseSamplingCount == 10)
                    {
                        RunState = RunState.Paused;
                        UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 1), RunState.Paused, true);
                        PauseSamplingCount = 0;
                    }
                    // ManualPauseDuration grows by one per tick while paused, so each tick counts
                    // as one second; the total is subtracted in the timed-pause end check and
                    // added to the first argument of each run-data row.
                    ManualPauseDuration = ManualPauseDuration + 1;
                    PauseSamplingCount++;
                    // The pause control is offered only when the plate is sealed, neither CEPC
                    // leak flag is set and the device reports no errors; otherwise it is disabled
                    // and the tick ends.
                    if (IsPlateSealed == true && IsCEPC_CLEAK_ERROR != true && IsCEPC_DLEAK_ERROR != true && DeviceService.ErrorCount <= 0)
                    {
                        IsPauseEnable = true;
                    }
                    else
                    {
                        IsPauseEnable = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for 'ObjTimer_Elapsed' timer
        /// protocol timer event for regular basic execution
        /// works when every second state change
        /// </summary>
        public void ObjTimer_Elapsed(object sender, EventArgs e)
        {
            // After abort or completion IsAborted stays true, so each later tick only calls
            // AbortSequence and updates the counters at the end.
            if (IsAborted)
            {
                AbortSequence();
            }
            else
            {
                // Completion is checked only while the device's remaining wait is one second or
                // less.
                if (DeviceService.TotalWaitDuration.TotalSeconds <= 1)
                {
                    // Detaches the slider-adjust handler from DeviceService before completion is
                    // checked.
                    DeviceService.OnAdjustDynamicTimeLineSliderPosition -= new DeviceManagerInterface.AdjustDynamicTimeLineSliderPosition(DeviceService_OnAdjustDynamicTimeLineSliderPosition);

                    // Counts unexecuted entries of every step type; the run finishes once none are
                    // left or the experiment stops reporting the sequence running.
                    int totalPauseCount = PauseTimeSet.Where(item => item.IsPausedExecuted == false).Count();
                    //Total sequence run is completed
                    if (totalPauseCount == 0 || !Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        ObjTimer.Stop();
                        m_objTimelineTimer.Stop();
                        Experiment.Instance().RunEndTime = DateTime.Now;

                        if (!IsAborted)
                        {
                            // On a normal finish, progress and slider jump to the summed Duration
                            // of all perfusion and universal steps, e.g. steps of 300 and 120 give
                            // 420.
                            XYProgressValue = (int)(ProcedureStepList.Where(t => t.TypeOfStep == (int)StepType.TPerfusionStep || t.TypeOfStep == (int)StepType.TUniversalStep).ToList().Sum(t => Convert.ToInt32(t.Duration)));
                            XYSliderValue = XYProgressValue;
                        }
                        // Setting IsAborted sends every later tick to the abort branch, so
                        // completion runs once.
                        IsAborted = true;
                        IsAbortEnable = false;
                        IsPauseEnable = false;

                        // A final RunComplete row is written only if at least one tick was
                        // sampled; its second argument uses PauseDuration - 2 once pauses have
                        // been served.
                        if (SamplingCount != 0)
                        {
                            RunState = RunState.idle;
                            UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 2), RunState.RunComplete, false);
                            SamplingCount = 0;
                        }
                        Experiment.Instance().IsProcedureModeRunSequenseRunning = false;
                        LogDeviceMessage(EventType.PROTOCOL_ENDED_SUCCESSFULLY, "Protocol ended successfully");

                        m_runComplete = true;
                        // Reads RunData.txt back from the experiment archive before
                        // UpdateRunDataFile and the optional PDF export, both of which run on this
                        // thread.
                        Experiment.Instance().RunDatatxtfileData = Experiment.Instance().objValvatroZip.GetTextFile("RunData.txt");
                        if (OnLogMainProtocolFile != null)
                        {
                            OnLogMainProtocolFile(EventType.PROTOCOL_ENDED_SUCCESSFULLY);
                        }
                        if (StartRunTimerChanged != null)
                        {
                            StartRunTimerChanged();
                        }
                        UpdateRunDataFile();
                        //sending automatic pdf if it is selected.
                        if (ClientApplication.ClientApplication.Instance().IsAutomaticallyPdfSave)
                            ExperimentReport.Instance().ExportDocument(false);

                        // Returning here skips the sampling counter and remaining-time updates for
                        // the final tick.
                        return;
                    }
                }
                // Every tenth tick (SamplingCount 0, 10, 20, ...) writes a Running row.
                if ((SamplingCount % 10) == 0)
                {
                    RunState = RunState.Running;
                    UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 1), RunState.Running, false);
                    // This lookup compares StartSecond against PauseDuration alone (or 0 while
                    // progress is 0). On a match, it advances progress and slider while the slider
                    // is below the total timeline duration.
                    if (PauseTimeSet.Where(t => (t.StartSecond <= (XYProgressValue > 0 ? ((PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && t.TypeofStep == 1 && !(t.IsPausedExecuted == true)).Count() > 0)
                    {
                        if (XYSliderValue < objtimelinebasedvalues.Sum(t => t.Duration))
                        {
                            if (XYProgressValue != XYSliderValue)
                            {
                                // While slider and progress differ, ProgressBarCount counts ticks;
                                // on the tenth, the slider snaps to progress and the count resets.
                                // The slider steps forward alone only when the count is 0.
                                // Example: slider 50, progress 52, count 0 gives count 1, so only
                                // progress moves.
                                if (ProgressBarCount == 10)
                                {
                                    XYSliderValue = XYProgressValue;
                                    ProgressBarCount = 0;
                                }
                                else
                                {
                                    ProgressBarCount++;
                                }
                            }
                            if (ProgressBarCount == 0)
                            {
                                XYSliderValue += 1;
                            }
                            XYProgressValue += 1;
                        }


                    }
                }
                // A timed pause entry at the shifted position starts an automatic pause on this
                // tick.
                if (PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && t.Duration != 0) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && !(t.IsPausedExecuted == true) && t.TypeofStep == 1).Count() > 0)
                {
                    if ((SamplingCount % 10) == 0)
                    {
                        RunState = RunState.Running;
                        UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 1), RunState.Running, false);
                    }

                    // Resets the pause sample counter and marks the pause as automatic, so
                    // m_objTimelineTimer_Elapsed handles its end.
                    PauseSamplingCount = 0;
                    AutoPaused = true;
                    AutoReleased = false;
                    ManualPaused = false;
                    ManualReleased = false;
                    // Stopping ObjTimer freezes XYProgressValue for the pause;
                    // m_objTimelineTimer_Elapsed restarts it.
                    ObjTimer.Stop();
                    RunState = RunState.Paused;
                    // The recorded state is ProgramaticPauseKeepFlow when the entry's IsKeepFlow
                    // is true, and ProgramaticPauseOffFlow otherwise.
                    UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && t.Duration != 0) && (t.EndSecond >= ((XYProgressValue) + (PauseDuration == 0 ? 0 : PauseDuration))) && !(t.IsPausedExecuted == true) && t.TypeofStep == 1).FirstOrDefault().IsKeepFlow == true ? RunState.ProgramaticPauseKeepFlow : RunState.ProgramaticPauseOffFlow, true);
                    LogDeviceMessage(EventType.PROTOCOL_PAUSED, "Protocol paused");
                    if (OnLogMainProtocolFile != null)
                    { OnLogMainProtocolFile(EventType.PROTOCOL_PAUSED); }
                    // The notification mail is sent on a new thread so the tick does not wait on
                    // it. It carries the local time, formatted dd-MMM-yyyy HH:mm:ss, and the saved
                    // experiment file name.
                    if (ClientApplication.ClientApplication.Instance().IsWaitPauseSelected)
                    {
                        new System.Threading.Thread((x) => 
                           {
                               ApplicationModel.Experiment.Instance().SendEmail("Experiment Pause: Programatic pause occured at " +DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"), "Programatic Pause: " + Path.GetFileName(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath));
                           }).Start();
                    }
                    // The pause control stays disabled during a timed pause.
                    IsPauseEnable = false;
                }
                else if (PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.StartSecond == t.EndSecond) && (t.Duration == 0) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).Count() > 0)
                {
                    // A zero-duration (wait-for-user) entry pauses the same way, but leaves the
                    // pause control enabled and writes no device log entry.
                    if ((SamplingCount % 10) == 0)
                    {
                        RunState = RunState.Running;
                        UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration - 1), RunState.Running, false);
                    }
                    PauseSamplingCount = 0;
                    AutoPaused = true;
                    AutoReleased = false;
                    ManualPaused = false;
                    ManualReleased = false;
                    ObjTimer.Stop();
                    RunState = RunState.Paused;
                    UpdateRundataSequence(XYProgressValue + (ManualPauseDuration == 0 ? 0 : ManualPauseDuration) + (PauseDuration == 0 ? 0 : PauseDuration), XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration), PauseTimeSet.Where(t => ((t.StartSecond <= (XYProgressValue > 0 ? (XYProgressValue + (PauseDuration == 0 ? 0 : PauseDuration)) : 0)) && (t.Duration == 0) && (t.StartSecond == t.EndSecond) && t.TypeofStep == 1) && !(t.IsPausedExecuted == true)).FirstOrDefault().IsKeepFlow == true ? RunState.ProgramaticPauseKeepFlow : RunState.ProgramaticPauseOffFlow, true);
                    if (OnLogMainProtocolFile != null)
                    { OnLogMainProtocolFile(EventType.PROTOCOL_PAUSED); }
                    if (ClientApplication.ClientApplication.Instance().IsWaitPauseSelected)
                    {
                        new System.Threading.Thread((x) =>
                        {
                            ApplicationModel.Experiment.Instance().SendEmail("Experiment Pause: Programatic pause occured at " +DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"), "Programatic Pause: " + Path.GetFileName(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath));
                        }).Start();
                    }
                    IsPauseEnable = true;
                }
                else
                {

                    // On a normal tick the slider follows the same sync rule, but here it may
                    // still advance while equal to the total duration.
                    if (XYSliderValue <= objtimelinebasedvalues.Sum(t => t.Duration))
                    {
                        if (XYProgressValue != XYSliderValue)
                        {
                            if (ProgressBarCount == 10)
                            {
                                XYSliderValue = XYProgressValue;
                                ProgressBarCount = 0;
                            }
                            else
                            {
                                ProgressBarCount++;
                            }
                        }

                        if (ProgressBarCount == 0)
                        {
                            XYSliderValue += 1;
                        }
                    }
                    // Progress advances one second on every unpaused tick, even after the slider
                    // has reached the end.
                    XYProgressValue += 1;
                }
                // Run data is flushed to file once per 60 ticks, at SamplingCount 59, 119, and so
                // on.
                if (SamplingCount % 60 == 59)
                {
                    UpdateRunDataFile();
                }
            }
            // Counts every tick that does not return early, aborted ones included; the modulo
            // checks above read the value before this increment.
            SamplingCount = (ulong)(SamplingCount + 1);
            // Remaining sequence time drops by one second per tick, matching the one-second step
            // applied to progress.
            m_sequenceLeftTime = m_sequenceLeftTime.Subtract(TimeSpan.FromSeconds(1));
        }
        #endregion
    }
}
