using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using DeviceManager;
using DeviceManagerInterface;
using InstrumentConfigurationViewModel;
using InstrumentScriptHandler;
using Noesis.Javascript;
using OxyPlot.Series;
using Xunit;
using Sim = VALVATRO.SimulatorLibrary.Simulator;

namespace InstrumentConfig.Tests
{
    /// <summary>
    /// The Tools/Settings jobs whose core runs without WPF. The view models and ScriptInterface take
    /// their device from ClientApplication.Instance(), which builds WPF images that Mono cannot load,
    /// so the objects are made without their constructors and given the device the way those
    /// constructors would. The instrument is the simulator's register bank on its pipe (one server
    /// per process, so the tests of this class run one after the other). Settings go to a temp
    /// folder (ApplicationData is $XDG_CONFIG_HOME under Mono; run with MONO_IOMAP=all).
    /// </summary>
    public class InstrumentConfigTests
    {
        private static readonly string SettingsRoot = Path.Combine(Path.GetTempPath(), "InstrumentConfigTests_" + Guid.NewGuid().ToString("N"));

        static InstrumentConfigTests()
        {
            Directory.CreateDirectory(SettingsRoot);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", SettingsRoot);
        }

        private static T Make<T>(params object[] fieldsAndValues)
        {
            object o = FormatterServices.GetUninitializedObject(typeof(T));
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
            {
                typeof(T).GetField((string)fieldsAndValues[i], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, fieldsAndValues[i + 1]);
            }
            return (T)o;
        }

        /// <summary>
        /// Starts the simulated instrument (firmware 1.1.10, the one the client accepts), connects the
        /// client's device manager to it as the Settings dialog does, and stops the polling cycle as
        /// the self-check and cleaning dialogs do on loading.
        /// </summary>
        private static void WithInstrument(Action<Sim, DeviceCommunicationManager> test)
        {
            Sim sim = Sim.Instance();
            sim.ConfigureSettings();
            sim.LoadDefaultRegister();
            sim[InputRegisters.MBI_SOFT_REV] = (short)((1 << 11) | (1 << 6) | 10);
            Assert.True(sim.StartServer());
            DeviceCommunicationManager device = new DeviceCommunicationManager();
            try
            {
                device.ConfigurePort("SIM1", 115200, 8, 1, 0);
                string error = string.Empty;
                string version;
                Assert.True(device.StartServer(ref error, out version), error);
                device.IsStopFetchingCycle = true;
                test(sim, device);
                device.StopServer();
            }
            finally
            {
                device.Dispose();
                sim.StopServer();
            }
        }

        private static ScriptInterface Handler(IDeviceService device, StringBuilder log)
        {
            ScriptInterface handler = Make<ScriptInterface>("m_deviceService", device);
            handler.OnLogMessage += (message, appendLine) =>
            {
                lock (log)
                {
                    log.Append(message);
                    if (appendLine) log.AppendLine();
                }
            };
            return handler;
        }

        [Fact]
        public void SelfCheckAsksThenRunsTheInstrumentScriptOnTheInstrument()
        {
            WithInstrument((sim, device) =>
            {
                // ready, both gases present, pressure sensors C and D at the 5.0 kPa the script sets
                sim[HoldingRegisters.MBR_flags0] = 1 << (int)MBR_flags0.FLG_SYS_READY;
                sim[HoldingRegisters.MBR_flags1] = (1 << (int)MBR_flags1.FLG_FM_GAS_A_PRESENT) | (1 << (int)MBR_flags1.FLG_FM_GAS_B_PRESENT);
                sim[InputRegisters.MBI_FM_L_P_S_C] = 50;
                sim[InputRegisters.MBI_FM_L_P_S_D] = 50;

                StringBuilder log = new StringBuilder();
                ScriptInterface handler = Handler(device, log);
                string script = handler.GetInstrumentScript();

                // RunScript: the //###! line is the question put to the user before the script runs
                InstrumentSelfCheckViewModel vm = Make<InstrumentSelfCheckViewModel>();
                MethodInfo getMessageString = typeof(InstrumentSelfCheckViewModel).GetMethod("GetMessageString", BindingFlags.NonPublic | BindingFlags.Instance);
                string prompt = (string)getMessageString.Invoke(vm, new object[] { script });
                Assert.Equal("The instrument self check will now run. Remove any plate from the instrument. Continue?", prompt);
                // an external script saved with line-feed endings asks the same
                Assert.Equal(prompt, getMessageString.Invoke(vm, new object[] { script.Replace("\r\n", "\n") }));

                using (JavascriptContext context = new JavascriptContext())
                {
                    context.SetParameter("Valvatro", handler);
                    context.Run(script);
                }

                string text = log.ToString();
                Assert.Contains(">>>>Firmware version: 1.1.10", text);
                Assert.Contains(">>>>Gas B present: PASS", text);
                Assert.Contains("Pressure X: 5.0 kPa, pressure Y: 5.0 kPa", text);
                Assert.Contains(">>>>Instrument self check finished: PASSED", text);
                // the pressures are set back to 0 at the end (command 11 = CMD_SET_PRESSURE_Y)
                Assert.Equal((short)Commands.CMD_SET_PRESSURE_Y, sim[HoldingRegisters.MBR_Command_Code]);
                Assert.Equal(0, sim[HoldingRegisters.MBR_Command_Data]);
            });
        }

