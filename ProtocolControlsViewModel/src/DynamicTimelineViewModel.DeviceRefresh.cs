/*
 * Refreshes the dynamic timeline's device readouts each time the device service raises a refresh.
 * It queues work on the stored dispatcher that reads three flag registers and three input
 * registers. That work builds "set" and "read" display strings for temperature and both pressures,
 * decodes status and error bits into properties, and decides whether a run may start. The same
 * queued work counts refresh ticks during a procedure run and sends mail once the count passes 60.
 * Logging an error or warning appends to the experiment's shared list and the pending mail body,
 * then forces a timeline timer tick.
 */
#region NameSpaces

using System;
using System.ComponentModel;
using RemoteHandlerInterface;
using DeviceManagerInterface;

#endregion NameSpaces

namespace ProtocolControlsViewModel
{
    #region Class

    public partial class DynamicTimelineViewModel : IRemoteRunSequenceHandler, INotifyPropertyChanged
    {
        #region Device Timer

        /// <summary>
        /// Does the work through BeginInvoke, so every property below is set on the dispatcher's
        /// thread rather than the caller's.
        /// </summary>
        void m_deviceService_OnRefreshDeviceData()
        {
            System.Windows.Threading.DispatcherOperation opr = mCurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    short status;
                    short errorWarning1;
                    short errorWarning2;

                    // Flags0 supplies the sealed, manifold-connected and pump-timeout bits, flags1
                    // supplies the two leak bits, and flags2 supplies the manifold-incompatible
                    // bit.
                    status = DeviceService.getHoldingRegister(DeviceManagerInterface.HoldingRegisters.MBR_flags0);
                    errorWarning1 = DeviceService.getHoldingRegister(DeviceManagerInterface.HoldingRegisters.MBR_flags1);
                    errorWarning2 = DeviceService.getHoldingRegister(DeviceManagerInterface.HoldingRegisters.MBR_flags2);

                    string dynamicOilTemp = string.Empty;
                    string dynamicPressureX = string.Empty;
                    string dynamicPressureY = string.Empty;

                    // Shows "OFF" when no timeline value is selected or its temperature is empty;
                    // a Temperature of "60" gives "Set Temp: 60C".
                    string oilSetTemp = "Set Temp: " + (null != this.objSelectedtimelinebasedvalue
                    && !string.IsNullOrEmpty(this.objSelectedtimelinebasedvalue.Temperature)
                    ? this.objSelectedtimelinebasedvalue.Temperature + "C" : "OFF");

                    string setPressureX = "Set Pressure X: " + (null != this.objSelectedtimelinebasedvalue
                    && !string.IsNullOrEmpty(this.objSelectedtimelinebasedvalue.PressureX)
                    ? this.objSelectedtimelinebasedvalue.PressureX + "kPa" : "OFF");

                    // Outside dual pressure mode, Pressure Y always reads "OFF", whatever the
                    // selected value holds.
                    string setPressureY = "Set Pressure Y: " + (ApplicationModel.Experiment.Instance().IsDualPressureMode
                    ? (null != this.objSelectedtimelinebasedvalue
                    && !string.IsNullOrEmpty(this.objSelectedtimelinebasedvalue.PressureY)
                    ? this.objSelectedtimelinebasedvalue.PressureY + "kPa" : "OFF") : "OFF");

                        // Actual readings appear only once the experiment run is complete;
                        // otherwise each reading shows "--".
                        if (ApplicationModel.Experiment.Instance().IsExperimentRunComplete)
                        {
                            // Each register holds tenths, so 253 becomes 25.3. The stored display
                            // box value is used when progress is past the slider, or equal to it
                            // with no procedure run sequence running; otherwise the live register
                            // value is shown.
                            double decimalTemp = (double)(DeviceService.getInputRegister(InputRegisters.MBI_MM_THERM_A) / 10.0);
                            dynamicOilTemp = string.Format(",Read Temp: {0}C", XYProgressValue > XYSliderValue ? DisplayBoxTemperature : (XYProgressValue == XYSliderValue && ApplicationModel.Experiment.Instance().IsExperimentRunComplete && !ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning) ? DisplayBoxTemperature : decimalTemp.ToString());
                            decimalTemp = (double)(DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_C) / 10.0);
                            dynamicPressureX = string.Format(",Read Pressure X: {0}kPa", XYProgressValue > XYSliderValue ? DisplayBoxPressureX : (XYProgressValue == XYSliderValue && ApplicationModel.Experiment.Instance().IsExperimentRunComplete && !ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning) ? DisplayBoxPressureX : decimalTemp.ToString());
                            decimalTemp = (double)(DeviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_D) / 10.0);
                            dynamicPressureY = string.Format(",Read Pressure Y: {0}kPa", XYProgressValue > XYSliderValue ? DisplayBoxPressureY : (XYProgressValue == XYSliderValue && ApplicationModel.Experiment.Instance().IsExperimentRunComplete && !ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning) ? DisplayBoxPressureY : decimalTemp.ToString());
                        }
                        else
                        {
                            dynamicOilTemp = string.Format(",Read Temp: --");
                            dynamicPressureX = string.Format(",Read Pressure X: --");
                            dynamicPressureY = string.Format(",Read Pressure Y: --");
                        }

