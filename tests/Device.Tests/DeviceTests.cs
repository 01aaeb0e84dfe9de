/*
 * Runs the client's device layer against a simulator server in the same process. Instrument is the
 * register bank the DeviceComService serves, and each DeviceTests instance starts that server on
 * the simulator port before building the DeviceCommunicationManager that connects to it. The tests
 * drive the client through its public calls: connect, register reads and writes, protocol
 * sequences and firmware upload. They check the results in the bank's arrays and Writes log, and
 * in the client's events and in private state reached by reflection. xUnit makes a fresh instance
 * per test, so the constructor sets up the server and client and Dispose tears them down, client
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using DeviceManager;
using DeviceManagerInterface;
using VALVATRO.DeviceComCommunication;
using VALVATRO.DeviceManagerInterface;
using VALVATRO.SimulatorInterface;
using Xunit;

namespace Device.Tests
{
    /// <summary>
    /// The instrument behind the simulator server in these tests: a register bank that keeps every
    /// write it receives.
    /// </summary>
    public class Instrument : ISimulator, ICallBackService
    {
        /// <summary>
        /// Indexed by register address, and the read and write methods copy straight into and out
        /// of it. A request that reaches past element 77 throws from Array.Copy instead of being
        /// clipped.
        /// </summary>
        public short[] Holding = new short[78];
        public short[] Input = new short[35];
        /// <summary>
        /// Each entry is the start address followed by the written values. For example, writing
        /// {CMD_SETTEMP, 0} at register 0 is stored as {0, CMD_SETTEMP, 0}, which is the layout the
        /// tests compare with SequenceEqual.
        /// </summary>
        public List<short[]> Writes = new List<short[]>();

        public int ReadHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            Array.Copy(Holding, startRef, regArr, 0, refCnt);
            return 1;
        }

        public int WriteHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            Array.Copy(regArr, 0, Holding, startRef, refCnt);
            lock (Writes)
            {
                // Only the first refCnt values are logged, because regArr may be longer than the
                // count written.
                Writes.Add(new[] { (short)startRef }.Concat(regArr.Take(refCnt)).ToArray());
            }
            return 1;
        }

        public int ReadInputRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            Array.Copy(Input, startRef, regArr, 0, refCnt);
            return 1;
        }

        /// <summary>
        /// None of the assertions use these identification and logging callbacks, and they return
        /// fixed values.
        /// </summary>
        public int GetSlaveId(char[] bufferArr, int maxBufSize) { return 0; }
        public int GetRunIndicatorStatus() { return 1; }
        public int GetDeviceIdObject(int objId, char[] bufferArr, int maxBufSize) { return 0; }
        public void LogServerError(string portName, string errorMessage) { }
    }

    /// <summary>
    /// The client's device layer as ClientApplication creates it, on the X800 stand-in, against a
    /// simulator server (DeviceComService) in the same process. The stand-in runs one server per
    /// process, so these tests run one after the other in this class.
    /// Under Mono the 100 ms system timer handler never runs (it calls Dispatcher.Invoke(Action),
    /// which Mono's WindowsBase lacks), so the tests use the paths the self-check uses
    /// (IsStopFetchingCycle) and say where they stand in for a polling cycle.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private const string Port = "SIMULATOR100";
        /// <summary>
        /// Packs a version as major &lt;&lt; 11, minor &lt;&lt; 6 and patch in the low bits: 2048 +
        /// 64 + 10 = 2122, which the connect test expects to see reported as "1.1.10".
        /// </summary>
        private const short Firmware_1_1_10 = (1 << 11) | (1 << 6) | 10;
        private readonly Instrument m_instrument = new Instrument();
        private readonly DeviceComService m_server;
        private readonly DeviceCommunicationManager m_client;
        private readonly List<Tuple<EventType, string>> m_logged = new List<Tuple<EventType, string>>();

        /// <summary>
        /// Runs once before the first instance and points XDG_CONFIG_HOME at a new temp folder, so
        /// client settings start from an empty location and stay apart from other runs.
        /// </summary>
        static DeviceTests()
        {
            string settings = Path.Combine(Path.GetTempPath(), "DeviceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(settings);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
        }

        public DeviceTests()
        {
            // Both registers are filled before the server starts so that connecting reads them;
            // the connect test expects 101 back as InstrumentSerialNumber.
            m_instrument.Input[(int)InputRegisters.MBI_SOFT_REV] = Firmware_1_1_10;
            m_instrument.Input[(int)InputRegisters.MBI_HW_PN] = 101;
            m_server = new DeviceComService(m_instrument);
            m_server.ConfigurePort(Port, true);
            // If the server fails to start, construction fails and the test stops before the
            // client is built.
            Assert.True(m_server.StartServer());

            m_client = new DeviceCommunicationManager();
            // Keeps the type and message of every log event in arrival order and drops the status.
            m_client.OnLogCommunicationMessage += (type, message, status) => m_logged.Add(Tuple.Create(type, message));
        }

        public void Dispose()
        {
            // The client is disposed before the server it talks to.
            m_client.Dispose();
            m_server.Dispose();
        }

        /// <summary>
        /// The error text is discarded, so callers see only the result and the version.
        /// </summary>
        private bool Connect(out string version)
        {
            m_client.ConfigurePort(Port, 115200, 8, 1, 0);
            string error = string.Empty;
            return m_client.StartServer(ref error, out version);
        }

        /// <summary>One polling cycle without the dispatcher hop Mono can't make.</summary>
        private void PollAndCheckErrors()
        {
            // The registers are fetched before CheckErrors runs, so it works on the flags just
            // read. If a method is renamed, GetMethod returns null and Invoke throws.
            foreach (string step in new[] { "UpdateInputRegisters", "UpdateHoldingRegisters", "CheckErrors" })
            {
                typeof(DeviceCommunicationManager).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_client, null);
            }
        }

        [Fact]
        public void ConnectingOpensThePortReadsFirmwareAndSerialAndResetsTheInstrument()
        {
            // The simulator port is listed with " (Simulator)" appended to its name.
            Assert.Contains(m_client.GetPortList(), p => p.PortName == Port && p.PortDescription == Port + " (Simulator)");

            string version;
            Assert.True(Connect(out version));

            Assert.True(m_client.IsOpen());
            Assert.Equal("1.1.10", version);
            Assert.Equal(101, m_client.InstrumentSerialNumber);
            Assert.Contains(m_logged, l => l.Item1 == EventType.COMMUNICATION_OPENED);
            // ResetDeviceToDefault: outputs closed, ..., pressure Y setpoint 0.
            Assert.Contains(m_instrument.Writes, w => w.SequenceEqual(new short[] { 0, (short)Commands.CMD_OUTPUT_STATE, 0xFF }));
            Assert.Contains(m_instrument.Writes, w => w.SequenceEqual(new short[] { 0, (short)Commands.CMD_SET_PRESSURE_Y, 0 }));
        }

        [Fact]
        public void OtherFirmwareIsRefusedAndThePortClosed()
        {
            // Same packing with patch 9: 2048 + 64 + 9 = 2121, reported as "1.1.9".
            m_instrument.Input[(int)InputRegisters.MBI_SOFT_REV] = (1 << 11) | (1 << 6) | 9;
            m_client.ConfigurePort(Port, 115200, 8, 1, 0);
            string error = string.Empty;
            string version;

            // A refused connection still fills version and error, and leaves the port closed.
            Assert.False(m_client.StartServer(ref error, out version));
            Assert.Equal("1.1.9", version);
            Assert.Contains("firmware version 1.1.9", error);
            Assert.False(m_client.IsOpen());
            Assert.Contains(m_logged, l => l.Item1 == EventType.COMMUNICATION_OPEN_ATTEMPT_FAILS);
        }

        [Fact]
        public void HoldingRegistersAreWrittenAndReadBackAndInputRegistersRead()
        {
            string version;
            Assert.True(Connect(out version));
            // Turns the client's own polling off, as the self-check does, so the direct calls
            // below run without a polling cycle.
            m_client.IsStopFetchingCycle = true;
            m_instrument.Input[(int)InputRegisters.MBI_MM_THERM_A] = 371;

            // 0 is the success result for this write and both reads; the three registers are read
            // back in the order they were written.
            Assert.Equal(0, m_client.WriteHoldingRegisters((int)HoldingRegisters.MBR_MB_LED_GREEN, new List<short> { 5, 6, 7 }, 3));
            List<short> holding = new List<short>();
            Assert.Equal(0, m_client.ReadHoldingRegisters((int)HoldingRegisters.MBR_MB_LED_GREEN, holding, 3));
            List<short> input = new List<short>();
            Assert.Equal(0, m_client.ReadInputRegisters((int)InputRegisters.MBI_MM_THERM_A, input, 1));

            Assert.Equal(new short[] { 5, 6, 7 }, holding);
            Assert.Equal(new short[] { 371 }, input);
        }

        [Fact]
        public void AnErrorFlagRaisesItsEventUntilItClears()
        {
            string version;
            Assert.True(Connect(out version));
            List<EventType> removed = new List<EventType>();
            m_client.OnRemoveCommunicationMessage += type => removed.Add(type);

            // Only this bit is set, so ErrorCount counts one active flag; writing 0 below clears
            // every bit of flags1 at once.
            m_instrument.Holding[(int)HoldingRegisters.MBR_flags1] = 1 << (int)MBR_flags1.FLG_SYS_SEAL_LOST;
            PollAndCheckErrors();
            Assert.Contains(m_logged, l => l.Item1 == EventType.FLG_SYS_SEAL_LOST && l.Item2 == "FLG_SYS_SEAL_LOST flag becomes true");
            Assert.Equal(1, m_client.ErrorCount);

            m_instrument.Holding[(int)HoldingRegisters.MBR_flags1] = 0;
            PollAndCheckErrors();
            Assert.Contains(EventType.FLG_SYS_SEAL_LOST, removed);
            Assert.Equal(0, m_client.ErrorCount);
        }

        [Fact]
        public void AProtocolSequenceRunsItsStepsAndEndsInTheDefaults()
        {
            string version;
            Assert.True(Connect(out version));
            XmlDocument protocol = new XmlDocument();
            // The Valvatro namespace and xsi:type choose the step class for each Step element.
            protocol.LoadXml(
                "<Protocol xmlns='Valvatro' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
                "<Step xsi:type='TTemperatureSetStep'><TemperatureConfig><OffOrOn>true</OffOrOn><Temperature>37.5</Temperature></TemperatureConfig></Step>" +
                "<Step xsi:type='TGasFlowSetStep'><GasFlowConfig><OffOrOn>true</OffOrOn><AOrB>B</AOrB><SlowOrFast>Fast</SlowOrFast></GasFlowConfig></Step>" +
                "</Protocol>");
            ManualResetEvent ended = new ManualResetEvent(false);
            // A false progress status marks the end of the sequence, and the wait below allows up
            // to 10 s for it.
            m_client.OnRunSequenceProgressStatus += running => { if (!running) ended.Set(); };
            // Clearing after connecting drops the writes made during connection, so the count
            // below covers only the sequence run.
            m_instrument.Writes.Clear();

            m_client.RunProtocolSequence(protocol);
            Assert.True(ended.WaitOne(10000));

            // The steps' commands are queued for the system timer to send (Mono can't run it).
            var queue = (List<List<short>>)typeof(DeviceCommunicationManager)
                .GetField("mWriteHoldingRegistersCommandQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_client);
            // The temperature 37.5 is queued as 375, in tenths of a degree.
            Assert.Contains(queue, c => c.SequenceEqual(new short[] { 0, (short)Commands.CMD_SETTEMP, 375 }));
            Assert.Contains(queue, c => c.SequenceEqual(new short[] { 0, (short)Commands.CMD_GAS_FLOW_STATE, 7 }));
            // The device is reset to its defaults before and after the steps.
            Assert.Equal(12, m_instrument.Writes.Count);
            // Indexes into Writes follow the order in which the server received the writes, so
            // this position depends on the order of the reset commands.
            Assert.Equal(new short[] { 0, (short)Commands.CMD_SETTEMP, 0 }, m_instrument.Writes[8]);
            Assert.Equal(0, m_client.CurrentStep);
            Assert.False(m_client.IsSequenceRunning);
        }

        [Fact]
        public void TimedWaitAndCombinedStepsCountInTheRunTimeAndTheWaitHoldsTheSequence()
        {
            string version;
            Assert.True(Connect(out version));
            XmlDocument protocol = new XmlDocument();
            protocol.LoadXml(
                "<Protocol xmlns='Valvatro' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
                "<Step xsi:type='TWaitStep'><Duration>3</Duration></Step>" +
                "<Step xsi:type='TUniversalStep'><Duration>5</Duration></Step>" +
                "</Protocol>");
            ManualResetEvent suspended = new ManualResetEvent(false);
            ManualResetEvent ended = new ManualResetEvent(false);
            m_client.OnSuspendSequence += userPause => suspended.Set();
            m_client.OnRunSequenceProgressStatus += running => { if (!running) ended.Set(); };

            m_client.RunProtocolSequence(protocol);
            // The run time is the sum of the step durations, 3 + 5 = 8 s, and is already set when
            // RunProtocolSequence returns.
            Assert.Equal(TimeSpan.FromSeconds(8), typeof(DeviceCommunicationManager)
                .GetField("m_totalWaitDuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_client));
            // The wait step holds the sequence. Mono has no dispatcher timer to end it, so it is
            // cancelled, again until the worker has entered its wait.
            Assert.True(suspended.WaitOne(5000));
            int tries = 0;
            // Sends at most 50 cancels, 200 ms apart (about 10 s in all), and stops as soon as the
            // end event is set.
            do m_client.CancelRunSequence(); while (!ended.WaitOne(200) && ++tries < 50);
            // WaitOne(0) only reads the event's state, so this fails if all 50 tries passed
            // without the sequence ending.
            Assert.True(ended.WaitOne(0));
        }

        private class Progress : IProgress
        {
            /// <summary>
            /// Max starts at -1, so if ProgressMax is never set the assertion on it fails; minimum
            /// and value are ignored.
            /// </summary>
            public int Max = -1;
            public bool Done;
            public int ProgressMin { set { } }
            public int ProgressMax { set { Max = value; } }
            public int ProgressValue { set { } }
            public bool ProgressDone { set { Done = value; } }
        }

        /// <summary>
        /// Builds one Intel HEX line: byte count, address high then low, record type, data, and a
        /// checksum that makes all the bytes sum to 0 mod 256. For type 4 with data 08 00, the
        /// bytes 02 00 00 04 08 00 sum to 14, giving checksum 0xF2 and ":020000040800F2".
        /// </summary>
        private static string Record(int type, int address, byte[] data)
        {
            // The byte casts keep only the low 8 bits of the count and of each address half.
            byte[] record = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            byte checksum = (byte)-record.Sum(b => b);
            return ":" + BitConverter.ToString(record.Concat(new[] { checksum }).ToArray()).Replace("-", "") + "\n";
        }

        [Fact]
        public void FirmwareIsUploadedFromIntelHex()
        {
            // 500 bytes at 0x08004000 in 16-byte records, then a second segment elsewhere.
            StringBuilder hex = new StringBuilder(Record(4, 0, new byte[] { 0x08, 0x00 }));
            // Emits 32 records: 31 of 16 bytes and a last one of 500 - 496 = 4 bytes. Data values
            // above 255 wrap through the byte cast.
            for (int offset = 0; offset < 500; offset += 16)
            {
                hex.Append(Record(0, 0x4000 + offset, Enumerable.Range(offset, Math.Min(16, 500 - offset)).Select(i => (byte)i).ToArray()));
            }
            // Four bytes at 0x9000 under the same upper address form the second segment. A type 5
            // record then gives a start address, and type 1 with no data ends the file.
            hex.Append(Record(0, 0x9000, new byte[] { 1, 2, 3, 4 }));
            hex.Append(Record(5, 0, new byte[] { 0x08, 0x00, 0x41, 0x01 }));
            hex.Append(Record(1, 0, new byte[0]));

            // An instrument on a USB port (not the simulator, which has no boot loader).
            m_client.ConfigurePort("COM3", 115200, 8, 1, 0);
            Progress progress = new Progress();
            Assert.True(m_client.UploadFirmware(Encoding.UTF8.GetBytes(hex.ToString()), progress));
            Assert.True(progress.Done);
            // 500 / 240 is integer division, so the expected maximum is 2.
            Assert.Equal(500 / 240, progress.Max);

            // Changes the record-type byte of the first data record from 00 to 01 but leaves its
            // checksum unchanged, and UploadFirmware is expected to throw FormatException.
            byte[] corrupt = Encoding.UTF8.GetBytes(hex.ToString().Replace(":10400000", ":10400001"));
            Assert.Throws<FormatException>(() => m_client.UploadFirmware(corrupt, new Progress()));
        }
    }
}
