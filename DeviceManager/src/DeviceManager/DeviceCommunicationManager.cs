/*
 * Talks to a register-based instrument over a serial, USB or simulator port through a
 * communication wrapper. A 100 ms system timer copies the device's input and holding registers
 * into local arrays, sends any writes that callers have queued, raises the refresh and connection
 * events, and checks status flags on the UI dispatcher. While that polling cycle runs, public
 * reads come from the arrays and writes go into the queue; once IsStopFetchingCycle is set, both
 * go straight to the device. Port discovery, server start with a firmware version check, and a
 * chunked firmware upload sit beside the polling. A protocol XML document runs step by step on a
 * pool thread, each step writing device commands and then blocking in Sleep until a one-second
 * dispatcher timer counts the step down; pause, resume and cancel adjust those countdowns and wake
 * the sleeper.
 */
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using ConfigAccess;
using System.Windows.Threading;
using System.Threading;
using CommonLibrary;

namespace DeviceManager
{
    /// <summary>
    /// Dispose stops the server, disposes the wrapper and stops the polling timer, so an owner
    /// should call it when finished with the device.
    /// </summary>
    public class DeviceCommunicationManager : IDisposable, IDeviceService
    {
        private const int INTERVAL = 100; // Interval between each schedule cycle for 3 Dimensional Plate(in millisecond).
        /// <summary>
        /// Number of holding registers mirrored locally. It sizes mHoldingRegisters, and
        /// resetRegisters expects Constants.HoldingRegistersList to have an entry for every index
        /// below it.
        /// </summary>
        private const int MBR_nbr_regs = 78;
        /// <summary>
        /// Number of input registers mirrored locally. It sizes mInputRegisters, and resetRegisters
        /// expects Constants.InputRegistersList to have an entry for every index below it.
        /// </summary>
        private const int MBI_nbr_regs = 35;
        /// <summary>
        /// The do-while retry loops increment before testing retry &lt;= 2, so each register
        /// transfer gets at most three attempts before the server is stopped.
        /// </summary>
        private const int CONNECTION_RETRY = 2;
        /// <summary>
        /// Static, so one lock is shared by every instance. RunStep holds it for a whole step, and
        /// because Monitor locks are reentrant on the same thread, the recursive calls for nested
        /// step groups do not deadlock.
        /// </summary>
        private static object m_lockRunStep = new object();
        /// <summary>
        /// Guards calls into the wrapper so that the polling timer thread, the sequence thread and
        /// caller threads never issue register transfers at the same moment.
        /// </summary>
        private object m_cycleLock = new object();
        /// <summary>
        /// When true, the timer stops polling and refreshing. Public reads and writes then bypass
        /// the local arrays and the queue and go straight to the device. UploadFirmware and
        /// ResetDeviceToDefault set it.
        /// </summary>
        private bool m_isStopFetchingCycle;
        private string m_portName = string.Empty;
        /// <summary>
        /// Wall-clock duration of the last SysTimer_Elapsed run, measured in its finally block.
        /// </summary>
        private double m_systimerServiceTimeMS;
        /// <summary>
        /// Largest value m_systimerServiceTimeMS has reached since construction; it is never
        /// lowered.
        /// </summary>
        private double m_systimerServiceTimeMaxMS;
        /// <summary>
        /// Set by PauseRun and cleared by ResumeRun. While it is true, the wait timer stops itself
        /// and Sleep keeps blocking, so a paused step cannot finish.
        /// </summary>
        private bool m_isPausedForUserIntervention = false;
        private bool m_isDeviceConnected = false;
        /// <summary>
        /// Makes the "manifold connected became true" message log once per disconnection.
        /// CheckErrors sets it after logging and clears it when the flag drops.
        /// </summary>
        private bool m_isManifoldConnectedMessageLogged = false;
        /// <summary>
        /// Rebuilt from zero on each CheckErrors pass. Only five flags add to it: seal lost, the
        /// two leak flags, pump timeout and manifold incompatible.
        /// </summary>
        private int m_ErrorCount = 0;
        /// <summary>
        /// Zero means not yet known. StartServer fills it on first contact, or compares it with the
        /// device's value to decide whether to rewrite the serial number.
        /// </summary>
        private short m_instrumentSerialNumber = 0;
        /// <summary>
        /// When false, a pause has written 0xFF to the output-state command, and ResumeRun writes
        /// the stored valve patterns back.
        /// </summary>
        private bool m_isValveKeepFlow = true;

        /// <summary>
        /// Comes from the user INI file. When true, every system COM port is added to the port list
        /// as well as the instrument and simulator ports.
        /// </summary>
        private bool m_ShowOrdinaryComPorts = false;

        private short[] mInputRegisters = new short[MBI_nbr_regs];
        private short[] mHoldingRegisters = new short[MBR_nbr_regs];
        /// <summary>
        /// Remembers the last seen state of status flags that are logged only on change.
        /// FLG_SYS_SEALED is stored inverted and FLG_SYS_READY as read; the other flags are not
        /// read from here.
        /// </summary>
        Dictionary<EventType, bool> mErrorStatus = new Dictionary<EventType, bool>();
        private DeviceCommunicationWrapper m_DeviceCommunication = null;

        // add command to the list when UI thread calls WriteHoldingRegisters()
        // remove command when the system timer handler process it
        private List<List<short>> mWriteHoldingRegistersCommandQueue = new List<List<short>>();
        /// <summary>
        /// Only the write lock is taken, both when enqueuing and when the timer drains the queue,
        /// so it behaves as a plain mutual-exclusion lock around the list.
        /// </summary>
        private ReaderWriterLockSlim mWriteHoldingRegistersCommandQueueLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Raises Elapsed on a thread-pool thread every INTERVAL ms. That is why the handler guards
        /// itself against overlapping runs and hands CheckErrors over to the dispatcher.
        /// </summary>
        private System.Timers.Timer m_sysTimer = new System.Timers.Timer();
        // this timer is used to update the remaining time of run sequence
        private DispatcherTimer m_waitTimer = new DispatcherTimer();
        /// <summary>
        /// One-based index of the step being run, for display. Zero means no sequence is running.
        /// RunStep rewinds and advances it inside repeated groups.
        /// </summary>
        private int mCurrentStep = 0;
        private int mCurrentRepetition = 0;
        /// <summary>
        /// Reentrancy guard: a tick that arrives while the previous handler is still running
        /// returns at once instead of overlapping it.
        /// </summary>
        private bool mInSysTimerHandler = false;

        /// <summary>
        /// Starts true, so nothing counts as running until RunProtocolSequence clears it. Setting
        /// it makes the step loops break at their next check.
        /// </summary>
        private bool m_cancelRunSequence = true;
        /// <summary>
        /// Sixteen-character bit string last written to CMD_OUTPUT_STATE by a load-cells step.
        /// Empty means there is nothing to restore after a pause that stopped the flow.
        /// </summary>
        private string m_valvesState = string.Empty;
        private string m_valvesXYState = string.Empty;
        /// <summary>
        /// Time spent paused by the user, accumulated in ResumeRun. The step code adds it to
        /// m_StepReferenceTime and then resets it to zero.
        /// </summary>
        private TimeSpan m_CurrentPauseDuration = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Created signalled, so the first WaitOne in Sleep can return at once. After that, the
        /// wait timer and CancelRunSequence release the waiting sequence thread through it.
        /// </summary>
        private AutoResetEvent m_waitDurationEvent = new AutoResetEvent(true);
        private TimeSpan m_runSequenceTime = default(TimeSpan);
        /// <summary>
        /// Expected finish time of the whole sequence. ResumeRun pushes it later by the pause time,
        /// and the wait timer stops once it has passed.
        /// </summary>
        private DateTime m_endTime = default(DateTime);
        /// <summary>
        /// Start time the current step is measured from. A step's sleep is shortened by the time
        /// already elapsed since this point, so late steps do not add up into drift.
        /// </summary>
        private DateTime m_StepReferenceTime = default(DateTime);
        private DateTime m_pausedTime = default(DateTime);
        /// <summary>
        /// Expected end of the current step's countdown, shifted by pauses; the wait timer compares
        /// it with the clock.
        /// </summary>
        private DateTime m_stepRunTime = default(DateTime);
        // command duration, updates every second
        private TimeSpan m_totalWaitDuration = TimeSpan.FromSeconds(0);
        // duration for command related to the step, updates every second
        private TimeSpan m_stepWaitDuration = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Serialises the countdown arithmetic in the wait-timer tick.
        /// </summary>
        private object m_timerLock = new object();

        private Task m_runSequenceTask;

        /// <summary>
        /// Tells the wait timer that Sleep is blocked, so that it signals m_waitDurationEvent when
        /// a countdown reaches zero.
        /// </summary>
        private bool m_isWaitingForStep = false;
        private bool m_IsSequenceRunning;
        private bool m_IsSequencePaused;

        public int ErrorCount
        {
            get { return m_ErrorCount; }
        }

        /// <summary>
        /// Returns the cached copy from the last poll, not a fresh device read. The enum value is
        /// used directly as the array index.
        /// </summary>
        public short getHoldingRegister(HoldingRegisters hr)
        {
            return mHoldingRegisters[(int)hr];
        }

        /// <summary>
        /// Returns the cached input register from the last poll or from the defaults set by
        /// resetRegisters.
        /// </summary>
        public short getInputRegister(InputRegisters ir)
        {
            return mInputRegisters[(int)ir];
        }

        public int CurrentStep
        {
            get { return mCurrentStep; }
        }

        public int CurrentRepetition
        {
            get { return mCurrentRepetition; }
        }

        /// <summary>
        /// Created signalled, like m_waitDurationEvent.
        /// </summary>
        private AutoResetEvent m_pauseWait = new AutoResetEvent(true);

        /// <summary>
        /// Polling starts at once, before any port is configured, so the first ticks see a closed
        /// port. The DispatcherTimer takes the dispatcher of the thread that constructs this
        /// object, and CheckErrors is invoked through that dispatcher, so this should be built on
        /// the UI thread.
        /// </summary>
        public DeviceCommunicationManager()
        {
            m_DeviceCommunication = new DeviceCommunicationWrapper();

            m_sysTimer.Elapsed += SysTimer_Elapsed;
            m_sysTimer.Interval = INTERVAL;
            m_sysTimer.Start();

            m_waitTimer.Tick += m_waitTimer_Elapsed;

            m_IsSequenceRunning = false;

            INIFile iniFile = new INIFile(ConfigTool.GetUserINIPath());
            try
            {
                // Convert.ToBoolean accepts only "true" or "false" in any letter case. Any other
                // INI text throws FormatException, which falls back to false, as does a missing
                // key through its "false" default.
                m_ShowOrdinaryComPorts = Convert.ToBoolean(iniFile.IniReadValue("ComPortSelection", "ShowOrdinaryComPorts", "false"));
            }
            catch (FormatException)
            {
                m_ShowOrdinaryComPorts = false;
            }

            // Fills the register mirrors with defaults so that readers get sensible values before
            // the first successful poll.
            resetRegisters();
        }

        /// <summary>
        /// Also clears mErrorStatus and refills it from Constants.ErrorStatusList, so the
        /// change-only log checks start again from their defaults after a lost connection.
        /// </summary>
        private void resetRegisters()
        {
            // initialize instrument register with default value, used when USB is detected but not connected
            for (int i = 0; i < mInputRegisters.Length; i++)
            {
                // The loop index is cast to the enum and looked up in the defaults dictionary; a
                // missing entry throws KeyNotFoundException.
                mInputRegisters[i] = Constants.InputRegistersList[(InputRegisters)i];
            }
            for (int i = 0; i < mHoldingRegisters.Length; i++)
            {
                mHoldingRegisters[i] = Constants.HoldingRegistersList[(HoldingRegisters)i];
            }
            mErrorStatus.Clear();
            foreach (EventType key in Constants.ErrorStatusList.Keys)
            {
                mErrorStatus[key] = Constants.ErrorStatusList[key];
            }
        }

