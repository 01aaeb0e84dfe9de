/*
 * Turns device event notifications into warning and error entries for the timeline view model.
 * Each call reads three holding registers, then switches on the event type and checks whether a
 * procedure run is in progress. During a run, entries go through LogErrorOrWarning into the
 * experiment's ErrorWarningsList, and some cases also call ManualPauseIfErrors or ShowMessage.
 * Outside a run, several fault cases add entries straight to PlateManifoldVM.WarningList instead.
 * After the switch, the mail counter and body fields are updated from the result, and the
 * OnErrorGenerated callback runs.
 */
using System;
using System.Linq;
using System.ComponentModel;
using ClientApplication;
using System.Windows;
using System.Xml.Serialization;
using System.Timers;
using System.Windows.Threading;
using System.Net.Mail;
using DeviceManagerInterface;
using CommonUIControl;
using RemoteHandlerInterface;
using ApplicationModel;


namespace ProtocolControlsViewModel
{
    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler, INotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Handles one device event per call and leaves at most one uncleared entry per event type
        /// in the experiment's error list (during a run) or the manifold check list (outside a
        /// run). It also resets the mail state and finally calls OnErrorGenerated when it is set.
        /// </summary>
        private void m_deviceService_OnLogCommunicationMessage(EventType eventType, string message, string status)
        {
            // All three holding registers are read once per event, before the switch, even for
            // event types whose case does not use them; state supplies bits 1 and 2, logic2 bits 0
            // to 3, and vacuum bit 10.
            short state = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
            short logic2 = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);
            short vacuum = DeviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);
            // Set only when a new entry goes through LogErrorOrWarning during a run. Entries added
            // straight to PlateManifoldVM.WarningList leave it false, so they do not change the
            // mail state below.
            bool isErrorOccurred = false;
            bool isAliveBit;
            // Event types with no case here skip the switch and still reach the mail state update
            // and OnErrorGenerated.
            switch (eventType)
            {
                case EventType.FLG_SYS_MANIFOLD_CONNECTED:
                    // The value is negated, so the warning path below is taken when GetBitValue
                    // reports false for bit 1 of state.
                    isAliveBit = !DeviceDataUtil.GetBitValue(state, 1);
                    // Needs ManualPauseTimeSet assigned and a run in progress; outside a run this
                    // event records nothing anywhere.
                    if (isAliveBit && ManualPauseTimeSet != null && ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Duplicate guard: any earlier entry of this event type that is not yet
                        // cleared blocks a new one, so a repeated event while the warning is open
                        // logs nothing and leaves isErrorOccurred false.
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                        {
                            LogErrorOrWarning(WARNINGSTR, "Manifold disconnected", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    break;
                case EventType.FLG_SYS_SEALED:
                    // Unlike the connected case, the raw bit is used here and the action is taken
                    // when it is false.
                    isAliveBit = DeviceDataUtil.GetBitValue(state, 2);
                    if (!isAliveBit && ManualPauseTimeSet != null && ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Pauses without adding any list entry, so isErrorOccurred stays false for
                        // this event.
                        ManualPauseIfErrors();
                    }
                    break;
                case EventType.FLG_FM_GAS_A_PRESENT:
                    isAliveBit = DeviceDataUtil.GetBitValue(logic2, 0);
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Uses the configured gas name when GetCurrentGasName returns a non-empty
                        // value, otherwise the letter A; on success the lookup runs twice.
                        // Example: a configured name of N2 gives gasName N2, while a null or empty
                        // result gives A.
                        string gasName = string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasA")) ? "A" : ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasA");
                        // The match is a case-sensitive substring test on the selected step's Gas
                        // text. With gasName A, a step gas of A+B matches and a step gas of b does
                        // not; an empty step gas never warns.
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0 &&
                            !string.IsNullOrEmpty(objSelectedtimelinebasedvalue.Gas) && objSelectedtimelinebasedvalue.Gas.Contains(gasName))
                        {
                            LogErrorOrWarning(WARNINGSTR, "Gas A empty or not connected", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    break;
                case EventType.FLG_FM_GAS_B_PRESENT:
                    isAliveBit = DeviceDataUtil.GetBitValue(logic2, 1);
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Same fallback as the gas A case, with the key GasB and the default
                        // letter B.
                        string gasName = string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasB")) ? "B" : ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasB");
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0 &&
                            !string.IsNullOrEmpty(objSelectedtimelinebasedvalue.Gas) && objSelectedtimelinebasedvalue.Gas.Contains(gasName))
                        {
                            LogErrorOrWarning(WARNINGSTR, "Gas B empty or not connected", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    break;
                case EventType.FLG_FM_GAS_A_LOW:
                    isAliveBit = DeviceDataUtil.GetBitValue(logic2, 2);
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Low-level warning for gas A. It repeats the name lookup and duplicate
                        // guard of the present check, but under its own event type, so a
                        // not-connected warning and a low warning for the same gas can both be
                        // open at once.
                        string gasName = string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasA")) ? "A" : ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasA");
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0 &&
                            !string.IsNullOrEmpty(objSelectedtimelinebasedvalue.Gas) && objSelectedtimelinebasedvalue.Gas.Contains(gasName))
                        {
                            LogErrorOrWarning(WARNINGSTR, "Gas A low", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    break;
                case EventType.FLG_FM_GAS_B_LOW:
                    isAliveBit = DeviceDataUtil.GetBitValue(logic2, 3);
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Mirrors the gas A low case with the GasB key and the default letter B.
                        string gasName = string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasB")) ? "B" : ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasB");
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0 &&
                            !string.IsNullOrEmpty(objSelectedtimelinebasedvalue.Gas) && objSelectedtimelinebasedvalue.Gas.Contains(gasName))
                        {
                            LogErrorOrWarning(WARNINGSTR, "Gas B low", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    break;

                case EventType.FLG_FM_CEPC_C_LEAK:
                    // Both the run branch and the idle branch need ManualPauseTimeSet assigned;
                    // when it is null the leak event adds no entry anywhere.
                    if (ManualPauseTimeSet != null)
                    {
                        if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                        {
                            // The pause is requested before the duplicate guard, so it happens on
                            // every leak event during a run, even when an uncleared entry already
                            // exists.
                            ManualPauseIfErrors();
                            if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                            {
                                // Logged with ERRORSTR, whereas the gas, flow and temperature
                                // cases use WARNINGSTR.
                                LogErrorOrWarning(ERRORSTR, "Pressure X Leak detected", eventType);
                                isErrorOccurred = true;
                            }
                        }
                        else
                        {
                            // Outside a run, the entry goes directly into the manifold view
                            // model's list, stamped with local time, and the duplicate guard
                            // checks that list. Nothing is added when the view model or its list
                            // is null.
                            if (PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                            {
                                if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                                {
                                    PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings() { ErrorDateTime = DateTime.Now, Type = ERRORSTR, Reason = "Pressure X Leak detected", ErrorEventType = eventType });
                                }
                            }
                        }
                    }
                    break;

                // Same flow as the X leak case; only the reason text and the event type differ.
                case EventType.FLG_FM_CEPC_D_LEAK:
                    if (ManualPauseTimeSet != null)
                    {
                        if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                        {
                            ManualPauseIfErrors();
                            if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                            {
                                LogErrorOrWarning(ERRORSTR, "Pressure Y Leak detected", eventType);
                                isErrorOccurred = true;
                            }

                        }
                        else
                        {
                            if (PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                            {
                                if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                                {
                                    PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings() { ErrorDateTime = DateTime.Now, Type = ERRORSTR, Reason = "Pressure Y Leak detected", ErrorEventType = eventType });
                                }
                            }
                        }
                    }
                    break;

                case EventType.FLG_FM_GASFLOW_TIMEOUT:
                    // Reads bit 10 of vacuum, the only use of that register in this method.
                    isAliveBit = DeviceDataUtil.GetBitValue(vacuum, 10);
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        // Any non-empty step gas qualifies and no gas name is matched, so this
                        // warns whichever gas the step uses.
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0
                            && !string.IsNullOrEmpty(objSelectedtimelinebasedvalue.Gas))
                        {
                            LogErrorOrWarning(WARNINGSTR, "Incorrect gas flow detected", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    break;

                case EventType.FLG_MM_H_TEMP_TIMEOUT:
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                        {
                            LogErrorOrWarning(WARNINGSTR, "Manifold unable to reach target temperature", eventType);
                            // The popup is shown only together with a newly logged entry, so
                            // repeats of this event while that entry is uncleared neither log nor
                            // show the message again.
                            ClientApplication.ClientApplication.Instance().ShowMessage(eventType, WARNINGSTR, "Manifold unable to reach target temperature ", string.Empty);
                            isErrorOccurred = true;
                        }
                    }
                    break;

                case EventType.FLG_MM_H_OVERTEMP:
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                        {
                            LogErrorOrWarning(WARNINGSTR, "Manifold overheating", eventType);
                            // Same log-plus-popup pattern as the temperature timeout case.
                            ClientApplication.ClientApplication.Instance().ShowMessage(eventType, WARNINGSTR, "Manifold overheating ", string.Empty);
                            isErrorOccurred = true;
                        }
                    }
                    break;

                case EventType.FLG_MM_H_BLOWER_B_TIMEOUT:
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                        {
                            LogErrorOrWarning(WARNINGSTR, "Manifold lower blower timed out", eventType);
                            // Same log-plus-popup pattern, for the lower blower event.
                            ClientApplication.ClientApplication.Instance().ShowMessage(eventType, WARNINGSTR, "Manifold lower blower timed out ", string.Empty);
                            isErrorOccurred = true;
                        }
                    }
                    break;

                case EventType.FLG_MM_H_BLOWER_T_TIMEOUT:
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                        {
                            LogErrorOrWarning(WARNINGSTR, "Manifold upper blower timed out", eventType);
                            // Same log-plus-popup pattern, for the upper blower event.
                            ClientApplication.ClientApplication.Instance().ShowMessage(eventType, WARNINGSTR, "Manifold upper blower timed out ", string.Empty);
                            isErrorOccurred = true;
                        }
                    }
                    break;

                case EventType.FLG_PM_PUMP_TIMEOUT:
                    // Follows the leak pattern. During a run it pauses first and then logs an
                    // error; when idle it adds a direct WarningList entry. Both branches require
                    // ManualPauseTimeSet.
                    if (ManualPauseTimeSet != null)
                    {
                        if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                        {
                            ManualPauseIfErrors();
                            if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                            {
                                LogErrorOrWarning(ERRORSTR, "Pump failure", eventType);
                                isErrorOccurred = true;
                            }
                        }
                        else
                        {
                            if (PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                            {
                                if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                                {
                                    PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings() { ErrorDateTime = DateTime.Now, Type = ERRORSTR, Reason = "Pump failure", ErrorEventType = eventType });
                                }
                            }
                        }
                    }
                    break;

                case EventType.FLG_SYS_MANIFOLD_INCOMP:
                    // Same pattern as the pump case, with the reason Manifold incompatible.
                    if (ManualPauseTimeSet != null)
                    {
                        if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                        {
                            ManualPauseIfErrors();
                            if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                            {
                                LogErrorOrWarning(ERRORSTR, "Manifold incompatible", eventType);
                                isErrorOccurred = true;
                            }
                        }
                        else
                        {
                            if (PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                            {
                                if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                                {

                                    PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings() { ErrorDateTime = DateTime.Now, Type = ERRORSTR, Reason = "Manifold incompatible", ErrorEventType = eventType });
                                }
                            }
                        }
                    }
                    break;

                case EventType.FLG_SYS_SEAL_LOST:
                    // Unlike the other fault cases, this one does not check ManualPauseTimeSet, so
                    // the pause and the entries happen whether or not it is assigned.
                    if (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                    {
                        ManualPauseIfErrors();
                        if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                        {
                            LogErrorOrWarning(ERRORSTR, "Seal lost", eventType);
                            isErrorOccurred = true;
                        }
                    }
                    else
                    {
                        if (PlateManifoldVM != null && PlateManifoldVM.WarningList != null)
                        {
                            if (PlateManifoldVM.WarningList.Where(t => t.ErrorEventType == eventType && !t.IsErrorCleared).Count() == 0)
                            {
                                PlateManifoldVM.WarningList.Add(new ErrorsAndWarnings() { ErrorDateTime = DateTime.Now, Type = ERRORSTR, Reason = "Seal lost", ErrorEventType = eventType });
                            }
                        }
                    }
                    break;

                // These events are accepted but do nothing. They still fall through to the mail
                // reset and the OnErrorGenerated callback below.
                case EventType.FLG_SYS_READY:
                    break;
            }
            // An empty experiment list sets the mail counter back to 0. This check runs before the
            // one below, so when an entry was logged in this call the counter still ends at 1.
            if (ApplicationModel.Experiment.Instance().ErrorWarningsList.Count == 0)
            {
                m_sendMailDispatcherCount = 0;
            }
            if (isErrorOccurred)
            {
                // A new run-time entry sets the counter to 1 and clears the collected body,
                // whatever the counter held before; for example, 3 becomes 1.
                m_sendMailDispatcherCount = 1;
                m_SendMailBody = string.Empty;
            }
            // OnErrorGenerated runs after every handled event, including ignored ones, and only once the error
            // lists and mail state are updated.
            if (OnErrorGenerated != null)
            {
                OnErrorGenerated();
            }
        }
        #endregion
    }
}
