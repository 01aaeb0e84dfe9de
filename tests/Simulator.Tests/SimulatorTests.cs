using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using DeviceManagerInterface;
using VALVATRO.DeviceManagerInterface;
using VALVATRO.SimulatorLibrary;
using VALVATRO.SimulatorUIControls;
using Xunit;

namespace Simulator.Tests
{
    /// <summary>
    /// The simulator is a process-wide singleton with one server per process, so its tests run in
    /// one class, one after the other, with the settings folder in a fresh temp folder
    /// (ApplicationData is $XDG_CONFIG_HOME under Mono; run with MONO_IOMAP=all, as the simulator
    /// joins its paths with backslashes).
    /// </summary>
    public class SimulatorTests
    {
        private static readonly string SettingsRoot = Path.Combine(Path.GetTempPath(), "SimulatorTests_" + Guid.NewGuid().ToString("N"));

        static SimulatorTests()
        {
            Directory.CreateDirectory(SettingsRoot);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", SettingsRoot);
        }

        private static VALVATRO.SimulatorLibrary.Simulator Sim
        {
            get { return VALVATRO.SimulatorLibrary.Simulator.Instance(); }
        }

        /// <summary>
        /// What the preferences dialog does when OK is pressed: its view model is internal, and the
        /// OK command's own method names WPF types (MessageBox, Window) that Mono lacks, so the save
        /// it ends in is called.
        /// </summary>
        private static object SavePreferences(bool readLog, bool writeLog)
        {
            Type type = typeof(ComPort).Assembly.GetType("VALVATRO.SimulatorUIControls.PreferencesViewModel");
            object vm = Activator.CreateInstance(type, true);
            type.GetMethod("Initialize").Invoke(vm, new object[] { null });
            type.GetProperty("IsReadLogChecked").SetValue(vm, readLog);
            type.GetProperty("IsWriteLogChecked").SetValue(vm, writeLog);
            type.GetMethod("SaveConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
            return vm;
        }

        [Fact]
        public void DefaultRegistersReplaceTheBank()
        {
            Sim[HoldingRegisters.MBR_MB_SPEAKER] = 99;
            bool reloaded = false;
            VALVATRO.SimulatorLibrary.Simulator.RegisterReloaded handler = () => reloaded = true;
            Sim.OnRegistersReloaded += handler;
            Sim.LoadDefaultRegister();
            Sim.OnRegistersReloaded -= handler;

            Assert.True(reloaded);
            Assert.Equal(10, Sim[HoldingRegisters.MBR_MB_SPEAKER]);
            Assert.Equal(-1, Sim[HoldingRegisters.MBR_FM_GASFLOW_CNTRL]);
            Assert.Equal(400, Sim.GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_GASFLOW_LHLIM));
        }

        [Fact]
        public void ASavedSnapshotIsRestoredByItsIndex()
        {
            Sim.LoadDefaultRegister();
            Sim[HoldingRegisters.MBR_MB_ON_OFF] = -1;
            Sim[InputRegisters.MBI_MM_THERM_A] = 253;
            Sim.SaveRegisterSnapShot();
            Sim.LoadDefaultRegister();
            Assert.Equal(0, Sim[InputRegisters.MBI_MM_THERM_A]);

            // The restore dialog offers the indexes of the snapshot files; the newest is the last.
            RestoreSavedRegisterViewModel vm = new RestoreSavedRegisterViewModel();
            vm.Initialize();
            Sim.LoadRegisterSnapShot(vm.MaximumValue);

            Assert.Equal(-1, Sim[HoldingRegisters.MBR_MB_ON_OFF]);
            Assert.Equal(253, Sim[InputRegisters.MBI_MM_THERM_A]);
        }

        [Fact]
        public void PreferencesAreSavedToTheSettingsFileAndReadBack()
        {
            SavePreferences(true, false);

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(ConfigAccess.ConfigTool.GetUserSettingsPath(), "SimulatorConfig.xml"));
            Assert.Equal("True", doc.SelectSingleNode("Preference/ReadLog").InnerText);
            Assert.Equal("SIM1", doc.SelectSingleNode("Preference/DirectSimulator/Simulator").InnerText);