        /// <summary>
        /// Instrument ports come first, then simulator ports, each group sorted. When enabled,
        /// system COM ports whose names are not already listed follow, so a port the wrapper
        /// reports as an instrument shows with its richer description rather than twice.
        /// </summary>
        public Port[] GetPortList()
        {
            var instruments = GetInstrumentPortList();
            instruments.AddRange(GetSimPortList());
            if (m_ShowOrdinaryComPorts)
            {
                foreach (Port aComPort in GetRegularComPortList())
                {
                    // Duplicates are matched by exact PortName only; the descriptions differ
                    // between the two lists.
                    if (instruments.Find(p => p.PortName == aComPort.PortName) == null)
                    {
                        instruments.Add(aComPort);
                    }
                }
            }
            return instruments.ToArray();
        }

        /// <summary>
        /// The wrapper returns one newline-separated record per port as "name|extra". For example,
        /// "COM5|1234" becomes PortName "COM5" with description "COM5 (1234)", and a record without
        /// '|' uses the name as the description.
        /// </summary>
        private List<Port> GetInstrumentPortList()
        {
            var commandResult = m_DeviceCommunication.GetInstrumentPortList();
            var instrumentPorts = new List<Port>();

            var records = commandResult.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Sorting the raw record strings orders ports by name, because each record starts with
            // its name.
            Array.Sort(records);
            foreach (string record in records)
            {
                var fields = record.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var port = new Port();
                port.PortName = fields[0];
                port.PortDescription = fields.Length > 1 ? string.Format("{0} ({1})", fields[0], fields[1]) : fields[0];
                instrumentPorts.Add(port);
            }
            return instrumentPorts;
        }

        /// <summary>
        /// Reads the wrapper's port list again and returns the second field of the matching record
        /// as the serial. It returns 0 when the port is not listed, has no second field, or that
        /// field does not parse as a short (above 32767, for example).
        /// </summary>
        private short getInstrumentSerialNumberForUSBPort(string comPort)
        {
            var commandResult = m_DeviceCommunication.GetInstrumentPortList();
            var records = commandResult.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                var fields = record.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                short serialNumber = 0;
                if (comPort == fields[0] && fields.Length > 1 && short.TryParse(fields[1], out serialNumber))
                {
                    return serialNumber;
                }
            }
            return 0;
        }

        private List<Port> GetRegularComPortList()
        {
            var commPorts = new List<Port>();
            string[] comPorts = SerialPort.GetPortNames();
            foreach (string aComPort in comPorts)
            {
                var port = new Port();
                port.PortName = aComPort;
                port.PortDescription = aComPort;
                commPorts.Add(port);
            }

            return commPorts;
        }

        /// <summary>
        /// Each non-empty line of the simulator list is a whole port name, and " (Simulator)" is
        /// appended to its description.
        /// </summary>
        private List<Port> GetSimPortList()
        {
            var commandResult = m_DeviceCommunication.GetSimulatorPortList();
            var simPorts = new List<Port>();

            var records = commandResult.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(records);
            foreach (string record in records)
            {
                var port = new Port();
                port.PortName = record;
                port.PortDescription = string.Format("{0} (Simulator)", record);
                simPorts.Add(port);
            }
            return simPorts;
        }

        /// <summary>
        /// Asks the wrapper for the simulator list on every call, so the answer follows the
        /// wrapper's current state.
        /// </summary>
        private bool IsSimulator(string portName)
        {
            return GetSimPortList().FirstOrDefault(p => p.PortName == portName) != null;
        }

        private void SysTimer_Elapsed(object sender, EventArgs e)
        {
            // Taken before the reentrancy check, so the finally block also times the ticks that
            // are skipped.
            var nowHandlerStart = DateTime.Now;
            if (mInSysTimerHandler)
                return;
            mInSysTimerHandler = true;
            try
            {
                // write the remapped holding registers in the command queue 
                if (mWriteHoldingRegistersCommandQueue.Count > 0)
                {
                    // The queue is drained inside the lock while the Count check above is made
                    // without it. A command queued just after the check waits for the next tick.
                    try
                    {
                        mWriteHoldingRegistersCommandQueueLock.EnterWriteLock(); //entering a lock is cheap
                        while (mWriteHoldingRegistersCommandQueue.Count > 0)
                        {
                            // Each queued entry holds the start address first and the register
                            // values after it. Removing the address leaves exactly the values, and
                            // all of them are written, whatever count the caller gave.
                            var command = mWriteHoldingRegistersCommandQueue.First();
                            mWriteHoldingRegistersCommandQueue.RemoveAt(0);
                            var startAddress = command.First();
                            command.RemoveAt(0);
                            // Writes run synchronously with retries, and a write that still fails
                            // stops the server, which the IsOpen check on a later tick reports as
                            // lost communication.
                            WriteHoldingRegistersNow(startAddress, command, command.Count);
                        }
                    }
                    finally
                    {
                        mWriteHoldingRegistersCommandQueueLock.ExitWriteLock();
                    }
                    // do not continue in the system timer before other checks are made. We already spent
                    // plenty of time writing the initial thing and need to try wrapping up as soon as possible
                    return;
                }

                // A port that is not open counts as disconnected, whether it was never configured
                // or the server was stopped after failed transfers.
                bool isOpen = m_DeviceCommunication.IsOpen();
                if (!isOpen)
                {
                    // Only the open-to-closed transition resets the mirrors to defaults and logs
                    // "Communication lost", so a port that stays closed is not logged again on
                    // every tick.
                    if (m_isDeviceConnected != isOpen)
                    {
                        resetRegisters();
                        LogDeviceMessage(EventType.COMMUNICATION_LOST, string.Format("Communication lost (Port: {0})", m_portName), string.Empty);
                    }
                }
                m_isDeviceConnected = isOpen;
                // Raised on every tick that gets this far, not only on changes, from the timer
                // thread.
                OnDeviceConnectionStatus?.Invoke(isOpen);

                // While polling is stopped, connection state is still tracked and reported, but no
                // reads, refreshes or flag checks are made.
                if (m_isStopFetchingCycle)
                {
                    return;
                }

                // When the port is closed, subscribers still get a refresh so they can show the
                // default register values, but the flag checks are skipped.
                if (!isOpen)
                {
                    if (!m_isStopFetchingCycle)
                    {
                        OnRefreshDeviceData?.Invoke();
                    }
                    return;
                }

                // IsOpen is asked again because the port can close between the earlier check and
                // here.
                if (!m_isStopFetchingCycle && m_DeviceCommunication.IsOpen())
                {
                    RemoveLogMessage(EventType.COMMUNICATION_LOST);
                    // Input registers are read before holding registers, and each read replaces
                    // the whole mirror array.
                    UpdateInputRegisters();
                    UpdateHoldingRegisters();
                }
                else
                {
                    // Reached only if the port closed between the two IsOpen checks. Clearing
                    // flags0 stops the flag checks below from acting on status bits from the last
                    // poll.
                    mHoldingRegisters[(int)HoldingRegisters.MBR_flags0] = 0;
                }


                if (!m_isStopFetchingCycle)
                {
                    OnRefreshDeviceData?.Invoke();
                }

                // CheckErrors must be executed in the UI thread
                m_waitTimer.Dispatcher.Invoke(() =>
                {
                    // Invoke is synchronous, so the timer thread waits for the UI thread to finish
                    // CheckErrors, and the tick's service time includes that wait.
                    CheckErrors();
                });
            }
            catch (Exception exception)  // ignore exception
            {
                // Any exception in the tick is written to the console and dropped, so polling
                // carries on with the next tick.
                Console.WriteLine("Exception in SysTimer handler: " + exception.Message);
            }
            finally
            {
                // The finally block always clears the reentrancy flag, even after an exception or
                // an early return; otherwise every later tick would be skipped.
                m_systimerServiceTimeMS = (DateTime.Now - nowHandlerStart).TotalMilliseconds;
                if (m_systimerServiceTimeMaxMS < m_systimerServiceTimeMS)
                {
                    m_systimerServiceTimeMaxMS = m_systimerServiceTimeMS;
                }
                mInSysTimerHandler = false;
            }
        }