        [Fact]
        public void AbortStopsTheCleaningSequenceAndResetsTheInstrument()
        {
            WithInstrument((sim, device) =>
            {
                sim[HoldingRegisters.MBR_flags0] = 1 << (int)MBR_flags0.FLG_SYS_SEALED;
                StringBuilder log = new StringBuilder();
                ScriptInterface handler = Handler(device, log);
                JavascriptContext context = new JavascriptContext();
                ManifoldCleaningViewModel vm = Make<ManifoldCleaningViewModel>("m_ScriptInterfaceHandler", handler, "m_jsContext", context);
                vm.IsScriptRunning = true;

                // InvokeScript's part on the worker thread: the cleaning script takes 2 minutes
                Exception ended = null;
                Thread worker = new Thread(() =>
                {
                    try
                    {
                        context.SetParameter("Valvatro", handler);
                        context.Run(handler.GetCleaningSequenceScript());
                    }
                    catch (Exception e)
                    {
                        ended = e;
                    }
                });
                worker.Start();
                // the push opens every valve (0xFFFF); the log line and the write may come in either order
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    lock (log) return log.ToString().Contains("Cleaning cycle 1 of 3: push... ") && sim[HoldingRegisters.MBR_Command_Data] == unchecked((short)0xFFFF);
                }, 10000));

                vm.ExecuteAbortCommand(null);

                Assert.True(worker.Join(5000), "the script kept running after Abort");
                Assert.NotNull(ended);
                Assert.DoesNotContain("Cleaning sequence finished", log.ToString());
                // the abort's register writes 4, 6, 13 to the command register, the last one stays
                Assert.Equal((short)Commands.CMD_SEAL, sim[HoldingRegisters.MBR_Command_Code]);
                context.Dispose();
            });
        }

        private class Progress : IProgress
        {
            public int Max = -1, Value = -1;
            public bool? Done;
            public int ProgressMin { set { } }
            public int ProgressMax { set { Max = value; } }
            public int ProgressValue { set { Value = value; } }
            public bool ProgressDone { set { Done = value; } }
        }

        [Fact]
        public void TheFirmwareImageOfTheClientUploadsToTheInstrument()
        {
            // the Settings dialog reads Resources/ValvatroGen2-MAIN.hex of VALVATRO2.exe and hands
            // it to UploadFirmware on a worker thread; an instrument's boot loader (a serial port of
            // the X800 stand-in) takes it
            byte[] image = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(InstrumentConfigTests).Assembly.Location), "ValvatroGen2-MAIN.hex"));
            DeviceCommunicationManager device = new DeviceCommunicationManager();
            try
            {
                device.ConfigurePort("USBFW1", 115200, 8, 1, 0);
                Progress progress = new Progress();
                Assert.True(device.UploadFirmware(image, progress));
                Assert.True(progress.Done);
                Assert.False(device.IsOpen());
            }
            finally
            {
                device.Dispose();
            }
        }

        [Fact]
        public void CalibrationPlateReadsTheManifoldTemperatureAndTheChartShowsItsSpread()
        {
            // the plate sits in the connected instrument: its manifold temperature in tenths of a
            // degree; no reading above zero means no plate (an error code, which stops the chart)
            WithInstrument((sim, device) =>
            {
                sim[InputRegisters.MBI_MM_THERM_A] = 372;
                Assert.Equal(37.2f, device.GetCalibrationPlateTemperature());
                sim[InputRegisters.MBI_MM_THERM_A] = 0;
                Assert.True(device.GetCalibrationPlateTemperature() < 0);
            });

            TemperatureCalibrationViewModel vm = new TemperatureCalibrationViewModel();

            LineSeries series = Assert.IsType<LineSeries>(vm.plotModel.Series.Single());
            Assert.Same(OxyPlot.InterpolationAlgorithms.CanonicalSpline, series.InterpolationAlgorithm);
            Assert.Equal(2, vm.plotModel.Axes.Count);
            Assert.Equal(1.0, vm.CalculateStdDeviation(new double[] { 36, 38 }), 9);
            Assert.Equal(0.0, vm.CalculateStdDeviation(new double[] { 37 }));

            // the plate's connection shows on screen as soon as readings start and stop
            List<string> changed = new List<string>();
            vm.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            foreach (string step in new[] { "startPlotIfNeeded", "stopPlot" })
            {
                typeof(TemperatureCalibrationViewModel).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
                Assert.Equal(step == "stopPlot" ? 2 : 1, changed.Count(name => name == "TemperaturePlateConnected"));
            }
        }
    }
}
