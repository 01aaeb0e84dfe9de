/*
 * Drives a temperature calibration screen by polling the instrument through the shared device
 * service on two DispatcherTimers. The 200 ms monitor tick caches the sealed flag and re-announces
 * the register-backed properties, so bindings read them from the device again. The 10 s plate tick
 * reads the calibration plate temperature, appends it to the one line series of the OxyPlot model,
 * drops points older than 24 hours, rescales the time axis and recomputes the statistics. A zero
 * or negative reading marks the plate disconnected, and the next positive reading clears the
 * series and starts again. Target temperature, heater control and offset are not cached: each get
 * and set reads the device, and register values are in tenths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

using ConfigAccess;
using CommonLibrary;
using ClientApplication;
using DeviceManagerInterface;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.IO;

namespace InstrumentConfigurationViewModel
{
    public class TemperatureCalibrationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Points whose time is more than this before the newest sample are removed, so at the 10 s
        /// read rate the series holds at most about 8640 points.
        /// </summary>
        private static TimeSpan cTimeWindow = TimeSpan.FromHours(24);
        private static TimeSpan cInstrumentMonitorInterval = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Also serves as the minimum time-axis span when the series holds a single point.
        /// </summary>
        private static TimeSpan cPlateReadInterval = TimeSpan.FromSeconds(10);

        #region "Property members
        private double m_lastTemperatureReading;
        private double m_avgTemperature;
        private double m_maxTemperature;
        private double m_minTemperature;
        private double m_stdDeviation;
        /// <summary>
        /// True while plate readings are positive; surfaced as TemperaturePlateConnected and used
        /// to detect the disconnected-to-connected transition that clears the chart.
        /// </summary>
        private bool m_running;
        /// <summary>
        /// Written only by instrumentMonitorHandler, so IsHeaterAvailable reports false until the
        /// first monitor tick has run.
        /// </summary>
        private bool m_isPlateSealed;
        private ObservableCollection<ChartValues> m_temperatureHistory;

        private String m_FileNamePath;

        private DateTime interval;
        private PlotModel m_PlotModel;
        /// <summary>
        /// Created lazily; the constructor adds the axes and the series, and the chart code expects
        /// Series[0] to be a LineSeries. A model set through the setter without series makes those
        /// lookups yield null, and chart updates are skipped.
        /// </summary>
        public PlotModel plotModel
        {
            get
            {
                if (m_PlotModel == null)
                {
                    m_PlotModel = new PlotModel();
                }
                return m_PlotModel;
            }
            set
            {
                m_PlotModel = value;
                Notify("plotModel");
            }
        }

        private DelegateCommand m_PersistCalibrationOffsetCommand;
        /// <summary>
        /// Created on first access, with its enabled state tied to IsAvailable.
        /// </summary>
        public DelegateCommand PersistCalibrationOffsetCommand 
        { 
            get
            {
                if (m_PersistCalibrationOffsetCommand == null)
                {
                    m_PersistCalibrationOffsetCommand = new DelegateCommand(ExecutePersistCalibrationOffsetCommand, CanExecutePersistCalibrationOffsetCommand);
                }
                return m_PersistCalibrationOffsetCommand;
            }
         }

        /// <summary>
        /// Does nothing when the instrument is unavailable; otherwise writes the save-offset
        /// command code to holding register 0 while the monitor timer is stopped.
        /// </summary>
        public void ExecutePersistCalibrationOffsetCommand(Object sender)
        {
            if (IsAvailable)
            {
                IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                m_instrumentMonitorTimer.Stop();
                int originalTimeout = deviceService.GetTimeout();
                // The current timeout is read first so it can be restored once this single write
                // is done.
                deviceService.SetTimeout(3000);
                List<short> writeValues = new List<short>();
                writeValues.Add((short)(DeviceManagerInterface.Commands.CMD_SAVE_CALIBRATION_OFFSET));
                deviceService.WriteHoldingRegisters(0, writeValues, 1);
                deviceService.SetTimeout(originalTimeout);
                m_instrumentMonitorTimer.Start();
            }
        }

        public Boolean CanExecutePersistCalibrationOffsetCommand(Object sender) { return IsAvailable; }

        /// <summary>
        /// Follows the most recent plate reading, not the device connection; stopPlot and
        /// startPlotIfNeeded raise its change notification.
        /// </summary>
        public bool TemperaturePlateConnected { get { return m_running; } }
        /// <summary>
        /// Both limits are re-read from configuration on every access.
        /// </summary>
        public double TemperatureMin { get { return ConfigAccess.ConfigTool.getMinManifoldTemperature(); } }

        public double TemperatureMax { get { return ConfigAccess.ConfigTool.getMaxManifoldTemperature(); } }
        
        /// <summary>
        /// Counts the points now inside the 24-hour window, or 0 when the model has no series;
        /// announced after each appended sample.
        /// </summary>
        public int SampleCount
        {
            get
            {
                LineSeries lineSeries = plotModel.Series.Count > 0 ? (LineSeries)plotModel.Series[0] : null;
                int count = lineSeries == null ? 0 : lineSeries.Points.Count;
                return count;
            }
        }

        // handles on instrument state
        public Boolean IsAvailable
        {
            get
            {
                IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                // Availability needs an open device service with no sequence running or paused,
                // and a missing service counts as unavailable. It gates the offset command and the
                // heater.
                return deviceService != null ? deviceService.IsOpen() && !deviceService.IsSequenceRunning && !deviceService.IsSequencePaused : false;
            }
        }

        // handles on temperature calibration properties
        public Double LastTemperatureReading
        {
            get { return m_lastTemperatureReading; }
            set { m_lastTemperatureReading = value; Notify("LastTemperatureReading"); }
        }
        public Double TargetTemperature
        {
            get
            {
                List<short> values = new List<short>();
                // The register holds tenths of a degree, so 375 reads as 37.5; if the read yields
                // no value the getter returns 37.
                ClientApplication.ClientApplication.Instance().GetDeviceService().ReadHoldingRegisters((int)DeviceManagerInterface.HoldingRegisters.MBR_MM_H_SETTEMP, values, 1);
                if (values.Count > 0)
                {
                    double temp = values.FirstOrDefault() / 10.0;
                    return temp;
                }
                return 37;
            }
            set
            {
                // Compares against a fresh device read, so setting the current value writes
                // nothing. The write truncates toward zero: 37.56 becomes 375.6, then 375, and
                // reads back as 37.5.
                if (value != TargetTemperature)
                {
                    IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                    List<short> writeValues = new List<short>();
                    writeValues.Add((short)(value * 10));
                    deviceService.WriteHoldingRegisters((int)DeviceManagerInterface.HoldingRegisters.MBR_MM_H_SETTEMP, writeValues, 1);
                    Notify("TargetTemperature");
                }
            }
        } 

        public Boolean IsTemperatureOn
        {
            get
            {
                List<short> isHeatingOn = new List<short>();
                ClientApplication.ClientApplication.Instance().GetDeviceService().ReadHoldingRegisters((int)DeviceManagerInterface.HoldingRegisters.MBR_MM_H_CNTRL, isHeatingOn, 1);
                // On only when the read produced a value, the heater is available and the register
                // is nonzero; each access therefore makes two device reads.
                return isHeatingOn.Count > 0 && IsHeaterAvailable && isHeatingOn.FirstOrDefault() != 0;
            }
            set
            {
                // While the heater is unavailable the getter is always false, so setting false
                // writes nothing and setting true always writes. No notification is raised here;
                // the next monitor tick re-announces the property.
                if (value != IsTemperatureOn)
                {
                    IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                    List<short> writeValues = new List<short>();
                    // On writes the value DeviceDataUtil.GetShortValue gives for "FFFF" in base
                    // 16; off writes 0.
                    writeValues.Add(value ? (short)DeviceDataUtil.GetShortValue("FFFF", 16) : (short)0);
                    deviceService.WriteHoldingRegisters((int)DeviceManagerInterface.HoldingRegisters.MBR_MM_H_CNTRL, writeValues, 1);
                }
            }
        }
        public Boolean IsHeaterAvailable
        {
            get
            {
                // The sealed flag comes from the last monitor tick. Only when it is set and the
                // instrument is available is the input register read, and a nonzero register means
                // available.
                if (IsAvailable && m_isPlateSealed)
                {
                    IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                    List<short> values = new List<short>();
                    // Any read result other than 0 makes the heater count as unavailable.
                    if (deviceService.ReadInputRegisters((int)DeviceManagerInterface.InputRegisters.MBI_MM_ADDRESS, values, 1) == 0)
                    {
                        bool value = values.ElementAt(0) != 0;
                        return value;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// DispatcherTimer ticks run on the dispatcher thread that created the timer, so both
        /// handlers can change the plot model and raise notifications without marshalling.
        /// </summary>
        private DispatcherTimer m_instrumentMonitorTimer = new DispatcherTimer();
        private DispatcherTimer m_calibrationPlateReadingTimer = new DispatcherTimer();

        /// <summary>
        /// Not cached: every get reads the register, and every set first reads it again to compare.
        /// </summary>
        public double CalibrationOffset
        {
            get { return readCalibrationOffset(); }
            set { writeCalibrationOffset(value); }
        }

        public Double AvgTemperature
        {
            get { return m_avgTemperature; }
            set { m_avgTemperature = value; Notify("AvgTemperature"); }
        }
        public Double StdDeviation
        {
            get { return m_stdDeviation; }
            set { m_stdDeviation = value; Notify("StdDeviation"); }
        }
        public Double MaxTemperature
        {
            get { return m_maxTemperature; }
            set { m_maxTemperature = value; Notify("MaxTemperature"); }
        }
        public Double MinTemperature
        {
            get { return m_minTemperature; }
            set { m_minTemperature = value; Notify("MinTemperature"); }
        }
        public ObservableCollection<ChartValues> TemperatureHistory
        {
            get { return m_temperatureHistory; }
            set { m_temperatureHistory = value; Notify("TemperatureHistory"); }
        }

        public string GetTemp { get; set; }

        public String FileNamePath
        {
            get { return m_FileNamePath; }
            set { m_FileNamePath = value; Notify("FileNamePath"); }
        }

        #endregion

        public TemperatureCalibrationViewModel()
        {
            try
            {
                LastTemperatureReading = 0;
                StdDeviation = 0;
                AvgTemperature = 0;
                MaxTemperature = 0;
                MinTemperature = 0;

                interval = DateTime.Now;
                TemperatureHistory = new ObservableCollection<ChartValues>();

                //Get PDF Save path from config and check if file existed
                string tempFolderPath = ConfigTool.GetPdfPath();
                // FileNamePath keeps its null default when the guide PDF is not in the configured
                // folder.
                string filePath = System.IO.Path.Combine(tempFolderPath, "Temperature Calibration Preparation Guide.pdf");

                if (System.IO.File.Exists(filePath))
                {
                    FileNamePath = filePath;
                }

                DateTimeAxis dtAxis = new DateTimeAxis();
                {
                    dtAxis.Title = "Time";
                    // Twelve-hour clock with an AM/PM designator.
                    dtAxis.StringFormat = "hh:mm:ss tt";
                    dtAxis.Position = AxisPosition.Bottom;
                    dtAxis.MajorGridlineStyle = LineStyle.Solid;
                    dtAxis.MinorGridlineStyle = LineStyle.Dot;
                    dtAxis.IntervalLength = 70;
                    dtAxis.IsZoomEnabled = false;
                    dtAxis.IsPanEnabled = false;
                    dtAxis.MinimumPadding = 0;
                    dtAxis.MaximumPadding = 0;
                }

                plotModel.Axes.Add(dtAxis);

                var linearAxis1 = new LinearAxis();
                {
                    linearAxis1.Title = "LastTemperatureReading (C)";
                    linearAxis1.Position = AxisPosition.Right;
                    linearAxis1.MajorGridlineStyle = LineStyle.Solid;
                    linearAxis1.MinorGridlineStyle = LineStyle.Dot;
                    // The temperature axis is fixed at 20 to 40, and with zoom and pan disabled,
                    // readings outside that range fall off the visible chart.
                    linearAxis1.Maximum = 40;
                    linearAxis1.Minimum = 20;
                    linearAxis1.IsZoomEnabled = false;
                    linearAxis1.IsPanEnabled = false;
                    linearAxis1.MinimumPadding = 0;
                    linearAxis1.MaximumPadding = 0;
                }
                plotModel.Axes.Add(linearAxis1);

                // The only series in the model; SampleCount, startPlotIfNeeded and
                // UpdateLineSeriesChart all find it as Series[0].
                var lineSeries = new LineSeries
                {
                    StrokeThickness = 1,
                    MarkerSize = 3,
                    Color = OxyColors.Orange,
                    MarkerStroke = OxyColors.Orange,
                    MarkerType = MarkerType.Circle,
                    CanTrackerInterpolatePoints = false,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline,
                };

                plotModel.Series.Add(lineSeries);


                // The first plate reading arrives one interval after construction, so the chart
                // stays empty for the first 10 s.
                m_calibrationPlateReadingTimer.Interval = cPlateReadInterval;
                m_calibrationPlateReadingTimer.IsEnabled = true;
                m_calibrationPlateReadingTimer.Tick += calibrationPlateTimerHandler;
                m_calibrationPlateReadingTimer.Start();


                m_instrumentMonitorTimer.Interval = cInstrumentMonitorInterval;
                m_instrumentMonitorTimer.IsEnabled = true;
                m_instrumentMonitorTimer.Tick += instrumentMonitorHandler;
                m_instrumentMonitorTimer.Start();

                // Lets bindings pick up the initial heater state, which reads false until the
                // first monitor tick sets the sealed flag.
                Notify("IsHeaterAvailable");
                Notify("IsTemperatureOn");
            }
            catch (Exception ex)
            {
                // A failure here is only written to the console, so later setup steps, such as
                // starting the timers, may never run.
                Console.WriteLine(ex.Message);
            }
        }

        private Double readCalibrationOffset()
        {
            List<short> values = new List<short>();
            // The register holds tenths, so 5 reads as 0.5; if the read yields no value the
            // fallback is 0.5.
            ClientApplication.ClientApplication.Instance().GetDeviceService().ReadHoldingRegisters((int)DeviceManagerInterface.HoldingRegisters.MBR_MM_H_OFFSET, values, 1);
            if (values.Count > 0)
            {
                double temp = values.FirstOrDefault() / 10.0;
                return temp;
            }
            return 0.5;
        }

        private void writeCalibrationOffset(double value)
        {
            // The same truncation as TargetTemperature applies: 1.27 is written as 12 and reads
            // back as 1.2.
            if (value != readCalibrationOffset())
            {
                IDeviceService deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
                List<short> writeValues = new List<short>();
                writeValues.Add((short)(value * 10));
                deviceService.WriteHoldingRegisters((int)DeviceManagerInterface.HoldingRegisters.MBR_MM_H_OFFSET, writeValues, 1);

                Notify("CalibrationOffset");
            }
        }

        /// <summary>
        /// Caches one bit of the flags register, then re-announces five properties. Their getters
        /// run device reads when bindings refresh, so every 200 ms tick can start several register
        /// reads.
        /// </summary>
        private void instrumentMonitorHandler(object sender, EventArgs e)
        {
            short errorCode = ClientApplication.ClientApplication.Instance().GetDeviceService().getHoldingRegister(HoldingRegisters.MBR_flags0);
            m_isPlateSealed = DeviceDataUtil.GetBitValue(errorCode, (int)DeviceManagerInterface.MBR_flags0.FLG_SYS_SEALED);

            Notify("TargetTemperature");
            Notify("IsHeaterAvailable");
            Notify("IsTemperatureOn");
            Notify("CalibrationOffset");
            Notify("IsAvailable");
        }

        private void calibrationPlateTimerHandler(object sender, EventArgs e)
        {
            // Each sample is stamped with the local time of the tick, not the time of the device
            // reading.
            UpdateLineSeriesChart(DateTime.Now);
        }

        /// <summary>
        /// Leaves the points and statistics in place, so the last chart stays visible while the
        /// plate is disconnected.
        /// </summary>
        private void stopPlot()
        {
            m_running = false;
            Notify("TemperaturePlateConnected");
        }

        /// <summary>
        /// Acts only on the disconnected-to-connected transition. The statistics are reset through
        /// their fields, so no notifications are raised here; the same tick then sets them through
        /// their properties.
        /// </summary>
        private void startPlotIfNeeded()
        {
            if (!m_running)
            {
                m_running = true;
                Notify("TemperaturePlateConnected");

                m_lastTemperatureReading = 0;
                m_avgTemperature = 0;
                m_maxTemperature = 0;
                m_minTemperature = 0;
                m_stdDeviation = 0;

                LineSeries lineSeries = plotModel.Series.Count > 0 ? (LineSeries)plotModel.Series[0] : null;
                if (lineSeries != null)
                {
                    lineSeries.Points.Clear();
                }
            }
        }

        private void UpdateLineSeriesChart(DateTime objtime)
        {
            float temperature;
            temperature = ClientApplication.ClientApplication.Instance().GetDeviceService().GetCalibrationPlateTemperature();

            // A zero or negative reading is treated as no plate present and adds no point.
            if (temperature <= 0)
            {
                stopPlot();
                return;
            }
            startPlotIfNeeded();

            try
            {
                LineSeries lineSeries = plotModel.Series.Count > 0 ? (LineSeries)plotModel.Series[0] : null;

                if (lineSeries != null)
                {
                    int count = lineSeries.Points.Count;

                    double xaxis = DateTimeAxis.ToDouble(objtime);
                    // Old points are trimmed relative to the new sample's time before it is
                    // appended.
                    lineSeries.Points.RemoveAll(t => objtime - DateTimeAxis.ToDateTime(t.X) > cTimeWindow);

                    count = lineSeries.Points.Count;
                    lineSeries.Points.Add(new DataPoint(xaxis, temperature));
                    Notify("SampleCount");

                    // The time range covers the surviving points plus the one just added.
                    DateTime min = DateTimeAxis.ToDateTime(lineSeries.Points.Select(p => p.X).Min());
                    DateTime max = DateTimeAxis.ToDateTime(lineSeries.Points.Select(p => p.X).Max());
                    // A single point gives a zero span, so 10 s is added to keep the axis range
                    // nonzero.
                    if (min == max)
                    {
                        max += cPlateReadInterval;
                    }
                    // Pads each side by 1/40 of the span: a 40-minute span gets 1 minute each
                    // side, giving a 42-minute axis. A single point's 10 s span gets 0.25 s each
                    // side.
                    TimeSpan delta = TimeSpan.FromMinutes((max - min).TotalMinutes / 40);
                    min -= delta;
                    max += delta;
                    plotModel.DefaultXAxis.Minimum = DateTimeAxis.ToDouble(min);
                    plotModel.DefaultXAxis.Maximum = DateTimeAxis.ToDouble(max);
                    // updateData: true makes OxyPlot re-read the series points before redrawing.
                    plotModel.InvalidatePlot(updateData: true);

                    //Calculate
                    var maxY = lineSeries.Points.Max(r => r.Y);
                    MaxTemperature = Math.Round(maxY, 1);

                    var minY = lineSeries.Points.Min(r => r.Y);
                    MinTemperature = Math.Round(minY, 1);

                    var avgY = lineSeries.Points.Average(r => r.Y);
                    AvgTemperature = Math.Round(avgY, 1);

                    double stdDev = CalculateStdDeviation(from r in lineSeries.Points select r.Y);
                    StdDeviation = Math.Round(stdDev, 3);

                    // Add appends, so the last point is the reading just taken.
                    var last = lineSeries.Points.Last().Y;
                    LastTemperatureReading = Math.Round(last, 2);
                }
            }
            catch (Exception ex)
            {
                // A failure in plotting or statistics is only logged; the point may already have
                // been added.
                Console.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Population standard deviation, dividing by the count rather than count minus one: {36,
        /// 38} has average 37 and squared deviations summing to 2, giving sqrt(2/2) = 1. Fewer than
        /// two values return 0, and the sequence is enumerated up to three times.
        /// </summary>
        public double CalculateStdDeviation(IEnumerable<double> values)
        {
            double ret = 0;
            int count = values.Count();
            if (count > 1)
            {
                //Compute the Average      
                double avg = values.Average();

                //Perform the Sum of (value-avg)_2_2      
                double sum = values.Sum(d => (d - avg) * (d - avg));

                //Put it all together      
                ret = Math.Sqrt(sum / count);
            }
            return ret;
        }

        #region "INotifyPropertyChanged change notification members"
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached.
        /// </summary>
        private void Notify(String propertyName) { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); } }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
