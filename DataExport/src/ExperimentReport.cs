/*
 * Builds experiment reports from the shared Experiment model in two forms: a tab-separated text
 * export, and a Word document that DocIO converts to PDF and then either saves beside the
 * experiment file or shows in a preview window. Both paths first call parseProtocol, which fills
 * per-step dictionaries: duration, group name, repeat count, group bounds and pause totals.
 * GetTableDetailsFromRunText then parses the stored run-data text into a DataTable. On the way it
 * sets startTime and endTime, appends closed pauses to m_PauseDetails, and rebuilds the shared
 * ErrorWarningsList through CollectErrorWarningsForTimeStamp. The report sections then turn each
 * event's absolute time into a time into its step, by subtracting the planned step start and the
 * pauses recorded before it. All of this state lives in fields of one lazily created instance, so
 * the order of calls decides what each section sees.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocIO;
using Syncfusion.DocToPDFConverter;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Imaging;
using Syncfusion.Windows.PdfViewer;
using System.Windows.Markup;
using DeviceManagerInterface;
using ClientApplication;
using ApplicationModel;
using CommonLibrary;
using ConfigAccess;

using Syncfusion.Pdf;
using CommonUIControl;

namespace DataExport
{
    /// <summary>
    /// Report builder whose fields carry state from one call to the next. parseProtocol must run
    /// before any step-time lookup, and GetTableDetailsFromRunText must run before startTime,
    /// endTime, m_PauseDetails, m_ExperimentAborted or ErrorWarningsList are read for a report.
    /// </summary>
    public class ExperimentReport
    {
        /// <summary>
        /// Private, so the only way to get an object is Instance(), which keeps a single shared
        /// instance.
        /// </summary>
        private ExperimentReport()
        {
            //Nothing to implement here
        }
        /// <summary>
        /// Created on the first call to Instance() and reused for every later caller.
        /// </summary>
        static private ExperimentReport m_uniqueInstance = null;
        /// <summary>
        /// Guards only the creation check in Instance(); no other method of this class takes it.
        /// </summary>
        static object m_lock = new object();
        /// <summary>
        /// Cleared at the start of each export and set to true when any run-data row carries an
        /// aborted state; both reports then append "(Aborted by user)" to the actual duration.
        /// </summary>
        private bool m_ExperimentAborted;
        /// <summary>
        /// Returns the shared instance, creating it on first use. If the lock cannot be taken
        /// within 15 seconds, it throws ApplicationException rather than blocking the caller
        /// forever.
        /// </summary>
        public static ExperimentReport Instance()
        {
            // TryEnter with a timeout returns false instead of waiting forever, so a stuck lock
            // holder turns into an exception here.
            if (!Monitor.TryEnter(m_lock, TimeSpan.FromSeconds(15)))
                throw new ApplicationException("Timeout occurred waiting for the lock (getting the InstrumentLogger instance)");
            try
            {
                // Only the first successful caller creates the object; every later call returns
                // the same reference.
                if (m_uniqueInstance == null)
                    m_uniqueInstance = new ExperimentReport();
                return m_uniqueInstance;
            }
            finally
            {
                // Runs on the return path as well, so the lock is released once the reference is
                // handed out.
                Monitor.Exit(m_lock);
            }
        }
        /// <summary>
        /// Step number, counted from 1 in protocol order, mapped to that step's duration in whole
        /// seconds. Filled by parseProtocol and read by getStepStartTime.
        /// </summary>
        readonly Dictionary<int, int> m_stepDuration = new Dictionary<int, int>();
        /// <summary>
        /// Step number mapped to its group name; a null or empty name marks a step that is not in a
        /// repeat group.
        /// </summary>
        readonly Dictionary<int, string> m_stepGroup = new Dictionary<int, string>();
        /// <summary>
        /// Step number mapped to its repeat count, raised to at least 1 by addStepInfo so
        /// multiplications never zero out a step.
        /// </summary>
        readonly Dictionary<int, int> m_stepRepeatCount = new Dictionary<int, int>();
        /// <summary>
        /// Group name mapped to the first step of the latest contiguous run of steps carrying that
        /// name.
        /// </summary>
        readonly Dictionary<string, int> m_stepFirstOfGroup = new Dictionary<string, int>();
        /// <summary>
        /// Group name mapped to the highest step number carrying that name, since every such step
        /// overwrites it.
        /// </summary>
        readonly Dictionary<string, int> m_stepLastOfGroup = new Dictionary<string, int>();
        /// <summary>
        /// Key "step:repeat" mapped to the pause seconds recorded for that pass of that step.
        /// Seeded with zeros by addStepInfo and increased by addStepPauseTime.
        /// </summary>
        readonly Dictionary<string, int> m_stepRepeatRunDataPauseDurations = new Dictionary<string, int>();
        // Fields
        private DateTime startTime;               // start time of the experiment
        /// <summary>
        /// Together with startTime, set from the acquisition markers in the run text or derived
        /// from the last data row. Both fields are left at DateTime.MinValue when there is no run
        /// text.
        /// </summary>
        private DateTime endTime;                   //end time of the experiment
        /// <summary>
        /// The Word document under construction. setTableCell reads and adds styles on it, so
        /// ExportDocument must create it before any table cell is written.
        /// </summary>
        private WordDocument document;
        /// <summary>
        /// True only while ExportTSVDocument runs. In that window GetTableDetailsFromRunText keeps
        /// the header line already placed in m_PauseDetails instead of clearing the pause log.
        /// </summary>
        private bool m_IfExport = false; // for the export
        /// <summary>
        /// Set for every data row: true on the first row, and afterwards true when the row's gas
        /// text differs, ignoring case, from the gas of the first data row. When true it forces the
        /// second flag string to be checked even if that string is unchanged.
        /// </summary>
        private bool m_IsGasChanged;
        /// <summary>
        /// Set when the on/off state of the last temperature-set step before a row's step differs
        /// from the state tracked so far. It is consumed in CollectErrorWarningsForTimeStamp and
        /// cleared there only when temperature is on.
        /// </summary>
        private bool m_isTempChanged;
        /// <summary>
        /// Pause log as "\n"-separated lines of six tab-separated columns: elapsed seconds, step,
        /// repeat, time into step, duration, and type. CheckIfEntryExist,
        /// GetTotalManualPauseDuration and the PDF pauses table read it back.
        /// </summary>
        private string m_PauseDetails = string.Empty;
        /// <summary>
        /// These three hold the flag strings last passed to CollectErrorWarningsForTimeStamp,
        /// already reversed. GetTableDetailsFromRunText resets them to empty before parsing, so the
        /// first data row is always checked.
        /// </summary>
        public string lastflag0 = string.Empty;
        public string lastflag1 = string.Empty;
        public string lastflag2 = string.Empty;
        /// <summary>
        /// Runs only when the experiment has a save path. It asks for a target file in a save
        /// dialog and writes the export there only if the user confirms.
        /// </summary>
        public void ExportTSVDocument()
        {
            if (!string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath))
            {
                // Cleared here so an abort seen in an earlier run cannot mark this export; parsing
                // sets it again if the run text contains an aborted row.
                m_ExperimentAborted = false;
                // The flag has to be set before the header is placed in the pause log below;
                // otherwise the parse inside CreateTSVTextFile would wipe that header.
                m_IfExport = true;
                m_PauseDetails = "Elapsed Time\tStep\tRepeat\tTime into Step\tPause Duration\tType\n"; // pause details tsv 
                // Reads a saved default folder from the user INI file, with an empty string when
                // none is stored.
                INIFile iniFile = new INIFile(ConfigTool.GetUserINIPath());
                string strSaveDir = iniFile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", "");
                var dlg = new SaveFileDialog();
                dlg.InitialDirectory = Convert.ToString(Environment.SpecialFolder.Personal);
                dlg.Filter = "tsv files (*.tsv)|*.tsv";
                dlg.FilterIndex = 1;
                dlg.DefaultExt = ".tsv";
                // The default name is the experiment file name plus " data", e.g. "Run1.ValvatroExp"
                // gives "Run1 data".
                dlg.FileName = Path.GetFileNameWithoutExtension(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath) + " data";
                // With no saved folder the dialog opens in the user's experiment directory;
                // otherwise it opens in the saved one.
                if (string.IsNullOrEmpty(strSaveDir))
                {
                    dlg.InitialDirectory = ConfigTool.GetUserExperimentPath();
                }
                else
                {
                    dlg.InitialDirectory = Convert.ToString(strSaveDir);
                }
                // Always-on-top windows are switched off while the modal dialog is open and
                // switched back on once the dialog closes and any file has been written.
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                // ShowDialog returns a nullable bool, and only an explicit true leads to a write,
                // so cancelling or closing the dialog writes nothing.
                bool? result = dlg.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window);
                if (result == true)
                    CreateTSVTextFile(dlg.FileName);
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                // Cleared so that later parses made outside an export empty the pause log again.
                m_IfExport = false;
            }
        }
        private string GetLine(string text, int lineNo)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            return lines.Length >= lineNo
                       ? lines[lineNo - 1]
                       : null;
        }
        /// <summary>
        /// Builds the key shared by the pause dictionary, for example step 3 repeat 2 gives "3:2".
        /// </summary>
        private string stepRepeatKey(int step, int repeat)
        {
            return string.Format("{0}:{1}", step, repeat);
        }
        /// <summary>
        /// Records one protocol step. Steps must arrive numbered 1, 2, 3 and so on without gaps:
        /// once the dictionaries are non-empty the previous group is read from step - 1, and Add
        /// throws on a step number already present.
        /// </summary>
        private void addStepInfo(int step, int duration, string groupName, int repeatCount)
        {
            if (repeatCount < 1) repeatCount = 1;
            // For the very first step there is no previous group, so any named group starts a new
            // run there.
            string prevGroup = (m_stepGroup.Count == 0) ? string.Empty : m_stepGroup[step - 1];
            m_stepDuration.Add(step, duration);
            m_stepGroup.Add(step, groupName);
            m_stepRepeatCount.Add(step, repeatCount);
            if (groupName != null && groupName.Length > 0)
            {
                // Overwritten by every step of the group, so it ends as the group's last step
                // number.
                m_stepLastOfGroup[groupName] = step;
                // Set only when the name differs from the previous step's group. For example,
                // steps 2 and 3 both in group G give first = 2 and last = 3.
                if (groupName != prevGroup)
                    m_stepFirstOfGroup[groupName] = step;
            }
            // Creates a zero pause slot for each pass of the step, for example "4:1", "4:2" and
            // "4:3" when the repeat count is 3.
            for (int repeat = 1; repeat <= repeatCount; ++repeat)
            {
                m_stepRepeatRunDataPauseDurations[stepRepeatKey(step, repeat)] = 0;
            }
        }
        /// <summary>
        /// Rebuilds all six step dictionaries from the current protocol, numbering steps from 1 in
        /// list order. Both exports and GetTableDetailsFromRunText call it, so each parse starts
        /// from the current protocol with zero pause totals.
        /// </summary>
        private void parseProtocol()
        {
            int stepNo = 1;
            m_stepDuration.Clear();
            m_stepGroup.Clear();
            m_stepRepeatCount.Clear();
            m_stepFirstOfGroup.Clear();
            m_stepLastOfGroup.Clear();
            m_stepRepeatRunDataPauseDurations.Clear();
            foreach (ProcedureStep stepNode in ApplicationModel.Experiment.Instance().RunProtocolData.StepList)
            {
                // Only a null duration counts as zero; any other text must parse as a TimeSpan.
                // For example, "00:01:30" gives 90 seconds.
                double duration = (stepNode.Duration == null) ? 0.0 : TimeSpan.Parse(stepNode.Duration).TotalSeconds;
                // Rounds fractional seconds to the nearest whole number so all step arithmetic
                // stays in int seconds.
                int stepDuration = Convert.ToInt32(duration);
                addStepInfo(stepNo, stepDuration, stepNode.GroupName, stepNode.RepeatCount);
                ++stepNo;
            }
        }
        /// <summary>
        /// Planned offset in seconds from protocol start to the start of the given pass of a step,
        /// pauses excluded. Example: step 1 takes 10 s with no group; steps 2 and 3 are in group G
        /// with 20 s and 5 s and 3 repeats. For step 3 repeat 2 the result is 10 + (20+5)·1 + 20 =
        /// 55.
        /// </summary>
        private int getStepStartTime(int step, int repeat)
        {
            int startTime = 0;
            string groupName = m_stepGroup[step];
            bool inGroup = (groupName != null && groupName.Length > 0);
            // For a step outside a group, first and last are the step itself, so only the steps
            // before it count and the repeat argument is ignored.
            int firstStep = inGroup ? m_stepFirstOfGroup[groupName] : step;
            int lastStep = inGroup ? m_stepLastOfGroup[groupName] : step;
            for (int i = 1; i < firstStep; i++)
            {
                // Every earlier step contributes its full duration times its own repeat count.
                startTime += m_stepDuration[i] * m_stepRepeatCount[i];
            }
            if (inGroup)
            {
                // Adds one complete pass through the whole group for each earlier repeat.
                for (int i = firstStep; i <= lastStep; i++)
                {
                    startTime += m_stepDuration[i] * (repeat - 1);
                }
                // Adds the steps that come before this one within the current pass.
                for (int i = firstStep; i < step; i++)
                {
                    startTime += m_stepDuration[i];
                }
            }
            return startTime;
        }
        /// <summary>
        /// Adds duration seconds to the pause total of one step pass, and creates the key if
        /// parseProtocol did not seed it.
        /// </summary>
        private void addStepPauseTime(int step, int repeat, int duration)
        {
            string key = stepRepeatKey(step, repeat);
            if (m_stepRepeatRunDataPauseDurations.ContainsKey(key))
                m_stepRepeatRunDataPauseDurations[key] += duration;
            else
                m_stepRepeatRunDataPauseDurations[key] = duration;
        }
        /// <summary>
        /// Returns the recorded pause seconds for a step pass, or 0 when the key does not exist.
        /// </summary>
        private int getStepPauseTime(int step, int repeat)
        {
            string dataKey = stepRepeatKey(step, repeat);
            return m_stepRepeatRunDataPauseDurations.ContainsKey(dataKey)
                ? m_stepRepeatRunDataPauseDurations[stepRepeatKey(step, repeat)]
                : 0;
        }
        /// <summary>
        /// Pause seconds recorded before the given step pass starts, walked in the same order as
        /// getStepStartTime. Pauses inside the queried pass are not counted. Example: pauses of 30
        /// s at 1:1 and 12 s at 2:1; for step 3 repeat 2 the result is 30 + 12 = 42.
        /// </summary>
        private int getTotalPauseTimeBeforeStep(int step, int repeat)
        {
            int totalManualPauseDuration = 0;
            string groupName = m_stepGroup[step];
            bool inGroup = (groupName != null && groupName.Length > 0);
            int firstStep = inGroup ? m_stepFirstOfGroup[groupName] : step;
            int lastStep = inGroup ? m_stepLastOfGroup[groupName] : step;
            for (int i = 1; i < firstStep; i++)
            {
                // Steps before the group contribute every one of their repeats.
                int repeatCount = m_stepRepeatCount[i];
                for (int r = 1; r <= repeatCount; ++r)
                    totalManualPauseDuration += getStepPauseTime(i, r);
            }
            if (inGroup)
            {
                // Within the group, every step contributes only the repeats that came before the
                // current one.
                for (int i = firstStep; i <= lastStep; i++)
                {
                    for (int r = 1; r < repeat; ++r)
                        totalManualPauseDuration += getStepPauseTime(i, r);
                }
                // Then the earlier steps of the current repeat are added.
                for (int i = firstStep; i < step; i++)
                    totalManualPauseDuration += getStepPauseTime(i, repeat);
            }
            return totalManualPauseDuration;
        }
        /// <summary>
        /// Writes the tab-separated export in a fixed section order: header, setup, plate layout,
        /// protocol, summary, pauses, errors and warnings, and run data. The run text is parsed in
        /// the middle, so the summary and later sections see this run's times, pauses and errors.
        /// File.WriteAllText replaces any existing file.
        /// </summary>
        private void CreateTSVTextFile(string filename)
        {
            INIFile iniFile = new INIFile(ConfigTool.GetUserINIPath());
            string DefaultExportFolderPath = iniFile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", "");
            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            // Refreshes the step dictionaries that the error section later uses through
            // getStepStartTime and getTotalPauseTimeBeforeStep.
            parseProtocol();

            StringBuilder TsvText = new StringBuilder();

            TsvText.AppendLine("###IxraNo Valvatro2 Export Data");
            // When the application reports no version, a fixed fallback string is written instead.
            TsvText.AppendLine("Created by VALVATRO2 v " + ((!string.IsNullOrEmpty(ClientApplication.ClientApplication.Instance().ApplicationVersion)) ? ClientApplication.ClientApplication.Instance().ApplicationVersion : "1.0.0"));
            TsvText.AppendLine("### EXPERIMENT SETUP");
            TsvText.AppendLine("Experiment File" + "\t" + ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath);
            // These labels are followed by a tab and a space, so their values start with a space,
            // unlike the file and gas lines.
            TsvText.AppendLine("Plate Type" + "\t " + ApplicationModel.Experiment.Instance().SelectedPlateName);
            TsvText.AppendLine("Manifold Name" + "\t " + ApplicationModel.Experiment.Instance().SelectedManiFoldName);
            TsvText.AppendLine("Plate Serial Number" + "\t " + ApplicationModel.Experiment.Instance().PlateBarcode);
            TsvText.AppendLine("Gas A" + "\t" + getGasAName());
            TsvText.AppendLine("Gas B" + "\t" + getGasBName());
            TsvText.AppendLine("Description" + "\t " + ApplicationModel.Experiment.Instance().PlateDescription);

            TsvText.AppendLine("### PLATE LAYOUT");
            // The header row is an empty corner cell followed by the numeric value of every
            // WellGroup member in enum order.
            List<string> rowList = new List<string>();
            rowList.Add("");
            foreach (WellGroup wellIdx in Enum.GetValues(typeof(WellGroup)))
                rowList.Add(((int)wellIdx).ToString());
            TsvText.AppendLine(string.Join("\t", rowList));
            // Four unit rows, labelled A to D by getUnitName, each holding one well-contents cell
            // per WellGroup read from the experiment XML.
            for (int unitIdx = 1; unitIdx <= 4; ++unitIdx)
            {
                rowList.Clear();
                rowList.Add(getUnitName(unitIdx));
                foreach (WellGroup wellIdx in Enum.GetValues(typeof(WellGroup)))
                    rowList.Add(GetWellsContent(unitIdx, wellIdx));
                TsvText.AppendLine(string.Join("\t", rowList));
            }

            int nSteps = 1;                                 // step count
            string type = string.Empty;                     // step type
            // Sum in seconds of all planned step durations, with grouped steps multiplied by their
            // group's repeat count; written later as Expected Duration.
            int msTotalDuration = 0;            // total protocol duration
            int msStepDuration = 0;             // current step duration
            int repeat = 0;
            bool isInGroup = false;
            string currentGroup = string.Empty;
            
                TsvText.AppendLine("### PROTOCOL");
                TsvText.AppendLine(string.Join("\t", new List<string>() { "Step", "Duration", "Type", "Parameters", "Comments" }));

                List<string> rowListProtocol = new List<string>();

                // Steps that have a type and are grouped are written between "# BEGIN REPEAT GROUP
                // TIMES" and "# END REPEAT GROUP" lines. A change of group name closes the open
                // block and opens a new one. Example: A plain, B and C in G1 with 2 repeats, D in
                // G2 with 3 repeats gives row 1, BEGIN 2, rows 2 and 3, END, BEGIN 3, row 4, END.
                foreach (ProcedureStep stepNode in ApplicationModel.Experiment.Instance().RunProtocolData.StepList)
                {
                    rowListProtocol.Clear();
                    if (!string.IsNullOrEmpty(stepNode.Type) && stepNode.IsGrouped)
                    {
                        // A different group name while a block is open closes that block first, so
                        // two adjacent groups never share a block.
                        if (!string.Equals(currentGroup, stepNode.GroupName))
                        {
                            if (isInGroup)
                            {
                                TsvText.AppendLine("# END REPEAT GROUP");
                                isInGroup = false;}
                        }

                        if (!isInGroup)
                        {
                            isInGroup = true;
                            currentGroup = stepNode.GroupName;
                            // The block's repeat count comes from its first step, and every step
                            // in the block multiplies its duration by this value.
                            repeat = stepNode.RepeatCount;
                            TsvText.Append("# BEGIN REPEAT GROUP TIMES\t");
                            TsvText.AppendLine(repeat.ToString());
                        }

                        rowListProtocol.Add(nSteps.ToString());

                        msStepDuration = 0;
                        if (!string.IsNullOrEmpty(stepNode.Duration))
                        {
                            TimeSpan TotalDuration = TimeSpan.Parse(stepNode.Duration);
                            double duration = TotalDuration.TotalSeconds;
                            msStepDuration = Convert.ToInt32(duration);
                            // A 20 s step in a block repeated 3 times adds 60 s to the planned
                            // total.
                            msTotalDuration += msStepDuration * repeat;
                        }
                        if (stepNode.TypeOfStep == StepType.TPerfusionStep)
                        {
                            type = "Perfusion";
                        }
                        else if (stepNode.TypeOfStep == StepType.TTemperatureSetStep)
                        {
                            type = "Temperature Set";
                        }
                        else if (stepNode.TypeOfStep == StepType.TGasFlowSetStep)
                        {
                            type = "Gas Set";
                        }
                        else if (stepNode.TypeOfStep == StepType.TPauseStep)
                            type = "Pause";

                        // A zero or missing duration leaves the Duration cell empty rather than
                        // writing 0.
                        rowListProtocol.Add((msStepDuration > 0) ? msStepDuration.ToString() : string.Empty);
                        rowListProtocol.Add(type);
                        rowListProtocol.Add(GetStepParameter(stepNode.TypeOfStep, stepNode));
                        rowListProtocol.Add(stepNode.Comments);
                        TsvText.AppendLine(string.Join("\t", rowListProtocol));
                    }
                    else
                    {
                        // A step outside any group closes an open block before its own row is
                        // written.
                        if (isInGroup)
                        {
                            TsvText.AppendLine("# END REPEAT GROUP");
                            isInGroup = false;
                        }
                        rowListProtocol.Add(nSteps.ToString());
                        
                        msStepDuration = 0;
                        if (!string.IsNullOrEmpty(stepNode.Duration))
                        {
                            TimeSpan TotalDuration = TimeSpan.Parse(stepNode.Duration);
                            double duration = TotalDuration.TotalSeconds;
                            msStepDuration = Convert.ToInt32(duration);
                            msTotalDuration += msStepDuration;
                        }
                        if (stepNode.TypeOfStep == StepType.TPerfusionStep)
                        {
                            type = "Perfusion";
                        }
                        else if (stepNode.TypeOfStep == StepType.TTemperatureSetStep)
                        {
                            type = "Temperature Set";
                        }
                        else if (stepNode.TypeOfStep == StepType.TGasFlowSetStep)
                        {
                            type = "Gas Set";
                        }
                        else if (stepNode.TypeOfStep == StepType.TPauseStep)
                            type = "Pause";
                        rowListProtocol.Add((msStepDuration > 0)
                                    ? msStepDuration.ToString()
                                    : string.Empty);

                        rowListProtocol.Add(type);
                        rowListProtocol.Add(GetStepParameter(stepNode.TypeOfStep, stepNode));
                        rowListProtocol.Add(stepNode.Comments);
                        TsvText.AppendLine(string.Join("\t", rowListProtocol));
                    }
                    nSteps++;
                    }
                // Closes the block when the protocol ends inside a group, so every BEGIN line has
                // a matching END line.
                if (isInGroup)
                {
                    TsvText.AppendLine("# END REPEAT GROUP");
                    isInGroup = false;
                }
                TsvText.AppendLine("### END PROTOCOL");
            DataTable objData;
            // Parsing here fills startTime, endTime, the pause log and the error list used below.
            // Because m_IfExport is set, the pause header written by ExportTSVDocument is kept.
            objData = GetTableDetailsFromRunText();

            // With no run text both times are DateTime.MinValue, and both cells are left empty.
            string st = startTime == DateTime.MinValue ? string.Empty : startTime.ToString("dd-MMM-yyyy HH:mm:ss");
            string et = endTime == DateTime.MinValue ? string.Empty : endTime.ToString("dd-MMM-yyyy HH:mm:ss");
            string ed;
            // Actual duration in seconds is written as the text of a double. Abort text is
            // appended directly after the number, for example "3600(Aborted by user)".
            if (!m_ExperimentAborted)
                ed = Convert.ToString((endTime - startTime).TotalSeconds);
            else
                ed = Convert.ToString((endTime - startTime).TotalSeconds) + "(Aborted by user)";
            string actuald = ed;

            TsvText.AppendLine("### SUMMARY");
            TsvText.AppendLine("Instrument Serial Number" + "\t" + getInstrumentSerialNumber());
            TsvText.AppendLine("Start time" + "\t" + st);
            TsvText.AppendLine("End time" + "\t" + et);
            TsvText.AppendLine("Expected Duration" + "\t" + msTotalDuration);
            TsvText.AppendLine("Actual Duration" + "\t" + actuald);
            TsvText.AppendLine("### PAUSES");
            // The pause log uses bare "\n"; converting it gives those lines the same line endings
            // as the rest of the file.
            TsvText.Append(m_PauseDetails.Replace("\n", Environment.NewLine));
            TsvText.AppendLine("### ERRORS AND WARNINGS");
            TsvText.AppendLine(string.Join("\t", new List<string>(){"Elapsed Time", "Step", "Repeat", "Time into Step", "Type", "Reason"}));
            // Elapsed time is seconds since startTime. Time into step subtracts the planned step
            // start and the earlier pauses. Example: an error at 100 s in step 3 repeat 2, with
            // start 55 and pauses 42, shows 3.
            foreach (ErrorsAndWarnings item in Experiment.Instance().ErrorWarningsList)
            {
                TsvText.AppendLine(string.Join("\t", new List<string>(){
                    ((item.ErrorDateTime-startTime).TotalSeconds).ToString(), 
                    item.Step.ToString(), 
                    item.Repeat.ToString(), 
                    ((item.ErrorDateTime-startTime).TotalSeconds-getStepStartTime(item.Step,item.Repeat)-getTotalPauseTimeBeforeStep(item.Step,item.Repeat)).ToString(), 
                    item.Type, item.Reason}));
            }
            TsvText.AppendLine("### RUN DATA");
            TsvText.AppendLine(string.Join("\t", new List<string>(){
                "Elapsed Time", "Step", "Repetition", "V1", "V2", "V3", "V4", "V5", "V6", "V7", "V8", "X", "Y", "Temperature", "Gas"}));
            // Each stored row is written as its 15 values joined by tabs, in the same order as the
            // header above.
            foreach (DataRow dr in objData.Rows)
            {
                TsvText.AppendLine(string.Join("\t", dr.ItemArray));
            }
            TsvText.AppendLine("### END RUN DATA");
            File.WriteAllText(filename,TsvText.ToString());
        }

        /// <summary>
        /// True when the experiment holds any run-data text; ExportDocument uses it to decide
        /// whether to add the run sections.
        /// </summary>
        public Boolean hasRunData()
        {
            return !string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().RunDatatxtfileData);
        }

        /// <summary>
        /// Parses the stored run text split on Environment.NewLine with blank lines dropped. Start
        /// and end marker lines set the run times. Rows with at least 21 tab fields become table
        /// rows, trigger flag checks, and drive pause tracking through their run-state field. Side
        /// effects: the error list is replaced, the step dictionaries are rebuilt, the pause log
        /// grows, and the start and end times are written back to the Experiment.
        /// </summary>
        public DataTable GetTableDetailsFromRunText()
        {
            // Outside a TSV export the pause log starts empty; during an export its header line is
            // kept.
            if (!m_IfExport)
            {
                m_PauseDetails = string.Empty;
            }
            // Elapsed-seconds text of the row where the open pause began. It differs only in case
            // from lastTimStamp below, which tracks the last data row.
            string lastTimstamp = "0";
            string pauseStep = string.Empty;
            string pauseRepeat = string.Empty;
            int pauseElapsedTime = 0;
            int pauseDuration = 0;
            // Running sum of closed manual pauses. Only ResumeByUser adds to it, and it is
            // subtracted when placing a new manual pause within its step.
            int totalManualPauseDuration = 0;
            string type = string.Empty;
            string lastGasFlow = string.Empty;
            // Every column is typed as string, so run values are stored exactly as they appear in
            // the text.
            DataTable rundatatable = new DataTable("rundatatable");
            rundatatable.Columns.Add("timestamp", typeof(String));
            rundatatable.Columns.Add("step", typeof(String));
            rundatatable.Columns.Add("Repetition", typeof(String));
            rundatatable.Columns.Add("v1", typeof(String));
            rundatatable.Columns.Add("v2", typeof(String));
            rundatatable.Columns.Add("v3", typeof(String));
            rundatatable.Columns.Add("v4", typeof(String));
            rundatatable.Columns.Add("v5", typeof(String));
            rundatatable.Columns.Add("v6", typeof(String));
            rundatatable.Columns.Add("v7", typeof(String));
            rundatatable.Columns.Add("v8", typeof(String));
            rundatatable.Columns.Add("X", typeof(String));
            rundatatable.Columns.Add("Y", typeof(String));
            rundatatable.Columns.Add("Temperature", typeof(String));
            rundatatable.Columns.Add("Gas", typeof(String));

            // Cleared so that the first data row always differs from the stored flags and is
            // checked for errors.
            lastflag0 = string.Empty;
            lastflag1 = string.Empty;
            lastflag2 = string.Empty;

            bool istemperatureon = false;
            // Must precede the loop: it zeroes the pause slots that addStepPauseTime adds to while
            // rows are read.
            parseProtocol();
            // A new collection per parse, so calling this again rebuilds the errors instead of
            // adding duplicates to an old list.
            ApplicationModel.Experiment.Instance().ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();
            string[] lineSeparators = new string[] {Environment.NewLine};
            string strData = ApplicationModel.Experiment.Instance().RunDatatxtfileData;
            bool IfAcqFound = false;
            if (!string.IsNullOrEmpty(strData))
            {
                // Timestamp of the last data row read; used below to derive the end time when the
                // text has no end marker.
                string lastTimStamp = "0";
                bool ispauseFlagEncountered = false;
                foreach (string s in strData.Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries))
                {
                    var items = s.Split('\t');

                    // Fields 1 to 6 of a marker line are passed to the DateTime constructor as
                    // year, month, day, hour, minute and second integers.
                    if (items[0] == "### Acquisition Started")
                    {
                        startTime = new DateTime(Convert.ToInt32(items[1]), Convert.ToInt32(items[2]), Convert.ToInt32(items[3]), Convert.ToInt32(items[4]), Convert.ToInt32(items[5]), Convert.ToInt32(items[6]));
                        ApplicationModel.Experiment.Instance().RunStartTime = startTime;
                    }
                    else if (items[0] == "### Acquisition Ended")
                    {
                        endTime = new DateTime(Convert.ToInt32(items[1]), Convert.ToInt32(items[2]), Convert.ToInt32(items[3]), Convert.ToInt32(items[4]), Convert.ToInt32(items[5]), Convert.ToInt32(items[6]));
                        ApplicationModel.Experiment.Instance().RunEndTime = endTime;
                        // Only the end marker sets this; without it the end time is derived from
                        // the last data row after the loop.
                        IfAcqFound = true;
                    }
                    else if ((items.Length >= 21) && items[0] != "TimeStamp")
                    {
                        if (items[0] == "### END RUN DATA")
                            break;
                        DataRow toAdd = rundatatable.NewRow();
                        // Fields 0 to 14 fill the 15 table columns; fields 15 to 20 carry flags
                        // and run state and are not stored.
                        toAdd["timestamp"] = items[0];
                        toAdd["step"] = items[1];
                        toAdd["Repetition"] = items[2];
                        toAdd["v1"] = items[3];
                        toAdd["v2"] = items[4];
                        toAdd["v3"] = items[5];
                        toAdd["v4"] = items[6];
                        toAdd["v5"] = items[7];
                        toAdd["v6"] = items[8];
                        toAdd["v7"] = items[9];
                        toAdd["v8"] = items[10];
                        toAdd["X"] = items[11];
                        toAdd["Y"] = items[12];
                        toAdd["Temperature"] = items[13];
                        toAdd["Gas"] = items[14];
                        // The first data row stores its gas and counts as changed; every later row
                        // is compared with that stored value.
                        if (string.IsNullOrEmpty(lastGasFlow))
                        {
                            lastGasFlow = items[14];
                            m_IsGasChanged = true;
                        }
                        else
                            m_IsGasChanged = !string.Equals(lastGasFlow, items[14], System.StringComparison.InvariantCultureIgnoreCase);
                        rundatatable.Rows.Add(toAdd);
                        // Remembered for the end-time fallback when no end marker appears.
                        lastTimStamp = items[0];

                        // Rows whose first flag field starts with "flag" in any case take no part
                        // in the flag checks.
                        if (!items[15].StartsWith("flag", StringComparison.InvariantCultureIgnoreCase))
                        {
                            double tempvalue;
                            bool qualityFlag;
                            // A row is checked only when one of its three flag fields differs from
                            // the matching stored flag string.
                            if (lastflag0 != items[15] || lastflag1 != items[16] || lastflag2 != items[17])
                            {
                                if (!String.IsNullOrEmpty(items[13]))
                                {
                                    tempvalue = NumberUtil.stringToDouble(items[13], out qualityFlag);
                                    // At a temperature of zero or below, the last temperature-set
                                    // step numbered below this row's step decides the tracked
                                    // on/off state. For example, at row step 5 with
                                    // temperature-set steps 2 (on) and 4 (off), step 4 is used.
                                    if (tempvalue <= 0)
                                    {
                                        var step = Experiment.Instance().RunProtocolData.StepList.Where(
                                            item => Convert.ToInt32(item.Step) < Convert.ToInt32(items[1]) && item.TypeOfStep == StepType.TTemperatureSetStep
                                            ).LastOrDefault();
                                        if (step != null && istemperatureon != step.IstemperatureOn)
                                        {
                                            istemperatureon = step.IstemperatureOn;
                                            m_isTempChanged = true;
                                        }
                                    }
                                }
                                // An empty step field counts as step 0. The event time is
                                // startTime plus the row's elapsed seconds. Each flag string is
                                // reversed, so "0010" is passed on as "0100" and index 0 is the
                                // field's last character.
                                CollectErrorWarningsForTimeStamp(Convert.ToInt32(string.IsNullOrEmpty(items[1]) ? "0" : items[1]), Convert.ToInt32(items[2]), this.startTime.AddSeconds(NumberUtil.stringToDouble(items[0], out qualityFlag)), new string(items[15].Reverse().ToArray()), new string(items[16].Reverse().ToArray()), new string(items[17].Reverse().ToArray()), items[14], true, istemperatureon);
                            }
                        }

                        // Field 20 holds the run state as an integer. A pause opens on an
                        // ManualPause, ProgramaticPause* or Paused row. It closes on a later ResumeByUser,
                        // ResumeByProgram or aborted-state row. ispauseFlagEncountered makes consecutive
                        // rows of the same pause count only once.
                        var naStates = (RunState)Convert.ToInt32(items[20]);
                        switch (naStates)
                        {
                            case RunState.Running:
                                break;
                            case RunState.ManualPause:
                                // Later rows of the same pause are ignored until a resume or abort
                                // row clears the flag.
                                if (ispauseFlagEncountered)
                                    break;
                                ispauseFlagEncountered = true;
                                lastTimstamp = items[0];
                                pauseStep = items[1];
                                pauseRepeat = items[2];
                                {
                                    // Time into step = pause timestamp − (planned step start +
                                    // manual pauses closed so far). Example: paused at 200 s,
                                    // start 55, earlier manual pauses 42 gives 103.
                                    int msTimeIntoStep = (Convert.ToInt32(lastTimstamp) - (getStepStartTime(Convert.ToInt32(pauseStep), Convert.ToInt32(pauseRepeat)) + totalManualPauseDuration));
                                    pauseElapsedTime = msTimeIntoStep;
                                    type = "Manual";
                                }
                                break;
                            case RunState.ProgramaticPauseKeepFlow:
                            case RunState.ProgramaticPauseOffFlow:
                            case RunState.Paused:
                                if (ispauseFlagEncountered)
                                    break;
                                ispauseFlagEncountered = true;
                                lastTimstamp = items[0];
                                pauseStep = items[1];
                                pauseRepeat = items[2];
                                // Programmed pauses always record 0 as their time into step.
                                pauseElapsedTime = 0; // not in automatic pause box
                                type = "Programmed";
                                break;
                            case RunState.ResumeByUser:
                                if (!ispauseFlagEncountered)
                                    break;
                                ispauseFlagEncountered = false;
                                // Duration is the resume row's timestamp minus the pause start,
                                // for example 260 − 200 = 60 seconds.
                                pauseDuration = Convert.ToInt32(items[0]) - Convert.ToInt32(lastTimstamp); // update pause timestamp with end timestamp
                                // The running manual total grows here even when the duplicate
                                // check below skips the log entry.
                                totalManualPauseDuration += pauseDuration;
                                // When the log already holds a pause starting at the same
                                // timestamp, neither the line nor the per-step pause time is added
                                // again.
                                if (CheckIfEntryExist(lastTimstamp))
                                    break;
                                m_PauseDetails += (lastTimstamp + "\t" + pauseStep + "\t" + pauseRepeat + "\t" + pauseElapsedTime + "\t" + pauseDuration + "\t" + type + "\n");
                                addStepPauseTime(Convert.ToInt32(pauseStep), Convert.ToInt32(pauseRepeat), pauseDuration);
                                break;
                            case RunState.ResumeByProgram:
                                if (!ispauseFlagEncountered)
                                    break;
                                ispauseFlagEncountered = false;
                                // Programmed resumes compute the duration the same way but leave
                                // the manual running total unchanged.
                                pauseDuration = Convert.ToInt32(items[0]) - Convert.ToInt32(lastTimstamp); // update pause timestamp with end timestamp
                                if (CheckIfEntryExist(lastTimstamp))
                                    break;
                                m_PauseDetails += (lastTimstamp + "\t" + pauseStep + "\t" + pauseRepeat + "\t" + pauseElapsedTime + "\t" + pauseDuration + "\t" + type + "\n");
                                addStepPauseTime(Convert.ToInt32(pauseStep), Convert.ToInt32(pauseRepeat), pauseDuration);
                                break;
                            case RunState.AbortedByUser:
                            case RunState.AbortedByError:
                            {
                                // An abort closes any open pause, using the abort row's timestamp
                                // as the pause end.
                                if (ispauseFlagEncountered)
                                {
                                    ispauseFlagEncountered = false;
                                    pauseDuration = Convert.ToInt32(items[0]) - Convert.ToInt32(lastTimstamp);
                                    if (!CheckIfEntryExist(lastTimstamp))
                                    {
                                        m_PauseDetails += (lastTimstamp + "\t" + pauseStep + "\t" + pauseRepeat + "\t" + pauseElapsedTime + "\t" + pauseDuration + "\t" + type + "\n");
                                        addStepPauseTime(Convert.ToInt32(pauseStep), Convert.ToInt32(pauseRepeat), pauseDuration);
                                    }
                                }
                                // Set whether or not a pause was open, so both reports mark the
                                // actual duration as aborted.
                                m_ExperimentAborted = true;
                            }
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Without an end marker the end time becomes RunStartTime plus the last row's
                // seconds. Example: start 10:00:00 and last stamp 3600 give 11:00:00. If the stamp
                // does not parse as an unsigned integer, 0 seconds are added.
                if (!IfAcqFound)
                {
                    uint timstamp = 0;
                    uint.TryParse(lastTimStamp, out timstamp);
                    endTime = ApplicationModel.Experiment.Instance().RunStartTime.AddSeconds(timstamp);
                    ApplicationModel.Experiment.Instance().RunEndTime = endTime;
                }
            }
            else
            {
                // With no run text both times fall back to DateTime.MinValue, which
                // CreateTSVTextFile prints as empty cells.
                startTime = new DateTime();
                endTime = new DateTime();
            }
            return rundatatable;
        }

        /// <summary>
        /// True when some pause-log line's first column equals elapsedTime as plain text; this is
        /// the duplicate check keyed on pause start time. The header line's first column never
        /// matches a number.
        /// </summary>
        private bool CheckIfEntryExist(string elapsedTime)
        {
            string[] lines = m_PauseDetails.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string l in lines)
            {
                var columns = l.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (string.Equals(Convert.ToString(columns[0]), elapsedTime))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks each flag string character by character and casts each index to the matching flag
        /// enum. Chosen positions add an error or warning when the character is '1', or '0' for
        /// presence and connection bits. A group is walked only when its string differs from the
        /// last call; the second group is also walked when the gas changed.
        /// </summary>
        public void CollectErrorWarningsForTimeStamp(int step, int repeat, DateTime time, string MGRFLAG0_STATUS, string MGRFLAG1_STATUS, string MGRFLAG2_STATUS, string GasSource, Boolean CheckForGas = false, Boolean IsTempOn = false)
        {
            DateTime timestamptime = time;
            if (lastflag0 != MGRFLAG0_STATUS)
            {
                lastflag0 = MGRFLAG0_STATUS;
                // Indexes that match none of the handled enum cases produce no entry.
                for (int i = 0; i < MGRFLAG0_STATUS.ToCharArray().Count(); i++)
                {
                    MBR_flags0 flags = ((MBR_flags0) i);
                    switch (flags)
                    {
                        case MBR_flags0.FLG_SYS_READY:
                            break;
                        case MBR_flags0.FLG_SYS_MANIFOLD_CONNECTED:
                            // A disconnected manifold is reported only while temperature control
                            // is on.
                            if (MGRFLAG0_STATUS.ToArray()[i] == '0' && IsTempOn)
                            {
                                // An entry is skipped when one of the same event type already
                                // exists in the same minute, formatted as "dd/MM/yyyy hh:mmtt".
                                // For example, 10:15:20 and 10:15:50 match, while 10:16:05 adds a
                                // new entry.
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_SYS_MANIFOLD_CONNECTED)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Warning", Reason = "Manifold disconnected",
                                        ErrorEventType = EventType.FLG_SYS_MANIFOLD_CONNECTED
                                    });
                            }
                            break;
                        case MBR_flags0.FLG_PM_PUMP_TIMEOUT:
                            if (MGRFLAG0_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_PM_PUMP_TIMEOUT)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime, 
                                        Type = "Error", 
                                        Reason = "Pump failure",
                                        ErrorEventType = EventType.FLG_PM_PUMP_TIMEOUT
                                    });
                            }
                            break;
                    }
                }
            }
            else
            {
                // With the first flag string unchanged, a just-recorded temperature change still
                // reports a disconnect if the character at index 1 is '0'. The string must then
                // have at least two characters.
                if (m_isTempChanged && MGRFLAG0_STATUS.ToArray()[1] == '0')
                {
                    if (IsTempOn)
                    {
                        if (Experiment.Instance().ErrorWarningsList.Where(
                            t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_SYS_MANIFOLD_CONNECTED)
                            .Count() == 0)
                            Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                            {
                                Step = step,
                                Repeat = repeat,
                                ErrorDateTime = timestamptime,
                                Type = "Warning", 
                                Reason = "Manifold disconnected", 
                                ErrorEventType = EventType.FLG_SYS_MANIFOLD_CONNECTED
                            });
                        // Cleared only on the temperature-on path, so with temperature off the
                        // change stays pending for later rows.
                        m_isTempChanged = false;
                    }
                }
            }

            // The second flag string is stored before walking, so an unchanged string is skipped
            // next time unless the gas changes again.
            if (lastflag1 != MGRFLAG1_STATUS || m_IsGasChanged)
            {
                lastflag1 = MGRFLAG1_STATUS;
                for (int i = 0; i < MGRFLAG1_STATUS.ToCharArray().Count(); i++)
                {
                    MBR_flags1 flags = ((MBR_flags1) i);
                    switch (flags)
                    {
                        // A '0' here yields the gas A warning. When CheckForGas is set, the row's
                        // gas source must also list A.
                        case MBR_flags1.FLG_FM_GAS_A_PRESENT:
                            if (MGRFLAG1_STATUS[i] == '0')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    item => item.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && item.ErrorEventType == EventType.FLG_FM_GAS_A_PRESENT)
                                    .ToList().Count == 0)
                                {
                                    // The row-based parse always passes CheckForGas as true, so
                                    // the warning depends on the gas named in that row.
                                    if (CheckForGas)
                                    {
                                        if (!string.IsNullOrEmpty(GasSource) && CheckIfGasContains(GasSource, "A"))
                                            Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                            {
                                                Step = step,
                                                Repeat = repeat,
                                                ErrorDateTime = timestamptime,
                                                Type = "Warning",
                                                Reason = "Gas A empty or not connected",
                                                ErrorEventType = EventType.FLG_FM_GAS_A_PRESENT
                                            });
                                    }
                                    else
                                        Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                        {
                                            Step = step,
                                            Repeat = repeat,
                                            ErrorDateTime = timestamptime,
                                            Type = "Warning",
                                            Reason = "Gas A empty or not connected",
                                            ErrorEventType = EventType.FLG_FM_GAS_A_PRESENT
                                        });
                                }
                            }
                            break;
                        // Same rule as gas A, checked against "B" in the row's gas source.
                        case MBR_flags1.FLG_FM_GAS_B_PRESENT:
                            if (MGRFLAG1_STATUS[i] == '0')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    item => item.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && item.ErrorEventType == EventType.FLG_FM_GAS_B_PRESENT)
                                    .ToList().Count == 0)
                                {
                                    if (CheckForGas)
                                    {
                                        if (!string.IsNullOrEmpty(GasSource) && CheckIfGasContains(GasSource, "B"))
                                            Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                            {
                                                Step = step,
                                                Repeat = repeat,
                                                ErrorDateTime = timestamptime,
                                                Type = "Warning",
                                                Reason = "Gas B empty or not connected",
                                                ErrorEventType = EventType.FLG_FM_GAS_B_PRESENT
                                            });
                                    }
                                    else
                                        Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                        {
                                            Step = step,
                                            Repeat = repeat,
                                            ErrorDateTime = timestamptime,
                                            Type = "Warning",
                                            Reason = "Gas B empty or not connected",
                                            ErrorEventType = EventType.FLG_FM_GAS_B_PRESENT
                                        });
                                }
                            }
                            break;
                        // Low-gas bits are reported on '1', filtered by the row's gas source in
                        // the same way as the presence bits.
                        case MBR_flags1.FLG_FM_GAS_A_LOW:
                            if (MGRFLAG1_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    item => item.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && item.ErrorEventType == EventType.FLG_FM_GAS_A_LOW)
                                    .ToList().Count == 0)
                                {
                                    if (CheckForGas)
                                    {
                                        if (!string.IsNullOrEmpty(GasSource) && CheckIfGasContains(GasSource, "A"))
                                            Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                            {
                                                Step = step,
                                                Repeat = repeat,
                                                ErrorDateTime = timestamptime,
                                                Type = "Warning",
                                                Reason = "Gas A low",
                                                ErrorEventType = EventType.FLG_FM_GAS_A_LOW
                                            });
                                    }
                                    else
                                        Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                        {
                                            Step = step,
                                            Repeat = repeat,
                                            ErrorDateTime = timestamptime,
                                            Type = "Warning",
                                            Reason = "Gas A low",
                                            ErrorEventType = EventType.FLG_FM_GAS_A_LOW
                                        });
                                }
                            }
                            break;
                        case MBR_flags1.FLG_FM_GAS_B_LOW:
                            if (MGRFLAG1_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    item => item.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && item.ErrorEventType == EventType.FLG_FM_GAS_B_LOW)
                                    .ToList().Count == 0)
                                {
                                    if (CheckForGas)
                                    {
                                        if (!string.IsNullOrEmpty(GasSource) && CheckIfGasContains(GasSource, "B"))
                                            Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                            {
                                                Step = step,
                                                Repeat = repeat,
                                                ErrorDateTime = timestamptime,
                                                Type = "Warning",
                                                Reason = "Gas B low",
                                                ErrorEventType = EventType.FLG_FM_GAS_B_LOW
                                            });
                                    }
                                    else
                                        Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                        {
                                            Step = step,
                                            Repeat = repeat,
                                            ErrorDateTime = timestamptime,
                                            Type = "Warning",
                                            Reason = "Gas B low",
                                            ErrorEventType = EventType.FLG_FM_GAS_B_LOW
                                        });
                                }
                            }
                            break;
                        // Seal loss is recorded as an Error rather than a Warning, with the same
                        // per-minute de-duplication.
                        case MBR_flags1.FLG_SYS_SEAL_LOST:
                            if (MGRFLAG1_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_SYS_SEAL_LOST)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime, 
                                        Type = "Error", 
                                        Reason = "Seal lost",
                                        ErrorEventType = EventType.FLG_SYS_SEAL_LOST
                                    });
                            }
                            break;
                        // Leak bits for the two pressure channels become Error entries labelled
                        // Pressure X and Pressure Y.
                        case MBR_flags1.FLG_FM_CEPC_C_LEAK:
                            if (MGRFLAG1_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_FM_CEPC_C_LEAK)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Error", 
                                        Reason = "Pressure X Leakage detected",
                                        ErrorEventType = EventType.FLG_FM_CEPC_C_LEAK
                                    });
                            }
                            break;
                        case MBR_flags1.FLG_FM_CEPC_D_LEAK:
                            if (MGRFLAG1_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_FM_CEPC_D_LEAK)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Error", 
                                        Reason = "Pressure Y Leakage detected",
                                        ErrorEventType = EventType.FLG_FM_CEPC_D_LEAK
                                    });
                            }
                            break;
                    }
                }
            }
            // The third flag string is walked only when it differs from the last call; no other
            // condition forces it.
            if (lastflag2 != MGRFLAG2_STATUS)
            {
                lastflag2 = MGRFLAG2_STATUS;
                for (int i = 0; i < MGRFLAG2_STATUS.ToCharArray().Count(); i++)
                {
                    MBR_flags2 flags = ((MBR_flags2) i);
                    switch (flags)
                    {
                        // This bit is read but never produces an entry.
                        case MBR_flags2.FLG_MM_H_BLOWERTEMP:
                            break;
                        case MBR_flags2.FLG_MM_H_OVERTEMP:
                            if (MGRFLAG2_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_MM_H_OVERTEMP)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Warning", Reason = "Manifold overheating ",
                                        ErrorEventType = EventType.FLG_MM_H_OVERTEMP
                                    });
                            }
                            break;
                        case MBR_flags2.FLG_MM_H_BLOWER_B_TIMEOUT:
                            if (MGRFLAG2_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_MM_H_BLOWER_B_TIMEOUT)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Warning", Reason = "Manifold lower blower timed out",
                                        ErrorEventType = EventType.FLG_MM_H_BLOWER_B_TIMEOUT
                                    });
                            }
                            break;
                        case MBR_flags2.FLG_MM_H_BLOWER_T_TIMEOUT:
                            if (MGRFLAG2_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_MM_H_BLOWER_T_TIMEOUT)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Warning", Reason = "Manifold upper blower timed out",
                                        ErrorEventType = EventType.FLG_MM_H_BLOWER_T_TIMEOUT
                                    });
                            }
                            break;
                        case MBR_flags2.FLG_FM_GASFLOW_TIMEOUT:
                            if (MGRFLAG2_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_FM_GASFLOW_TIMEOUT)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime, Type = "Warning", Reason = "Incorrect gas flow detected",
                                        ErrorEventType = EventType.FLG_FM_GASFLOW_TIMEOUT
                                    });
                            }
                            break;
                        case MBR_flags2.FLG_MM_H_TEMP_TIMEOUT:
                            if (MGRFLAG2_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                    t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_MM_H_TEMP_TIMEOUT)
                                    .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime,
                                        Type = "Warning", Reason = "Manifold unable to reach target temperature",
                                        ErrorEventType = EventType.FLG_MM_H_TEMP_TIMEOUT
                                    });
                            }
                            break;
                        // An incompatible manifold is recorded as an Error.
                        case MBR_flags2.FLG_SYS_MANIFOLD_INCOMP:
                            if (MGRFLAG2_STATUS[i] == '1')
                            {
                                if (Experiment.Instance().ErrorWarningsList.Where(
                                t => t.ErrorDateTime.ToString("dd/MM/yyyy hh:mmtt") == timestamptime.ToString("dd/MM/yyyy hh:mmtt") && t.ErrorEventType == EventType.FLG_SYS_MANIFOLD_INCOMP)
                                .Count() == 0)
                                    Experiment.Instance().ErrorWarningsList.Add(new ErrorsAndWarnings()
                                    {
                                        Step = step,
                                        Repeat = repeat,
                                        ErrorDateTime = timestamptime, Type = "Error", Reason = "Manifold incompatible connected",
                                        ErrorEventType = EventType.FLG_SYS_MANIFOLD_INCOMP
                                    });
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// True when gasSource, or one of its comma-separated pieces, equals checkString ignoring
        /// case. For example, "a,B" contains both A and B. Pieces are compared without trimming,
        /// and callers pass a non-empty source.
        /// </summary>
        private bool CheckIfGasContains(string gasSource, string checkString)
        {
            if (gasSource.Contains(','))
            {
                string[] items = gasSource.Split(',');
                if (items != null)
                    foreach (string item in items)
                    {
                        if (string.Equals(item, checkString, StringComparison.InvariantCultureIgnoreCase))
                            return true;
                    }
            }
            else
                if (string.Equals(gasSource, checkString, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Adds up the duration column of every pause-log line whose type column is "Manual".
        /// Programmed pauses and the TSV header line, whose type column reads "Type", are left out.
        /// </summary>
        public int GetTotalManualPauseDuration()
        {
            int totalPauseDuration = 0;
            string[] lines = m_PauseDetails.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string l in lines)
            {
                if (!string.IsNullOrEmpty(l))
                {
                    var columns = l.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (columns[5] == "Manual")
                    {
                        totalPauseDuration += Convert.ToInt32(columns[4].ToString());
                    }
                }
            }
            return totalPauseDuration;
        }

        /// <summary>
        /// Returns an empty string for null and the input unchanged when it has no backslash.
        /// Otherwise a space is inserted after each backslash that is followed by three digits, so
        /// "a\123b" becomes "a\ 123b".
        /// </summary>
        public string cleanupString(string str)
        {
            if (str == null)
                return string.Empty;
            if (str.Contains('\\'))
            {
                StringBuilder xstr = new StringBuilder();
                int lastpos = 0;
                do
                {
                    // When no further backslash exists, i points at the last character, so the
                    // rest of the string is copied and the loop ends.
                    int i = str.IndexOf('\\', lastpos);
                    if (i < 0)
                        i = str.Length - 1;
                    
                    xstr.Append(str.Substring(lastpos, i + 1 - lastpos));

                    // The bound check keeps the three digit reads inside the string before the
                    // space is added.
                    if (i + 3 < str.Length && char.IsDigit(str, i + 1) &&
                        char.IsDigit(str, i + 2) && char.IsDigit(str, i + 3))
                        xstr.Append(" ");

                    lastpos = i + 1;
                }
                while (lastpos < str.Length);

                return xstr.ToString();
            }
            return str;
        }

        /// <summary>
        /// Builds a Word report with header, footer, plate information, layout and protocol. When
        /// run data exists it adds summary, pauses and errors as well. The result is converted to
        /// PDF and either shown in a maximized preview window or saved beside the experiment file.
        /// Any failure shows a message box and returns without rethrowing.
        /// </summary>
        public void ExportDocument(bool IsPrintPreview)
        {
            try
            {
                // Resets abort state, step dictionaries and the pause log, so parsing below starts
                // from a clean pause log without the TSV header.
                m_ExperimentAborted = false;
                parseProtocol();
                m_PauseDetails = string.Empty;
                document = new WordDocument();
                IWSection section = document.AddSection();

                #region Header and Footer
                WParagraph headerPara = (section.HeadersFooters.Header.AddParagraph() as WParagraph);
                // Four character formats: 11-point white bold for table titles, 12-point black
                // bold for the page title, and 10-point black in bold and regular for the footer
                // and body.
                WCharacterFormat charBold = new WCharacterFormat(document);
                WCharacterFormat charBoldBlack = new WCharacterFormat(document);
                WCharacterFormat charBoldBlack10 = new WCharacterFormat(document);
                WCharacterFormat charRegularBlack10 = new WCharacterFormat(document);
                charBoldBlack.FontName = "Arial";
                charBoldBlack.FontSize = 12;
                charBoldBlack.TextColor = Color.Black;
                charBoldBlack.Bold = true;
                charBoldBlack10.FontName = "Arial";
                charBoldBlack10.FontSize = 10;
                charBoldBlack10.TextColor = Color.Black;
                charBoldBlack10.Bold = true;
                charBold.FontName = "Arial";
                charBold.FontSize = 11;
                charBold.TextColor = Color.White;
                charBold.Bold = true;
                charRegularBlack10.FontName = "Arial";
                charRegularBlack10.FontSize = 10;
                charRegularBlack10.TextColor = Color.Black;
                charRegularBlack10.Bold = false;

                section.PageSetup.DifferentFirstPage = false;
                section.PageSetup.DifferentOddAndEvenPages = false;
                // The centred tab stop places the title text after the logo picture in the page
                // header.
                headerPara.ParagraphFormat.Tabs.AddTab(250, TabJustification.Centered, TabLeader.NoLeader);
                headerPara.AppendPicture(new Bitmap(Resources.ReportHeaderImage));
                appendText(headerPara, "\t" + "IxraNo® VALVATRO2 Experiment Report", charBoldBlack);
                headerPara.AppendBreak(BreakType.LineBreak);


                WParagraph footerPara = (section.HeadersFooters.Footer.AddParagraph() as WParagraph);
                footerPara.ParagraphFormat.Tabs.AddTab(250, TabJustification.Centered, TabLeader.NoLeader);
                // The footer has three tab stops: file name at the left, date centred and page
                // number right-aligned.
                footerPara.ParagraphFormat.Tabs.AddTab(523, TabJustification.Right, Syncfusion.DocIO.DLS.TabLeader.NoLeader);
                // Only the part after the last backslash of the experiment path is shown.
                appendText(footerPara, Experiment.Instance().SelectedSaveExperimentFilePath.Split(new string[] { "\\" }, StringSplitOptions.None).LastOrDefault(), charBoldBlack10);
                appendText(footerPara, "\t" + DateTime.Now.ToString("MMMM dd,yyyy"), charBoldBlack10);
                appendText(footerPara, "\t", charBoldBlack10);
                 // A page field, so each page prints its own number when the document is laid out.
                 appendField(footerPara, "Page", Syncfusion.DocIO.FieldType.FieldPage, charBoldBlack10);
                #endregion

                #region Plate Information

                // An outer borderless table of one row and two cells: the right cell receives the
                // plate image, and the left cell hosts the nested information table that replaces
                // table below.
                IWTable table = section.Body.AddTable();

                RowFormat rf = new RowFormat();
                rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Cleared;
                table.ResetCells(1, 2, rf, 250);
                WParagraph headerText = (table[0, 1].AddParagraph() as WParagraph);
                headerText.AppendPicture(ImageHandler.BitmapImage2Bitmap(Experiment.Instance().PlateBackgroundImg));
                table = table[0, 0].AddTable();
                rf = new RowFormat();
                rf.Paddings.Left = 5;
                rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Hairline;
                // Seven rows: the merged title row plus six label and value rows.
                table.ResetCells(7, 2, rf, 120);
                setTableHeader(table, "PLATE INFORMATION", charBold, Color.Black);
                setTableCell(table, 1, 0, "Plate", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                setTableCell(table, 1, 1, cleanupString(Experiment.Instance().SelectedPlateName), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);

                // The label column is narrowed to 75 and the value column widened by the
                // difference. From the starting width of 120 each, the value cell becomes 120 + 45
                // = 165, so the row keeps a total of 240.
                table[1, 0].Width = 75;
                table[1, 1].Width = table[1, 1].Width + (table[1, 1].Width - table[1, 0].Width);
                setTableCell(table, 2, 0, "Manifold", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                setTableCell(table, 2, 1, cleanupString(Experiment.Instance().SelectedManiFoldName), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                table[2, 0].Width = 75;
                table[2, 1].Width = table[2, 1].Width + (table[2, 1].Width - table[2, 0].Width);
                setTableCell(table, 3, 0, "Plate Barcode", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                setTableCell(table, 3, 1, cleanupString(Experiment.Instance().PlateBarcode), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                table[3, 0].Width = 75;
                table[3, 1].Width = table[3, 1].Width + (table[3, 1].Width - table[3, 0].Width);
                setTableCell(table, 4, 0, "Gas A", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                setTableCell(table, 4, 1, cleanupString(getGasAName()), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                table[4, 0].Width = 75;
                table[4, 1].Width = table[4, 1].Width + (table[4, 1].Width - table[4, 0].Width);
                setTableCell(table, 5, 0, "Gas B", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                setTableCell(table, 5, 1, cleanupString(getGasBName()), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                table[5, 0].Width = 75;
                table[5, 1].Width = table[5, 1].Width + (table[5, 1].Width - table[5, 0].Width);
                setTableCell(table, 6, 0, "Description", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                setTableCell(table, 6, 1, cleanupString(Experiment.Instance().PlateDescription), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                table[6, 0].Width = 75;
                table[6, 1].Width = table[6, 1].Width + (table[6, 1].Width - table[6, 0].Width);
                #endregion

                WParagraph paragraph = section.Body.AddParagraph() as WParagraph;
                paragraph.AppendBreak(BreakType.LineBreak);
                #region Layout

                table = section.Body.AddTable();
                rf = new RowFormat();
                rf.Paddings.Left = 5;
                rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Hairline;
                // Six rows (title, well-group numbers and four units) by nine columns. Each
                // WellGroup's numeric value serves as its column index, so those values must lie
                // from 1 to 8.
                table.ResetCells(6, 9, rf, 55);
                setTableHeader(table, "LAYOUT", charBold, Color.Black);
                for (int i = 1; i <= 4; i++)
                    setTableCell(table, 1 + i, 0, getUnitName(i), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);

                foreach (WellGroup wellIdx in Enum.GetValues(typeof(WellGroup)))
                {
                    // The numeric header uses the member's hash code, the same value
                    // GetWellsContent compares against the WellGroupIndex text.
                    setTableCell(table, 1, (int)wellIdx, (wellIdx.GetHashCode()).ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    for (int i = 1; i <= 4; i++)
                        setTableCell(table, 1 + i, (int)wellIdx, cleanupString(GetWellsContent(i, wellIdx)), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                }
                #endregion

                paragraph = section.Body.AddParagraph() as WParagraph;
                paragraph.AppendBreak(BreakType.LineBreak);

                int nSteps = 1;                                 // step count
                string type = string.Empty;                     // step type
                int msTotalDuration = 0;            // total protocol duration
                int msStepDuration = 0;             // current step duration

                #region Protocol

                table = section.Body.AddTable();
                int repeat = 0;
                bool isInGroup = false; // to determine if a step is in a loop
                {
                    string currentGroup = string.Empty;
                    rf = new RowFormat();
                    rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Hairline;
                    rf.Paddings.Left = 5;
                    // One row per protocol step plus the title row and the column-header row.
                    table.ResetCells(Experiment.Instance().RunProtocolData.StepList.Count + 2, 6, rf, 82.5f);
                    setTableHeader(table, "PROTOCOL", charBold, Color.Black);
                    setTableCell(table, 1, 0, "Step", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 1, "Repeat count", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 2, "Duration (d:hh:mm:ss)", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 3, "Type", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 4, "Parameters", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 5, "Comments", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    table[1, 0].Width = 30;
                    table[1, 1].Width = 45;
                    table[1, 2].Width = 65;
                    table[1, 3].Width = 80;
                    table[1, 4].Width = 100;
                    // The comments column takes what remains of 495 after the other five columns:
                    // 495 − 320 = 175.
                    table[1, 5].Width = 495 - (table[1, 0].Width + table[1, 1].Width + table[1, 2].Width + table[1, 3].Width + table[1, 4].Width);

                    int rowIdx = 1;
                    // groupStartIdx is the table row where the current group began; grnRepeats
                    // counts rows within the group and is 1 only for its first row.
                    int groupStartIdx = 1, grnRepeats = 1;

                    foreach (ProcedureStep step in Experiment.Instance().RunProtocolData.StepList)
                    {
                        table[1 + rowIdx, 0].Width = table[1, 0].Width;
                        table[1 + rowIdx, 1].Width = table[1, 1].Width;
                        table[1 + rowIdx, 2].Width = table[1, 2].Width;
                        table[1 + rowIdx, 3].Width = table[1, 3].Width;
                        table[1 + rowIdx, 4].Width = table[1, 4].Width;
                        table[1 + rowIdx, 5].Width = table[1, 5].Width;
                        if (!string.IsNullOrEmpty(step.Type) && step.IsGrouped)
                        {
                            // A new group name restarts the row count, so its first row receives
                            // the repeat cell.
                            if (!string.Equals(currentGroup, step.GroupName))
                            {
                                currentGroup = step.GroupName;
                                grnRepeats = 1;
                            }

                            if (grnRepeats == 1)
                                groupStartIdx = 1 + rowIdx;

                            setTableCell(table, 1 + rowIdx, 0, rowIdx.ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            if (grnRepeats == 1)
                            {
                                // Only the first row of a group writes the repeat count and stores
                                // it for the duration sum.
                                setTableCell(table, 1 + rowIdx, 1, step.RepeatCount.ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                                repeat = step.RepeatCount;
                            }
                            else
                                table.ApplyVerticalMerge(1, groupStartIdx, 1 + rowIdx);
                            grnRepeats++;

                        if (!string.IsNullOrEmpty(step.Duration))
                        {
                            TimeSpan TotalDuration = TimeSpan.Parse(step.Duration);
                            double duration = TotalDuration.TotalSeconds;
                            int stepDuration = Convert.ToInt32(duration);
                            // Grouped durations count once per repeat, for example 20 s × 3
                            // repeats adds 60 s.
                            msTotalDuration += stepDuration * repeat;
                            setTableCell(table, 1 + rowIdx, 2, secondsToDHHMMSS(stepDuration), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        }
                        // Only the text before the first space of the step's type is shown.
                        setTableCell(table, 1 + rowIdx, 3, step.Type.Split(' ')[0].ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, 1 + rowIdx, 4, GetStepParameter(step.TypeOfStep, step), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            string commnets = step.Comments;
                        setTableCell(table, 1 + rowIdx, 5, !string.IsNullOrEmpty(commnets) ? cleanupString(commnets) : string.Empty, charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        rowIdx++;
                    }
                    else
                    {
                            // A step outside any group resets the row count, so the next group row
                            // starts a new merge range even if the name repeats.
                            grnRepeats = 1;
                            setTableCell(table, 1 + rowIdx, 0, rowIdx.ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        string duration = step.Duration;
                        if (!string.IsNullOrEmpty(duration))
                        {
                            TimeSpan TotalDuration = TimeSpan.Parse(duration);
                            double sDuration = TotalDuration.TotalSeconds;
                            // Ungrouped steps count exactly once in the planned total.
                            msTotalDuration += Convert.ToInt32(sDuration);
                                setTableCell(table, 1 + rowIdx, 2, secondsToDHHMMSS((int)sDuration), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        }
                        setTableCell(table, 1 + rowIdx, 3, step.Type.Split(' ')[0].ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, 1 + rowIdx, 4, GetStepParameter(step.TypeOfStep, step), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            string comments = step.Comments;
                            setTableCell(table, 1 + rowIdx, 5, !string.IsNullOrEmpty(comments) ? cleanupString(comments) : string.Empty, charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            rowIdx++;
                        }
                    }
                }
             
                paragraph = section.Body.AddParagraph() as WParagraph;
                paragraph = (section.Body.AddParagraph() as WParagraph);
                // The planned total goes in the second of the two new paragraphs, so one empty
                // paragraph sits between it and the protocol table.
                appendText(paragraph, string.Format("Total Protocol Duration: {0}", humanFormattedDuration(msTotalDuration)), charRegularBlack10);
                #endregion

                #region Data
                if (hasRunData())
                {
                    // The run-data sections start on a new page after the total duration line.
                    paragraph.ParagraphFormat.PageBreakAfter = true;
                    // Must precede the summary, because it sets startTime, endTime, the pause log,
                    // the abort flag and the error list used by the tables below.
                    DataTable rundatatable = GetTableDetailsFromRunText();
                    #region Summary
                    table = section.Body.AddTable();
                    rf = new RowFormat();
                    rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Hairline;
                    rf.IsAutoResized = true;
                    rf.Paddings.Left = 5;
                    // Six rows by two columns: title plus five label and value rows.
                    table.ResetCells(6, 2, rf, 247.5f);
                    setTableHeader(table, "RUN DATA", charBold, Color.Black);
                    setTableCell(table, 1, 0, "Instrument Serial Number", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    setTableCell(table, 1, 1, getInstrumentSerialNumber(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    // The same narrowing as the plate table: 247.5 becomes 247.5 + 107.5 = 355 for
                    // the value cell.
                    table[1, 0].Width = 140;
                    table[1, 1].Width = table[1, 1].Width + (table[1, 1].Width - table[1, 0].Width);
                    setTableCell(table, 2, 0, "Start Time", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    setTableCell(table, 2, 1, startTime.ToString("dd-MMM-yyyy HH:mm:ss"), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    table[2, 0].Width = 140;
                    table[2, 1].Width = table[2, 1].Width + (table[2, 1].Width - table[2, 0].Width);
                    setTableCell(table, 3, 0, "End Time", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    setTableCell(table, 3, 1, endTime.ToString("dd-MMM-yyyy HH:mm:ss"), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    table[3, 0].Width = 140;
                    table[3, 1].Width = table[3, 1].Width + (table[3, 1].Width - table[3, 0].Width);
                    setTableCell(table, 4, 0, "Expected Duration", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    setTableCell(table, 4, 1, humanFormattedDuration(msTotalDuration), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    table[4, 0].Width = 140;
                    table[4, 1].Width = table[4, 1].Width + (table[4, 1].Width - table[4, 0].Width);
                    setTableCell(table, 5, 0, "Actual Duration", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    // Actual duration is end minus start in whole seconds, truncated before
                    // formatting.
                    setTableCell(table, 5, 1, humanFormattedDuration((int)(endTime - startTime).TotalSeconds) + (m_ExperimentAborted ? "(Aborted by user)" : ""), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                    table[5, 0].Width = 140;
                    table[5, 1].Width = table[5, 1].Width + (table[5, 1].Width - table[5, 0].Width);
                    paragraph = section.Body.AddParagraph() as WParagraph;
                    paragraph.AppendBreak(BreakType.LineBreak);
                    #endregion

                    #region Pauses

                    // Each non-empty pause-log line becomes a table row; the log holds no header
                    // here because it was cleared at the start of this method.
                    string[] lines = m_PauseDetails.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    table = section.Body.AddTable();
                    rf = new RowFormat();
                    rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Hairline;
                    rf.IsAutoResized = true;
                    rf.Paddings.Left = 5;
                    table.ResetCells(2 + lines.Count(), 6, rf, 82.5f);
                    table[1, 0].Width = 65; table[1, 1].Width = 35; table[1, 2].Width = 45; table[1, 3].Width = 65; table[1, 4].Width = 65;
                    table[1, 5].Width = 495 - (table[1, 0].Width + table[1, 1].Width + table[1, 2].Width + table[1, 3].Width + table[1, 4].Width);
                    setTableHeader(table, "PAUSES", charBold, Color.Black);
                    setTableCell(table, 1, 0, "Elapsed Time (d:hh:mm:ss)", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 1, "Step", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 2, "Repeat", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 3, "Time into Step (d:hh:mm:ss)", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 4, "Pause Duration (d:hh:mm:ss)", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 5, "Pause Type", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    int j = 2;
                    foreach (string line in lines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            var columns = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            int secs;
                            // Numeric time columns are shown as d:hh:mm:ss; values that do not
                            // parse as int stay as written.
                            if (int.TryParse(columns[0], out secs))
                            {
                                columns[0] = secondsToDHHMMSS(secs);
                            }
                            if (int.TryParse(columns[3], out secs))
                            {
                                columns[3] = secondsToDHHMMSS(secs);
                            }
                            if(int.TryParse(columns[4], out secs))
                            {
                                columns[4] = secondsToDHHMMSS(secs);
                            }
                            setTableCell(table, j, 0, columns[0], charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            setTableCell(table, j, 1, columns[1], charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            setTableCell(table, j, 2, columns[2], charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            setTableCell(table, j, 3, columns[3], charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            setTableCell(table, j, 4, columns[4], charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            setTableCell(table, j, 5, columns[5], charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                            table[j, 0].Width = table[1, 0].Width;
                            table[j, 1].Width = table[1, 1].Width;
                            table[j, 2].Width = table[1, 2].Width;
                            table[j, 3].Width = table[1, 3].Width;
                            table[j, 4].Width = table[1, 4].Width;
                            table[j, 5].Width = table[1, 5].Width;
                            j++;
                        }
                    }
                    paragraph = section.Body.AddParagraph() as WParagraph;
                    paragraph.AppendBreak(BreakType.LineBreak);

                    #endregion

                    #region Errors and Warnings
                    table = section.Body.AddTable();
                    rf = new RowFormat();
                    rf.Borders.BorderType = Syncfusion.DocIO.DLS.BorderStyle.Hairline;
                    rf.IsAutoResized = true;
                    rf.Paddings.Left = 5;
                    // One row per recorded error or warning plus the title and column-header rows.
                    table.ResetCells(Experiment.Instance().ErrorWarningsList.Count + 2, 6, rf, 82.5f);
                    setTableHeader(table, "ERRORS AND WARNINGS", charBold, Color.Black);
                    setTableCell(table, 1, 0, "Elapsed Time (d:hh:mm:ss)", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 1, "Step", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 2, "Repeat", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 3, "Time into Step (d:hh:mm:ss)", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 4, "Type", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    setTableCell(table, 1, 5, "Reason", charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Center);
                    table[1, 0].Width = 65; table[1, 1].Width = 35; table[1, 2].Width = 45; table[1, 3].Width = 65; table[1, 4].Width = 65;
                    table[1, 5].Width = 495 - (table[1, 0].Width + table[1, 1].Width + table[1, 2].Width + table[1, 3].Width + table[1, 4].Width);
                    j = 2;
                    foreach (ErrorsAndWarnings item in Experiment.Instance().ErrorWarningsList)
                    {
                        TimeSpan ts = (item.ErrorDateTime - startTime);
                        // Same time-into-step formula as the TSV export, truncated to whole
                        // seconds before formatting.
                        int timeIntoStep = (int)(ts.TotalSeconds - getStepStartTime(item.Step, item.Repeat) - getTotalPauseTimeBeforeStep(item.Step, item.Repeat));
                        setTableCell(table, j, 0, secondsToDHHMMSS((int)(item.ErrorDateTime - startTime).TotalSeconds), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, j, 1, item.Step.ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, j, 2, item.Repeat.ToString(), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, j, 3, secondsToDHHMMSS(timeIntoStep), charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, j, 4, item.Type, charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        setTableCell(table, j, 5, item.Reason, charRegularBlack10, Syncfusion.DocIO.DLS.HorizontalAlignment.Left);
                        table[j, 0].Width = table[1, 0].Width;
                        table[j, 1].Width = table[1, 1].Width;
                        table[j, 2].Width = table[1, 2].Width;
                        table[j, 3].Width = table[1, 3].Width;
                        table[j, 4].Width = table[1, 4].Width;
                        table[j, 5].Width = table[1, 5].Width;
                        j++;
                    }
                    #endregion
                }
                #endregion

                DocToPDFConverter converter = new DocToPDFConverter();
                // The whole Word document is converted to PDF in memory before it is either
                // previewed or saved.
                PdfDocument pdfDocument = converter.ConvertToPDF(document);
                if (IsPrintPreview)
                {
                    // The stream is handed to the viewer control, which loads the PDF from it.
                    MemoryStream stream = new MemoryStream();
                    pdfDocument.Save(stream);
                    PdfViewerControl pdfviewer = new PdfViewerControl();
                    pdfviewer.Load(stream);
                    Window w = new Window();
                    w.Title = "VALVATRO2 Experiment Report Print Preview";
                    w.WindowState = WindowState.Maximized;
                    // A pack URI that loads the window icon from the application's resources.
                    var uri = new Uri("pack://application:,,,/Resources/Tollbar_logo.ico", UriKind.RelativeOrAbsolute);
                    w.Icon = BitmapFrame.Create(uri); 
                    w.Content = pdfviewer;
                    w.Show();
                }
                else
                {
                    try
                    {
                        // Every ".ValvatroExp" in the path is removed (case-sensitive) and ".pdf" is
                        // appended, so the PDF lands beside the experiment file.
                        string fileName =
                            Experiment.Instance().SelectedSaveExperimentFilePath.Replace(".ValvatroExp", string.Empty);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            pdfDocument.Save(fileName + ".pdf");
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while saving shows this warning and returns, without
                        // reaching the outer handler.
                        ValvatroMessageBox.Show("Please make sure to close the PDF file before saving the experiment", "VALVATRO2", Buttons.OK, Icons.Warning);
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while building or converting the report ends here with a message and
                // no rethrow.
                ValvatroMessageBox.Show("Error During Print", "VALVATRO2", Buttons.OK, Icons.Error);
                return;
            }
        }
        /// <summary>
        /// Returns the raw pause log; after a TSV export it still starts with that export's header
        /// line.
        /// </summary>
        public string GetPauseDetails()
        {
            return this.m_PauseDetails;
        }
        /// <summary>
        /// Formats seconds as d:hh:mm:ss, for example 93784 gives "1:02:03:04". Negative input
        /// gives negative parts, for example −5 gives "0:00:00:-05".
        /// </summary>
        private string secondsToDHHMMSS(int seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            return string.Format("{0:D1}:{1:D2}:{2:D2}:{3:D2}",
                t.Days,
                t.Hours,
                t.Minutes,
                t.Seconds);
        }
        /// <summary>
        /// Merges the whole first row into one cell and writes centred text on the given background
        /// colour; call it only after ResetCells has created that row.
        /// </summary>
        private void setTableHeader(IWTable table, string text, WCharacterFormat charFormat, Color bgdColor)
        {
            {
                table.ApplyHorizontalMerge(0, 0, table.FirstRow.Cells.Count - 1);
                WParagraph par = (table[0, 0].AddParagraph() as WParagraph);
                par.ParagraphFormat.HorizontalAlignment = Syncfusion.DocIO.DLS.HorizontalAlignment.Center;
                IWTextRange txtRang = par.AppendText(text);
                txtRang.ApplyCharacterFormat(charFormat);
                table[0, 0].CellFormat.BackColor = bgdColor;
            }
        }
        /// <summary>
        /// Adds a new paragraph to the cell, so calling twice on one cell stacks two lines. Text
        /// formatting comes from the shared "TableCellStyle" paragraph style, which is created on
        /// first use and reset to 10-point regular black Arial on each call.
        /// </summary>
        private void setTableCell(IWTable table, int row, int column, string text, WCharacterFormat charFormat, Syncfusion.DocIO.DLS.HorizontalAlignment align)
        {
            WParagraph paragraph = (table[row, column].AddParagraph() as WParagraph);
            paragraph.ParagraphFormat.HorizontalAlignment = align;
            WParagraphStyle ps = null;
            if(document.Styles.FindByName("TableCellStyle") == null)
                 ps = (WParagraphStyle)document.AddParagraphStyle("TableCellStyle");
            else
                 ps = (WParagraphStyle)document.Styles.FindByName("TableCellStyle");
            ps.CharacterFormat.FontName = "Arial";
            ps.CharacterFormat.FontSize = 10;
            ps.CharacterFormat.TextColor = Color.Black;
            ps.CharacterFormat.Bold = false;
            paragraph.ApplyStyle(document.Styles.FindByName("TableCellStyle").Name);
            paragraph.AppendText(text);
        }
        private IWTextRange appendText(WParagraph para, string text, WCharacterFormat charFormat)
        {
            // Appends a text run and applies the given character format to that run only.
            IWTextRange tr = para.AppendText(text);
            tr.ApplyCharacterFormat(charFormat);
            return tr;
        }
        private IWField appendField(WParagraph para, string fieldName, FieldType fieldType, WCharacterFormat charFormat)
        {
            // Appends a field of the given type, such as a page number, and formats it.
            IWField field = para.AppendField(fieldName, fieldType);
            field.ApplyCharacterFormat(charFormat);
            return field;
        }

        /// <summary>
        /// Reads a step type from an XML attribute, preferring "xsi:type" over "type"; it returns
        /// an empty string when neither exists.
        /// </summary>
        private string getStepType(XmlAttributeCollection attribs)
        {
            string stepType = string.Empty;
            if (attribs["xsi:type"] != null)
            {
                //check first if the attribute is xsi:type
                stepType = attribs["xsi:type"].Value;
            }
            else if (attribs["type"] != null)
            {
                stepType = attribs["type"].Value;
            }
            return stepType;
        }

        /// <summary>
        /// Maps the step-type attribute to a short label (Perfusion, Temperature, Gas or Pause),
        /// with an empty string for any other value.
        /// </summary>
        private string getStepTypeString(XmlAttributeCollection attribs)
        {
            string returnVal = string.Empty;
            string val = getStepType(attribs);
            if (string.IsNullOrEmpty(val))
            {
                val = (attribs["type"] != null) ? attribs["type"].Value : string.Empty;
            }

            if (val == StepType.TPerfusionStep.ToString())
            {
                returnVal = "Perfusion";
            }
            else if (val == StepType.TTemperatureSetStep.ToString())
            {
                returnVal = "Temperature";
            }
            else if (val == StepType.TGasFlowSetStep.ToString())
            {
                returnVal = "Gas";
            }
            else if (val == StepType.TPauseStep.ToString())
                returnVal = "Pause";
            return returnVal;
        }

        private string getInstrumentSerialNumber()
        {
            string retVal = string.Empty;
            string strData = ApplicationModel.Experiment.Instance().RunDatatxtfileData;
            if (!string.IsNullOrEmpty(strData))
            {
                    string serialNumberLine = GetLine(strData, 3);
                    var items = serialNumberLine.Split('\t');
                    retVal = items[1].ToString();
            }
            return retVal;
        }

        private string getGasAName()
        {
            string retVal = string.Empty;
            string strData = ApplicationModel.Experiment.Instance().RunDatatxtfileData;
            if (!string.IsNullOrEmpty(strData))
            {
                string serialNumberLine = GetLine(strData, 4);
                var items = serialNumberLine.Split('\t');
                retVal = items[1].ToString();
            }
            else
            {
                retVal = ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasA");
            }
            return retVal;
        }

        private string getGasBName()
        {
            string retVal = string.Empty;
            string strData = ApplicationModel.Experiment.Instance().RunDatatxtfileData;
            if (!string.IsNullOrEmpty(strData))
            {
                string serialNumberLine = GetLine(strData, 5);
                var items = serialNumberLine.Split('\t');
                retVal = items[1].ToString();
                
            }
            else
            {
                retVal = ApplicationModel.Experiment.Instance().GetCurrentGasName("GasName", "GasB");
            }
            return retVal;
        }
        /// <summary>
        /// The prefix "on" maps to the namespace "Valvatro", so XPath passed in must use it.
        /// </summary>
        private XmlNode GetSingleNode(XmlNode sourceNode, string xPath, XmlNameTable ManagerName)
        {
            // A new namespace manager per call, bound to the caller's name table, with the same
            // three prefixes used across this class.
            XmlNamespaceManager lManager = new XmlNamespaceManager(ManagerName);
            lManager.AddNamespace("on", "Valvatro");
            lManager.AddNamespace("xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            lManager.AddNamespace("schemaLocation", @"Valvatro file:X800Protocol.xsd");

            // SelectSingleNode returns null when nothing matches, and callers receive that null.
            XmlNode resultNode = sourceNode.SelectSingleNode(xPath, lManager);

            return resultNode;
        }

        /// <summary>
        /// Same prefixes as GetSingleNode, returning every match; the list is empty when nothing
        /// matches.
        /// </summary>
        private XmlNodeList GetNodesList(XmlNode sourceNode, string xPath, XmlNameTable ManagerName)
        {
            XmlNamespaceManager lManager = new XmlNamespaceManager(ManagerName);
            lManager.AddNamespace("on", "Valvatro");
            lManager.AddNamespace("xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            lManager.AddNamespace("schemaLocation", @"Valvatro file:X800Protocol.xsd");

            XmlNodeList nodesList = sourceNode.SelectNodes(xPath, lManager);

            return nodesList;
        }
        /// <summary>
        /// Maps units 1 to 4 to the letters A to D and any other index to an empty string.
        /// </summary>
        private string getUnitName(int unitIdx)
        {
            string name = "";
            switch (unitIdx)
            {
                case 1:
                    name = "A";
                    break;
                case 2:
                    name = "B";
                    break;
                case 3:
                    name = "C";
                    break;
                case 4:
                    name = "D";
                    break;
                default:
                    break;
            }
            return name;
        }
        /// <summary>
        /// Searches the experiment XML for the first Well whose UnitIndex text equals unitIdx and
        /// whose WellGroupIndex text equals the group's hash code, and returns that Well's Contents
        /// text. Returns an empty string when no Well matches. The document is queried afresh on
        /// every call.
        /// </summary>
        private string GetWellsContent(int unitIdx, WellGroup wg)
        {
            XmlDocument xDoc = Experiment.Instance().ExperimentFile;
            XmlNamespaceManager lManager = new XmlNamespaceManager(xDoc.NameTable);
            lManager.AddNamespace("on", "Valvatro");
            lManager.AddNamespace("xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            lManager.AddNamespace("schemaLocation", @"Valvatro file:X800Protocol.xsd");
            XmlNodeList wellsList = xDoc.SelectNodes("on:Experiment/on:Wells/on:Well", lManager);

            foreach (XmlNode wellNode in wellsList)
            {
                XmlNode unitIndexNode = GetSingleNode(wellNode, "on:UnitIndex", xDoc.NameTable);
                XmlNode wellGroupIndexNode = GetSingleNode(wellNode, "on:WellGroupIndex", xDoc.NameTable);

                if (wellGroupIndexNode.InnerText == wg.GetHashCode().ToString()
                    && unitIndexNode.InnerText == unitIdx.ToString())
                {
                    XmlNode wellContentNode = GetSingleNode(wellNode, "on:Contents", xDoc.NameTable);
                   return (wellContentNode.InnerText);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Describes a timestamp relative to the local date as today, yesterday or tomorrow, or as
        /// a long date, followed by " at " and the short time. Example: at 22:00:00,
        /// secondsToMidnight is 7200, so an event at 23:30 the same day (5400 s ahead) is "today".
        /// </summary>
        public static string humanFormattedTimeDelta(DateTime eventTimeStamp)
        {
            string info = "";
            DateTime now = DateTime.Now;

            int daySeconds = 24 * 60 * 60; // 24*h*m*s
            // Seconds left until midnight, counting the current second. At 22:00:00 this is 3600 +
            // 3540 + 59 + 1 = 7200.
            int secondsToMidnight = (23 - now.Hour) * 3600 + (59 - now.Minute) * 60 + (59 - now.Second) + 1;
            int secondsFromMidnight = daySeconds - secondsToMidnight;
            int seconds = (int)(eventTimeStamp.Subtract(now).TotalSeconds);
            if (seconds < 0)
            {
                // Past events within today's elapsed seconds are "today"; up to one day further
                // back they are "yesterday".
                if (seconds > -secondsFromMidnight)
                {
                    info = "today";
                }
                else if (seconds > -daySeconds - secondsFromMidnight)
                {
                    info = "yesterday";
                }
                else
                {
                    info = eventTimeStamp.ToLongDateString();
                }
            }
            else
            {
                if (seconds < secondsToMidnight)
                {
                    info = "today";
                }
                else if (seconds < secondsToMidnight + daySeconds)
                {
                    info = "tomorrow";
                }
                else
                {
                    info = eventTimeStamp.ToLongDateString();
                }
            }
            info += " at ";
            info += eventTimeStamp.ToShortTimeString();
            return info;
        }

        /// <summary>
        /// Lists the non-zero days, hours, minutes and seconds with commas, for example 90061 gives
        /// "1 day, 1 hour, 1 minute, 1 second". Zero gives "0 second", because the singular is used
        /// for any value not above 1.
        /// </summary>
        public static string humanFormattedDuration(int seconds)
        {
            string ret = "";
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            if (t.Days > 0)
            {
                ret += t.Days.ToString();
                ret += (t.Days > 1 ? " days" : " day");
            }
            if (t.Hours > 0)
            {
                if (ret.Length > 0)
                    ret += ", ";
                ret += t.Hours.ToString();
                ret += (t.Hours > 1 ? " hours" : " hour");
            }
            if (t.Minutes > 0)
            {
                if (ret.Length > 0)
                    ret += ", ";
                ret += t.Minutes.ToString();
                ret += (t.Minutes > 1 ? " minutes" : " minute");
            }
            if (t.Seconds > 0 || ret.Length == 0)
            {
                if (ret.Length > 0)
                    ret += ", ";
                ret += t.Seconds.ToString();
                ret += (t.Seconds > 1 ? " seconds" : " second");
            }
            return ret;
        }

        /// <summary>
        /// Builds the Parameters text for one step. Perfusion steps list active valves as primary
        /// (X) or secondary (Y). Temperature and gas steps show On with their setting, or Off. Any
        /// other type gives an empty string.
        /// </summary>
        private string GetStepParameter(StepType currentStepType, ProcedureStep stepNode)
        {
            string stepParam = string.Empty;

            if (currentStepType == StepType.TPerfusionStep)
            {
                string pressure = string.Empty;
                string secpressure = string.Empty;

                // Each active valve number is appended to the primary or the secondary list. For
                // example, valves 1 and 3 primary with valve 2 secondary give "1,3" and "2".
                if (stepNode.Valve1.IsvalActive)
                {
                    if (stepNode.Valve1.IsSecondaryPressure)
                    {
                        secpressure = "1";
                    }
                    else
                    {
                        pressure = "1";
                    }
                }
                if (stepNode.Valve2.IsvalActive)
                {
                    if (stepNode.Valve2.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "2" : secpressure + "," + "2";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "2" : pressure + "," + "2";
                    }
                }
                if (stepNode.Valve3.IsvalActive)
                {
                    if (stepNode.Valve3.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "3" : secpressure + "," + "3";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "3" : pressure + "," + "3";
                    }
                }
                if (stepNode.Valve4.IsvalActive)
                {
                    if (stepNode.Valve4.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "4" : secpressure + "," + "4";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "4" : pressure + "," + "4";
                    }
                }
                if (stepNode.Valve5.IsvalActive)
                {
                    if (stepNode.Valve5.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "5" : secpressure + "," + "5";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "5" : pressure + "," + "5";
                    }
                }
                if (stepNode.Valve6.IsvalActive)
                {
                    if (stepNode.Valve6.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "6" : secpressure + "," + "6";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "6" : pressure + "," + "6";
                    }
                }
                if (stepNode.Valve7.IsvalActive)
                {
                    if (stepNode.Valve7.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "7" : secpressure + "," + "7";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "7" : pressure + "," + "7";
                    }
                }
                if (stepNode.Valve8.IsvalActive)
                {
                    if (stepNode.Valve8.IsSecondaryPressure)
                    {
                        secpressure = string.IsNullOrEmpty(secpressure) ? "8" : secpressure + "," + "8";

                    }
                    else
                    {
                        pressure = string.IsNullOrEmpty(pressure) ? "8" : pressure + "," + "8";
                    }
                }

               

                // Both parts are concatenated without a separator, giving a shape such as
                // "X=<x>kPa: WG(1,3)Y=<y>kPa: WG(2)". The pressures are formatted with the "00.0"
                // pattern.
                if (!string.IsNullOrEmpty(pressure))
                {
                    stepParam = string.Format("X={0}kPa: WG({1})" , NumberUtil.doubleToString(stepNode.PressureX, "00.0"), pressure);
                }
                if (!string.IsNullOrEmpty(secpressure))
                {
                    stepParam += string.Format("Y={0}kPa: WG({1})", NumberUtil.doubleToString(stepNode.PressureY, "00.0"), secpressure);
                }
              
            }
            else if (currentStepType == StepType.TTemperatureSetStep)
            {
                bool istempOn = stepNode.IstemperatureOn;
                if (istempOn)
                {
                    stepParam = string.Format("On, {0} C", NumberUtil.doubleToString(stepNode.Temperature, "00.0"));
                }
                else
                {
                    stepParam = "Off";
                }
            }
            else if (currentStepType == StepType.TGasFlowSetStep)
            {
                bool istempOn = stepNode.IsGasFlowOn;
                if (istempOn)
                {
                    // A gas source of "B" in any case shows B and anything else shows A; a flow of
                    // "Fast" shows Fast and anything else Slow. For example, "b" and "fast" give
                    // "B, Fast".
                    stepParam = String.Format("{0}, {1}", string.Equals(stepNode.GasSource, "B", StringComparison.CurrentCultureIgnoreCase) == true ? "B" : "A",
                                                string.Equals(stepNode.GasFlow, "Fast", StringComparison.CurrentCultureIgnoreCase) == true ? "Fast" : "Slow");
                }
                else
                {
                    stepParam = "Off";
                }
            }

            return stepParam;
        }
    }
}
