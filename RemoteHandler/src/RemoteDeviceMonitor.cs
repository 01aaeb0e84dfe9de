/*
 * Holds one shared instance that passes run-control requests to one registered handler and
 * application, experiment-file and manual-setpoint requests to another. Callers get the object
 * through Instance(), register the handlers with the two Initialize methods, and then call the
 * forwarding methods. Each forwarding method checks its handler for null and, when none is
 * registered, returns a default (false, an empty list, a newly built RunStatus, or empty and false
 * out values) instead of throwing. Only creating the instance takes the lock; the handler fields
 * are set and read without it.
 */
using System;
using System.Collections.Generic;
using RemoteHandlerInterface;

namespace RemoteHandler
{
    public class RemoteDeviceMonitor
    {
        #region Constructor 
        /// <summary>
        /// Target of the run-control calls (start, pause, resume, abort, seal, run data, status,
        /// clear errors); null until InitializeSequenceHandler is called.
        /// </summary>
        private IRemoteRunSequenceHandler m_remoteSequenceHandler;
        /// <summary>
        /// Target of the application-window, experiment-file and manual-setpoint calls; null until
        /// InitializeExperimentHandler is called.
        /// </summary>
        private IRemoteExperimentHandler m_remoteExperimentHandler;
       
        /// <summary>
        /// Private so that Instance() is the only way to get an object of this class.
        /// </summary>
        private RemoteDeviceMonitor()
        {
        }
        #endregion
        #region Servives 

        /// <summary>
        /// Created lazily on the first successful Instance() call and kept for the life of the
        /// process.
        /// </summary>
        private static RemoteDeviceMonitor m_uniqueInstance = null;
        /// <summary>
        /// Guards only the check-and-create of the shared instance.
        /// </summary>
        private static object m_lock = new object();

        public static RemoteDeviceMonitor Instance()
        {
            // Waits at most 15 seconds for the lock. If another thread holds it longer, control
            // skips the block and reaches the exception below instead of blocking without limit.
            if (System.Threading.Monitor.TryEnter(m_lock, TimeSpan.FromSeconds(15)))
            {
                try
                {
                    // The check runs inside the lock, so two threads making the first call
                    // together cannot each create an instance.
                    if (m_uniqueInstance == null)
                    {
                        m_uniqueInstance = new RemoteDeviceMonitor();
                    }

                    return m_uniqueInstance;
                }
                finally
                {
                    // Runs on every path out of the try, including a throwing constructor, so the
                    // lock is always released; the return value is already fixed before the lock
                    // is released.
                    System.Threading.Monitor.Exit(m_lock);
                }
            }

            throw new ApplicationException("Timeout occurred waiting for the lock (getting the RemoteDeviceMonitor instance)");
        }


        /// <summary>
        /// Overwrites any earlier handler. Passing null turns the run-control methods back into
        /// default-returning stubs.
        /// </summary>
        public void InitializeSequenceHandler(IRemoteRunSequenceHandler remoteSequenceHandler)
        {
            m_remoteSequenceHandler = remoteSequenceHandler;
        }

        /// <summary>
        /// Overwrites any earlier handler; passing null makes every experiment-side method return
        /// its default again.
        /// </summary>
        public void InitializeExperimentHandler(IRemoteExperimentHandler remoteExperimentHandler)
        {
            m_remoteExperimentHandler = remoteExperimentHandler;
        }

        /// <summary>
        /// False means either no handler is registered or the handler returned false; callers
        /// cannot tell these two cases apart.
        /// </summary>
        public bool StartRun()
        {
            bool result = false;
            
            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.StartRun();
            }

            return result;
        }

        /// <summary>
        /// The keepflow flag is passed to the handler unchanged.
        /// </summary>
        public bool Pause(bool keepflow)
        {
            bool result = false;

            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.Pause(keepflow);
            }

