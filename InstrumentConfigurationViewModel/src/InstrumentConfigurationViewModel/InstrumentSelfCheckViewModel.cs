/*
 * Runs JavaScript self-check scripts against the instrument on a background thread and shows the
 * marked parts of their output in a bound log. A run command chooses either the two embedded
 * scripts (instrument, then manifold) or a user-selected external file. InvokeScript then opens a
 * timestamped text log in the output folder, runs each script in a new JavascriptContext that
 * exposes the ScriptInterface, and restores the UI flags in its finally block. The ScriptInterface
 * calls back for logging, yes/no prompts, script end and abort; these arrive off the UI thread and
 * reach bound properties through the dispatcher captured at construction. Initialize sets the
 * device service's IsStopFetchingCycle flag and OnDialogClosing clears it, so they pair up around
 * the dialog's lifetime.
 */
using ClientApplication;
using CommonLibrary;
using CommonUIControl;
using ConfigAccess;
using DeviceManagerInterface;
using InstrumentScriptHandler;
using InstrumentLogger;
using Microsoft.Win32;
using Noesis.Javascript;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

namespace InstrumentConfigurationViewModel
{
    public class InstrumentSelfCheckViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix that marks a logged message for the on-screen log as well as the file; it is
        /// stripped before display but kept in the file.
        /// </summary>
        const String DISPLAY_LOG = ">>>>";
        #region Private - Members
        ScriptInterface m_ScriptInterfaceHandler;
        /// <summary>
        /// Dispatcher of the constructing thread; the worker thread and device callbacks use it for
        /// every change to bound properties.
        /// </summary>
        Dispatcher m_Dispatcher;
        /// <summary>
        /// Thread running InvokeScript; the end-script callback clears it, and abort falls back to
        /// aborting it when terminating the script fails.
        /// </summary>
        Thread m_WorkerThread;
        bool m_IsControlEnabled = true;
        bool m_IsAdvancedChecked = false;
        bool m_isRunEnabled = true;
        /// <summary>
        /// Set by the run command before the worker starts, and read by InvokeScript to choose the
        /// embedded scripts or the external file.
        /// </summary>
        bool m_isEmbeddedScriptToRun = false;
        bool m_isScriptRunning = false;
        bool m_IsAbortEnabled = false;
        /// <summary>
        /// Set when the user answers No to a script prompt; InvokeScript's finally block then
        /// deletes the log file and resets the flag.
        /// </summary>
        bool m_isScriptExecutionCancelled = false;
        /// <summary>
        /// Stays true from a marked message until a call with appendLine true, so unterminated
        /// fragments that follow a marked fragment on the same line are also displayed.
        /// </summary>
        bool m_displayLog = false;
        DelegateCommand m_runSelfCheckCommand;
        DelegateCommand m_RunExternalScriptCommand;
        DelegateCommand m_BrowseScriptFileCommand;
        DelegateCommand m_BrowseOutputDirectoryCommand;
        DelegateCommand m_AbortCommand;
        string m_externalScriptFilePath = String.Empty;
        string m_SelfCheckOuputPath = String.Empty;
        /// <summary>
        /// Only appended on the dispatcher thread; appends do not raise change notifications, so
        /// each one is followed by an explicit Notify.
        /// </summary>
        StringBuilder m_SelfCheckLogs = new StringBuilder();
        /// <summary>
        /// Open only while InvokeScript runs and null otherwise, so messages logged outside a run
        /// reach only the display.
        /// </summary>
        StreamWriter m_instrumentLogFile;
        /// <summary>
        /// Context of the script in progress, replaced on every RunScript call; abort uses it to
        /// terminate execution.
        /// </summary>
        JavascriptContext m_jsContext = null;
        IDeviceService m_deviceService;

        #endregion