                    // Joins the set and read parts, e.g. "Set Temp: 60C,Read Temp: 25.3C".
                    ReadSetTemperature = oilSetTemp + dynamicOilTemp;
                    ReadPressureX = setPressureX + dynamicPressureX;
                    ReadPressureY = setPressureY + dynamicPressureY;

                    ReadSetTemperature = oilSetTemp + dynamicOilTemp;

                    // Each flag property takes the bit at the position given by the matching enum
                    // member of its register.
                    IsPlateSealed = DeviceManagerInterface.DeviceDataUtil.GetBitValue(status, (Int32)MBR_flags0.FLG_SYS_SEALED);

                    IsSYS_MANIFOLD_CONNECTED = DeviceManagerInterface.DeviceDataUtil.GetBitValue(status, (Int32)MBR_flags0.FLG_SYS_MANIFOLD_CONNECTED);

                    IsCEPC_CLEAK_ERROR = DeviceManagerInterface.DeviceDataUtil.GetBitValue(errorWarning1, (Int32)MBR_flags1.FLG_FM_CEPC_C_LEAK);

                    IsCEPC_DLEAK_ERROR = DeviceManagerInterface.DeviceDataUtil.GetBitValue(errorWarning1, (Int32)MBR_flags1.FLG_FM_CEPC_D_LEAK);

                    IsSYS_MANIFOLD_INCOMP = DeviceManagerInterface.DeviceDataUtil.GetBitValue(errorWarning2, (Int32)MBR_flags2.FLG_SYS_MANIFOLD_INCOMP);

                    IsFLG_PM_PUMP_TIMEOUT = DeviceManagerInterface.DeviceDataUtil.GetBitValue(status, (Int32)MBR_flags0.FLG_PM_PUMP_TIMEOUT);

                    // Starting is allowed only when neither a procedure-mode run nor a device
                    // sequence is running.
                    IsStartRunEnabled = (ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning || (DeviceService.IsSequenceRunning == true)) ? false : true;

                    // The counter advances only while a procedure run is going and the counter is
                    // already above zero, so at zero nothing is counted or sent. Once it exceeds
                    // 60, mail is sent and the counter drops back to 0, which stops the counting.
                    if (m_sendMailDispatcherCount > 60)
                    {
                        SendEmail();
                        m_sendMailDispatcherCount = 0;
                    }
                    else if ((ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning == true) && (m_sendMailDispatcherCount > 0)) //Timer has been started..
                        m_sendMailDispatcherCount++;

                }
                catch (Exception ExceptionInfo)
                {

                }
            }));
            // Keeps the queued operation in the shared dispatcher list.
            m_dispatcherList.Add(opr);
        }
        #endregion Device Timer

        #region Common

        /// <summary>
        /// Records the entry with the current time in the experiment's shared error list and adds a
        /// matching line to the mail body that SendEmail uses.
        /// </summary>
        void LogErrorOrWarning(string errorType, string reason, DeviceManagerInterface.EventType evtType)
        {
            DateTime timeStamp = DateTime.Now;
            ApplicationModel.Experiment.Instance().ErrorWarningsList.Add(new ApplicationModel.ErrorsAndWarnings()
            {
                ErrorDateTime = timeStamp,
                Type = errorType,
                Reason = reason,
                ErrorEventType = evtType,

            });
            // Adds one line per entry, e.g. "05-Mar-2021 14:02:09: Error: Leak", so the body
            // accumulates until it is sent.
            m_SendMailBody += String.Format("{0}: {1}: {2}\n", timeStamp.ToString("dd-MMM-yyyy HH:mm:ss"), errorType, reason);

            // Calls the timer handler directly with null event arguments, so the timeline updates
            // right away instead of waiting for the next tick.
            m_objTimelineTimer_Elapsed(this, null);
        }

        #endregion

    }

    #endregion Class
}
