/*
 * Runs the client's instrument-side code against a register bank held in this process. Instrument
 * answers the simulator server's register reads and writes from two short arrays. Each test gets
 * its own DeviceComService on that bank and a DeviceCommunicationManager connected to it through
 * the shared port name, and Dispose tears both down. The logger and ScriptInterface are handed
 * that device manager through their private fields. The tests then check the event log and its
 * archive, raw register access from script calls, and the embedded self-check run in a JavaScript
 * context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using DeviceManager;
using DeviceManagerInterface;
using InstrumentScriptHandler;
using Noesis.Javascript;
using VALVATRO.DeviceComCommunication;
using VALVATRO.DeviceManagerInterface;
using VALVATRO.SimulatorInterface;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The instrument behind the simulator server: a register bank.
    /// </summary>
    public class Instrument : ISimulator, ICallBackService
    {
        /// <summary>
        /// Indexed directly by the HoldingRegisters and InputRegisters enum values. Array.Copy
        /// throws when startRef plus refCnt runs past 78 holding or 35 input registers.
        /// </summary>
        public short[] Holding = new short[78];
        public short[] Input = new short[35];

        public int ReadHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            // Copies refCnt registers from startRef into the caller's buffer at offset 0, and
            // returns 1 whatever the range.
            Array.Copy(Holding, startRef, regArr, 0, refCnt);
            return 1;
        }

        public int WriteHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            Array.Copy(regArr, 0, Holding, startRef, refCnt);
            return 1;
        }

        public int ReadInputRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            Array.Copy(Input, startRef, regArr, 0, refCnt);
            return 1;
        }

        public int GetSlaveId(char[] bufferArr, int maxBufSize) { return 0; }
        public int GetRunIndicatorStatus() { return 1; }
        public int GetDeviceIdObject(int objId, char[] bufferArr, int maxBufSize) { return 0; }
        public void LogServerError(string portName, string errorMessage) { }
    }

    // ClientApplication builds WPF BitmapImages in its field initializers, so it cannot be created
    // under Mono. The logger and the script interface take their device service from it; here they
    // are handed the device service ClientApplication would give them: a DeviceCommunicationManager
    // connected through the X800 stand-in to a simulator server in this process (one at a time).
    public class InstrumentTests : IDisposable
    {
        const string Port = "SIMULATOR200";
        readonly Instrument m_instrument = new Instrument();
        readonly DeviceComService m_server;
        readonly DeviceCommunicationManager m_device;
        readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Runs once before the first test of this class. Under Mono, ApplicationData follows
        /// XDG_CONFIG_HOME, so settings written during the tests land in a fresh temp folder.
        /// </summary>
        static InstrumentTests()
        {
            string settings = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(settings);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own server,
        /// device manager and log folder.
        /// </summary>
        public InstrumentTests()
        {
            // Packs 1 at bit 11, 1 at bit 6 and 10 in the low bits: 2048 + 64 + 10 = 2122, which
            // reads as version 1.1.10.
            m_instrument.Input[(int)InputRegisters.MBI_SOFT_REV] = (1 << 11) | (1 << 6) | 10;
            m_server = new DeviceComService(m_instrument);
            m_server.ConfigurePort(Port, true);
            // The server must be listening before the device manager connects on the same port
            // name.
            Assert.True(m_server.StartServer());

            m_device = new DeviceCommunicationManager();
            string error = string.Empty, version;
            m_device.ConfigurePort(Port, 115200, 8, 1, 0);
            // If connecting fails, the error text filled in by StartServer becomes the assertion
            // message.
            Assert.True(m_device.StartServer(ref error, out version), error);
            // as the self-check and cleaning dialogs do while their scripts run
            m_device.IsStopFetchingCycle = true;
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // The client side is closed before the server it talks to.
            m_device.Dispose();
            m_server.Dispose();
            Directory.Delete(m_dir, true);
        }

        static void SetField(object target, string name, object value)
        {
            // A wrong field name makes GetField return null, and the test then fails here with a
            // NullReferenceException.
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        ScriptInterface NewScriptInterface()
        {
            // No constructor or field initializer runs, so m_deviceService is the only field given
            // a value.
            ScriptInterface script = (ScriptInterface)FormatterServices.GetUninitializedObject(typeof(ScriptInterface));
            SetField(script, "m_deviceService", m_device);
            return script;
        }

        [Fact]
        public void LoggerWritesEntriesAndArchivesAFullLog()
        {
            // The logger is one shared instance, so its folder, device and line count are set here
            // rather than taken from earlier use.
            InstrumentLogger.InstrumentLogger logger = InstrumentLogger.InstrumentLogger.Instance();
            SetField(logger, "m_deviceService", m_device);
            SetField(logger, "m_instrumentLogFilePath", m_dir);
            SetField(logger, "m_lineCount", 0);
            string log = Path.Combine(m_dir, "VALVATRO2EventLog.txt");

            logger.LogMessage(EventType.PROTOCOL_STARTED, "Protocol started");
            string[] lines = File.ReadAllLines(log);
            Assert.Single(lines);
            // Entries are tab-separated. The second column is left out of the comparison, leaving
            // the date as yyyy.MM.dd and the message.
            Assert.Equal(new[] { DateTime.Today.ToString("yyyy.MM.dd"), "Protocol started" }, lines[0].Split('\t').Where((s, i) => i != 1));

            // A count of 60000 makes the next message first move the full log to a dated archive
            // holding the one earlier entry. The new log then starts with its header and has the
            // message on its fourth line.
            SetField(logger, "m_lineCount", 60000);
            logger.LogMessage(EventType.PROTOCOL_ENDED_SUCCESSFULLY, "Protocol ended");
            string archive = Path.Combine(m_dir, string.Format("VALVATRO2EventLog.Archived-{0}.txt", DateTime.Today.ToString("yyyy-MM-dd")));
            Assert.Single(File.ReadAllLines(archive));
            lines = File.ReadAllLines(log);
            Assert.Equal("#IxraNo VALVATRO2 Microfluidic System Instrument Log", lines[0]);
            Assert.EndsWith("\tProtocol ended", lines[3]);

            // With the connection closed the message is dropped, so the log keeps its four lines.
            m_device.StopServer();
            logger.LogMessage(EventType.COMMUNICATION_LOST, "dropped while closed");
            Assert.Equal(4, File.ReadAllLines(log).Length);
        }

        [Fact]
        public void ScriptRegisterCallsReachTheDevice()
        {
            ScriptInterface script = NewScriptInterface();
            // 40000 does not fit in a short, so it is stored as 40000 - 65536 = -25536.
            script.writeHoldingRegister(10, 40000);
            Assert.Equal((short)-25536, m_instrument.Holding[10]);
            m_instrument.Holding[11] = 1234;
            // Reads go the other way: values placed directly in the bank come back through the
            // script calls.
            Assert.Equal(1234, script.readHoldingRegister(11));
            m_instrument.Input[(int)InputRegisters.MBI_MM_THERM_A] = 371;
            Assert.Equal(371, script.readInputRegister((int)InputRegisters.MBI_MM_THERM_A));
        }

        [Fact]
        public void EmbeddedSelfCheckRunsAgainstTheDeviceAndReports()
        {
            ScriptInterface script = NewScriptInterface();
            StringBuilder report = new StringBuilder();
            script.OnLogMessage += (message, appendLine) => { report.Append(message); if (appendLine) report.AppendLine(); };
            // Clearing flags0 makes the instrument report not ready, so the self-check fails its
            // readiness step and stops there.
            m_instrument.Holding[(int)HoldingRegisters.MBR_flags0] = 0;

            using (JavascriptContext context = new JavascriptContext())
            {
                // The script reaches the device through the global name Valvatro. The using block
                // disposes the engine once the script returns.
                context.SetParameter("Valvatro", script);
                context.Run(script.GetInstrumentScript());
            }

            string text = report.ToString();
            Assert.Contains(">>>>Instrument self check", text);
            Assert.Contains(">>>>Instrument ready: FAIL", text);
            Assert.Contains(">>>>The instrument is not initialized; self check stopped.", text);
            // The other embedded scripts are each checked for one marker: a leading //###! line,
            // CRLF line ends, and a call to main().
            Assert.StartsWith("//###!", script.GetManifoldScript());
            Assert.Contains("\r\n", script.GetCleaningSequenceScript());
            Assert.Contains("main();", script.GetDryingSequenceScript());
        }
    }
}