        public string WindowTitle
        {
            get{ return "VALVATRO2 System and Manifold Self Check"; }
        }
        /// <summary>
        /// Each command is created on first read and the same instance is returned afterwards; its
        /// CanExecute always returns true.
        /// </summary>
        public DelegateCommand RunSelfCheckCommand { get
            {
                if (m_runSelfCheckCommand == null)
                {
                    m_runSelfCheckCommand = new DelegateCommand(ExecuteRunSelfCheckCommand, CanExecuteRunSelfCheckCommand);
                }
                return m_runSelfCheckCommand;
            }
        }
        public DelegateCommand RunExternalScriptCommand
        {
            get
            {
                if (m_RunExternalScriptCommand == null)
                {
                    m_RunExternalScriptCommand = new DelegateCommand(ExecuteRunExternalScriptCommand, CanExecuteRunExternalScriptCommand);
                }
                return m_RunExternalScriptCommand;
            }
        }
        public DelegateCommand BrowseScriptFileCommand
        {
            get
            {
                if (m_BrowseScriptFileCommand == null)
                {
                    m_BrowseScriptFileCommand = new DelegateCommand(ExecuteBrowseScriptFileCommand, CanExecuteBrowseScriptFileCommand);
                }
                return m_BrowseScriptFileCommand;
            }
        }
        public DelegateCommand BrowseOutputDirectoryCommand
        {
            get
            {
                if (m_BrowseOutputDirectoryCommand == null)
                {
                    m_BrowseOutputDirectoryCommand = new DelegateCommand(ExecuteBrowseOutputDirectoryCommand, CanExecuteBrowseOutputDirectoryCommand);
                }
                return m_BrowseOutputDirectoryCommand;
            }
        }
        public DelegateCommand AbortCommand
        {
            get
            {
                if (m_AbortCommand == null)
                {
                    m_AbortCommand = new DelegateCommand(ExecuteAbortCommand, CanExecuteAbortCommand);
                }
                return m_AbortCommand;
            }
        }
        /// <summary>
        /// Replacing the builder notifies, but in-place appends elsewhere do not, which is why
        /// those callers call Notify themselves.
        /// </summary>
        public StringBuilder SelfCheckLogs
        {
            get { return m_SelfCheckLogs; }
            set
            {
                m_SelfCheckLogs = value;
                Notify("SelfCheckLogs");
            }
        }
        public string ExternalScriptFilePath
        {
            get { return m_externalScriptFilePath; }
            set
            {
                m_externalScriptFilePath = value;
                Notify("ExternalScriptFilePath");
            }
        }

        /// <summary>
        /// Folder that receives the timestamped log files; the constructor seeds it from
        /// configuration for the instrument's serial number.
        /// </summary>
        public string SelfCheckOuputPath
        {
            get { return m_SelfCheckOuputPath; }
            set
            {
                m_SelfCheckOuputPath = value;
                Notify("SelfCheckOuputPath");
            }
        }
        //****************************************************************************
        /// <summary>
        /// IsControlEnabled
        /// </summary>
        //****************************************************************************
        public bool IsControlEnabled
        {
            get { return m_IsControlEnabled; }
            set
            {
                m_IsControlEnabled = value;
                Notify("IsControlEnabled");
            }
        }
        //****************************************************************************
        /// <summary>
        /// IsScriptRunning
        /// </summary>
        //****************************************************************************
        public bool IsScriptRunning
        {
            get { return m_isScriptRunning; }
            set
            {
                m_isScriptRunning = value;
                Notify("IsScriptRunning");
            }
        }
        //****************************************************************************
        /// <summary>
        /// IsAbortEnabled
        /// </summary>
        //****************************************************************************
        public bool IsAbortEnabled
        {
            get { return m_IsAbortEnabled; }
            set
            {
                m_IsAbortEnabled = value;
                Notify("IsAbortEnabled");
            }
        }

        /// <summary>
        /// Driven by device events: false while a sequence runs or the device is disconnected.
        /// Whichever event arrives last decides the value.
        /// </summary>
        public bool IsRunEnabled
        {
            get
            {
                return m_isRunEnabled;
            }
            set
            {
                m_isRunEnabled = value;
                Notify("IsRunEnabled");
            }
        }