        private void CheckErrors()
        {
            //compare HoldingRegister's status bit with error status
            //if different, log error
            try
            {
                // The count is cleared before the checks, so readers on another thread can briefly
                // see a partial count while this runs.
                m_ErrorCount = 0;

                short flag0 = getHoldingRegister(HoldingRegisters.MBR_flags0);
                short flag2 = getHoldingRegister(HoldingRegisters.MBR_flags2);
                short flag1 = getHoldingRegister(HoldingRegisters.MBR_flags1);
                EventType eventType = EventType.FLG_FM_CEPC_C_LEAK;
                string message = string.Empty;
                eventType = EventType.FLG_SYS_MANIFOLD_CONNECTED;

                // The output and pressure-select summaries are built from the cached holding
                // registers for the status text attached to every message logged in this pass.
                var outpuStatus = GetOutputStatus();
                var pressureSelectStatus = GetPressureSelectStatus();
                // Pressure and temperature registers hold tenths, so a raw 253 is shown as 25.3.
                var pressureX = getInputRegister(InputRegisters.MBI_FM_L_P_S_C) / 10.0;
                var pressureY = getInputRegister(InputRegisters.MBI_FM_L_P_S_D) / 10.0;
                // The three gas-flow bits of flags2 decide which gas-low and gas-present checks
                // apply further down.
                bool isPumpOn = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_FM_GASFLOW_ON);
                bool isGasAOn = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_FM_GASFLOW_B);
                bool isFastOrSlow = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_FM_GASFLOW_FAST);
                string gasFlowStatus = string.Empty;
                if (isPumpOn)
                {
                    // The FAST bit chooses the letter (B when fast, A when slow) and the GASFLOW_B
                    // bit chooses its case (upper when set). For example, pump on, fast, GASFLOW_B
                    // clear gives "b"; a pump that is off gives "Off".
                    gasFlowStatus = isFastOrSlow ? isGasAOn ? "B" : "b" : isGasAOn ? "A" : "a"; // Fast or Slow
                }
                else
                {
                    gasFlowStatus = "Off";
                }
                // True when MBR_FM_GASFLOW_CNTRL equals the value GetShortValue produces from hex
                // "FFFF". The manifold-connected and heater checks below run only under this
                // condition.
                var gasFlowTimeOut = getHoldingRegister(HoldingRegisters.MBR_FM_GASFLOW_CNTRL) == DeviceDataUtil.GetShortValue("FFFF", 16);
                var temperatureTop = getInputRegister(InputRegisters.MBI_MM_THERM_A) / 10.0;
                // Flags are printed as 16-digit binary strings so that individual bits can be read
                // from the log.
                string statusMessage =
                    string.Format("Status (OutputState: {0}  PressureSelect: {1}  PressureX: {2}  PressureY: {3}  Gas: {4} Temp: {5} Flags0: {6} Flags1: {7}  Flags2:  {8})",
                        outpuStatus,
                        pressureSelectStatus,
                        NumberUtil.doubleToString(pressureX, "00.0"),
                        NumberUtil.doubleToString(pressureY, "00.0"),
                        gasFlowStatus,
                        NumberUtil.doubleToString(temperatureTop, "00.0"),
                        Convert.ToString(flag0, 2).PadLeft(16, '0'),
                        Convert.ToString(flag1, 2).PadLeft(16, '0'),
                        Convert.ToString(flag2, 2).PadLeft(16, '0'));

                bool newValue = false;
                eventType = EventType.FLG_SYS_SEAL_LOST;
                // The first five checks log on every pass while the bit is set, remove the message
                // once it clears, and add to m_ErrorCount; the later gas and heater checks do not
                // add to the count.
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_SYS_SEAL_LOST);

                if (newValue)
                {
                    message = "FLG_SYS_SEAL_LOST flag becomes true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }
                if (newValue)
                {
                    m_ErrorCount++;
                }

                eventType = EventType.FLG_FM_CEPC_C_LEAK;
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_FM_CEPC_C_LEAK);

                if (newValue)
                {
                    message = "FLG_FM_CEPC_C_LEAK became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                if (newValue)
                {
                    m_ErrorCount++;
                }

                eventType = EventType.FLG_FM_CEPC_D_LEAK;
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_FM_CEPC_D_LEAK);

                if (newValue)
                {
                    message = "FLG_FM_CEPC_D_LEAK became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                if (newValue)
                {
                    m_ErrorCount++;
                }

                eventType = EventType.FLG_PM_PUMP_TIMEOUT;
                newValue = DeviceDataUtil.GetBitValue(flag0, (int)MBR_flags0.FLG_PM_PUMP_TIMEOUT);

                if (newValue)
                {
                    message = "FLG_PM_PUMP_TIMEOUT became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                if (newValue)
                {
                    m_ErrorCount++;
                }

                eventType = EventType.FLG_SYS_MANIFOLD_INCOMP;
                newValue = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_SYS_MANIFOLD_INCOMP);

                if (newValue)
                {
                    message = "FLG_SYS_MANIFOLD_INCOMP became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                if (newValue)
                {
                    m_ErrorCount++;
                }

                eventType = EventType.FLG_FM_GAS_A_LOW;
                // Gas A checks apply only with the pump on and the FAST bit clear, which the
                // status letter above shows as A or a. In any other state the message is removed.
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_FM_GAS_A_LOW);

                if (isPumpOn == true && isFastOrSlow == false && newValue == true)
                {
                    message = "FLG_FM_GAS_A_LOW became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_FM_GAS_B_LOW;
                // Gas B checks mirror the gas A checks, applying only when the pump is on and the
                // FAST bit is set.
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_FM_GAS_B_LOW);

                if (isPumpOn != false && isFastOrSlow != false && newValue != false)
                {
                    message = "FLG_FM_GAS_B_LOW became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_FM_GAS_A_PRESENT;
                // A presence flag is logged when the bit is false, that is, when the gas is not
                // detected while it should be flowing.
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_FM_GAS_A_PRESENT);

                if (isPumpOn == true && isFastOrSlow == false && newValue == false)
                {
                    message = "FLG_FM_GAS_A_PRESENT became false";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_FM_GAS_B_PRESENT;
                newValue = DeviceDataUtil.GetBitValue(flag1, (int)MBR_flags1.FLG_FM_GAS_B_PRESENT);

                if (isPumpOn != false && isFastOrSlow != false && newValue == false)
                {
                    message = "FLG_FM_GAS_B_PRESENT became false";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_FM_GASFLOW_TIMEOUT;
                newValue = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_FM_GASFLOW_TIMEOUT);
                // The gas-flow timeout is reported only while the pump bit is on; with the pump
                // off, any earlier message is removed.
                if (isPumpOn != false && newValue != false)
                {
                    message = "FLG_FM_GASFLOW_TIMEOUT became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_SYS_MANIFOLD_CONNECTED;
                newValue = DeviceDataUtil.GetBitValue(flag0, (int)MBR_flags0.FLG_SYS_MANIFOLD_CONNECTED);

                // Under the gasFlowTimeOut condition, a dropped manifold flag is logged on every
                // pass and re-arms the one-time "became true" message. A set flag removes the
                // "became false" message. Outside that condition, the manifold message is left as
                // it is.
                if (gasFlowTimeOut)
                {
                    if (!newValue)  //flag become false
                    {
                        message = "FLG_SYS_MANIFOLD_CONNECTED flag became false";
                        LogDeviceMessage(eventType, message, statusMessage);
                        m_isManifoldConnectedMessageLogged = false; //need to enable FLG_SYS_MANIFOLD_CONNECTED True message to log flag again
                    }
                    else
                    {
                        RemoveLogMessage(eventType);
                    }
                }

                if (gasFlowTimeOut)
                {
                    // This runs after the block above has removed the "became false" message, so a
                    // reconnection first clears that message and then logs "became true" a single
                    // time.
                    if (newValue && !m_isManifoldConnectedMessageLogged)  //flag become true
                    {
                        m_isManifoldConnectedMessageLogged = true; // FLG_SYS_MANIFOLD_CONNECTED True should log only once since it is confusing our user  
                        message = "FLG_SYS_MANIFOLD_CONNECTED flag became true";
                        LogDeviceMessage(eventType, message, statusMessage);
                    }
                }


                eventType = EventType.FLG_MM_H_TEMP_TIMEOUT;
                newValue = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_MM_H_TEMP_TIMEOUT);

                // The four heater and blower checks are gated by gasFlowTimeOut. When it does not
                // hold, their messages are removed even if the bits are set.
                if (gasFlowTimeOut && newValue != false)
                {
                    message = "FLG_MM_H_TEMP_TIMEOUT became true";
                    LogDeviceMessage(eventType, message, statusMessage);

                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_MM_H_OVERTEMP;
                newValue = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_MM_H_OVERTEMP);

                if (gasFlowTimeOut && newValue != false)
                {
                    message = "FLG_MM_H_OVERTEMP became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_MM_H_BLOWER_B_TIMEOUT;
                newValue = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_MM_H_BLOWER_B_TIMEOUT);

                if (gasFlowTimeOut && newValue != false)
                {
                    message = "FLG_MM_H_BLOWER_B_TIMEOUT became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_MM_H_BLOWER_T_TIMEOUT;
                newValue = DeviceDataUtil.GetBitValue(flag2, (int)MBR_flags2.FLG_MM_H_BLOWER_T_TIMEOUT);

                if (gasFlowTimeOut && newValue != false)
                {
                    message = "FLG_MM_H_BLOWER_T_TIMEOUT became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else
                {
                    RemoveLogMessage(eventType);
                }

                eventType = EventType.FLG_SYS_SEALED;
                newValue = DeviceDataUtil.GetBitValue(flag0, (int)MBR_flags0.FLG_SYS_SEALED);

                // mErrorStatus holds the inverse of the previous sealed bit, so only transitions
                // are logged. Previous true and now false logs "becomes false"; previous false and
                // now true logs "became true"; steady states log nothing.
                if (!newValue && !mErrorStatus[eventType])   //flag become false
                {
                    message = "FLG_SYS_SEALED flag becomes false";
                    LogDeviceMessage(eventType, message, statusMessage);
                }
                else if (newValue && mErrorStatus[eventType])
                {
                    message = "FLG_SYS_SEALED flag became true";
                    LogDeviceMessage(eventType, message, statusMessage);
                }

                // The inverse is stored so that the next pass can detect a change with the
                // comparisons above.
                mErrorStatus[eventType] = !newValue;

                eventType = EventType.FLG_SYS_READY;
                newValue = DeviceDataUtil.GetBitValue(flag0, (int)MBR_flags0.FLG_SYS_READY);

                // READY is stored as read and logged only on a false-to-true change, with no
                // status text; a drop to false is recorded but not logged.
                if (newValue && mErrorStatus[EventType.FLG_SYS_READY] != newValue)
                {
                    message = "FLG_SYS_READY flag became true";
                    LogDeviceMessage(eventType, message, string.Empty);
                }

                mErrorStatus[EventType.FLG_SYS_READY] = newValue;
            }
            catch (Exception exception2) // ignore exception
            {
                Console.WriteLine("Exception in CheckErrors: " + exception2.Message);
            }
        }

        private string GetPressureSelectStatus()
        {
            // Builds an eight-character bit string, one bit per well group at position (group
            // value - 1), set when WellGroupUtil reports the group on the Y pressure from the two
            // select registers.
            short pressSelect_1 = mHoldingRegisters[(int)HoldingRegisters.MBR_FM_1_16];
            short pressSelect_2 = mHoldingRegisters[(int)HoldingRegisters.MBR_FM_17_26];
            short isWellGroupOpen = 0;
            foreach (WellGroup wellGroup in Enum.GetValues(typeof(WellGroup)))
            {
                // The enum values are taken to start at 1, so the first group lands on bit 0, the
                // right-most character of the returned string.
                int bitPosition = (int)wellGroup - 1;
                bool isWellGroupY = WellGroupUtil.IsWellGroupY(pressSelect_1, pressSelect_2, wellGroup);
                isWellGroupOpen = DeviceDataUtil.SetBitValue(isWellGroupOpen, bitPosition, isWellGroupY);
            }
            return Convert.ToString(isWellGroupOpen, 2).PadLeft(8, '0');
        }

        private string GetOutputStatus()
        {
            // Same layout as GetPressureSelectStatus, but each bit comes from
            // WellGroupUtil.IsWellGroupOpen applied to MBR_FM_1_16 alone.
            short outputClass1 = mHoldingRegisters[(int)HoldingRegisters.MBR_FM_1_16];

            short outputState = 0;
            foreach (WellGroup wellGroup in Enum.GetValues(typeof(WellGroup)))
            {
                int bitPosition = (int)wellGroup - 1;
                bool isWellGroupOpen = WellGroupUtil.IsWellGroupOpen(outputClass1, wellGroup);
                outputState = DeviceDataUtil.SetBitValue(outputState, bitPosition, isWellGroupOpen);
            }
            return Convert.ToString(outputState, 2).PadLeft(8, '0');
        }

        /// <summary>
        /// Log messages reach the UI only through events, so with no subscribers they are dropped.
        /// </summary>
        private void LogDeviceMessage(EventType eventType, string message, string status)
        {
            OnLogCommunicationMessage?.Invoke(eventType, message, status);
        }

        private void RemoveLogMessage(EventType eventType)
        {
            OnRemoveCommunicationMessage?.Invoke(eventType);
        }

        public void ConfigurePort(string portName, int baudrate, int databits, int stopbits, int parity)
        {
            // The simulator lookup runs before the empty-name check, so it is made even for a name
            // that is then ignored.
            bool isSim = IsSimulator(portName);

            if (string.IsNullOrEmpty(portName))
            {
                return;
            }
            // update the port name first
            m_portName = portName;

            // Reconfiguring under the cycle lock keeps the port from changing in the middle of a
            // poll's register transfer.
            lock (m_cycleLock)
            {
                // Simulator ports get serial 0, which StartServer treats as "adopt whatever the
                // device reports".
                m_instrumentSerialNumber = isSim ? (short)0 : getInstrumentSerialNumberForUSBPort(portName);
                m_DeviceCommunication.ConfigurePort(portName, baudrate, databits, stopbits, parity, isSim);
            }
        }

        public void SetTimeout(int timeOutMS)
        {
            m_DeviceCommunication.SetTimeout(timeOutMS);
        }

        public int GetTimeout()
        {
            return m_DeviceCommunication.GetTimeout();
        }

        public void SetPollDelay(int delayMS)
        {
            m_DeviceCommunication.SetPollDelay(delayMS);
        }

        public int GetPollDelay()
        {
            return m_DeviceCommunication.GetPollDelay();
        }

        public void SetRetryCount(int count)
        {
            m_DeviceCommunication.SetRetryCount(count);
        }

        public int GetRetryCount()
        {
            return m_DeviceCommunication.GetRetryCount();
        }

        public bool IsOpen()
        {
            return m_DeviceCommunication.IsOpen();
        }

        public string RequiredFirmwareVersion()
        {
            // StartServer compares the version read from the device with this exact string, so any
            // other firmware is refused at connection.
            return "1.1.10";
        }

        /// <summary>
        /// 240 bytes of firmware are sent per data packet; the progress maximum is the firmware
        /// size divided by this.
        /// </summary>
        private int FirmwareUploadChunkSize { get { return 60 * 4; } }

        /// <summary>
        /// Returns true only when the BEGIN exchange succeeds, every chunk is acknowledged in
        /// sequence and the END command succeeds. The server is stopped at the end either way.
        /// </summary>
        public bool UploadFirmware(byte[] fwBytes, IProgress progress)
        {
            bool success = false;

            string error = string.Empty;
            lock (m_cycleLock)
            {
                success = m_DeviceCommunication.StartServer(ref error);
                // Stopping the fetch cycle makes SetDevicePower below write to the device directly
                // instead of queueing. It also keeps the timer from polling during the transfer;
                // nothing in this method sets it back.
                IsStopFetchingCycle = true;
            }

            if (success)
            {
                success = false; // until the upload is complete

                Console.WriteLine("Starting to upload firmware");
                int utilityTimeout = m_DeviceCommunication.GetTimeout();
                // The caller's timeout is saved first so that it can be put back after the upload
                // commands.
                m_DeviceCommunication.SetTimeout(4000); // Use a 4 second timeout for all firmware upload commands

                // The bytes are read as UTF-8 text in Intel HEX form, and only segment 0 is sent,
                // using that segment's address as the load address.
                IntelHex hex = new IntelHex(System.Text.Encoding.UTF8.GetString(fwBytes));
                byte[] bytes = hex.segmentBytes(0);
                uint address = hex.segmentAddress(0);
                uint entryAddress = hex.startLinearAddress();
                uint partitionOffset = hex.segmentAddress(0);
                uint fwSize = (uint)bytes.Length;

                if (progress != null)
                {
                    progress.ProgressMin = 0;
                    // Integer division. A size of 1000 bytes gives a maximum of 4 while five data
                    // packets are sent (4 x 240 + 40), so the value passed to ProgressValue can
                    // exceed the maximum.
                    progress.ProgressMax = (int)fwSize / FirmwareUploadChunkSize;
                    progress.ProgressValue = 0;
                }

                SetDevicePower(false);

                // The BEGIN request is two zero bytes, then the size, load address and entry
                // address, each as four big-endian bytes: 14 bytes in all. A size of 0x0001E240,
                // for example, is sent as 00 01 E2 40.
                List<byte> firstPacketCommand = new List<byte>();
                firstPacketCommand.Add(0);
                firstPacketCommand.Add(0);
                // BEGIN command
                firstPacketCommand.Add((byte)((fwSize & 0xFF000000) >> 24));
                firstPacketCommand.Add((byte)((fwSize & 0x00FF0000) >> 16));
                firstPacketCommand.Add((byte)((fwSize & 0x0000FF00) >> 8));
                firstPacketCommand.Add((byte)((fwSize & 0x000000FF)));
                firstPacketCommand.Add((byte)((address & 0xFF000000) >> 24));
                firstPacketCommand.Add((byte)((address & 0x00FF0000) >> 16));
                firstPacketCommand.Add((byte)((address & 0x0000FF00) >> 8));
                firstPacketCommand.Add((byte)((address & 0x000000FF)));
                firstPacketCommand.Add((byte)((entryAddress & 0xFF000000) >> 24));
                firstPacketCommand.Add((byte)((entryAddress & 0x00FF0000) >> 16));
                firstPacketCommand.Add((byte)((entryAddress & 0x0000FF00) >> 8));
                firstPacketCommand.Add((byte)((entryAddress & 0x000000FF)));

                // Counts from 1 while below 8, so the BEGIN command is tried up to seven times.
                for (int startCommandRetries = 1; startCommandRetries < 8; startCommandRetries++)
                {
                    Console.Write(String.Format("Attempt {0}...", startCommandRetries));
                    List<byte> responseBytes = new List<byte>();
                    responseBytes.Add(0);
                    responseBytes.Add(0);
                    // INTERVAL (100) is passed as the custom function code here and for every
                    // chunk and END packet.
                    int result = CustomFunction(INTERVAL, firstPacketCommand, responseBytes);
                    m_DeviceCommunication.SetTimeout(utilityTimeout);

                    if (result == 0)
                    {
                        Console.WriteLine("Successful");
                        // The device answers with a big-endian packet index; bytes 00 01 give 1.
                        // That index is used for the first data packet.
                        ushort idx = responseBytes[0];
                        idx = (ushort)((idx << 8) + responseBytes[1]);
                        // Only the first successful BEGIN leads to the chunk upload; the loop
                        // stops after it whether or not the chunks succeed.
                        success = UploadNextFirmwareChunk(bytes, idx, fwSize, 0, progress);
                        break;
                    }
                    else
                    {
                        Console.WriteLine("Failed");
                    }
                }

                if (!success)
                {
                    Console.WriteLine("Aborting firmware upload");
                }
            }

            // The server is stopped whether or not the upload succeeded.
            lock (m_cycleLock)
            {
                m_DeviceCommunication.StopServer();
            }

            if (null != progress)
            {
                progress.ProgressDone = success;
            }

            return success;
        }

        /// <summary>
        /// Starts the server, reads and decodes the firmware version, and reconciles the instrument
        /// serial number. If the version matches the required one exactly, it logs the opening and
        /// resets the device; otherwise it stops the server, fills error and returns false.
        /// </summary>
        public bool StartServer(ref string error, out string foundVersion)
        {
            foundVersion = string.Empty;
            bool isStarted;
            lock (m_cycleLock)
            {
                // start USB server
                isStarted = m_DeviceCommunication.StartServer(ref error);

                if (isStarted)
                {
                    short[] version = new short[2];
                    // A failed version read leaves foundVersion empty, which cannot equal the
                    // required version, so the connection is then refused.
                    if (m_DeviceCommunication.ReadInputRegisters((int)InputRegisters.MBI_SOFT_REV, version, 1) == 0)
                    {
                        // format firmware version display
                        int vMajor = ((int)version[0] & (int)63488) >> 11; //dec 63488 = hex F800
                        int vMinor = ((int)version[0] & (int)1984) >> 6; //dec 1984 = hex 7C0; 
                        int vBuild = ((int)version[0] & (int)63); // dec 63 = hex 3F
                        foundVersion = string.Format("{0}.{1}.{2}", vMajor, vMinor, vBuild);
                    }

                    // get instrument serial number
                    short serialNumber = GetMachineSerialNumber();

                    // The first serial seen while the stored serial is still zero is adopted as
                    // the instrument's serial.
                    if (m_instrumentSerialNumber == 0)
                    {
                        // if the instrument is not connected during start up, set the serial number when it is 
                        m_instrumentSerialNumber = serialNumber;
                    }
                    else if (m_instrumentSerialNumber != serialNumber)
                    {
                        // fix the instrument serial number mismatch caused by powering cycle during firmware loading
                        // assume the serial number in ini is correct
                        // write the serial number in ini to instrument
                        short[] command = new short[] { 6, 3333 };
                        // This sequence writes fixed pairs to the command-code register: the
                        // stored serial as the parameter of command 23 between two writes of
                        // command 6. It then writes MBR_MB_ON_OFF as 0 and then -1, with fixed
                        // sleeps between steps. It runs under the cycle lock, so polling waits for
                        // all of it.
                        m_DeviceCommunication.WriteHoldingRegisters((int)HoldingRegisters.MBR_Command_Code, command, 2);

                        System.Threading.Thread.Sleep(200);

                        command = new short[] { 23, m_instrumentSerialNumber };
                        m_DeviceCommunication.WriteHoldingRegisters((int)HoldingRegisters.MBR_Command_Code, command, 2);

                        System.Threading.Thread.Sleep(500);

                        command = new short[] { 6, 0 };
                        m_DeviceCommunication.WriteHoldingRegisters((int)HoldingRegisters.MBR_Command_Code, command, 2);

                        System.Threading.Thread.Sleep(500);

                        command = new short[] { 0, 0 };
                        m_DeviceCommunication.WriteHoldingRegisters((int)HoldingRegisters.MBR_MB_ON_OFF, command, 1);

                        System.Threading.Thread.Sleep(200);

                        command = new short[] { -1, 0 };
                        m_DeviceCommunication.WriteHoldingRegisters((int)HoldingRegisters.MBR_MB_ON_OFF, command, 1);

                        System.Threading.Thread.Sleep(400);

                        // re-read serial number and confirm that write as successful, but doesn't look for errors
                        serialNumber = GetMachineSerialNumber();
                    }
                }
            }

            // Outside the lock, so logging and the reset below can run their own register traffic.
            if (isStarted)
            {
                if (foundVersion == RequiredFirmwareVersion())
                {
                    LogDeviceMessage(EventType.COMMUNICATION_OPENED, string.Format("Communication opened (Port: {0},  Firmware version: {1})", m_portName, foundVersion), string.Empty);

                    // ReInitializeDevice queues its write while the fetch cycle is running, but
                    // ResetDeviceToDefault stops the cycle and writes directly, so its writes can
                    // reach the device before the queued initialise command.
                    ReInitializeDevice();
                    ResetDeviceToDefault();
                }
                else
                {
                    error = string.Format("The system is running firmware version {0}. This version of the software is only compatible with firmware {1}. Please contact technical support.",
                                            foundVersion,
                                            RequiredFirmwareVersion());

                    // A mismatched firmware version closes the port again, so the caller sees a
                    // closed connection together with the error text.
                    m_DeviceCommunication.StopServer();
                    LogDeviceMessage(EventType.COMMUNICATION_OPEN_ATTEMPT_FAILS, string.Format("Found FW version {0} on instrument S/N {1}. This version of software requires FW {2}",
                                                                 foundVersion,
                                                                 m_instrumentSerialNumber,
                                                                 RequiredFirmwareVersion()), string.Empty);
                    isStarted = false;
                }
            }
            else //server cannot be started
            {
                LogDeviceMessage(EventType.COMMUNICATION_OPEN_ATTEMPT_FAILS, string.Format("Failed to detect instrument (Port: {0})", m_portName), string.Empty);
            }

            return isStarted;
        }

        /// <summary>
        /// Close the COM port
        /// </summary>
        public bool StopServer()
        {
            lock (m_cycleLock)
            {
                return m_DeviceCommunication.StopServer();
            }
        }

        /// <summary>
        /// Returns -1 when the port is closed. While the fetch cycle runs, it copies from the
        /// mirror from the last poll and returns 0; otherwise it reads the device. In the cached
        /// path, index + count must stay within the 35 mirrored registers or the copy throws.
        /// </summary>
        public int ReadInputRegisters(int zeroBasedRegisterIndex, List<short> outBuf, int count)
        {
            if (m_DeviceCommunication.IsOpen())
            {
                outBuf.Clear();
                if (m_isStopFetchingCycle)
                {
                    return ReadInputRegistersNow(zeroBasedRegisterIndex, outBuf, count);
                }
                else
                {
                    for (int i = 0; i < count; i++)
                        outBuf.Add(mInputRegisters[zeroBasedRegisterIndex + i]);
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same behaviour as ReadInputRegisters, against the 78 mirrored holding registers.
        /// </summary>
        public int ReadHoldingRegisters(int zeroBasedRegisterIndex, List<short> outBuf, int count)
        {
            if (m_DeviceCommunication.IsOpen())
            {
                outBuf.Clear();
                if (m_isStopFetchingCycle)
                {
                    return ReadHoldingRegistersNow(zeroBasedRegisterIndex, outBuf, count);
                }
                else
                {
                    for (int i = 0; i < count; i++)
                        outBuf.Add(mHoldingRegisters[zeroBasedRegisterIndex + i]);
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// With the fetch cycle stopped, the write goes to the device at once with retries.
        /// Otherwise it is queued for the next timer tick and 0 is returned straight away, so 0
        /// means "accepted", not "written", and a later device failure is not reported to the
        /// caller.
        /// </summary>
        public int WriteHoldingRegisters(int zeroBasedRegisterIndex, List<short> inBuf, int count)
        {
            if (m_DeviceCommunication.IsOpen())
            {
                if (m_isStopFetchingCycle)
                {
                    return WriteHoldingRegistersNow(zeroBasedRegisterIndex, inBuf, count);
                }
                else
                {
                    // queue the address followed by the write data; the system timer handler sends it
                    var req = new List<short>();
                    // The start index is stored as a short in front of the data; the timer handler
                    // takes it back off before writing.
                    req.Add((short)zeroBasedRegisterIndex);
                    req.AddRange(inBuf);

                    try
                    {
                        mWriteHoldingRegistersCommandQueueLock.EnterWriteLock(); //entering a lock is cheap
                        mWriteHoldingRegistersCommandQueue.Add(req);
                    }
                    finally
                    {
                        mWriteHoldingRegistersCommandQueueLock.ExitWriteLock();
                    }

                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// Copies the request into an array, lets the wrapper fill a 256-byte response buffer, and
        /// on success replaces responseData with the first resDSize bytes. resDSize starts at 2 and
        /// is passed by reference, so the wrapper can change it.
        /// </summary>
        public int CustomFunction(int functionCode, List<byte> requestData, List<byte> responseData)
        {
            if (m_DeviceCommunication.IsOpen())
            {
                byte[] rd = new byte[requestData.Count];
                byte[] resD = new byte[256];
                int rdSize = requestData.Count;
                int resDSize = 2;
                for (int i = 0; i < rdSize; i++)
                {
                    rd[i] = requestData[i];
                }
                int res = m_DeviceCommunication.CustomFunction(functionCode, rd, rdSize, resD, ref resDSize);
                if (res == 0)
                {
                    responseData.Clear();
                    for (int i = 0; i < resDSize; i++)
                        responseData.Add(resD[i]);
                }
                return res;
            }
            return -1;
        }

        /// <summary>
        /// The direct-read path: reads the device under the cycle lock into a temporary array and
        /// appends it to outBuf even when the result code is an error, so callers should check the
        /// return value before using the values.
        /// </summary>
        private int ReadInputRegistersNow(int zeroBasedRegisterIndex, List<short> outBuf, int count)
        {
            outBuf.Clear();

            if (m_DeviceCommunication.IsOpen())
            {
                short[] tmpBuf = new short[count];
                int res;
                lock (m_cycleLock)
                {
                    res = m_DeviceCommunication.ReadInputRegisters(zeroBasedRegisterIndex, tmpBuf, count);
                }
                outBuf.AddRange(tmpBuf);
                return res;
            }
            return -1;
        }

        private int ReadHoldingRegistersNow(int zeroBasedRegisterIndex, List<short> outBuf, int count)
        {
            outBuf.Clear();

            if (m_DeviceCommunication.IsOpen())
            {
                short[] tmpBuf = new short[count];
                int res;
                lock (m_cycleLock)
                {
                    res = m_DeviceCommunication.ReadHoldingRegisters(zeroBasedRegisterIndex, tmpBuf, count);
                }
                outBuf.AddRange(tmpBuf);
                return res;
            }
            return -1;
        }

        /// <summary>
        /// Tries up to three times, taking the cycle lock for each attempt so that the timer's
        /// polls can run in between. A write that still fails stops the server, and the next tick
        /// then reports lost communication.
        /// </summary>
        private int WriteHoldingRegistersNow(int zeroBasedRegisterIndex, List<short> inBuf, int count)
        {
            int res;
            if (m_DeviceCommunication.IsOpen())
            {
                int retry = 0; //if we have communication issues with one command, try writing again
                do
                {
                    lock (m_cycleLock)
                    {
                        res = m_DeviceCommunication.WriteHoldingRegisters(zeroBasedRegisterIndex, inBuf.ToArray(), count);
                    }
                    retry++;
                } while (res != 0 && retry <= CONNECTION_RETRY);

                if (res != 0)
                {
                    StopServer();
                }

                return res;
            }
            return -1;
        }

        /// <summary>
        /// Reads every input register straight into the mirror array, with the same three-attempt
        /// limit and stop-on-failure as the direct write.
        /// </summary>
        private void UpdateInputRegisters()
        {
            int res = 0;
            int retry = 0; //if we have communication issues with one command, try writing again
            do
            {
                lock (m_cycleLock)
                {
                    res = m_DeviceCommunication.ReadInputRegisters(0, mInputRegisters, mInputRegisters.Length);
                }
                retry++;
            } while (res != 0 && retry <= CONNECTION_RETRY);

            if (res != 0)
            {
                StopServer();
            }
        }

        /// <summary>
        /// Reads every holding register straight into the mirror array, with the same three-attempt
        /// limit and stop-on-failure.
        /// </summary>
        private void UpdateHoldingRegisters()
        {
            int res = 0;
            int retry = 0; //if we have communication issues with one command, try writing again
            do
            {
                lock (m_cycleLock)
                {
                    res = m_DeviceCommunication.ReadHoldingRegisters(0, mHoldingRegisters, mHoldingRegisters.Length);
                }
                retry++;
            } while (res != 0 && retry <= CONNECTION_RETRY);

            if (res != 0)
            {
                StopServer();
            }
        }

        /// <summary>
        /// Sends one 240-byte chunk, then calls itself with the index the device echoed, until
        /// currentIndex reaches fwSize, and then sends END. The recursion depth equals the number
        /// of chunks, and each chunk raises the timeout to 4 s and puts it back afterwards.
        /// </summary>
        private bool UploadNextFirmwareChunk(byte[] data, ushort packetIdx, uint fwSize, uint currentIndex, IProgress progress)
        {
            Console.WriteLine("Writing Packet #" + packetIdx);
            if (progress != null)
            {
                // Advance the progress indicator
                progress.ProgressValue = packetIdx;
            }

            ushort packetSize = (ushort)FirmwareUploadChunkSize;

            if (currentIndex < fwSize)
            {
                // Sending packets
                List<byte> comm = new List<byte>();
                // Each data packet is a two-byte big-endian packet index followed by up to 240
                // firmware bytes.
                comm.Add((byte)((packetIdx & 0xFF00) >> 8));
                comm.Add((byte)((packetIdx & 0x00FF)));
                // The final chunk is shortened to the bytes left. For example, with fwSize 1000
                // and currentIndex 960, only 40 bytes are sent.
                uint currentSendingPacketSize = (uint)Math.Min(packetSize, fwSize - currentIndex);
                for (long i = 0; i < currentSendingPacketSize; i++)
                {
                    comm.Add(data[(long)currentIndex + i]);
                }
                List<byte> response = new List<byte>();
                response.Add(0);
                response.Add(0);
                int utilityTimeout = m_DeviceCommunication.GetTimeout();
                m_DeviceCommunication.SetTimeout(4000); // Use a 4 second timeout for all firmware upload commands

                int res = 0;
                // A chunk is tried up to four times, and the first success ends the retries.
                for (int sendingPacketTries = 0; sendingPacketTries < 4; sendingPacketTries++)
                {
                    res = CustomFunction(INTERVAL, comm, response);
                    if (res == 0)
                    {
                        break;
                    }
                }

                m_DeviceCommunication.SetTimeout(utilityTimeout);

                if (res == 0)
                {
                    ushort echoPacketId = response[0];
                    echoPacketId = (ushort)((echoPacketId << 8) + response[1]);
                    // The device must ask for exactly the next index. Any other echo, including a
                    // repeat of the current index, ends the upload with false.
                    if (echoPacketId == packetIdx + 1)
                    {
                        return UploadNextFirmwareChunk(data, echoPacketId, fwSize, currentIndex + currentSendingPacketSize, progress);
                    }
                    else
                    {
                        Console.WriteLine(String.Format("Failed uploading because instrument requested {0} when we have {1} ready", echoPacketId, (packetIdx + 1)));
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine("Failed uploading because of a function error");
                    return false;
                }
            }
            else
            {
                // Send END command
                List<byte> comm = new List<byte>();
                // The END packet carries only the index the device last asked for, with no data
                // bytes.
                comm.Add((byte)((packetIdx & 0xFF00) >> 8));
                comm.Add((byte)((packetIdx & 0x00FF)));
                List<byte> response = new List<byte>();
                response.Add(0);
                response.Add(0);
                int utilityTimeout = m_DeviceCommunication.GetTimeout();
                m_DeviceCommunication.SetTimeout(4000); // Use a 4 second timeout for all firmware upload commands
                int res = CustomFunction(INTERVAL, comm, response);
                m_DeviceCommunication.SetTimeout(utilityTimeout);
                Console.WriteLine("Upload complete");
                return res == 0;
            }
        }

        public float GetCalibrationPlateTemperature()
        {
            return m_DeviceCommunication.GetCalibrationPlateTemperature();
        }

        public string HumanReadableError(int errorCode)
        {
            return m_DeviceCommunication.HumanReadableError(errorCode);
        }

        /// <summary>
        /// Reads the instrument's serial from the MBI_HW_PN input register directly, bypassing the
        /// mirror. It returns 0 when the port is closed or the read fails, and a failed read also
        /// stops the server.
        /// </summary>
        public short GetMachineSerialNumber()
        {
            short machineSerialNumber = 0;

            if (m_DeviceCommunication != null && IsOpen())
            {
                List<short> serialNumberBuffer = new List<short>();

                int res = ReadInputRegistersNow((int)InputRegisters.MBI_HW_PN, serialNumberBuffer, 1);

                if (res != 0)
                {
                    StopServer();
                }
                else
                {
                    machineSerialNumber = serialNumberBuffer[0];
                }
            }

            return machineSerialNumber;
        }

        public void SetDevicePower(bool onOff)
        {
            List<short> buffer = new List<short>();
            // The conditional is an int expression cast at run time without overflow checking, so
            // "on" writes 0xFFFF as -1 and "off" writes 0.
            buffer.Add((short)(onOff ? 0xFFFF : 0x0000));
            WriteHoldingRegisters((int)HoldingRegisters.MBR_MB_ON_OFF, buffer, 1);
        }

        /// <summary>
        /// Writes 6 to the command-code register through WriteHoldingRegisters, so it is queued
        /// when the fetch cycle runs and written at once when it is stopped.
        /// </summary>
        public void ReInitializeDevice()
        {
            List<short> buffer = new List<short>();
            buffer.Add((short)6);  //INITIALIZE
            WriteHoldingRegisters((int)HoldingRegisters.MBR_Command_Code, buffer, 1);
        }

        public void ResetDeviceToDefault()
        {
            try
            {
                if (!IsOpen()) // there is no need to reset when comm port is not open
                {
                    return;
                }
                // Stopping the fetch cycle makes each WriteHoldingRegisters call below write to
                // the device at once and in order, rather than queueing behind the timer.
                m_isStopFetchingCycle = true;
                List<short> buffer = new List<short>();
                short start = -1;
                buffer.Clear();
                start = (short)Commands.CMD_OUTPUT_STATE; // Use short value, https://stackoverflow.com/a/12283500/3477766
                buffer.Add(start);
                // Each default is written to register 0 as a [command, parameter] pair. The output
                // state and pressure select both get 0xFF, and the temperature set point, the
                // gas-flow word and both pressures get 0.
                buffer.Add(0xFF);
                WriteHoldingRegisters(0, buffer, 2);

                buffer.Clear();
                start = (short)Commands.CMD_OUTPUT_PRESSURESELECT;
                buffer.Add(start);
                buffer.Add(0xFF);
                WriteHoldingRegisters(0, buffer, 2);

                //write temperature set point value 0 to reset it to default value.
                buffer.Clear();
                start = (short)Commands.CMD_SETTEMP;
                short value = 0x0;
                buffer.Add(start);
                buffer.Add(value);
                WriteHoldingRegisters(0, buffer, 2);

                // Builds a 16-character bit string where {0} is bit 0 (power), {1} is bit 1 and
                // {2} is bit 2 (gas: 0 for A, 1 for B). With all three set to "0", the gas-flow
                // word is 0.
                string bitValues = string.Format(
                        "0000000000000{2}{1}{0}",
                        "0", //PWR
                        "0", //VALVE AUTO MODE
                        "0"); //0 is A; 1 is B
                buffer.Clear();
                start = (short)Commands.CMD_GAS_FLOW_STATE;
                buffer.Add(start);
                buffer.Add(DeviceDataUtil.GetShortValue(bitValues, 2));
                WriteHoldingRegisters(0, buffer, 2);

                buffer.Clear();
                value = 0x0;
                start = (short)Commands.CMD_SET_PRESSURE_X;
                buffer.Add(start);
                buffer.Add(value);
                WriteHoldingRegisters(0, buffer, 2);

                buffer.Clear();
                value = 0x0;
                start = (short)Commands.CMD_SET_PRESSURE_Y;
                buffer.Add(start);
                buffer.Add(value);
                WriteHoldingRegisters(0, buffer, 2);

                // Polling resumes only when every write above returns without an exception; an
                // exception is caught below and leaves the cycle stopped.
                m_isStopFetchingCycle = false;
            }
            catch (Exception exception) // ignore exception 
            {
                Console.WriteLine("Exception in ResetDeviceToDefault: " + exception.Message);
            }
        }

        public void CancelRunSequence()
        {
            m_IsSequencePaused = false;
            m_valvesState = string.Empty;
            m_valvesXYState = string.Empty;
            m_isPausedForUserIntervention = false;
            m_isValveKeepFlow = true;
            // Setting the cancel flag makes the step loops in RunSequence, RunStep and
            // CalculateTotalRunTime break at their next check.
            m_cancelRunSequence = true;
            m_totalWaitDuration = TimeSpan.FromSeconds(0);
            m_stepWaitDuration = TimeSpan.FromSeconds(0);
            m_waitTimer.Stop();
            // Wakes a Sleep that is blocked on the event, and clears the user-pause flag above so
            // Sleep's loop can exit instead of waiting for a timer tick.
            m_waitDurationEvent.Set();
        }

        public void ResumeRun()
        {
            m_IsSequencePaused = false;
            // Valves are restored only if the pause turned the flow off and a load-cells step has
            // stored a valve pattern to restore.
            if (!m_isValveKeepFlow)
            {
                if (!string.IsNullOrEmpty(m_valvesState))
                {
                    // write valve states
                    var buffer = new List<short>();
                    short start = (short)Commands.CMD_OUTPUT_STATE;
                    buffer.Add(start);
                    buffer.Add(DeviceDataUtil.GetShortValue(m_valvesState, 2));
                    WriteHoldingRegisters(0, buffer, 2);
                    Console.WriteLine(string.Format("Writing command 0 with parameter {0}", m_valvesState));

                    // write valve xy states
                    buffer.Clear();
                    start = (short)Commands.CMD_OUTPUT_PRESSURESELECT;
                    buffer.Add(start);
                    buffer.Add(DeviceDataUtil.GetShortValue(m_valvesXYState, 2));
                    WriteHoldingRegisters(0, buffer, 2);
                    Console.WriteLine(string.Format("Writing command 0 with parameter {0}", m_valvesXYState));
                }
            }
            // Adds the time since PauseRun to the accumulated pause. For example, a pause taken at
            // T and resumed at T+30s adds 30s, and both the sequence end and the step end move 30s
            // later.
            m_CurrentPauseDuration = m_isPausedForUserIntervention ? m_CurrentPauseDuration + (DateTime.Now - m_pausedTime) : m_CurrentPauseDuration;
            m_endTime = m_endTime.Add(m_CurrentPauseDuration);
            m_stepRunTime = m_stepRunTime.Add(m_CurrentPauseDuration);
            m_isPausedForUserIntervention = false;
            // The countdown timer, which stopped itself during the pause, is restarted only when
            // time remains or a sequence is running.
            if (m_totalWaitDuration.TotalSeconds > 0 || IsSequenceRunning)
            {
                m_waitTimer.Start();
            }
            m_isValveKeepFlow = true;
            OnResumeSequence?.Invoke();
        }

        /// <summary>
        /// Records the pause start for ResumeRun and flags the pause so that the wait timer stops
        /// and Sleep keeps blocking. If the flow should not continue, 0xFF is written to the
        /// output-state command.
        /// </summary>
        public void PauseRun(bool keepFlow)
        {
            m_pausedTime = DateTime.Now;
            m_isPausedForUserIntervention = true;
            m_IsSequencePaused = true;
            m_isValveKeepFlow = keepFlow;
            if (!keepFlow)
            {
                // write valve states
                var buffer = new List<short>();
                short start = (short)Commands.CMD_OUTPUT_STATE;
                buffer.Add(start);
                buffer.Add((short)0xFF);
                WriteHoldingRegisters(0, buffer, 2);
            }
            OnSuspendSequence?.Invoke(m_isPausedForUserIntervention);
        }

        public void RunProtocolSequence(XmlDocument protocolDocument)
        {
            m_valvesState = string.Empty;
            m_valvesXYState = string.Empty;
            m_cancelRunSequence = false;
            m_isValveKeepFlow = true;
            // The total is computed before the task starts, after the cancel flag is cleared,
            // because CalculateTotalRunTime stops summing as soon as it sees cancellation.
            m_totalWaitDuration = new TimeSpan(0, 0, CalculateTotalRunTime(protocolDocument));
            mCurrentStep = 0;
            mCurrentRepetition = 0;
            OnRunSequenceProgressStatus?.Invoke(true);
            // The whole protocol runs on a pool thread and blocks there in Sleep between steps;
            // the returned task is kept but this method does not wait for it.
            m_runSequenceTask = Task.Run(() => RunSequence(protocolDocument));
        }

        /// <summary>
        /// Sums planned seconds so the remaining-time countdown can be shown. Only pause,
        /// pressure-set, combined and repeated steps count. Temperature and gas-only steps add
        /// nothing. Any step with a missing or unknown type makes the whole total 0.
        /// </summary>
        private int CalculateTotalRunTime(XmlDocument protocolDocument)
        {
            int runTime = 0;
            if (null == protocolDocument) return 0;

            XmlDocument tmpDoc = protocolDocument;
            XmlNamespaceManager manager = new XmlNamespaceManager(tmpDoc.NameTable);
            manager.AddNamespace("on", "Valvatro");
            manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            manager.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

            XmlNodeList steps = protocolDocument.SelectNodes("on:Protocol/on:Step", manager);

            foreach (XmlNode stepNode in steps)
            {
                // Cancellation during the sum returns the partial total built so far.
                if (m_cancelRunSequence)
                {
                    break;
                }

                // examine the type of node
                string nodeType = stepNode.Attributes["xsi:type"] != null ?
                    stepNode.Attributes["xsi:type"].Value : string.Empty;
                if (nodeType == string.Empty)
                {
                    // Check for the compatibility type.
                    nodeType = stepNode.Attributes["type"] != null ?
                        (string)stepNode.Attributes["type"].Value : string.Empty;
                    // Broken protocol if still not found.
                    if (nodeType == string.Empty) return 0;
                }
                // The xsi:type attribute is preferred and a plain "type" attribute is the
                // fallback. The name is matched to StepType ignoring case, and a missing or
                // unknown type returns 0 for the whole protocol.
                StepType stepType = StepType.TPauseStep;
                // Broken protocol if unrecognised node type found.
                if (!Enum.TryParse<StepType>(nodeType, true, out stepType)) return 0;

                int duration = 0;
                XmlNode durationNode = stepNode.SelectSingleNode("on:Duration", manager);
                var durationStr = durationNode != null ? durationNode.InnerText : string.Empty;
                // A missing or non-numeric Duration leaves duration at 0. Negative top-level
                // durations are added as they are, unlike the group members below.
                int.TryParse(durationStr, out duration);

                // Temperature and gas-flow steps have no case here, so their durations add
                // nothing.
                switch (stepType)
                {
                    case StepType.TWaitStep:
                    case StepType.TPauseStep:
                    case StepType.TLoadCellsStep:
                    case StepType.TPerfusionStep:
                    case StepType.TUniversalStep:
                        runTime += duration;
                        break;
                    case StepType.TStepGroup:
                        XmlNode repeatCountNode = stepNode.SelectSingleNode("on:RepeatCount", manager);
                        // A missing RepeatCount means one pass, while a non-numeric one parses to
                        // 0 and adds nothing for the group.
                        string repeatCountVal = repeatCountNode != null ? repeatCountNode.InnerText : "1";
                        int repeatCount = 0;
                        int.TryParse(repeatCountVal, out repeatCount);

                        var steps1 = stepNode.SelectNodes("on:StepList/on:Step", manager);

                        // The group adds the sum of its members' durations once per repetition,
                        // whatever type each member has. For example, repeat count 3 with members
                        // of 5s and 5s adds 30s; with a 10s pause and a 30s load-cells step before
                        // it, the total is 70s.
                        for (int i = 0; i < repeatCount; i++)
                        {
                            if (m_cancelRunSequence) break;
                            foreach (XmlNode node1 in steps1)
                            {
                                if (m_cancelRunSequence) break;
                                int stepDuration = 0;
                                XmlNode durationNode1 = node1.SelectSingleNode("on:Duration", manager);
                                var durationStr1 = durationNode1 != null ? durationNode1.InnerText : "0";
                                int.TryParse(durationStr1, out stepDuration);
                                // Negative member durations are clamped to 0 before being added.
                                if (stepDuration < 0) stepDuration = 0;
                                runTime += stepDuration;
                            }
                        }
                        break;
                }
            }
            return runTime;
        }

        /// <summary>
        /// Declared async but contains no await, so the whole protocol runs on the pool thread that
        /// Task.Run started. Devices are reset to defaults before and after the steps, and the
        /// end-of-run state is cleared and reported.
        /// </summary>
        private async Task RunSequence(XmlDocument protocolDoc)
        {
            try
            {
                {
                    if (null == protocolDoc) return;
                    // Resetting first stops the fetch cycle briefly and writes the defaults
                    // directly, so each run starts from the same device state.
                    ResetDeviceToDefault();
                    m_IsSequenceRunning = true;
                    XmlDocument tmpDoc = protocolDoc;
                    XmlNamespaceManager manager = new XmlNamespaceManager(tmpDoc.NameTable);
                    manager.AddNamespace("on", "Valvatro");
                    manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    manager.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

                    XmlNodeList steps = protocolDoc.SelectNodes("on:Protocol/on:Step", manager);

                    // The countdown ticks once a second, so step timing and remaining-time updates
                    // have one-second resolution.
                    m_waitTimer.Interval = TimeSpan.FromSeconds(1);
                    m_runSequenceTime = m_totalWaitDuration;
                    m_StepReferenceTime = DateTime.Now;
                    // The end time is set from the precomputed total; ResumeRun later pushes it
                    // back by any pause time.
                    m_endTime = DateTime.Now.Add(m_runSequenceTime);

                    if (!m_waitTimer.IsEnabled)
                    {
                        m_waitTimer.Start();
                    }
                    {
                        foreach (XmlNode stepNode in steps)
                        {
                            if (m_cancelRunSequence)
                            {
                                break;
                            }
                            // Each top-level step advances the displayed step number and starts at
                            // repetition 1; step groups change both while they run.
                            mCurrentStep++;
                            mCurrentRepetition = 1;
                            RunStep(stepNode, manager);
                        }
                    }
                    // Reached after the last step or after cancellation. The clean-up resets the
                    // device, zeroes the counters and raises the progress event with false.
                    m_waitTimer.Stop();
                    m_stepWaitDuration = TimeSpan.FromSeconds(0);
                    m_totalWaitDuration = TimeSpan.FromSeconds(0);
                    ResetDeviceToDefault();
                    mCurrentStep = 0;
                    mCurrentRepetition = 0;
                    m_IsSequenceRunning = false;
                    m_valvesState = string.Empty;
                    m_valvesXYState = string.Empty;

                    OnRunSequenceProgressStatus?.Invoke(false);
                }
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine("Exception in RunSequence: " + exception.Message);
            }
            finally
            {
                // The timer is stopped here as well, so an exception part-way through a run does
                // not leave the countdown ticking.
                if (m_waitTimer.IsEnabled)
                {
                    m_waitTimer.Stop();
                }
            }
        }

        private bool RunStep(XmlNode stepNode, XmlNamespaceManager manager)
        {
            bool result = false;
            try
            {
                if (m_cancelRunSequence)
                {
                    return false;
                }
                // The static lock is held for the whole step, including its sleep, so steps run
                // one at a time; nested groups re-enter it on the same thread.
                lock (m_lockRunStep)
                {
                    // examine the type of node
                    string nodeType = stepNode.Attributes["xsi:type"] != null ?
                        stepNode.Attributes["xsi:type"].Value : string.Empty;
                    if (nodeType == string.Empty)
                    {
                        // Check for the compatibility type.
                        nodeType = stepNode.Attributes["type"] != null ?
                            (string)stepNode.Attributes["type"].Value : string.Empty;
                        // Broken protocol if still not found.
                        if (nodeType == string.Empty) return false;
                    }
                    StepType stepType = StepType.TPauseStep;
                    // Broken protocol if unrecognised node type found.
                    if (!Enum.TryParse<StepType>(nodeType, true, out stepType)) return false;

                    int duration = 0;

                    XmlNode durationNode = stepNode.SelectSingleNode("on:Duration", manager);
                    var durationStr = durationNode != null ? durationNode.InnerText : string.Empty;
                    int.TryParse(durationStr, out duration);

                    // Sleep will have minus 1 delay right after read register event, so need to add one second for the delay
                    m_stepWaitDuration = new TimeSpan(0, 0, duration > 0 ? duration - 1 : duration);
                    // The step's expected end is now plus the shortened countdown; a 10-second
                    // step, for example, is counted down from 9.
                    m_stepRunTime = DateTime.Now.Add(m_stepWaitDuration);
                    if (!m_waitTimer.IsEnabled)
                    {
                        m_waitTimer.Start();
                    }

                    // Step types not listed, or a nested type without a case, do nothing apart
                    // from setting the countdown above.
                    switch (stepType)
                    {
                        // Pause
                        case StepType.TWaitStep:
                        case StepType.TPauseStep:
                            PerformTPauseStep(duration, stepNode, manager, false);
                            break;
                        // Set Regulators Stage
                        case StepType.TLoadCellsStep:
                            PerformTLoadCellsStep(duration, stepNode, manager);
                            break;
                        // Timed Flow
                        case StepType.TPerfusionStep:
                            // Runs like a load-cells step and then reports the duration for the
                            // timeline slider, after the step's sleep has finished.
                            PerformTLoadCellsStep(duration, stepNode, manager);
                            OnAdjustDynamicTimeLineSliderPosition?.Invoke(duration);
                            break;
                        // Timed Temp
                        case StepType.TTemperatureSetStep:
                            PerformTTemperatureSetStep(stepNode, manager);
                            break;
                        // A/B Flow
                        case StepType.TGasFlowSetStep:
                            PerformTGasFlowSetStep(stepNode, manager);
                            break;
                        // Stage+Temp+Gas
                        case StepType.TUniversalStep:
                            // Pressure, valves and the wait come first, so the temperature and gas
                            // settings are written only after the step's duration has passed.
                            PerformTLoadCellsStep(duration, stepNode, manager);
                            PerformTTemperatureSetStep(stepNode, manager);
                            PerformTGasFlowSetStep(stepNode, manager);
                            break;
                        // Repeat Steps
                        case StepType.TStepGroup:
                            XmlNode repeatCountNode = stepNode.SelectSingleNode("on:RepeatCount", manager);
                            string repeatCountVal = repeatCountNode != null ? repeatCountNode.InnerText : "1";
                            int repeatCount = 0;
                            int.TryParse(repeatCountVal, out repeatCount);

                            var steps = stepNode.SelectNodes("on:StepList/on:Step", manager);
                            // Each repetition starts numbering from the group's own position, and
                            // every member advances it by one. For a group at step 3 with two
                            // members, the members show as 3 and 4 in each pass, the count ends at
                            // 5, and the decrement below leaves 4, so the next top-level step
                            // shows as 5.
                            int overallIdx = mCurrentStep;
                            mCurrentRepetition = 1;
                            // A missing RepeatCount defaults to one pass, and a non-numeric one
                            // parses to 0 and skips the group.
                            while (mCurrentRepetition <= repeatCount)
                            {
                                mCurrentStep = overallIdx;
                                if (m_cancelRunSequence) break;
                                foreach (XmlNode node in steps)
                                {
                                    if (m_cancelRunSequence) break;
                                    RunStep(node, manager); // this will be a recursive call
                                    mCurrentStep++;
                                }
                                mCurrentRepetition++;
                            }
                            // Undoes the extra increment after the last member, because the
                            // caller's loop increments again before the next top-level step.
                            mCurrentStep--;
                            break;
                    }
                }
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine("Exception in RunStep: " + exception.Message);
            }

            return result;
        }

        private void PerformTPauseStep(int duration, XmlNode stepNode, XmlNamespaceManager manager, bool keepFlowValue)
        {
            try
            {
                DateTime stepStartTime = DateTime.Now;
                // The finally block clears this flag however the step ends.
                m_IsSequencePaused = true;
                // write valve states
                List<short> buffer = new List<short>();
                short start = (short)-1;
                bool keepFlow = keepFlowValue;
                if (stepNode != null)
                {
                    var keepFlowNode = stepNode.SelectSingleNode("on:KeepFlow", manager);
                    // When a step node is given, its KeepFlow text decides, and a missing node
                    // counts as false, so the keepFlowValue parameter matters only when stepNode
                    // is null.
                    keepFlow = keepFlowNode != null ? keepFlowNode.InnerText.ToUpper() == "TRUE" : false;
                }

                m_isValveKeepFlow = keepFlow;

                // A zero or negative duration marks a pause that waits for the user. It blocks in
                // Sleep until ResumeRun clears the pause flag and a timer tick, or
                // CancelRunSequence, releases the event.
                if (duration <= 0)
                {
                    Console.WriteLine("Start 0 duration pause step");
                    m_isPausedForUserIntervention = true;

                    PauseRun(keepFlow);
                    // The requested span is zero or negative here, so only the pause flag keeps
                    // Sleep blocked.
                    Sleep(TimeSpan.FromMilliseconds((duration * 1000) - (DateTime.Now - stepStartTime).TotalMilliseconds));
                    // The time spent paused moves the step reference forward, so the next timed
                    // step does not treat that time as already elapsed.
                    m_StepReferenceTime += m_CurrentPauseDuration;
                    m_CurrentPauseDuration = TimeSpan.FromSeconds(0);

                    Console.WriteLine("End 0 duration pause step");
                }
                else
                {
                    // A timed pause without KeepFlow writes 0xFF to both output-state and
                    // pressure-select before waiting, and writes the stored patterns back
                    // afterwards.
                    if (!keepFlow)
                    {
                        // write valve states
                        buffer.Clear();
                        start = (short)Commands.CMD_OUTPUT_STATE;
                        buffer.Add(start);
                        buffer.Add((short)0xFF);
                        WriteHoldingRegisters(0, buffer, 2);

                        // write valve xy states
                        buffer.Clear();
                        start = (short)Commands.CMD_OUTPUT_PRESSURESELECT;
                        buffer.Add(start);
                        buffer.Add((short)0xFF);
                        WriteHoldingRegisters(0, buffer, 2);
                    }
                    OnSuspendSequence?.Invoke(m_isPausedForUserIntervention);
                    // Subtracting the time already spent in this step keeps the pause from running
                    // longer than its duration because of the valve writes.
                    Sleep(TimeSpan.FromMilliseconds((duration * 1000) - (DateTime.Now - stepStartTime).TotalMilliseconds));
                    // The reference advances by the planned duration, not by the measured time.
                    m_StepReferenceTime += TimeSpan.FromSeconds(duration);
                    Console.WriteLine("Current Pause Duration" + m_CurrentPauseDuration);
                    // Valves are restored only if a load-cells step has stored a pattern, so a
                    // pause before any such step leaves the 0xFF values in place.
                    if (!keepFlow )
                    {
                        if (!string.IsNullOrEmpty(m_valvesState))
                        {
                            // write valve states
                            buffer.Clear();
                            start = (short)Commands.CMD_OUTPUT_STATE;
                            buffer.Add(start);
                            buffer.Add(DeviceDataUtil.GetShortValue(m_valvesState, 2));
                            WriteHoldingRegisters(0, buffer, 2);
                            Console.WriteLine(string.Format("Writing command 0 with parameter {0}", m_valvesState));

                            // write valve xy states
                            buffer.Clear();
                            start = (short)Commands.CMD_OUTPUT_PRESSURESELECT;
                            buffer.Add(start);
                            buffer.Add(DeviceDataUtil.GetShortValue(m_valvesXYState, 2));
                            WriteHoldingRegisters(0, buffer, 2);
                            Console.WriteLine(string.Format("Writing command 0 with parameter {0}", m_valvesXYState));
                        }
                    }
                    OnResumeSequence?.Invoke();
                }
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine(exception.Message);
            }
            finally
            {
                // Clearing the paused flag in the finally block means that an exception during the
                // pause still reports the sequence as not paused.
                m_IsSequencePaused = false;
            }
        }

        private void PerformTLoadCellsStep(int duration, XmlNode stepNode, XmlNamespaceManager manager)
        {
            try
            {
                List<short> buffer = new List<short>();
                short start = (short)-1;

                // PressureX value
                var pressXNode = stepNode.SelectSingleNode("on:PressureConfig/on:PressureX", manager);
                var pressXString = pressXNode != null ? pressXNode.InnerText : "0";
                bool success;
                // Pressures are sent in tenths: "2.5" becomes 25 and is then truncated to a short.
                // A missing node is read as "0".
                double pressX = 10 * NumberUtil.stringToDouble(pressXString, out success);

                // PressureY value
                XmlNode pressYNode = stepNode.SelectSingleNode("on:PressureConfig/on:PressureY", manager);
                var pressYString = pressYNode != null ? pressYNode.InnerText : "0";
                double pressY = 10 * NumberUtil.stringToDouble(pressYString, out success);

                buffer.Clear();
                start = (short)Commands.CMD_SET_PRESSURE_X;
                buffer.Add(start);
                // Both pressures are written before the valve patterns.
                buffer.Add((short)pressX);
                WriteHoldingRegisters(0, buffer, 2);

                buffer.Clear();
                start = (short)Commands.CMD_SET_PRESSURE_Y;
                buffer.Add(start);
                buffer.Add((short)pressY);
                WriteHoldingRegisters(0, buffer, 2);

                // Valveset node
                XmlNodeList nodeSteps = stepNode.SelectNodes("on:ValveSetConfig/on:ValveConfig", manager);
                // Each valve index from 1 to 8 sets the character at position 8 - index, so index
                // 1 is the right-most character and index 8 the left-most. An index outside that
                // range throws, and the step ends after the pressures are written but before the
                // valve patterns.
                string valveState = "00000000";
                string valveXYState = "00000000";
                foreach (XmlNode node in nodeSteps)
                {
                    int index = -1;
                    XmlNode stepIndex = node.SelectSingleNode("on:Index", manager);
                    string stepStr = stepIndex != null ? stepIndex.InnerText : "";
                    if (int.TryParse(stepStr, out index))
                    {
                        // For example, valves 1 and 3 give "00000101" in valveState.
                        valveState = valveState.Remove(8 - index, 1);
                        valveState = valveState.Insert(8 - index, "1");


                        XmlNode secondaryPressureNode = node.SelectSingleNode("on:SecondaryPressure", manager);
                        var secondaryPressureVal = secondaryPressureNode != null ? secondaryPressureNode.InnerText.ToUpper() == "TRUE" : false;
                        // The same position in the XY pattern is set to 1 only when
                        // SecondaryPressure is "true" (any case); otherwise it stays 0.
                        valveXYState = valveXYState.Remove(8 - index, 1);
                        valveXYState = valveXYState.Insert(8 - index, secondaryPressureVal ? "1" : "0");
                    }
                }
                // The eight valve characters become the high byte and the low byte is all ones.
                // Valves 1 and 3, for example, give "0000010111111111", which is 0x05FF.
                valveState += "11111111";
                valveXYState += "11111111";
                buffer.Clear();
                start = (short)Commands.CMD_OUTPUT_STATE;
                buffer.Add(start);
                buffer.Add(DeviceDataUtil.GetShortValue(valveState, 2));
                WriteHoldingRegisters(0, buffer, 2);
                // The patterns are kept so that ResumeRun and timed pauses can write them back
                // after turning the flow off.
                m_valvesState = valveState;
                m_valvesXYState = valveXYState;

                buffer.Clear();
                start = (short)Commands.CMD_OUTPUT_PRESSURESELECT;
                buffer.Add(start);
                buffer.Add(DeviceDataUtil.GetShortValue(valveXYState, 2));
                WriteHoldingRegisters(0, buffer, 2);

                // Pause time from a user pause is first added to the reference, so it does not
                // shorten this step's wait.
                m_StepReferenceTime += m_CurrentPauseDuration;
                // The wait is the planned duration minus the time since the reference point. For
                // example, if the reference is T and the writes finish at T+2s, a 10-second step
                // waits 8 seconds.
                Sleep(TimeSpan.FromMilliseconds((duration * 1000) - (DateTime.Now - m_StepReferenceTime).TotalMilliseconds));
                // The reference moves forward by the planned duration plus any pause taken during
                // this step, so the next step is measured from where this one should have ended.
                m_StepReferenceTime += TimeSpan.FromSeconds(duration) + m_CurrentPauseDuration;
                m_CurrentPauseDuration = TimeSpan.FromSeconds(0);
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine(exception.Message);
            }
        }

        private void PerformTTemperatureSetStep(XmlNode stepNode, XmlNamespaceManager manager)
        {
            try
            {
                List<short> buffer = new List<short>();
                short start = (short)-1;

                // Temperature step value
                double temp = 0;
                var onOffNode = stepNode.SelectSingleNode("on:TemperatureConfig/on:OffOrOn", manager);
                // The temperature is sent only when OffOrOn is "true" (any case); otherwise 0 is
                // written as the set point.
                bool tempOn = null != onOffNode && onOffNode.InnerText.ToUpper() == "TRUE";
                if (tempOn)
                {
                    var tempNode = stepNode.SelectSingleNode("on:TemperatureConfig/on:Temperature", manager);
                    var tempString = tempNode != null ? tempNode.InnerText : "0";
                    bool success;
                    // Sent in tenths and truncated, so "37.0" becomes 370.
                    temp = 10 * NumberUtil.stringToDouble(tempString, out success);
                }
                buffer.Clear();
                start = (short)Commands.CMD_SETTEMP;
                buffer.Add(start);
                buffer.Add((short)temp);
                WriteHoldingRegisters(0, buffer, 2);
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine(exception.Message);
            }
        }

        private void PerformTGasFlowSetStep(XmlNode stepNode, XmlNamespaceManager manager)
        {
            try
            {
                List<short> buffer = new List<short>();
                short start = -1;
                
                // Gas config
                var gfStateNode = stepNode.SelectSingleNode("on:GasFlowConfig/on:OffOrOn", manager);
                // Missing nodes default to the text "false", which matches neither "TRUE", "FAST"
                // nor "B", so each bit is 0.
                string gfState = gfStateNode != null ? gfStateNode.InnerText : "false";

                var gasTypeNode = stepNode.SelectSingleNode("on:GasFlowConfig/on:AOrB", manager);
                string gasType = gasTypeNode != null ? gasTypeNode.InnerText : "false";

                var gfSpeedNode = stepNode.SelectSingleNode("on:GasFlowConfig/on:SlowOrFast", manager);
                string gfSpeed = gfSpeedNode != null ? gfSpeedNode.InnerText : "false";

                // Bit 0 is power, bit 1 is speed and bit 2 is gas type. For example, on, FAST and
                // B give "0000000000000111", which is 7; on, slow and A give 1.
                string gfBitWRite = string.Format(
                    "0000000000000{2}{1}{0}",
                    gfState.ToUpper() == "TRUE" ? "1" : "0", //PWR
                    gfSpeed.ToUpper() == "FAST" ? "1" : "0",//SPEED
                    gasType.ToUpper() == "B" ? "1" : "0");   //A1_B0

                start = (short)Commands.CMD_GAS_FLOW_STATE;
                buffer.Clear();
                buffer.Add(start);
                buffer.Add(DeviceDataUtil.GetShortValue(gfBitWRite, 2));
                WriteHoldingRegisters(0, buffer, 2);
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine(exception.Message);
            }
            
        }

        public void Dispose()
        {
            if (m_DeviceCommunication != null)
            {
                m_DeviceCommunication.StopServer();
                m_DeviceCommunication.Dispose();
                m_DeviceCommunication = null;
            }
            if (m_sysTimer != null)
            {
                m_sysTimer.Stop();
                m_sysTimer = null;
            }
            // Forces a garbage collection after the wrapper is disposed. The timers' event
            // handlers stay attached.
            GC.Collect();
        }

        #region events

        /// <summary>
        /// These events are raised on the thread doing the work: the polling timer thread, the UI
        /// dispatcher for flag messages, or the sequence thread.
        /// </summary>
        public event RefreshDeviceData OnRefreshDeviceData;
        public event RunSequenceProgressStatus OnRunSequenceProgressStatus;
        public event ResumeSequence OnResumeSequence;
        public event SuspendSequence OnSuspendSequence;
        public event DeviceConnectionStatus OnDeviceConnectionStatus;
        public event RunSequenceLeftTime OnRunSequenceLeftTime;
        public event DeviceError OnDeviceError;
        public event LogCommunicationMessage OnLogCommunicationMessage;
        public event RemoveCommunicationMessage OnRemoveCommunicationMessage;
        public event AdjustDynamicTimeLineSliderPosition OnAdjustDynamicTimeLineSliderPosition;

        #endregion

        #region public properties

        /// <summary>
        /// Setting this switches public reads and writes between the polled mirrors and the write
        /// queue and direct device access. It also pauses or resumes polling on the next tick.
        /// </summary>
        public bool IsStopFetchingCycle
        {
            get { return m_isStopFetchingCycle; }
            set { m_isStopFetchingCycle = value; }
        }

        public string DeviceCommunicationPort
        {
            get { return m_portName; }
        }

        public bool IsSequenceRunning
        {
            get { return m_IsSequenceRunning; }
        }
        public bool IsSequencePaused
        {
            get { return m_IsSequencePaused; }
        }

        /// <summary>
        /// Used to update the pad working time.
        /// </summary>
        public TimeSpan TotalWaitDuration
        {
            // Counted down once a second by the wait timer; the setter lets callers replace the
            // remaining total.
            get { return m_totalWaitDuration; }
            set { m_totalWaitDuration = value; }
        }

        public short InstrumentSerialNumber
        {
            // Zero until StartServer or ConfigurePort has found a serial for the port.
            get { return m_instrumentSerialNumber; }
        }

        #endregion

        #region private methods

        private void ShowError(string errorMessage)
        {
            OnDeviceError?.Invoke(errorMessage);
        }

        private void m_waitTimer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                // While the user pause is active, the timer stops itself. ResumeRun restarts it,
                // and ResumeRun has already moved the end times later by the pause.
                if (m_isPausedForUserIntervention)
                {
                    m_waitTimer.Stop();
                    return;
                }
                lock (m_timerLock)
                {
                    // Once the sequence's end time is more than a second past, both countdowns are
                    // forced to zero and the timer stops.
                    if (m_endTime.AddSeconds(1) <= DateTime.Now)
                    {
                        m_totalWaitDuration = m_totalWaitDuration.Subtract(TimeSpan.FromSeconds(1));
                        m_totalWaitDuration = TimeSpan.FromSeconds(0);
                        m_stepWaitDuration = TimeSpan.FromSeconds(0);
                        m_waitTimer.Stop();
                    }
                    // Once the step's end time is more than a second past, its remaining seconds
                    // are taken off the total at once, which keeps the total in step when ticks
                    // are late.
                    if (m_stepRunTime.AddSeconds(1) <= DateTime.Now)
                    {
                        m_totalWaitDuration = m_totalWaitDuration.Subtract(m_stepWaitDuration);
                        m_stepWaitDuration = TimeSpan.FromSeconds(0);
                    }

                    // When either countdown reaches zero, the step counter is held at zero, one
                    // second is taken off the total and a waiting Sleep is released. For example,
                    // with total 20s and step 9s, nine ticks leave 11s and 0s, and the next tick
                    // releases Sleep and leaves 10s.
                    if (m_totalWaitDuration.TotalSeconds <= 0 || m_stepWaitDuration.TotalSeconds <= 0)
                    {
                        // When one of the timer counters hits 0, the other one
                        // should hit 0 basically at the same time, so if the number is at 1,
                        // then both should go to 0 and the sequence is
                        // considered finished. Just wait for a measurement cycle.
                        if (m_totalWaitDuration.TotalSeconds == 1 && m_stepWaitDuration.TotalSeconds <= 0)
                        {
                            // A total of exactly one second with the step at zero is taken down to
                            // zero without releasing the event; the end-time check above stops the
                            // timer.
                            m_totalWaitDuration = m_totalWaitDuration.Subtract(TimeSpan.FromSeconds(1));
                            return;
                        }

                        m_stepWaitDuration = TimeSpan.FromSeconds(0);
                        m_totalWaitDuration = m_totalWaitDuration.Subtract(TimeSpan.FromSeconds(1));
                        if (m_isWaitingForStep)
                        {
                            m_waitDurationEvent.Set();
                        }
                    }
                    else
                    {
                        // The usual tick takes one second off both the step and the sequence
                        // countdowns.
                        m_stepWaitDuration = m_stepWaitDuration.Subtract(TimeSpan.FromSeconds(1));
                        m_totalWaitDuration = m_totalWaitDuration.Subtract(TimeSpan.FromSeconds(1));
                    }
                }
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine(exception.Message);
            }
        }

        private void Sleep(TimeSpan sleepDuration)
        {
            // The requested span becomes the step countdown the wait timer decrements, so the
            // timer decides when the wait ends.
            m_stepWaitDuration = sleepDuration;
            DateTime sleepStartTime = DateTime.Now;
            try
            {
                m_isWaitingForStep = true;
                // wait for the sleep duration to pass 
                // if we are isPausedForUserIntervention, sleepDuration will never elapsed so we will need a hold flag to ignore the issue
                m_waitDurationEvent.WaitOne();

                // Keeps waiting while the step countdown and the requested span both have time
                // left, or while the user pause is active. Each timer release or cancel re-checks,
                // so the wait ends within about a second after the countdown reaches zero.
                while ((m_stepWaitDuration.TotalSeconds > 0 && (sleepDuration - (DateTime.Now - sleepStartTime)).TotalSeconds > 0) || m_isPausedForUserIntervention)
                {
                    m_isWaitingForStep = true;
                    m_waitDurationEvent.WaitOne();
                }

                m_isWaitingForStep = false;
                // The left-time event is raised only when the whole sequence countdown has reached
                // zero, not after each step.
                if (m_totalWaitDuration.TotalSeconds <= 0)
                {
                    OnRunSequenceLeftTime?.Invoke(m_totalWaitDuration);
                }
            }
            catch (Exception exception) // ignore exception
            {
                Console.WriteLine(exception.Message);
            }
        }

        #endregion
    }
}