            // A new dialog shows the saved choice, and the simulator's server takes it.
            Type type = typeof(ComPort).Assembly.GetType("VALVATRO.SimulatorUIControls.PreferencesViewModel");
            object reread = Activator.CreateInstance(type, true);
            type.GetMethod("Initialize").Invoke(reread, new object[] { null });
            Assert.True((bool)type.GetProperty("IsReadLogChecked").GetValue(reread));
            Assert.False((bool)type.GetProperty("IsWriteLogChecked").GetValue(reread));
            Assert.Equal("SIM1", ((ComPort)type.GetProperty("SelectedSim").GetValue(reread)).ComPortName);

            Sim.ConfigureSettings();
            List<ServerLogMode> logged = new List<ServerLogMode>();
            VALVATRO.SimulatorLibrary.Simulator.LogServerData handler = (mode, data) => logged.Add(mode);
            Sim.OnLogServerData += handler;
            ((ICallBackService)Sim).ReadInputRegistersTable(0, new short[2], 2);
            ((ICallBackService)Sim).WriteHoldingRegistersTable(10, new short[] { 5 }, 1);
            Sim.OnLogServerData -= handler;
            Assert.Equal(new List<ServerLogMode> { ServerLogMode.Read }, logged);

            // A saved serial port is selected again when the dialog reopens (COM7 stands for a
            // port the system reports: it is listed before Initialize adds the real ones).
            MethodInfo save = type.GetMethod("SaveConfig", BindingFlags.NonPublic | BindingFlags.Instance);
            type.GetProperty("IsModbusConnectionSelected").SetValue(reread, true);
            type.GetProperty("SelectedComPort").SetValue(reread, new ComPort { ComPortName = "COM7" });
            save.Invoke(reread, null);
            object withPort = Activator.CreateInstance(type, true);
            ((ICollection<ComPort>)type.GetProperty("ComPortCollection").GetValue(withPort)).Add(new ComPort { ComPortName = "COM7" });
            type.GetMethod("Initialize").Invoke(withPort, new object[] { null });
            Assert.Equal("COM7", ((ComPort)type.GetProperty("SelectedComPort").GetValue(withPort)).ComPortName);
            // back to the direct link the other tests use
            type.GetProperty("IsModbusConnectionSelected").SetValue(withPort, false);
            save.Invoke(withPort, null);
        }

        [Fact]
        public void TheServerLogReceivesReadAndWriteEntries()
        {
            SavePreferences(true, true);
            Sim.ConfigureSettings();
            Sim.LoadDefaultRegister();

            ICallBackService server = Sim;
            short[] read = new short[1];
            server.ReadHoldingRegistersTable((int)HoldingRegisters.MBR_MB_SPEAKER, read, 1);
            server.WriteHoldingRegistersTable((int)HoldingRegisters.MBR_MB_LED_RED, new short[] { 7 }, 1);

            Assert.Equal(10, read[0]);
            Assert.Equal(7, Sim[HoldingRegisters.MBR_MB_LED_RED]);
            string file = Path.Combine(SettingsRoot, "ServerLog.txt");
            Sim.SaveServerLog(file);
            string log = File.ReadAllText(file);
            Assert.Contains("READ HOLDING REGISTERS MBR_MB_SPEAKER (1): 0x000A", log);
            Assert.Contains("WRITE HOLDING REGISTERS MBR_MB_LED_RED (1): 0x0007", log);
        }

        [Fact]
        public void AClientOnTheSamePortReadsAndWritesTheBank()
        {
            SavePreferences(false, false);
            Sim.ConfigureSettings();
            Sim.LoadDefaultRegister();
            Assert.True(Sim.StartServer());
            try
            {
                DeviceManager.DeviceCommunicationManager client = new DeviceManager.DeviceCommunicationManager();
                client.ConfigurePort("SIM1", 0, 0, 0, 0);
                string error = string.Empty;
                string version;
                Assert.True(client.StartServer(ref error, out version), error);
                // direct reads and writes instead of the 100 ms polling cycle
                client.IsStopFetchingCycle = true;

                Assert.Equal(0, client.WriteHoldingRegisters((int)HoldingRegisters.MBR_MB_SPEAKER, new List<short> { 33 }, 1));
                Assert.Equal(33, Sim[HoldingRegisters.MBR_MB_SPEAKER]);

                Sim[InputRegisters.MBI_MM_THERM_A] = 251;
                List<short> values = new List<short>();
                Assert.Equal(0, client.ReadInputRegisters((int)InputRegisters.MBI_MM_THERM_A, values, 1));
                Assert.Equal(new short[] { 251 }, values);
                client.StopServer();
            }
            finally
            {
                Sim.StopServer();
            }
        }
    }
}
