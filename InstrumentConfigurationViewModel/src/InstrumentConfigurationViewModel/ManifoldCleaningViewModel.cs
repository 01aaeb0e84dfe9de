/*
 * Drives a manifold cleaning or drying run by executing a JavaScript sequence on a worker thread
 * and mirroring its progress into bindable properties. The Clean and Dry commands set a flag
 * choosing which script the handler supplies, then start InvokeScript on a new thread. The script
 * reaches the device through the handler, whose events come back here for logging, Yes/No prompts,
 * end-of-script and abort. UI-bound state is changed on the Dispatcher captured at construction.
 * Initialize and OnDialogClosing switch the device service's IsStopFetchingCycle on and off around
 * the dialog's lifetime.
 */
using System;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using CommonLibrary;
using CommonUIControl;
using InstrumentScriptHandler;
using DeviceManagerInterface;

using Noesis.Javascript;
using InstrumentLogger;

namespace InstrumentConfigurationViewModel
{
    public class ManifoldCleaningViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix that marks a log message for display; it is stripped before the text is shown.
        /// </summary>
        private const string DISPLAY_LOG = ">>>>";
        private DelegateCommand m_cleanCommand;
        private DelegateCommand m_dryCommand;
        private DelegateCommand m_abortCommand;

        private ScriptInterface m_ScriptInterfaceHandler;
        private Dispatcher m_Dispatcher;
        private Thread m_WorkerThread;
        /// <summary>
        /// Set by the Clean or Dry command just before the worker starts; InvokeScript reads it to
        /// pick the cleaning (true) or drying (false) script.
        /// </summary>
        private bool m_isCleaningSequence;
        private bool m_isScriptRunning;
        private bool m_IsAbortEnabled;
        private bool m_IsRunEnabled = true;
        /// <summary>
        /// Display mode carried across log calls, so a line assembled from several Append messages
        /// stays visible until a message ends the line.
        /// </summary>
        private bool m_displayLog;
        /// <summary>
        /// Created per run inside InvokeScript and read by ExecuteAbortCommand from another thread
        /// to terminate the running script.
        /// </summary>
        private JavascriptContext m_jsContext;
        private DeviceManagerInterface.IDeviceService m_deviceService;

        public string WindowTitle
        {
            get
            {
                return "VALVATRO2 Manifold Cleaning";
            }
        }

        public DelegateCommand CleanCommand
        {
            get
            {
                if (m_cleanCommand == null)
                {
                    m_cleanCommand = new DelegateCommand(
                        ExecuteCleanCommand, CanExecuteCleanCommand);
                }
                return m_cleanCommand;
            }
        }

        public DelegateCommand DryCommand
        {
            get
            {
                if (m_dryCommand == null)
                {
                    m_dryCommand = new DelegateCommand(
                        ExecuteDryCommand, CanExecuteDryCommand);
                }
                return m_dryCommand;
            }
        }

        public DelegateCommand AbortCommand
        {
            get
            {
                if (m_abortCommand == null)
                {
                    m_abortCommand = new DelegateCommand(
                        ExecuteAbortCommand, CanExecuteAbortCommand);
                }
                return m_abortCommand;
            }
        }

        public bool IsScriptRunning
        {
            get
            {
                return m_isScriptRunning;
            }
            set
            {
                m_isScriptRunning = value;
                Notify("IsScriptRunning");
            }
        }

        /// <summary>
        /// The builder is mutated in place by the log handler, so the setter is not used then and
        /// Notify("ScriptLogs") is raised explicitly to make bindings re-read it.
        /// </summary>
        public StringBuilder ScriptLogs
        {
            get
            {
                return m_ScriptLogs;
            }
            set
            {
                m_ScriptLogs = value;
                Notify("ScriptLogs");
            }
        }
        
