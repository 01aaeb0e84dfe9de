/*
 * Wraps a COM server object (Program) and a web service object (Services) behind one process-wide
 * instance that Instance() creates lazily under a lock. Callers start and stop each server through
 * it and read the two status flags it keeps. A COM server start is queued on the calling thread's
 * dispatcher, so its outcome arrives later. A failed start clears the started flag and sends the
 * error text to handlers of OnCommunicationError. AppClosing stops both servers and then drops
 * both references.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using VALVATROServer;
using ONIXCOMServer;
namespace ServiceManager
{
    public delegate void CommunicationError(string errorMessage);
    public class RemoteServiceManager
    {
        /// <summary>
        /// An instance that will make sure that only one instance exists for the entire
        /// duration of the applications execution
        /// </summary>
        private static RemoteServiceManager m_uniqueInstance = null;

        private static object m_lock = new object();

        private event CommunicationError m_communicationError;
        /// <summary>
        /// Add and remove avoid a lock. Each reads the current handler list, builds a new combined
        /// or reduced list, and swaps it in with CompareExchange only if the field still holds what
        /// was read. If another thread changed the field in between, the loop retries using the
        /// value CompareExchange returned.
        /// </summary>
        public event CommunicationError OnCommunicationError
        {
            add
            {
                CommunicationError communicationError;
                CommunicationError communicationError1 = this.m_communicationError;
                do
                {
                    communicationError = communicationError1;
                    CommunicationError i = (CommunicationError)Interlocked.CompareExchange<CommunicationError>(ref this.m_communicationError, (CommunicationError)Delegate.Combine(communicationError, value), communicationError);
                    communicationError1 = i;

                }
                while (communicationError1 != communicationError);
            }
            remove
            {
                CommunicationError communicationError;
                CommunicationError communicationError1 = this.m_communicationError;
                do
                {
                    communicationError = communicationError1;
                    CommunicationError i = (CommunicationError)Interlocked.CompareExchange<CommunicationError>(ref this.m_communicationError, (CommunicationError)Delegate.Remove(communicationError, value), communicationError);
                    communicationError1 = i;
                }
                while (communicationError1 != communicationError);
            }
        }

        public bool IsWebServiceEnable
        {
            get { return m_isWebServiceEnable; }
        }

        public bool IsOCXServerStarted
        {
            get { return m_IsOCXServerStarted; }
        }


        Program m_valvatroCOMServer = new Program();
        Services m_valvatroWebService = null;
        bool m_IsOCXServerStarted = false;
        bool m_isWebServiceEnable = false;

        private RemoteServiceManager()
	    {
            m_valvatroWebService = new Services();
	    }

        /// <summary>
        /// Satisfies the singleton design pattern
        /// </summary>
        /// <returns>The instance of the RemoteServiceManager that was instantiated
        /// before</returns>
        public static RemoteServiceManager Instance()
        {
            // Waits at most 15 seconds for the lock and throws instead of blocking forever, so
            // callers of Instance() must be ready for an ApplicationException.
            bool isLockAcquired = System.Threading.Monitor.TryEnter(m_lock, TimeSpan.FromSeconds(15));
            if (!isLockAcquired)
                throw new ApplicationException("Timeout occurred waiting for the lock (getting the RemoteServiceManager instance)");
            try
            {
                // If the constructor throws, the catch below writes the message to the console and
                // returns null, and a later call tries to construct the instance again.
                if (m_uniqueInstance == null)
                    m_uniqueInstance = new RemoteServiceManager();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                m_uniqueInstance = null;
            }
            finally
            {
                // Releasing the lock in finally is only reached after TryEnter succeeded, so each
                // Exit matches one successful entry.
                System.Threading.Monitor.Exit(m_lock);
            }
            return m_uniqueInstance;
        }

        /// <summary>
        /// This function will start the VALVATRO Web Server
        /// </summary>
        public void StartValvatroWebServer(string webServicePort)
        {
            if (m_valvatroWebService != null)
            {
                // The flag takes whatever StartServices returns, so a failed start leaves
                // IsWebServiceEnable false.
                m_isWebServiceEnable = m_valvatroWebService.StartServices(webServicePort);
            }
        }

        /// <summary>
        /// This function will stop the valvatro web server
        /// </summary>
        public void StopValvatroWebServer()
        {
            if (m_valvatroWebService != null)
            {
                m_valvatroWebService.Close();
                m_isWebServiceEnable = false;
            }
        }

        /// <summary>
        /// Purging only happens while the web service is not enabled, for example after
        /// StopValvatroWebServer or after a start that returned false.
        /// </summary>
        public void PurgeWebRegistrations()
        {
            if (!m_isWebServiceEnable && m_valvatroWebService != null)
                m_valvatroWebService.PurgeWebRegistrations();
        }

        public List<string> RegisteredPortList()
        {
            return m_valvatroWebService.RegisteredPortList();
        }

        /// <summary>This function will start the VALVATRO Library COM Server</summary>
        /// <returns>No return value</returns>
        public void StartCOMServer()
        {
            m_IsOCXServerStarted = false;
            string errorMessage = string.Empty;
            // BeginInvoke queues the action and returns at once. The action runs only when the
            // current thread's dispatcher processes its queue, so StartCOMServer finishes before
            // the COM server has started. errorMessage is captured by the lambda and shared with
            // it.
            Dispatcher.CurrentDispatcher.BeginInvoke((Delegate)new System.Action(() =>
            {
                try
                {
                    bool isError = false;
                    // A running server is stopped first, with a one-second pause before
                    // restarting. If Stop returns false, the restart is abandoned and the
                    // exception below reports it.
                    if (m_valvatroCOMServer.IsServerRunning())
                    {
                        isError = !m_valvatroCOMServer.Stop();
                        Thread.Sleep(1000);
                    }

                    if (!isError)
                    {
                        m_valvatroCOMServer.Start(out errorMessage);
                    }
                    else
                    {
                        throw new Exception("There is some issue to start COM Server or it is already running, Please contact administrator.");
                    }

                    // Start reports problems through its out string rather than by throwing. A
                    // non-empty message is turned into an exception so that one catch block
                    // handles every failure path.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        throw new Exception(errorMessage);
                    }
                }
                catch (Exception ex)
                {
                    // Subscribers receive the message followed by a newline and the stack trace.
                    errorMessage = ex.Message + "\n" + ex.StackTrace;
                    m_IsOCXServerStarted = false;
                    
                    if (m_communicationError != null)
                    {
                        m_communicationError(errorMessage);
                    }
                }
            }));
            // Set as soon as the action is queued, so callers can save the choice at once; a later
            // failed start clears it and is reported to subscribers of OnCommunicationError.
            m_IsOCXServerStarted = true;
        }

        /// <summary>This function will stop the VALVATRO COM Server</summary>
        /// <returns>No return value</returns>
        public void StopCOMServer()
        {
            // The result of Stop is not checked, so the flag is cleared even if stopping reports
            // failure.
            m_valvatroCOMServer.Stop();
            m_IsOCXServerStarted = false;
        }

        /// <summary>This function will stop the COM Server and Web Server</summary>
        /// <returns>No return value</returns>
        public void AppClosing()
        {
            // Any exception during shutdown is swallowed. If an early step throws, the later
            // steps, including Dispose and clearing the references, are skipped.
            try
            {
                StopValvatroWebServer();
                StopCOMServer();
                // Dispose comes after StopCOMServer so the server is stopped before it is
                // released.
                m_valvatroCOMServer.Dispose();
                m_valvatroCOMServer = null;
                m_valvatroWebService = null;
            }
            catch (Exception)
            {
            }
        }
    }
}