            return result;
        }

        public bool Resume()
        {
            bool result = false;

            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.Resume();
            }

            return result;
        }
            
        public bool Abort()
        {
            bool result = false;
            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.Abort();
            }

            return result;
        }
        
        public bool Seal()
        {
            bool result = false;
            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.Seal();
            }

            return result;
        }

        public List<RunStatus> RunData() 
        {
            // With no handler, callers get a new empty list rather than null.
            List<RunStatus> result = new List<RunStatus>();
            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.RunData();
            }

            return result;
        }

        public RunStatus Status()
        {
            // With no handler, the result is a RunStatus from its parameterless constructor, so
            // callers need a handler to tell real status from this default.
            RunStatus result = new RunStatus();
            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.Status();
            }

            return result;
        }

        public bool ClearErrors()
        {
            bool result = false;
            if (m_remoteSequenceHandler != null)
            {
                result = m_remoteSequenceHandler.ClearErrors();
            }

            return result;
        }

        public bool IsApplicationVisible()
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.IsApplicationVisible();
            }

            return result;
        }

        public bool ShowApplication()
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.ShowApplication();
            }

            return result;
        }

        public bool HideApplication()
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.HideApplication();
            }

            return result;
        }

        public bool ExitApplication()
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.ExitApplication();
            }

            return result;
        }

        public bool IsExperimentOpen(out string experimentFile, out bool containsRunData)
        {
            bool result = false;
            // C# requires out parameters to be assigned on every path, so they are set to empty
            // and false before the handler check; with no handler these are the values the caller
            // sees.
            experimentFile = string.Empty;
            containsRunData = false;
            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.IsExperimentOpen(out experimentFile, out containsRunData);
            }

            return result;

        }

        // close current Experiment
        public bool CloseExperiment(bool save)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // The save flag is passed to the handler unchanged.
                result = m_remoteExperimentHandler.CloseExperiment(save);
            }

            return result;
        }


        // Save the current opened experiment
        public bool SaveExperiment(out string experimentFile)
        {
            bool result = false;
            // Assigned here so the out value is defined even when no handler is registered.
            experimentFile = string.Empty;

            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.SaveExperiment(out experimentFile);
            }

            return result;
        }


        /// <summary>
        /// Overload that passes the target file name instead of receiving one through an out
        /// parameter.
        /// </summary>
        public bool SaveExperiment(string fileName)
        {
            bool result = false;

            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.SaveExperiment(fileName);
            }

            return result;
        }


        public bool OpenExperiment(string filename)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                result = m_remoteExperimentHandler.OpenExperiment(filename);
            }

            return result;
        }



        public bool CreateExperiment(string filename, string templatename)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // Both names are passed to the handler as given; no checks are made here.
                result = m_remoteExperimentHandler.CreateExperiment(filename, templatename);
            }

            return result;
        }


        public bool ManualSetTemperature(string temperature)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // The value stays a string and is passed on unparsed; any conversion or range
                // check is left to the handler.
                result = m_remoteExperimentHandler.ManualSetTemperature(temperature);
            }

            return result;
        }



        public bool ManualSetPressureX(string pressure)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // Passed through as a string, the same way as the temperature setpoint.
                result = m_remoteExperimentHandler.ManualSetPressureX(pressure);
            }

            return result;
        }




        public bool ManualSetPressureY(string pressure)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // Passed through as a string, the same way as ManualSetPressureX.
                result = m_remoteExperimentHandler.ManualSetPressureY(pressure);
            }

            return result;
        }
      
        
        public bool ManualSetGas(bool on, bool b, bool fast)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // The three flags are forwarded in the same order they arrive.
                result = m_remoteExperimentHandler.ManualSetGas(on, b, fast);
            }

            return result;
        }

        // open wells
        public bool ManualOpenWellGroups(string wells)
        {
            bool result = false;
            if (m_remoteExperimentHandler != null)
            {
                // The wells string is passed to the handler as given; this class does not parse
                // it.
                result = m_remoteExperimentHandler.ManualOpenWellGroups(wells);
            }

            return result;
        }

        #endregion
    }
}