        public bool IsAbortEnabled
        {
            get
            {
                return m_IsAbortEnabled;
            }
            set
            {
                m_IsAbortEnabled = value;
                Notify("IsAbortEnabled");
            }
        }

        public bool IsRunEnabled
        {
            get
            {
                return m_IsRunEnabled;
            }
            set
            {
                m_IsRunEnabled = value;
                Notify("IsRunEnabled");
            }
        }
		
        private StringBuilder m_ScriptLogs = new StringBuilder();

        /// <summary>
        /// Constructor
        /// </summary>
        public ManifoldCleaningViewModel()
        {
            // Captures the dispatcher of the constructing thread; every later UI update from the
            // worker or device events is marshalled through it.
            m_Dispatcher = Dispatcher.CurrentDispatcher;
            m_ScriptInterfaceHandler = new ScriptInterface();
            m_ScriptInterfaceHandler.OnLogMessage +=
                new ScriptInterface.LogMessage(m_ScriptInterfaceHandler_OnLogMessage);

            m_ScriptInterfaceHandler.OnShowMessageBoxDelegate += 
                new ScriptInterface.ShowMessageBoxDelegate(m_ScriptInterfaceHandler_OnShowMessageBoxDelegate);

            m_ScriptInterfaceHandler.OnEndScriptDelegate +=
                new ScriptInterface.EndScriptDelegate(m_ScriptInterfaceHandler_OnEndScriptDelegate);

            m_ScriptInterfaceHandler.OnAbortScriptExecution +=
                new ScriptInterface.AbortScriptExecution(m_ScriptInterfaceHandler_OnAbortScriptExecution);

            // Device events are subscribed only when a device service exists; without one,
            // IsRunEnabled keeps its initial true.
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            if (m_deviceService != null)
            {
                m_deviceService.OnDeviceConnectionStatus += new DeviceManagerInterface.DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
                m_deviceService.OnRunSequenceProgressStatus += new DeviceManagerInterface.RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
            }
        }

        /// <summary>
        /// The script itself requested an abort, so it follows the same path as the Abort button;
        /// any exception is swallowed so it does not propagate back into the running script.
        /// </summary>
        void m_ScriptInterfaceHandler_OnAbortScriptExecution()
        {
            try
            {
                ExecuteAbortCommand(null);
            }
            catch (Exception)
            {

            }
        }

        public void OnDialogClosing()
        {
            if (m_deviceService != null)
            {
                // Undoes the true set in Initialize when the dialog closes.
                m_deviceService.IsStopFetchingCycle = false;
            }
        }

        void m_deviceService_OnRunSequenceProgressStatus(bool isSequenceRunning)
        {
            // Invoke blocks the raising thread until the UI thread has applied the change.
            m_Dispatcher.Invoke(new Action(delegate()
            {
                this.IsRunEnabled = !isSequenceRunning;
            }));
        }

