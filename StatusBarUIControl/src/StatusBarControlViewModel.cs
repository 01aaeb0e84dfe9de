/*
 * Turns device register values into bindable status-bar state: connection text, sealed state,
 * temperature, two pressures, gas selection, an error level with tooltip, and eight valve
 * indicators. The constructor subscribes to three device-service events and queues a first
 * refresh. Every refresh runs on the dispatcher captured at construction, so its property changes
 * and PropertyChanged events happen on that thread. IsConnected is shared state: the connection
 * event sets it, each refresh blanks everything while it is false and otherwise rereads it from
 * the service's IsOpen. ShowErrorCommand forwards to the application singleton to open the error
 * tray.
 */
using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using DeviceManagerInterface;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace StatusBarUIControl
{
    /// <summary>
    /// Every property setter except OutputStatus calls Notify, so each value the refresh assigns
    /// reaches the view as soon as it is set.
    /// </summary>
    public class StatusBarControlViewModel : INotifyPropertyChanged
    {
        #region State/Status Variables

        // The collection for valve open status
        private ObservableCollection<OutputValve> m_OutputStatus = new ObservableCollection<OutputValve>();
        /// <summary>
        /// The constructor fills this with one OutputValve per well group, WG1 to WG8. The refresh
        /// finds each item by its WellGroupEnum, not by its position, so its logic does not depend
        /// on the item order.
        /// </summary>
        public ObservableCollection<OutputValve> OutputStatus
        {
            get { return m_OutputStatus; }
            set { m_OutputStatus = value; }
        }

        //Device Status on WPU
        private string m_DeviceConnectedText = string.Empty;
        /// <summary>
        /// Set only inside the queued refresh, to "Disconnected", "Paused", "Running", "Ready" or
        /// "Not ready".
        /// </summary>
        public string DeviceConnectedText
        {
            get
            {
                return m_DeviceConnectedText;
            }
            set
            {
                m_DeviceConnectedText = value;
                Notify("DeviceConnectedText");
            }
        }

        private bool m_isConnected = false;
        /// <summary>
        /// Starts false, so the refresh queued by the constructor takes the disconnected branch. It
        /// becomes true only through the connection-status event, and after that each refresh
        /// overwrites it with IsOpen().
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return m_isConnected;
            }
            set
            {
                m_isConnected = value;
                Notify("IsConnected");
            }
        }

        /// <summary>
        /// Starts as the same text as SEALED, but the first refresh while disconnected clears it to
        /// empty. While connected it becomes SEALED or UNSEALED, depending on bit 2 of the flags0
        /// register.
        /// </summary>
        private string m_SealedUnSealedText = "Sealed";
        public string SealedUnSealedText
        {
            get
            {
                return m_SealedUnSealedText;
            }
            set
            {
                m_SealedUnSealedText = value;
                Notify("SealedUnSealedText");
            }
        }

        #endregion

        #region Temperature/ Flow/ Gas Text

        /// <summary>
        /// These initial texts use "=", while the refresh writes "Gas: ", "Temp: ", "X: " and "Y: "
        /// or empties them while disconnected. They show only until the first queued refresh runs.
        /// </summary>
        private string m_gasText = "Gas = ";
        public string GasText
        {
            get
            {
                return m_gasText;
            }
            set
            {
                m_gasText = value;
                Notify("GasText");
            }
        }
        private string m_TemperatureText = "Temp = --";
        public string TemperatureText
        {
            get
            {
                return m_TemperatureText;
            }
            set
            {
                m_TemperatureText = value;
                Notify("TemperatureText");
            }
        }
        private string m_FlowXText = "X = --";
        public string FlowXText
        {
            get
            {
                return m_FlowXText;
            }
            set
            {
                m_FlowXText = value;
                Notify("FlowXText");
            }
        }
        private string m_FlowYText = "Y = --";
        public string FlowYText
        {
            get
            {
                return m_FlowYText;
            }
            set
            {
                m_FlowYText = value;
                Notify("FlowYText");
            }
        }

        #endregion Temperature/ Flow/ Gas Text
        #region Error Status Label

        /// <summary>
        /// Holds the error level as text: "1" for OK, "2" for warning and "3" for error, taken from
        /// the ErrorStatus enum, or empty when disconnected.
        /// </summary>
        private string m_errorStatusValue = string.Empty;

        /// <summary>
        /// Holds one of the ERROR_ constants or empty, chosen only after all fault and warning
        /// checks have run.
        /// </summary>
        private string m_errorText = string.Empty;
        public string ErrorText
        {
            get
            {
                return m_errorText;
            }
            set
            {
                m_errorText = value;
                Notify("ErrorText");
            }
        }
        /// <summary>
        /// A newline-separated list of the fault and warning messages built during a refresh, with
        /// the final newline stripped.
        /// </summary>
        private string m_errorToolTip = string.Empty;
        public string ErrorToolTip
        {
            get
            {
                return m_errorToolTip;
            }
            set
            {
                m_errorToolTip = value;
                Notify("ErrorToolTip");
            }
        }

        /// <summary>
        /// Set alongside ErrorText: empty in both disconnected paths, otherwise the ErrorStatus
        /// number as text.
        /// </summary>
        public string ErrorStatusValue
        {
            get
            {
                return m_errorStatusValue;
            }
            set
            {
                m_errorStatusValue = value;
                Notify("ErrorStatusValue");
            }
        }

        #endregion
        #region Commands

        /// <summary>
        /// Delegate Command that implements ICommand interface. UI controls send command to the VM when command is executed.
        /// </summary>

        // defines the command that requests the application to display the error tray.
        private DelegateCommand m_ShowErrorCommand;
        // defines the Task that should be performed when the ShowErrorCommand is called
        public ICommand ShowErrorCommand
        {
            get
            {
                // Created on first read and reused afterwards, so every binding gets the same
                // command instance.
                if (m_ShowErrorCommand == null)
                {
                    m_ShowErrorCommand = new DelegateCommand(ExecuteShowErrorCommand, CanExecuteShowErrorCommand);
                }
                return m_ShowErrorCommand;
            }
        }
        #endregion
        //UI State variables
        private Dispatcher m_currentDispatcher;
        /// <summary>
        /// Must be called on the UI thread: Dispatcher.CurrentDispatcher returns, or creates, the
        /// dispatcher of the calling thread, and every refresh is queued there.
        /// </summary>
        public StatusBarControlViewModel()
        {
            // Get hold of the current dispatcher
            // We need this to dispatch threads to the UI thread.
            m_currentDispatcher = Dispatcher.CurrentDispatcher;
            // The device service comes from the application singleton and is kept in
            // m_deviceService; the refresh and the connection handler both read it.
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();

            // Register for events
            m_deviceService.OnRefreshDeviceData += new RefreshDeviceData(DeviceService_OnRefreshDeviceData);
            m_deviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
            m_deviceService.OnRemoveCommunicationMessage += new RemoveCommunicationMessage(m_deviceService_OnRemoveCommunicationMessage);
            //Update the UI fields with information from the service
            DeviceService_OnRefreshDeviceData();

            // Add 8 valves
            OutputValve Valve1 = new OutputValve();
            // The refresh above is only queued at this point. When the constructor runs on the UI
            // thread, that refresh executes after all eight valves are added, and with IsConnected
            // still false it returns early without touching them. The open/closed values set here
            // are replaced by register data on the first connected refresh.
            Valve1.IsValveOpen = false;
            Valve1.Valve = "1";
            Valve1.WellGroupEnum = WellGroup.WG1;
            OutputStatus.Add(Valve1);

            OutputValve Valve2 = new OutputValve();
            Valve2.IsValveOpen = true;
            Valve2.Valve = "2";
            Valve2.WellGroupEnum = WellGroup.WG2;
            OutputStatus.Add(Valve2);

            OutputValve Valve3 = new OutputValve();
            Valve3.IsValveOpen = false;
            Valve3.Valve = "3";
            Valve3.WellGroupEnum = WellGroup.WG3;
            OutputStatus.Add(Valve3);

            OutputValve Valve4 = new OutputValve();
            Valve4.IsValveOpen = true;
            Valve4.Valve = "4";
            Valve4.WellGroupEnum = WellGroup.WG4;
            OutputStatus.Add(Valve4);

            OutputValve Valve5 = new OutputValve();
            Valve5.IsValveOpen = false;
            Valve5.Valve = "5";
            Valve5.WellGroupEnum = WellGroup.WG5;
            OutputStatus.Add(Valve5);

            OutputValve Valve6 = new OutputValve();
            Valve6.IsValveOpen = false;
            Valve6.Valve = "6";
            Valve6.WellGroupEnum = WellGroup.WG6;
            OutputStatus.Add(Valve6);

            OutputValve Valve7 = new OutputValve();
            Valve7.IsValveOpen = true;
            Valve7.Valve = "7";
            Valve7.WellGroupEnum = WellGroup.WG7;
            OutputStatus.Add(Valve7);

            OutputValve Valve8 = new OutputValve();
            Valve8.IsValveOpen = false;
            Valve8.Valve = "8";
            // Valve 8 alone starts green; the others keep OutputValve's black default. A refresh
            // changes a valve's colour only while that valve is open, so a closed valve keeps its
            // previous colour.
            Valve8.ValveColor = Brushes.Green;
            Valve8.WellGroupEnum = WellGroup.WG8;
            OutputStatus.Add(Valve8);
        }

        /// <summary>
        /// Forwards the event type to the application so it removes the matching message; no state
        /// of this view model changes.
        /// </summary>
        void m_deviceService_OnRemoveCommunicationMessage(EventType eventType)
        {
            ClientApplication.ClientApplication.Instance().RemoveMessage(eventType);
        }

        /// <summary>
        /// Only a disconnect triggers a refresh, which then blanks the texts and shows
        /// "Disconnected". On connect, the display waits for the next OnRefreshDeviceData event.
        /// </summary>
        void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            IsConnected = isConnected;
            if (!isConnected)
                DeviceService_OnRefreshDeviceData();
        }

        /// <summary>
        /// This method handles the event sent by the deviceService object
        /// and updates the UI obejct variables with the latest data
        /// DeviceService notifies the Device Data, this class reformats the data so that the
        /// user interface can understand it.
        /// </summary>
        void DeviceService_OnRefreshDeviceData()
        {
            // All the work runs in a lambda queued with BeginInvoke. The handler returns at once,
            // and the updates run later on the captured dispatcher's thread, in queue order with
            // other refreshes. IsConnected is read when the lambda runs, not when it was queued.
            m_currentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Any exception from a register read or an experiment lookup is caught below and
                // ignored. Properties set before the failure keep their new values until the next
                // refresh.
                try
                {
                    #region handle Not connected
                    if (false == IsConnected)
                    {
                        // This branch clears every text except ErrorToolTip and leaves the valve
                        // states as they were, then returns before any register is read.
                        ErrorText = string.Empty;
                        ErrorStatusValue = string.Empty;
                        DeviceConnectedText = "Disconnected";
                        SealedUnSealedText = string.Empty;
                        FlowXText = string.Empty;
                        FlowYText = string.Empty;
                        TemperatureText = string.Empty;
                        GasText = string.Empty;
                        return;
                    }
                    #endregion
                    // The three flag registers are read once, and every bit test below works on
                    // these values. The locals are not named after their registers: flags1 goes
                    // into holdingReg_Pressure and flags2 into holdingReg_Manifold.
                    short holdingReg_Pump = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                    short holdingReg_Manifold = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags2);
                    short holdingReg_Pressure = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags1);

                    // Cleared first because most checks below build the tooltip by prefixing its
                    // current text.
                    ErrorToolTip = string.Empty;
                    bool isFlagSet;
                    bool isWarning = false; // flag to decide whether information should be displayed in warning color
                    bool isCriticalError = false; // flag to decide whether information should be displayed in error color
                    #region //Check device status each variable
                    //Check if Device is Sealed / Unsealed
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pump, 2);
                    SealedUnSealedText = isFlagSet ? SEALED : UNSEALED;

                    //Check if Temperature Control is ON / OFF
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pump, 1);
                    // Bit 1 of flags0 decides whether a temperature is shown. The same bit is
                    // tested again near the end for the "No manifold detected" warning.
                    if (isFlagSet)
                    {
                        // The register holds tenths of a degree: a raw 375 becomes 37.5 and shows
                        // as "Temp: 37.5C". N1 formats with the current culture, so its separators
                        // apply.
                        double _deviceTemp = ((double)m_deviceService.getInputRegister(InputRegisters.MBI_MM_THERM_A) / 10d);
                        TemperatureText = String.Format("Temp: {0:N1}C", (_deviceTemp));
                    }
                    else { TemperatureText = String.Format("Temp: --"); }

                    // Both pressures use the same tenths scaling: a raw 1234 becomes "X: 123.4
                    // kPa", and a raw 0 becomes "X: 0.0 kPa".
                    double _flowX_output = ((double)m_deviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_C) / 10d);
                    FlowXText = String.Format("X: {0:N1} kPa", (_flowX_output));

                    double _flowY_output = ((double)m_deviceService.getInputRegister(InputRegisters.MBI_FM_L_P_S_D) / 10d);
                    FlowYText = String.Format("Y: {0:N1} kPa", (_flowY_output));

                    // Manifold register bits 6, 7 and 8 select gas on or off, fast or slow flow,
                    // and gas B versus A. The gas warnings below reuse isGasFlow and isGasB.
                    bool isGasFlow = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 6);
                    bool isFastFlow = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 7);
                    bool isGasB = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 8);

                    // GasText is rebuilt in several += steps, and each step raises
                    // PropertyChanged. With flow on, gas B selected, fast flow and no configured
                    // name, the result is "Gas: B Fast"; with flow off, it is "Gas: Off".
                    GasText = "Gas: ";
                    if (isGasFlow)
                    {
                        string gasText;
                        gasText = string.Empty;
                        if (isGasB)
                            gasText = Experiment.Instance().GetCurrentGasName("GasName", "GasB");
                        else
                            gasText = Experiment.Instance().GetCurrentGasName("GasName", "GasA");

                        // A null or empty name from the experiment falls back to the letter A or
                        // B.
                        if (!string.IsNullOrEmpty(gasText))
                        {
                            GasText += gasText;
                        }
                        else
                        {
                            GasText += ((isGasB) ? "B" : "A");
                        }
                        GasText += " ";
                        GasText += isFastFlow ? "Fast" : "Slow";
                    }
                    else
                        GasText += "Off";
                    #region Update Valve Status
                    // Valve state comes from two registers: the open test uses only the lower one,
                    // and the X/Y test uses both.
                    short lowerValve = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    short upperValve = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    // Both colours are read from the current plate configuration on every refresh,
                    // so a change there shows on the next refresh of an open valve.
                    Brush lColor = Experiment.Instance().PlateConfiguration.PressureXcolor;
                    Brush uColor = Experiment.Instance().PlateConfiguration.PressureYcolor;
                    foreach (OutputValve value in OutputStatus)
                    {
                        // Every case repeats the same steps for its own well group. IsValveOpen
                        // follows the open test, and an open valve gets the Y colour when
                        // IsWellGroupY is true, otherwise the X colour. A WellGroupEnum outside
                        // WG1 to WG8 matches no case, and that valve is left unchanged.
                        switch (value.WellGroupEnum)
                        {
                            case WellGroup.WG1:
                                #region Valve 1 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG1);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG1);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG2:
                                #region Valve 2 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG2);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG2);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG3:
                                #region Valve 3 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG3);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG3);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG4:
                                #region Valve 4 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG4);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG4);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG5:
                                #region Valve 5 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG5);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG5);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG6:
                                #region Valve 6 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG6);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG6);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG7:
                                #region Valve 7 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG7);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG7);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                            case WellGroup.WG8:
                                #region Valve 8 Status
                                isFlagSet = WellGroupUtil.IsWellGroupOpen(lowerValve, WellGroup.WG8);
                                value.IsValveOpen = isFlagSet;
                                if (isFlagSet)
                                {
                                    isFlagSet = WellGroupUtil.IsWellGroupY(lowerValve, upperValve, WellGroup.WG8);

                                    if (isFlagSet)
                                        value.ValveColor = uColor;
                                    else
                                        value.ValveColor = lColor;
                                }
                                #endregion
                                break;
                        }
                    }
                    #endregion
                    // The manifold counts as connected only when MBR_MB_ON_OFF equals the value
                    // GetShortValue returns for "FFFF" in base 16. This flag gates all the
                    // manifold warnings below.
                    bool isManifoldConnected = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_MB_ON_OFF) == DeviceDataUtil.GetShortValue("FFFF", 16);
                    #region Check failure condition
                    // Critical checks: any one that fires sets isCriticalError, which later takes
                    // precedence over every warning.
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 4);
                    if (isFlagSet)
                    {
                        ErrorToolTip = "Seal lost \n";
                        isCriticalError = true;
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pump, 15);
                    if (isFlagSet)
                    {
                        ErrorToolTip = "Pump failure \n";
                        isCriticalError = true;
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 11);
                    if (isFlagSet)
                    {
                        // From here on, each message is added after the current tooltip text, so
                        // the order of these checks is the order of the lines in the tooltip.
                        ErrorToolTip = String.Format("{0}Pressure X Leakage detected \n", ErrorToolTip);
                        isCriticalError = true;
                    }

                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 15);
                    if (isFlagSet)
                    {
                        ErrorToolTip = String.Format("{0}Pressure Y Leakage detected \n", ErrorToolTip);
                        isCriticalError = true;
                    }

                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 13);
                    if (isFlagSet)
                    {
                        isCriticalError = true;
                        ErrorToolTip = String.Format("{0}Incompatible manifold connected \n", ErrorToolTip);
                    }
                    #endregion
                    #region Check warning
                    // Gas warnings apply only while gas flows, and only for the selected gas. A
                    // clear bit 0 reports gas A empty or absent, and a set bit 2 reports it low;
                    // bits 1 and 3 do the same for gas B.
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 0);
                    if (isGasFlow && !isGasB && !isFlagSet)
                    {
                        isWarning = true;
                        ErrorToolTip = String.Format("{0}Gas A empty or not connected \n", ErrorToolTip);
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 2);
                    if (isGasFlow && !isGasB)
                    {
                        if (isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}Gas A low \n", ErrorToolTip);
                        }
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 1);
                    if (isGasFlow)
                    {
                        if (isGasB && !isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}Gas B empty or not connected \n", ErrorToolTip);
                        }
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pressure, 3);
                    if (isGasFlow)
                    {
                        if (isGasB)
                        {
                            if (isFlagSet)
                            {
                                isWarning = true;
                                ErrorToolTip = String.Format("{0}Gas B low \n", ErrorToolTip);
                            }
                        }
                    }
                    // Bit 10 of the manifold register is checked whenever gas is on, whichever gas
                    // is selected.
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 10);
                    if (isGasFlow)
                    {
                        if (isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}No gas flow detected \n", ErrorToolTip);
                        }
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 11);
                    // The four manifold warnings below, from bits 11, 1, 4 and 5 of the manifold
                    // register, are reported only while the manifold counts as connected.
                    if (isManifoldConnected)
                    {
                        if (isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}Manifold unable to reach target temperature \n", ErrorToolTip);
                        }
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 1);
                    if (isManifoldConnected)
                    {
                        if (isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}Manifold overheating \n", ErrorToolTip);
                        }
                    }
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 4);
                    if (isManifoldConnected)
                    {
                        if (isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}Manifold lower blower timed out \n", ErrorToolTip);
                        }
                    }

                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Manifold, 5);
                    if (isManifoldConnected)
                    {
                        if (isFlagSet)
                        {
                            isWarning = true;
                            ErrorToolTip = String.Format("{0}Manifold upper blower timed out \n", ErrorToolTip);
                        }
                    }

                    // Reuses bit 1 of flags0, the bit that switches the temperature display. With
                    // the manifold counted as connected and this bit clear, a warning is raised.
                    isFlagSet = DeviceDataUtil.GetBitValue(holdingReg_Pump, 1);
                    if (isManifoldConnected && !isFlagSet)
                    {
                        isWarning = true;
                        ErrorToolTip = String.Format("{0}No manifold detected \n", ErrorToolTip);
                    }

                    // Strips only the last newline so the tooltip has no empty final line: "Pump
                    // failure \nGas A low \n" becomes "Pump failure \nGas A low ". An empty
                    // tooltip is left as it is.
                    if (ErrorToolTip.EndsWith("\n"))
                        ErrorToolTip = ErrorToolTip.Remove(ErrorToolTip.LastIndexOf("\n"));

                    #endregion

                    //Set the Error Text color and Tooltip and StatusValue
                    if (isCriticalError)
                    {
                        // ErrorStatus starts at 1, so the level texts are "3" for error, "2" for
                        // warning and "1" for OK. Error is chosen even if warnings were also
                        // found.
                        ErrorText = ERROR_CRITICAL;
                        ErrorStatusValue = Convert.ToString((int)ErrorStatus.Error);
                    }
                    else
                    {
                        ErrorText = isWarning ? ERROR_WARNING : ERROR_OK;
                        ErrorStatusValue = isWarning ? Convert.ToString((int)ErrorStatus.Warning) : Convert.ToString((int)ErrorStatus.Ok);
                    }

                    #endregion //Check device status each variable ends here
                    m_deviceService.getInputRegister(InputRegisters.MBI_status);

                    // Check device is ready for communication
                    bool isBitSet = DeviceDataUtil.GetBitValue(holdingReg_Pump, 0);

                    // IsConnected is reread from the service here, so a closed connection found by
                    // a refresh overrides the value set by the connection event. The next refresh
                    // then takes the disconnected branch at the top.
                    IsConnected = m_deviceService.IsOpen();
                    if (IsConnected)
                    {
                        // Sequence state takes priority over readiness. A running sequence shows
                        // "Running" or "Paused"; only otherwise does bit 0 of flags0 choose
                        // between "Ready" and "Not ready".
                        if (m_deviceService.IsSequenceRunning)
                        {
                            if (m_deviceService.IsSequencePaused)
                                DeviceConnectedText = "Paused";
                            else
                                DeviceConnectedText = "Running";
                        }
                        else
                        {
                            if (isBitSet)
                                DeviceConnectedText = "Ready";
                            else
                                DeviceConnectedText = "Not ready";
                        }
                    }
                    else
                    {
                        // The texts computed above stay as they are; only the error label becomes
                        // "--", the level is cleared and the state shows "Disconnected".
                        ErrorText = ERROR_UNKNOWN;
                        ErrorStatusValue = string.Empty;
                        DeviceConnectedText = "Disconnected";
                    }
                }
                catch (Exception)
                {
                }
            }));

        }




        #region Command Handlers

        /// <summary>
        /// Handler for the ShowErrorCommand 
        /// Executed when the ShowErrorCommand is fired by the UI object on touch/click
        /// <remarks>called automatically when the ICommand is Executed</remarks>
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteShowErrorCommand(object sender)
        {
            // Opens the error tray through the application singleton; the sender argument is not
            // used.
            ClientApplication.ClientApplication.Instance().ShowErrorTray();
        }
        /// <summary>
        /// Handler for the ExecuteShowErrorCommand 
        /// CommandFires to check if the CommandDestination.Execute can run the ExecuteShowErrorCommand
        /// <remarks>Called automatically when the ICommand is Requested</remarks>
        /// </summary>
        /// <param name="sender"></param>
        public bool CanExecuteShowErrorCommand(object sender)
        {
            // Returns true unconditionally, so the command is never disabled.
            return true;
        }
        #endregion
        // <summary>
        // The viewmodel has changed and the new value got to be reflected
        // on to the view
        // <remarks>Internal worker of the INotify Standard implementation</remarks>
        private void Notify(string propertyName)
        {
            // Raisev the PropertyChanged event for the property that has been changed
            if (null != PropertyChanged)
            {
                // Raised synchronously on the calling thread; inside a refresh, that is the
                // dispatcher thread captured in the constructor. The name passed in must match the
                // property name exactly, or bindings will not update.
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // <summary>
        // The viewmodel has changed and the new value got to be reflected
        // on to the view
        // <remarks>Implementing the standard PropertyChanged as given in .NET framework 2.0</remarks>
        public event PropertyChangedEventHandler PropertyChanged;

        // Local Vars
        private const string SEALED = "Sealed";
        /// <summary>
        /// Display texts for bit 2 of flags0 being set or clear.
        /// </summary>
        private const string UNSEALED = "Not sealed";
        // Local VARs
        private IDeviceService m_deviceService;

        /// <summary>
        /// Used only for its integer values, which start at 1: Ok is 1, Warning is 2 and Error is
        /// 3.
        /// </summary>
        private enum ErrorStatus { Ok = 1, Warning, Error }
        private const string ERROR_OK = "OK";
        /// <summary>
        /// Shown in ErrorText when a refresh finds the connection closed.
        /// </summary>
        private const string ERROR_UNKNOWN = @"--";
        private const string ERROR_WARNING = "WARNING";
        private const string ERROR_CRITICAL = "ERROR";
    }
}
