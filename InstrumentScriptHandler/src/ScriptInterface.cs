/*
 * Exposes a COM-visible object that script code calls to load script text, read and write device
 * registers and report back to the host. Script text comes from embedded resources or a file, and
 * `GetScript` can wrap it in a minimal XHTML page. Register calls go through one device service
 * taken at construction and are skipped when that service is null. Logging, message boxes and
 * aborts are raised as events, so they reach the host only if it has subscribed handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using DeviceManagerInterface;
using ClientApplication;

namespace InstrumentScriptHandler
{
    /// <summary>
    /// Marked COM-visible so that COM clients, such as a script host, can call the public members.
    /// </summary>
    [ComVisible(true)]
    public class ScriptInterface : IDisposable
    {
        /// <summary>
        /// Set once in the constructor. Each register method checks it and returns 0, or does
        /// nothing, when it is null.
        /// </summary>
        private IDeviceService m_deviceService;
        public event LogMessage OnLogMessage;
        public event ShowMessageBoxDelegate OnShowMessageBoxDelegate;
        public event EndScriptDelegate OnEndScriptDelegate;
        public event AbortScriptExecution OnAbortScriptExecution;

        public delegate void LogMessage(string message, bool appendLine);
        public delegate bool ShowMessageBoxDelegate(string message);
        public delegate void EndScriptDelegate();
        public delegate void AbortScriptExecution();

        public ScriptInterface()
        {
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
        }

        public string GetInstrumentScript()
        {
            // Resources are held as bytes and decoded as UTF-8 into script source.
            return Encoding.UTF8.GetString(Properties.Resources.InstrumentSelfCheck);
        }

        public string GetManifoldScript()
        {
            return Encoding.UTF8.GetString(Properties.Resources.ManifoldSelfCheck);
        }

        public string GetCleaningSequenceScript()
        {
            return Encoding.UTF8.GetString(Properties.Resources.CleaningSequenceScript);
        }

        public string GetDryingSequenceScript()
        {
            return Encoding.UTF8.GetString(Properties.Resources.DryingSequenceScript);
        }

        /// <summary>
        /// Reads the whole file in one call. A missing or unreadable file throws from the
        /// StreamReader to the caller.
        /// </summary>
        public string GetExternalScript(string filePath)
        {
            StringBuilder script = new StringBuilder();

            using (StreamReader sr = new StreamReader(filePath))
            {
                script.Append(sr.ReadToEnd());
            }

            return script.ToString();
        }


        private StringBuilder GetScript(StringBuilder script)
        {
            StringBuilder sb = null;
            using (StringWriter sw = new StringWriter())
            {
                sw.WriteLine("<html xmlns='http://www.w3.org/1999/xhtml'>");
                sw.WriteLine("<head>");
                sw.WriteLine("<title></title>");
                sw.WriteLine(" <script type='text/javascript' >");
                // WriteLine on a StringBuilder writes its current text, so the script body lands
                // inside the head's script element.
                sw.WriteLine(script);
                sw.WriteLine("</script>");
                sw.WriteLine("</head>");
                sw.WriteLine("<body>");
                sw.WriteLine("</body>");
                sw.WriteLine("</html>");

                // The returned builder is the writer's own buffer, and it keeps its content after
                // the writer is disposed.
                sb = sw.GetStringBuilder();
            }
            return sb;
        }

        public int readInputRegister(int index)
        {
            if (m_deviceService == null) return 0;
            List<short> readBack = new List<short>();
            m_deviceService.ReadInputRegisters(index, readBack, 1);
            // FirstOrDefault gives 0 if nothing was read back. The short is sign-extended, so a
            // raw 0xFFFF comes back as -1.
            return readBack.FirstOrDefault();
        }

        public int readHoldingRegister(int index)
        {
            if (m_deviceService == null) return 0;
            List<short> readBack = new List<short>();
            m_deviceService.ReadHoldingRegisters(index, readBack, 1);
            return readBack.FirstOrDefault();
        }

        public void writeHoldingRegister(int index, int value)
        {
            if (m_deviceService == null) return;
            List<short> uploadData = new List<short>();
            // The cast keeps only the low 16 bits, so 40000 is written as -25536 and 65535 as -1.
            short shortValue = (short)value;
            uploadData.Add(shortValue);
            m_deviceService.WriteHoldingRegisters(index, uploadData, 1);
        }

        public void log(string message)
        {
            if (OnLogMessage != null)
            {
                OnLogMessage(message, true);
            }
        }

        public void logWithoutCR(string message)
        {
            // Passes false for appendLine so the handler can continue the same line.
            if (OnLogMessage != null)
            {
                OnLogMessage(message, false);
            }
        }

        public bool ShowMessageBox(string message)
        {
            // Starts as true, so an empty message or a missing handler reports true to the script
            // without showing anything.
            bool ret = true;
            if (!String.IsNullOrEmpty(message))
            {
                if (OnShowMessageBoxDelegate != null)
                {
                    ret = OnShowMessageBoxDelegate(message);
                }
            }
            return ret;
        }


        public void AbortScript()
        {
            if (OnAbortScriptExecution != null)
            {
                OnAbortScriptExecution();
            }
        }

        public void Dispose()
        {

        }
    }
}