        #region public Methods
        //****************************************************************************
        /// <summary>
        /// ctor
        /// </summary>
        //****************************************************************************
        public InstrumentSelfCheckViewModel()
        {
            // Later Invoke calls target this dispatcher, so the view model must be built on the
            // thread that owns the bound UI.
            m_Dispatcher = Dispatcher.CurrentDispatcher;
            m_ScriptInterfaceHandler = new ScriptInterface();
            m_ScriptInterfaceHandler.OnLogMessage += new ScriptInterface.LogMessage(m_ScriptInterfaceHandler_OnLogMessage);
            m_ScriptInterfaceHandler.OnShowMessageBoxDelegate += new ScriptInterface.ShowMessageBoxDelegate(m_ScriptInterfaceHandler_OnShowMessageBoxDelegate);
            m_ScriptInterfaceHandler.OnEndScriptDelegate += new ScriptInterface.EndScriptDelegate(m_ScriptInterfaceHandler_OnEndScriptDelegate);
            m_ScriptInterfaceHandler.OnAbortScriptExecution += new ScriptInterface.AbortScriptExecution(m_ScriptInterfaceHandler_OnAbortScriptExecution);
            SelfCheckOuputPath = ConfigTool.GetSelfCheckReportPath(ClientApplication.ClientApplication.Instance().InstrumentSerialNumber);

            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            // Without a device service no status events arrive, and IsRunEnabled keeps its initial
            // true.
            if (m_deviceService != null)
            {
                m_deviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
                m_deviceService.OnRunSequenceProgressStatus += new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
            }
        }
        /// <summary>
        /// A script-requested abort takes the same path as the Abort button; any exception is
        /// swallowed so it does not propagate back into the script interface.
        /// </summary>
        private void m_ScriptInterfaceHandler_OnAbortScriptExecution()
        {
            try
            {
                ExecuteAbortCommand(null);
            }
            catch(Exception)
            {
            }

        }
        void m_deviceService_OnRunSequenceProgressStatus(bool isSequenceRunning)
        {
            // Invoke blocks the device-service thread until the UI thread has applied the flag.
            m_Dispatcher.Invoke(new Action(delegate ()
            {
                IsRunEnabled = !isSequenceRunning;
            }), new object[] { });
        }