        void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            m_Dispatcher.Invoke(new Action(delegate()
            {
                // Running is allowed only while the device is connected and not already executing
                // a sequence.
                this.IsRunEnabled = isConnected && !m_deviceService.IsSequenceRunning;
            }));
        }

        public void Initialize()
        {
            if (m_deviceService != null)
            {
                // Set while the dialog is open; OnDialogClosing clears it again.
                m_deviceService.IsStopFetchingCycle = true;
                IsRunEnabled = !m_deviceService.IsSequenceRunning;
            }
        }

        public void ExecuteCleanCommand(Object sender)
        {
            try
            {               

                // IsScriptRunning is set by InvokeScript on the UI thread, so it reads true only
                // once a previous worker has reached that point.
                if (IsScriptRunning)
                {
                    ValvatroMessageBox.Show(
                  "Script execution is not yet finished. Please wait till execution completed.",
                  WindowTitle,
                  Buttons.OK,
                  Icons.Information);
                    return;
                }
                m_isCleaningSequence = true;
                // The script runs on its own thread so that long device sequences and the Yes/No
                // prompts, which block that thread, do not freeze the UI.
                m_WorkerThread = new Thread(this.InvokeScript);
                m_WorkerThread.Start();
                
            }
            catch (Exception)
            {
                IsScriptRunning = false;

            }
        }

        public void ExecuteDryCommand(Object sender)
        {
            try
            {
                if (IsScriptRunning)
                {
                    ValvatroMessageBox.Show(
                  "Script execution is not yet finished. Please wait till execution completed.",
                  WindowTitle,
                  Buttons.OK,
                  Icons.Information);
                    return;
                }
                // Same path as cleaning; only this flag differs, making InvokeScript load the
                // drying script.
                m_isCleaningSequence = false;
                m_WorkerThread = new Thread(this.InvokeScript);
                m_WorkerThread.Start();
                
            }
            catch (Exception)
            {
                IsScriptRunning = false;

            }
        }

        /// <summary>
        /// Execute abort command.
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteAbortCommand(Object sender)
        {
            try
            {
                // TerminateExecution makes Run in InvokeScript end, after which its finally block
                // clears the running flags.
                if (m_jsContext != null && this.IsScriptRunning)
                {
                    m_jsContext.TerminateExecution();
                }
            }
            catch (Exception)
            {
                // Fallback when termination throws: flags are cleared here, termination is retried
                // with errors ignored, and the worker thread is aborted if it is still alive.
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

                Thread workerThread = m_WorkerThread;
                if (workerThread != null && workerThread.IsAlive)
                {
                    workerThread.Abort();
                }
            }

            // Reached whether or not a script was running: three command codes are written in
            // order to the same command register (restore virgin, system init, seal).
            m_ScriptInterfaceHandler.writeHoldingRegister((int)HoldingRegisters.MBR_Command_Code, (int)Commands.CMD_RESTORE_VIRGIN);
            m_ScriptInterfaceHandler.writeHoldingRegister((int)HoldingRegisters.MBR_Command_Code, (int)Commands.CMD_SYS_INIT);
            m_ScriptInterfaceHandler.writeHoldingRegister((int)HoldingRegisters.MBR_Command_Code, (int)Commands.CMD_SEAL);
           
        }

        /// <summary>
        /// Returns true unconditionally; the busy check lives in ExecuteCleanCommand instead.
        /// </summary>
        public bool CanExecuteCleanCommand(Object sender)
        {
            return true;
        }

        public bool CanExecuteDryCommand(Object sender)
        {
            return true;
        }

        public bool CanExecuteAbortCommand(Object sender)
        {
            return true;
        }
		
        /// <summary>
        /// Event raised when LogMessage is received on the ScriptInterface.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="appendLine"></param>
        private void m_ScriptInterfaceHandler_OnLogMessage(string message, bool appendLine)
        {
             // Example: ("&gt;&gt;&gt;&gt;Step 1", false) then (" done", true) shows "Step 1 done"
             // plus a newline; a following ("raw", true) is not shown because display mode was
             // reset.
             if (message.StartsWith(DISPLAY_LOG))
            {
                message = message.Substring(DISPLAY_LOG.Length);
                m_displayLog = true;
            }

            if (m_displayLog == true)
            {
                // BeginInvoke queues the append without blocking the script thread, so log text
                // may appear slightly after the script has moved on.
                m_Dispatcher.BeginInvoke((Action)delegate
                    {
                        try
                        {
                            if (appendLine)
                            {
                                ScriptLogs.AppendLine(message);
                            }
                            else
                            {
                                ScriptLogs.Append(message);
                            }
                            Notify("ScriptLogs");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception: " + ex.Message);
                        }
                    });
            }

            // A message that ends a line closes display mode; the next displayed line must again
            // start with the prefix.
            if (appendLine == true)
            {
                m_displayLog = false;
            }

        }

        /// <summary>
        /// Event raised when Script ended
        /// </summary>
        private void m_ScriptInterfaceHandler_OnEndScriptDelegate()
        {
            // Once cleared, the abort fallback no longer has a thread to abort.
            m_WorkerThread = null;
        }

        /// <summary>
        /// Called on the worker thread; Invoke blocks it until the user answers, and returns true
        /// only for Yes.
        /// </summary>
        private bool m_ScriptInterfaceHandler_OnShowMessageBoxDelegate(string message)
        {
            bool result = true;

            m_Dispatcher.Invoke(new Action(delegate()
            {
                ValvatroDialogResult dialogResult = ValvatroMessageBox.Show(message,
                    WindowTitle, Buttons.YesNo, Icons.Question);

                result = dialogResult == ValvatroDialogResult.Yes;
            }));

            return result;
        }

        /// <summary>
        /// Invokes the java script.
        /// </summary>
        private void InvokeScript()
        {
            try
            {
                // Synchronous, so the log is cleared and the running flags are set before the
                // script is chosen and started.
                m_Dispatcher.Invoke(new Action(delegate()
                {
                    ScriptLogs.Clear();
                    Notify("ScriptLogs");

                    IsScriptRunning = true;
                    IsAbortEnabled = true;
                }));

                string script = m_isCleaningSequence ? m_ScriptInterfaceHandler.GetCleaningSequenceScript() : m_ScriptInterfaceHandler.GetDryingSequenceScript();
                
                m_jsContext = new JavascriptContext();

                // A non-empty notice built from the script's marker lines must be confirmed with
                // Yes before the script runs; a No skips the run but still resets the flags.
                string messageContents = GetMessageString(script);
                
                if ( string.IsNullOrEmpty(messageContents) || m_ScriptInterfaceHandler_OnShowMessageBoxDelegate(messageContents) )
                {
                    string scriptStr = script.ToString();

                    // The script reaches the handler as the global "Valvatro".
                    m_jsContext.SetParameter("Valvatro", m_ScriptInterfaceHandler);
                    m_jsContext.Run(scriptStr);
                }

            }
            catch (Exception)
            {
                // Clearing the context on failure makes the finally block skip Dispose.
                m_jsContext = null;
            }
            finally
            {
                if (m_jsContext != null)
                {
                    m_jsContext.Dispose();
                }
                // Reset on the UI thread in every outcome, whether the script finished, was
                // terminated, declined or threw.
                m_Dispatcher.Invoke(new Action(delegate()
                {
                    IsScriptRunning = false;
                    IsAbortEnabled = false;
                }));
            }

        }

        private string GetMessageString(string script)
        {
            StringBuilder messageString = new StringBuilder();
            try
            {
                if (script.Contains("###!"))
                {
                    // Each "//###!" line adds its text up to the line end. Slashes, "###" and
                    // every "!" are removed, and notices are joined with no separator, so "//###!
                    // Remove vial!\r\n" gives " Remove vial". A marker on the last line takes the
                    // rest of the script.
                    MatchCollection collection = Regex.Matches(script, "//###!");
                    // Positions are collected first; each match then slices the script from its
                    // own start.
                    List<int> indexList = (from Match match in collection
                                           select match.Index).ToList();

                    foreach (var index in indexList)
                    {
                        var subString = script.Substring(index);
                        // Stops at the first CR or LF, so a CRLF line ending leaves nothing extra
                        // in the notice.
                        var lineEnd = subString.IndexOfAny(new[] { '\r', '\n' });
                        var first = lineEnd < 0 ? subString : subString.Substring(0, lineEnd);
                        messageString.Append(first.Replace("//", "").Replace("###", "").Replace("!", ""));
                    }
                }
            }
            catch (Exception)
            {

            }

            return messageString.ToString();
        }

        
        /// <summary>
        /// Raises PropertyChanged on the calling thread; callers in this class invoke it from the
        /// UI dispatcher.
        /// </summary>
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Notify interface
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
