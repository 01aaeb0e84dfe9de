/*
 * Keeps a simulated instrument's register bank in step with the server provided by
 * DeviceServiceManager. Indexer writes and whole-bank reloads are pushed to the server, the
 * server's table callbacks read and write the bank arrays directly, and GetRegister pulls the
 * server's tables back. m_bankLock guards both arrays in every one of these paths. The bank can be
 * saved to and restored from text snapshots in the user settings folder. Server start and stop and
 * logged register traffic go to a timestamped in-memory log and are raised as events. Every server
 * call checks first that a DeviceService exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ConfigAccess;
using DeviceManagerInterface;
using VALVATRO.DeviceManager;
using VALVATRO.DeviceManagerInterface;
using VALVATRO.SimulatorInterface;

namespace VALVATRO.SimulatorLibrary
{
    /// <summary>
    /// The simulated instrument: owns the register bank (78 holding, 35 input registers) that the
    /// server serves. The server's register callbacks read and write the bank; the views read and
    /// write it through the indexers.
    /// </summary>
    public class Simulator : ISimulator, ICallBackService
    {
        private const int HOLDING_REGISTER_COUNT = 78;
        private const int INPUT_REGISTER_COUNT = 35;
        private const string SNAPSHOTS = "SimulatorSnapshots";

        /// <summary>
        /// The lock in Instance makes lazy creation happen once, even when Instance is called
        /// concurrently.
        /// </summary>
        private static Simulator m_instance;
        private static readonly object m_instanceLock = new object();

        private readonly object m_bankLock = new object();
        private readonly short[] m_holdingRegisters = new short[HOLDING_REGISTER_COUNT];
        private readonly short[] m_inputRegisters = new short[INPUT_REGISTER_COUNT];
        private readonly StringBuilder m_serverLog = new StringBuilder();
        /// <summary>
        /// Built in the constructor and given this instance; it supplies DeviceService and the
        /// hardware number.
        /// </summary>
        private readonly DeviceServiceManager m_deviceServiceManager;
        /// <summary>
        /// Set only by a successful StartServer and cleared by ConfigureSettings or a logged stop.
        /// StopServer therefore logs and raises events only for a server this instance started.
        /// </summary>
        private bool m_isServerStarted;

        public delegate void IsCommunicationAlive(bool isAlive);
        public event IsCommunicationAlive OnIsCommunicationAlive;

        public delegate void RegisterReloaded();
        public event RegisterReloaded OnRegistersReloaded;

        public delegate void LogServerData(ServerLogMode mode, string data);
        public event LogServerData OnLogServerData;

        public delegate void LogServerErrorDelegate(ServerLogMode mode, string error);
        public event LogServerErrorDelegate OnLogServerError;

        private Simulator()
        {
            m_deviceServiceManager = new DeviceServiceManager(this);
        }

        public static Simulator Instance()
        {
            lock (m_instanceLock)
            {
                if (m_instance == null)
                    m_instance = new Simulator();
                return m_instance;
            }
        }

        /// <summary>
        /// Can be null; every member below checks it before use.
        /// </summary>
        private VALVATRO.DeviceManagerInterface.IDeviceService DeviceService
        {
            get { return m_deviceServiceManager.DeviceService; }
        }

        #region Register bank

        /// <summary>
        /// The enum value is the array index. The setter stores the value under the lock, then
        /// pushes that single register to the server outside the lock.
        /// </summary>
        public short this[HoldingRegisters register]
        {
            get { lock (m_bankLock) return m_holdingRegisters[(int)register]; }
            set
            {
                lock (m_bankLock) m_holdingRegisters[(int)register] = value;
                if (DeviceService != null)
                    DeviceService.LoadHoldingRegister((int)register, new short[] { value }, 1);
            }
        }

        public short this[InputRegisters register]
        {
            get { lock (m_bankLock) return m_inputRegisters[(int)register]; }
            set
            {
                lock (m_bankLock) m_inputRegisters[(int)register] = value;
                if (DeviceService != null)
                    DeviceService.LoadInputRegister((int)register, new short[] { value }, 1);
            }
        }

        /// <summary>
        /// Returns 0 when the register has no entry in the default table.
        /// </summary>
        public short GetDefaultHoldingRegister(HoldingRegisters register)
        {
            short value;
            return Constants.HoldingRegistersList.TryGetValue(register, out value) ? value : (short)0;
        }

        /// <summary>
        /// Resets the bank to the default tables, gives this instance its own hardware number,
        /// hands the bank to the server and tells the views.
        /// </summary>
        public void LoadDefaultRegister()
        {
            lock (m_bankLock)
            {
                // Clearing first makes registers missing from the default tables end up as 0
                // rather than keeping their previous values.
                Array.Clear(m_holdingRegisters, 0, m_holdingRegisters.Length);
                Array.Clear(m_inputRegisters, 0, m_inputRegisters.Length);
                foreach (KeyValuePair<HoldingRegisters, short> entry in Constants.HoldingRegistersList)
                    m_holdingRegisters[(int)entry.Key] = entry.Value;
                foreach (KeyValuePair<InputRegisters, short> entry in Constants.InputRegistersList)
                    m_inputRegisters[(int)entry.Key] = entry.Value;
                // Written after the tables, so it overrides any default entry for this register.
                m_inputRegisters[(int)InputRegisters.MBI_HW_PN] = m_deviceServiceManager.MBI_HW_PN;
            }
            // Called after the lock is released; LoadBankToServer takes the lock again itself.
            LoadBankToServer();
        }

        /// <summary>
        /// Takes the server's register tables into the bank.
        /// </summary>
        public void GetRegister()
        {
            if (DeviceService == null) return;
            // The server fills both arrays in place while the lock keeps indexers and callbacks
            // out.
            lock (m_bankLock)
                DeviceService.GetRegister(m_holdingRegisters, m_inputRegisters);
        }

        /// <summary>
        /// The whole bank is pushed when a server exists, but OnRegistersReloaded fires either way,
        /// so views refresh even without a server.
        /// </summary>
        private void LoadBankToServer()
        {
            if (DeviceService != null)
            {
                lock (m_bankLock)
                    DeviceService.LoadRegister(m_holdingRegisters, m_inputRegisters);
            }
            if (OnRegistersReloaded != null)
                OnRegistersReloaded();
        }

        #endregion

        #region Snapshots

        private static string GetSnapshotPath()
        {
            // The folder is created on first use, so both saving and loading find it.
            string path = Path.Combine(ConfigTool.GetUserSettingsPath(), SNAPSHOTS);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes the bank to a new text file (one "NAME=value" line per register) named after the
        /// current time, so the files sort in the order they were taken.
        /// </summary>
        public void SaveRegisterSnapShot()
        {
            StringBuilder text = new StringBuilder();
            lock (m_bankLock)
            {
                // One line is written per array index in order, named by the enum cast; for
                // example, MBR_MB_ON_OFF holding 1 is written as "MBR_MB_ON_OFF=1".
                for (int i = 0; i < m_holdingRegisters.Length; i++)
                    text.AppendLine(string.Format("{0}={1}", (HoldingRegisters)i, m_holdingRegisters[i]));
                for (int i = 0; i < m_inputRegisters.Length; i++)
                    text.AppendLine(string.Format("{0}={1}", (InputRegisters)i, m_inputRegisters[i]));
            }
            // Millisecond timestamps make name order match time order, which LoadRegisterSnapShot
            // relies on.
            string file = Path.Combine(GetSnapshotPath(), string.Format("Registers_{0:yyyyMMdd_HHmmss_fff}.txt", DateTime.Now));
            File.WriteAllText(file, text.ToString());
        }

        /// <summary>
        /// Loads the snapshot at the given index of the snapshot folder (oldest first); a negative
        /// offset means none was chosen.
        /// </summary>
        public void LoadRegisterSnapShot(int offset)
        {
            if (offset < 0) return;
            // Every .txt file in the folder is listed, ordered case-insensitively by path; offset
            // 0 is the first of them.
            string[] files = Directory.GetFiles(GetSnapshotPath(), "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            lock (m_bankLock)
            {
                foreach (string line in File.ReadAllLines(files[offset]))
                {
                    // Lines without exactly one '=' are skipped. A name is tried as a holding
                    // register first, then as an input register, and a name in neither enum is
                    // ignored; a value that does not parse as a short throws.
                    string[] parts = line.Split('=');
                    if (parts.Length != 2) continue;
                    HoldingRegisters holding;
                    InputRegisters input;
                    if (Enum.TryParse(parts[0], out holding))
                        m_holdingRegisters[(int)holding] = short.Parse(parts[1]);
                    else if (Enum.TryParse(parts[0], out input))
                        m_inputRegisters[(int)input] = short.Parse(parts[1]);
                }
            }
            // Pushes the loaded bank to the server and notifies views once all lines are applied.
            LoadBankToServer();
        }

        #endregion

        #region Server

        public void ConfigureSettings()
        {
            // New connection settings mean any earlier start no longer counts.
            m_deviceServiceManager.ConfigureConnectionSettings();
            m_isServerStarted = false;
        }

        public bool StartServer()
        {
            if (DeviceService == null) return false;

            // On success the whole bank is loaded into the server right away, before the start is
            // logged and communication is reported alive.
            bool started = DeviceService.StartServer();
            if (started)
            {
                m_isServerStarted = true;
                lock (m_bankLock)
                    DeviceService.LoadRegister(m_holdingRegisters, m_inputRegisters);
                LogData(ServerLogMode.InitilaizeError, m_deviceServiceManager.ConnectionDetails);
                if (OnIsCommunicationAlive != null)
                    OnIsCommunicationAlive(true);
            }
            else
            {
                // A failed start is logged as an error with the connection details, and false is
                // returned.
                LogServerError(ServerLogMode.InitilaizeError, m_deviceServiceManager.ConnectionDetails);
            }
            return started;
        }

        public bool StopServer()
        {
            if (DeviceService == null) return false;

            bool stopped = DeviceService.StopServer();
            if (stopped && m_isServerStarted)
            {
                m_isServerStarted = false;
                LogData(ServerLogMode.StopServer, m_deviceServiceManager.ConnectionDetails);
                if (OnIsCommunicationAlive != null)
                    OnIsCommunicationAlive(false);
            }
            return stopped;
        }

        /// <summary>
        /// Releases the server and removes this instance from the list of running simulators.
        /// </summary>
        public void Close()
        {
            // The server is disposed before the instance is removed from the manager.
            if (DeviceService != null)
                DeviceService.Dispose();
            m_deviceServiceManager.CloseSimulatorInstance();
        }

        #endregion

        #region Server log

        public void SaveServerLog(string file)
        {
            // Locking on the StringBuilder itself keeps appends and saves from interleaving.
            lock (m_serverLog)
                File.WriteAllText(file, m_serverLog.ToString());
        }

        private void AppendLog(string text)
        {
            lock (m_serverLog)
                m_serverLog.AppendLine(string.Format("{0}  {1} \t{2}", DateTime.Today.ToShortDateString(), DateTime.Now.ToShortTimeString(), text));
        }

        private void LogData(ServerLogMode mode, string data)
        {
            // Start and stop entries are wrapped in a banner for the text log, and all other modes
            // are logged as given. The event always receives the raw data, not the banner.
            switch (mode)
            {
                case ServerLogMode.InitilaizeError: AppendLog(string.Format("STARTING SERVER ON PORT {0}", data)); break;
                case ServerLogMode.StopServer: AppendLog(string.Format("SERVER STOPPED ON PORT {0}", data)); break;
                default: AppendLog(data); break;
            }
            if (OnLogServerData != null)
                OnLogServerData(mode, data);
        }

        private void LogServerError(ServerLogMode mode, string error)
        {
            // A failed start gets an error banner; any other error text is logged unchanged.
            AppendLog(mode == ServerLogMode.InitilaizeError ? string.Format("ERROR STARTING SERVER ON PORT {0}", error) : error);
            if (OnLogServerError != null)
                OnLogServerError(mode, error);
        }

        public void LogServerError(string portName, string errorMessage)
        {
            // Every error reported through ISimulator is logged under StopServer mode. A port name
            // is prefixed when present, so "COM3" and "timeout" give "COM3 timeout".
            LogServerError(ServerLogMode.StopServer, string.IsNullOrEmpty(portName) ? errorMessage : portName + " " + errorMessage);
        }

        private static string FormatRegisters(short[] regArr, int refCnt)
        {
            // Only the first refCnt values are formatted, as 4-digit hex; 10 gives 0x000A, and a
            // negative short such as -1 gives 0xFFFF.
            return string.Join(" ", regArr.Take(refCnt).Select(r => string.Format("0x{0:X4}", r)));
        }

        #endregion

        #region ICallBackService

        private static bool InRange(short[] bank, int startRef, short[] regArr, int refCnt)
        {
            // The request passes only when start and count are non-negative, the block fits the
            // bank and the count fits the caller's array. For the 78 holding registers, start 75
            // with count 3 passes, but count 4 fails.
            return startRef >= 0 && refCnt >= 0 && startRef + refCnt <= bank.Length && refCnt <= regArr.Length;
        }

        public int ReadHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            lock (m_bankLock)
            {
                // Returning 0 reports failure to the server without copying anything.
                if (!InRange(m_holdingRegisters, startRef, regArr, refCnt)) return 0;
                Array.Copy(m_holdingRegisters, startRef, regArr, 0, refCnt);
            }
            // Logging happens after the lock is released; the label names the first register of
            // the block.
            if (DeviceService != null && DeviceService.LogReadData)
                LogData(ServerLogMode.Read, string.Format("READ HOLDING REGISTERS {0} ({1}): {2}", (HoldingRegisters)startRef, refCnt, FormatRegisters(regArr, refCnt)));
            return 1;
        }

        public int WriteHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            lock (m_bankLock)
            {
                if (!InRange(m_holdingRegisters, startRef, regArr, refCnt)) return 0;
                Array.Copy(regArr, 0, m_holdingRegisters, startRef, refCnt);
            }
            if (DeviceService != null && DeviceService.LogWriteData)
                LogData(ServerLogMode.Write, string.Format("WRITE HOLDING REGISTERS {0} ({1}): {2}", (HoldingRegisters)startRef, refCnt, FormatRegisters(regArr, refCnt)));
            // Views are notified after every accepted write, whether or not it is logged.
            if (OnRegistersReloaded != null)
                OnRegistersReloaded();
            return 1;
        }

        public int ReadInputRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            lock (m_bankLock)
            {
                if (!InRange(m_inputRegisters, startRef, regArr, refCnt)) return 0;
                Array.Copy(m_inputRegisters, startRef, regArr, 0, refCnt);
            }
            if (DeviceService != null && DeviceService.LogReadData)
                LogData(ServerLogMode.Read, string.Format("READ INPUT REGISTERS {0} ({1}): {2}", (InputRegisters)startRef, refCnt, FormatRegisters(regArr, refCnt)));
            return 1;
        }

        private string SimulatorName
        {
            // The name follows the hardware number; 3, for example, gives "SIMULATOR3".
            get { return string.Format("SIMULATOR{0}", m_deviceServiceManager.MBI_HW_PN); }
        }

        private static int CopyText(string text, char[] bufferArr, int maxBufSize)
        {
            // The copy is limited by the text length, maxBufSize and the array length, and no
            // terminator is added. "SIMULATOR12" copied with maxBufSize 8 gives "SIMULATO" and
            // returns 8.
            int count = Math.Min(text.Length, Math.Min(maxBufSize, bufferArr.Length));
            text.CopyTo(0, bufferArr, 0, count);
            return count;
        }

        public int GetSlaveId(char[] bufferArr, int maxBufSize)
        {
            return CopyText(SimulatorName, bufferArr, maxBufSize);
        }

        /// <summary>
        /// The module counts as running while it is switched on.
        /// </summary>
        public int GetRunIndicatorStatus()
        {
            // Any non-zero on/off value counts as running; the indexer getter takes the bank lock.
            return this[HoldingRegisters.MBR_MB_ON_OFF] != 0 ? 1 : 0;
        }

        public int GetDeviceIdObject(int objId, char[] bufferArr, int maxBufSize)
        {
            // objId does not affect the result; every object id returns the simulator name.
            return CopyText(SimulatorName, bufferArr, maxBufSize);
        }

        #endregion
    }
}
