/*
 * Appends timestamped messages to a per-instrument text log and rolls it over to a dated archive
 * file once it holds 60000 lines. A single shared logger is handed out by Instance, and Initialize
 * must run before logging so that it can take the device service and subscribe to its connection
 * events. On connect, or on the first LogMessage while no directory is known, CheckFile resolves
 * the log directory from the instrument serial number. It then either creates the file with a
 * header or counts its existing lines and prunes archives older than five years. The line count is
 * kept in memory between calls so that each write can test the rollover limit without rereading
 * the file, and a disconnect clears the directory so the next connection resolves it again.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using DeviceManagerInterface;

using ClientApplication;
using ConfigAccess;

namespace InstrumentLogger
{
    public class InstrumentLogger
    {
        /// <summary>
        /// Name of the live log inside the instrument directory; archived copies share this prefix,
        /// and CheckFile matches them with a wildcard on it.
        /// </summary>
        private const string LOGFILENAME = "VALVATRO2EventLog.txt";
        /// <summary>
        /// Rollover threshold compared against m_lineCount before every write.
        /// </summary>
        private const int MAX_LINE = 60000;

        private IDeviceService m_deviceService;
        /// <summary>
        /// Running line count of the live file: set to 3 after a header is written, reloaded from
        /// disk in CheckFile, and raised by one per logged message.
        /// </summary>
        private int m_lineCount;

        /// <summary>
        /// Empty means the directory is not resolved yet; the connection handler and LogMessage use
        /// that to decide whether to call CheckFile.
        /// </summary>
        string m_instrumentLogFilePath = string.Empty;

        private InstrumentLogger()
        {

        }
        private static InstrumentLogger m_uniqueInstance = null;
        private static Object m_lock = new Object();
        /// <summary>
        /// Waits at most 15 seconds for the lock and throws ApplicationException on timeout instead
        /// of blocking; the instance is created lazily on the first successful call.
        /// </summary>
        public static InstrumentLogger Instance()
        {
            if (!Monitor.TryEnter(m_lock, TimeSpan.FromSeconds(15)))
            {
                throw new ApplicationException("Timeout occurred waiting for the lock (getting the InstrumentLogger instance)");

            }
            try
            {
                if (m_uniqueInstance == null)
                {
                    m_uniqueInstance = new InstrumentLogger();
                }
                return m_uniqueInstance;
            }
            finally
            {

                Monitor.Exit(m_lock);
            }
        }

        /// <summary>
        /// If the device service is null, nothing is subscribed and every LogMessage call returns
        /// at its first check.
        /// </summary>
        public void Initialize()
        {
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
            if (m_deviceService != null)
            {
                m_deviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
            }
        }

        void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            // Resolves the file only when no directory is known yet, so repeated connect events do
            // not recount the file.
            if ((isConnected) && (string.IsNullOrEmpty(m_instrumentLogFilePath)))
            {
                CheckFile();
            }else if(!isConnected)
            {
                m_instrumentLogFilePath = string.Empty;
            }
        }

        /// <summary>
        /// Opens in append mode, writes a title line, a start stamp and a blank line, leaving
        /// m_lineCount at 3, then widens the file's access.
        /// </summary>
        private void CreateLogFile(string fileName)
        {
            m_lineCount = 0;
            using (StreamWriter writer = new StreamWriter(fileName,true))
            {
                writer.WriteLine("#IxraNo VALVATRO2 Microfluidic System Instrument Log");
                m_lineCount++;

                writer.WriteLine(string.Format("#Log started on {0} at {1}", DateTime.Today.ToString("yyyy.MM.dd"), DateTime.Now.ToString("HH:mm:ss")));
                m_lineCount++;

                writer.WriteLine();
                m_lineCount++;

                writer.Flush();
            }
            CommonLibrary.FileHelper.setFileWorldAccess(fileName);
        }

        /// <summary>
        /// Returns without setting the directory when the device is closed or the serial number is
        /// empty, so a later LogMessage retries; only the three exception types below are caught
        /// and written to the console.
        /// </summary>
        private void CheckFile()
        {
            string fileName = string.Empty;
            try
            {
                if(!m_deviceService.IsOpen())
                {
                    return;
                }
                string instrumentSN = ClientApplication.ClientApplication.Instance().InstrumentSerialNumber;
                if (string.IsNullOrEmpty(instrumentSN))
                {
                    return;
                }
                // Assigned before the directory and file steps, so if one of them throws a caught
                // exception the directory still counts as resolved.
                m_instrumentLogFilePath = ConfigTool.GetCommonInstrumentLogPath(instrumentSN);

                if (!Directory.Exists(m_instrumentLogFilePath))
                {
                    Directory.CreateDirectory(m_instrumentLogFilePath);
                    CommonLibrary.FileHelper.setDirWorldAccess(m_instrumentLogFilePath);
                }

                fileName = Path.Combine(m_instrumentLogFilePath, LOGFILENAME);

                if (!File.Exists(fileName))
                {
                    CreateLogFile( fileName);
                }
                else
                {
                    // Counting the lines already on disk makes the 60000-line limit carry over
                    // from earlier sessions.
                    m_lineCount = File.ReadAllLines(fileName ).Count();
                    CheckFileToArchive();
                    using (StreamWriter writer = new StreamWriter(fileName,true))
                    {

                        string[] archivedLogFiles = Directory.GetFiles(m_instrumentLogFilePath ,"VALVATRO2EventLog.Archived-*.txt");
                        foreach(string logFile in archivedLogFiles)
                        {
                            FileInfo fi = new FileInfo(logFile);
                            // Archives last written more than five years before today's date are
                            // deleted.
                            if (fi.LastWriteTime < DateTime.Today.AddYears(-5))
                            {
                                File.Delete(fi.FullName);
                            }
                        }

                        writer.Flush();
                    }
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                System.Console.WriteLine(string.Format("Unauthorized access exception for log file: {0}", fileName));
                System.Console.WriteLine(ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                System.Console.WriteLine(string.Format("Security exception for log file: {0}", fileName));
                System.Console.WriteLine(ex.Message);
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                System.Console.WriteLine(string.Format("Directory not found exception for log file: {0}", fileName));
                System.Console.WriteLine(ex.Message);
            }
        }

        private void CheckFileToArchive()
        {
            if (!m_deviceService.IsOpen())
            {
                return;
            }
            string fileName = Path.Combine (m_instrumentLogFilePath, LOGFILENAME);
            // Check if we Need to trim file
            if (m_lineCount >= MAX_LINE)
            {
                // An archive name holds today's date; if that name is taken, for example by a
                // second rollover on the same day, the time to the second is added.
                string filenameToArchive = Path.Combine(m_instrumentLogFilePath,string.Format("VALVATRO2EventLog.Archived-{0}.txt", DateTime.Today.ToString("yyyy-MM-dd")));
                if (File.Exists(filenameToArchive))
                {
                    filenameToArchive = Path.Combine(m_instrumentLogFilePath, string.Format("VALVATRO2EventLog.Archived-{0}.txt", DateTime.Now.ToString("yyyy-MM-dd HHmmss")));
                }
                File.Move(fileName, filenameToArchive);
                // The fresh file gets a header and resets the count to 3.
                CreateLogFile(fileName);
            }
        }

        public void LogMessage(EventType eventType, string message)
        {
            if (m_deviceService == null || !m_deviceService.IsOpen())
            {
                return;
            }
            if ( m_instrumentLogFilePath.Length == 0)
            {
                CheckFile();
            }
            string fileName = Path.Combine(m_instrumentLogFilePath, LOGFILENAME);
            // Running before the write makes a file at the limit roll over first, so the new line
            // starts the fresh file.
            CheckFileToArchive();

            try
            {
                using (StreamWriter writer = new StreamWriter(fileName, true))
                {
                    // Produces date, time and message separated by tabs, for example
                    // "2024.03.01\t14:05:09\tValve opened".
                    writer.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Today.ToString("yyyy.MM.dd"), DateTime.Now.ToString("HH:mm:ss"), message));

                    writer.Flush();

                }
                // Counted only after the write succeeds, since a caught exception skips this line.
                m_lineCount++;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                System.Console.WriteLine(string.Format("Unauthorized access exception for log file: {0}", fileName));
                System.Console.WriteLine(ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                System.Console.WriteLine(string.Format("Security exception for log file: {0}", fileName));
                System.Console.WriteLine(ex.Message);
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                System.Console.WriteLine(string.Format("Directory not found exception for log file: {0}", fileName));
                System.Console.WriteLine(ex.Message);
            }
        }
    }
}