        /// <summary>
        /// A reconnect sets IsRunEnabled true even if an earlier event reported a running sequence.
        /// </summary>
        void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            m_Dispatcher.Invoke(new Action(delegate ()
            {
                IsRunEnabled = isConnected;
            }), new object[] { });
        }
        /// <summary>
        /// Only drops the reference; the thread itself is not stopped here.
        /// </summary>
        private void m_ScriptInterfaceHandler_OnEndScriptDelegate()
        {
            m_WorkerThread = null;
        }

         /// <summary>
         /// Resets the flag that Initialize set when the dialog opened.
         /// </summary>
         public void OnDialogClosing()
        {
            if(m_deviceService!=null)
            {
                m_deviceService.IsStopFetchingCycle = false;
            }
        }

        //****************************************************************************
        // Method: m_ScriptInterfaceHandler_OnShowMessageBoxDelegate
        //****************************************************************************
        private bool m_ScriptInterfaceHandler_OnShowMessageBoxDelegate(String message)
        {
            // Called from the worker thread, both by the script and by RunScript. The synchronous
            // Invoke blocks that thread until the user answers; Yes returns true. No returns false
            // and marks the run cancelled, which makes InvokeScript delete the log file.
            bool result = true;
            m_Dispatcher.Invoke(new Action(delegate ()
            {
                ValvatroDialogResult dlgRes = ValvatroMessageBox.Show(message,WindowTitle, Buttons.YesNo);
                result = (dlgRes == ValvatroDialogResult.Yes);
            }), new object[] { });
            m_isScriptExecutionCancelled = !result;
            return result;                
        }

        //****************************************************************************
        // Method: m_ScriptInterfaceHandler_OnLogMessage
        //****************************************************************************
        private void m_ScriptInterfaceHandler_OnLogMessage(string message, bool appendLine)
        {
            try
            {
                // The file receives every message, marked or not, and is flushed each time so its
                // contents survive an abort.
                if (m_instrumentLogFile != null)
                {
                    if (appendLine)
                    {
                        m_instrumentLogFile.WriteLine(message);
                    }
                    else
                    {
                        m_instrumentLogFile.Write(message);
                    }
                    m_instrumentLogFile.Flush();
                }
                // Example: ">>>>Pressure OK" with appendLine true writes the full text to the
                // file, displays "Pressure OK", then resets m_displayLog.
                if (message.StartsWith(DISPLAY_LOG))
                {
                    message = message.Substring(DISPLAY_LOG.Length);
                    m_displayLog = true;                    
                }
                if (m_displayLog)
                {
                    // BeginInvoke queues the append without blocking the script thread, so display
                    // updates can lag behind the file.
                    m_Dispatcher.BeginInvoke(new Action(delegate ()
                    {
                        try
                        {
                            if (appendLine)
                            {
                                SelfCheckLogs.AppendLine(message);
                            }
                            else
                            {
                                SelfCheckLogs.Append(message);
                            }
                            Notify("SelfCheckLogs");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception: " + ex.Message);
                        }
                    }), new object[] { });
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
            // Placed outside the try so that a failed write or display still ends the marked line.
            if (appendLine)
            {
                m_displayLog = false;
            }
        }

        //****************************************************************************
        // Method: Initialize
        //****************************************************************************
        public void Initialize()
        {
           // Pauses the device's fetching cycle while the dialog is open and seeds IsRunEnabled
           // from the current sequence state, because no event may arrive to set it.
           if(m_deviceService!=null)
           {
                m_deviceService.IsStopFetchingCycle = true;
                IsRunEnabled = !m_deviceService.IsSequenceRunning;
            }
        }
        //****************************************************************************
        // Method: ExecuteRunSelfCheckCommand
        //****************************************************************************
        public void ExecuteRunSelfCheckCommand(Object sender)
        {
            try
            {
                // Read by the worker thread; controls are disabled before the thread starts so a
                // second run cannot be launched meanwhile.
                m_isEmbeddedScriptToRun = true;
                IsControlEnabled = false;
                m_WorkerThread = new Thread(new ThreadStart(InvokeScript));
                m_WorkerThread.Start();
            }
            catch (Exception)
            {
                // Reached only if creating or starting the thread throws; otherwise InvokeScript
                // re-enables the controls.
                IsControlEnabled = true;
                IsScriptRunning = false;
            }
        }
        //****************************************************************************
        // Method: ExecuteRunExternalScriptCommand
        //****************************************************************************
        public void ExecuteRunExternalScriptCommand(Object sender)
        {
            try
            {
                m_isEmbeddedScriptToRun = false;
                // An empty path returns without starting anything and leaves the controls enabled.
                if (String.IsNullOrEmpty(ExternalScriptFilePath))
                {
                    return;
                }
                IsControlEnabled = false;
                m_WorkerThread = new Thread(new ThreadStart(InvokeScript));
                m_WorkerThread.Start();
            }
            catch (Exception)
            {
                IsControlEnabled = true;
                IsScriptRunning = false;
            }

        }
        //****************************************************************************
        // Method: RunScript
        //****************************************************************************
        void RunScript(String script, String logMsg)
        {
            // Create a JavaScriptContext object
            m_jsContext = new JavascriptContext();
            // The prompt text comes from the script's "//###!" lines. If there is none the script
            // runs without asking; if the user answers No it is skipped and the run is marked
            // cancelled.
            String msgString = GetMessageString(script);
            if(String.IsNullOrEmpty(msgString)||m_ScriptInterfaceHandler_OnShowMessageBoxDelegate(msgString))
            {
                // Log message
                InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.SELF_CHECK_EXECUTED, logMsg);
                // Scripts reach the instrument through the global name "Valvatro", so it must be set
                // before Run.
                m_jsContext.SetParameter("Valvatro", m_ScriptInterfaceHandler);
                // Run blocks the worker thread until the script finishes or ExecuteAbortCommand
                // calls TerminateExecution.
                m_jsContext.Run(script);
            }

        }
        /// <summary>
        /// Worker-thread body. The log name is the local time formatted
        /// year-month-day_hour-minute-second with a .TXT suffix; two runs within the same second
        /// share one file, which is opened for appending.
        /// </summary>
        void InvokeScript()
        {
            // Prepare log file path and create log file
            String localLogFilePath = Path.Combine(SelfCheckOuputPath, String.Format("{0}.TXT", DateTime.Now.ToString("yyyyMMdd_HHmmss")));
            try
            {
                // Clears any cancellation left by a previous run before its prompts are shown.
                m_isScriptExecutionCancelled = false;
                m_instrumentLogFile = new StreamWriter(localLogFilePath, true);                
                m_Dispatcher.Invoke(new Action(delegate ()
                {
                    IsScriptRunning = true;
                    IsAbortEnabled = true;
                    // Clear SelfCheck Logs
                    SelfCheckLogs.Clear();
                    Notify("SelfCheckLogs");
                }), new object[] { });
                if (m_isEmbeddedScriptToRun)
                {
                    // Instrument runs before manifold, each in its own context with its own
                    // prompt. Each answer overwrites the cancelled flag: No on the first prompt
                    // and Yes on the second keeps the log file. If the first script throws, the
                    // manifold script is not run.
                    RunScript(m_ScriptInterfaceHandler.GetInstrumentScript(), "Self Check executed (Instrument)");
                    RunScript(m_ScriptInterfaceHandler.GetManifoldScript(), "Self Check executed (Manifold)");
                }
                else
                {
                    RunScript(m_ScriptInterfaceHandler.GetExternalScript(ExternalScriptFilePath), String.Format("Self Check executed ({0})", ExternalScriptFilePath));
                }
            }
            catch (Exception e)
            {
                // Log message
                InstrumentLogger.InstrumentLogger.Instance().LogMessage(EventType.SELF_CHECK_EXECUTED, String.Format("Error while running script : {0}", e.Message!=null? e.Message : String.Empty));
                m_jsContext = null;
            }
            finally
            {
                // Disposes the context of the last script run.
                if(m_jsContext!=null)
                {
                    m_jsContext.Dispose();
                }
                if(m_instrumentLogFile!=null)
                {
                    m_instrumentLogFile.Close();
                    m_instrumentLogFile.Dispose();
                    m_instrumentLogFile = null;
                }
                // Delete the log file if the script is cancelled by the user
                if (m_isScriptExecutionCancelled)
                {
                    if(File.Exists(localLogFilePath))
                    {
                        File.Delete(localLogFilePath);
                    }
                }

                // Synchronous so the UI shows the controls enabled before the worker clears the
                // cancelled flag and exits.
                m_Dispatcher.Invoke(new Action(delegate ()
                {
                    IsControlEnabled = true;
                    IsScriptRunning = false;
                    IsAbortEnabled = false;
                }), new object[] { });
                m_isScriptExecutionCancelled = false;
            }
        }
        //****************************************************************************
        // Method: ExecuteBrowseScriptFileCommand
        //****************************************************************************
        public void ExecuteBrowseScriptFileCommand(Object sender)
        {
            try
            {
                // Single selection restricted to .onixscript files; RestoreDirectory keeps the
                // process's current directory unchanged.
                OpenFileDialog dlgOpenScriptProperties = new OpenFileDialog();
                dlgOpenScriptProperties.AddExtension = false;
                dlgOpenScriptProperties.DefaultExt = ".onixscript";
                dlgOpenScriptProperties.Filter = "Valvatro Script (*.onixscript)|*.onixscript";
                dlgOpenScriptProperties.Title = "Open Valvatro Script Files";
                dlgOpenScriptProperties.RestoreDirectory = true;
                dlgOpenScriptProperties.Multiselect = false;

                // Prevent white screen during open dialog
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                // Only a confirmed selection changes the path; cancelling keeps the previous one.
                if (dlgOpenScriptProperties.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window) == true)
                {
                    ExternalScriptFilePath = dlgOpenScriptProperties.FileName;
                }
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            }
            catch (Exception)
            {
                
            }            
        }
        //****************************************************************************
        // Method: ExecuteBrowseOutputDirectoryCommand
        //****************************************************************************
        public void ExecuteBrowseOutputDirectoryCommand(Object sender)
        {
            try
            {
                // An empty path does nothing. A missing folder is created so the explorer can open
                // it even before the first run.
                if (String.IsNullOrEmpty(SelfCheckOuputPath))
                {
                    return;
                }
                if (!Directory.Exists(SelfCheckOuputPath))
                {
                    Directory.CreateDirectory(SelfCheckOuputPath);
                }
                Process.Start("explorer.exe", SelfCheckOuputPath);                
            }
            catch (Exception)
            {
            }
        }
        //****************************************************************************
        // Method: ExecuteAbortCommand
        //****************************************************************************
        public void ExecuteAbortCommand(Object sender)
        {
            // Terminates the running script if there is one. Whether or not a script was running,
            // and whether or not termination succeeded, it then writes restore-virgin and then
            // system-init to the command register, in that order.
            try
            {
                // Also reached from the worker thread through the script's abort callback;
                // IsScriptRunning is checked so an idle context is not terminated.
                if (m_jsContext != null && IsScriptRunning)
                {
                    m_jsContext.TerminateExecution();
                }
            }
            catch (Exception)
            {
                // Fallback when termination throws: the flags are reset directly, termination is
                // retried once, and the worker thread is aborted as a last resort.
                IsControlEnabled = true;
                IsScriptRunning = false;
                if (m_jsContext != null)
                {
                    try
                    {
                        m_jsContext.TerminateExecution();
                    }
                    catch (Exception)
                    {
                    }
                }
                // Copied into a local because the end-script callback can null the field at any
                // moment on another thread.
                Thread workerThread = m_WorkerThread;
                if (workerThread != null && workerThread.IsAlive)
                {
                    workerThread.Abort();
                }
            }
            // After the try/catch, so the instrument receives these commands on every abort path.
            m_ScriptInterfaceHandler.writeHoldingRegister((int)HoldingRegisters.MBR_Command_Code, (int)Commands.CMD_RESTORE_VIRGIN);
            m_ScriptInterfaceHandler.writeHoldingRegister((int)HoldingRegisters.MBR_Command_Code, (int)Commands.CMD_SYS_INIT);
        }
        //****************************************************************************
        // Method: CanExecuteRunSelfCheckCommand
        //****************************************************************************
        public bool CanExecuteRunSelfCheckCommand(Object sender)
        {
            // Always true; whether a run is possible is governed by IsRunEnabled, IsControlEnabled
            // and IsAbortEnabled instead.
            return true;
        }
        //****************************************************************************
        // Method: CanExecuteRunExternalScriptCommand
        //****************************************************************************
        public bool CanExecuteRunExternalScriptCommand(Object sender)
        {
            return true;
        }
        //****************************************************************************
        // Method: CanExecuteBrowseScriptFileCommand
        //****************************************************************************
        public bool CanExecuteBrowseScriptFileCommand(Object sender)
        {
            return true;
        }
        //****************************************************************************
        // Method: CanExecuteBrowseOutputDirectoryCommand
        //****************************************************************************
        public bool CanExecuteBrowseOutputDirectoryCommand(Object sender)
        {
            return true;
        }
        //****************************************************************************
        // Method: CanExecuteAbortCommand
        //****************************************************************************
        public bool CanExecuteAbortCommand(Object sender)
        {
            return true;
        }
        /// <summary>
        /// Returns the joined prompt text, or an empty string when there is no marker; if an
        /// exception occurs it returns whatever was collected before it.
        /// </summary>
        string GetMessageString(string script)
        {
            StringBuilder resultText = new StringBuilder();
            try
            {
                // Every line starting with "//###!" up to the next "\r" or "\n" is joined, with no
                // separator, into one prompt. Example: "//###!Open valve A?\r\n" gives "Open valve
                // A?". All "//", "###" and "!" are removed, including any inside the message text.
                if (script.Contains("###!"))
                {
                    // The Contains test looks for "###!" but matching requires "//###!", so "###!"
                    // without the slashes yields no matches and an empty result.
                    MatchCollection matchList = Regex.Matches(script, "//###!");
                    List<int> matchIndexList = matchList.Cast<Match>().Select(match => match.Index).ToList();
                    foreach (int matchIndex in matchIndexList)
                    {
                        String subString = script.Substring(matchIndex);
                        // The message ends at the first "\r" or "\n", or at the end of the script
                        // when the marker is on the last line.
                        int lineEndIndex = subString.IndexOfAny(new char[] { '\r', '\n' });
                        String messageString = subString.Substring(0, lineEndIndex < 0 ? subString.Length : lineEndIndex);
                        resultText.Append(messageString.Replace("//", "").Replace("###", "").Replace("!", ""));
                    }
                }
            }
            catch (Exception)
            {
            }
            return resultText.ToString();
        }
        #endregion Public - Methods
        #region Notification
        /// <summary>
        /// Raised by every property setter and after each log update so that bindings refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        //****************************************************************************
        // Method: Notify
        //****************************************************************************
        void Notify(String propertyName)
        {
            // Does nothing when no handler is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Notification
    }
}
