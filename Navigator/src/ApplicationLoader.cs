using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using NavigatorInterface;

namespace Navigator
{
    public class ApplicationLoader:INavigator
    {
        #region Private Members

        private IWindowControl m_currentWindow;
        private IWindowControl m_previousScreen;    // Previous screen
        private IWindowControl m_currentScreen;     // Active screen now
        private Dictionary<string,ScreenDetails> m_navigationModules;

        #endregion
        
        #region Public Members

        public Dictionary<string,ScreenDetails> NavigationModules
        {
            get { return m_navigationModules; }
            set { m_navigationModules = value; }
        }

        public string Errormessage
        {
            get { return m_errormessage; }
            set { m_errormessage = value; }
        }


        #endregion

        #region Events

        public event Navigating OnScreenNavigating;

        #endregion

        #region Constructor & Intialize

        public ApplicationLoader()
        {
            // Intialize the module list
            m_navigationModules = new Dictionary<string, ScreenDetails>();
        }

        #endregion

        #region Private Fields
        
        string m_currentScreenKey = string.Empty;
        string m_errormessage = string.Empty;

        #endregion

        #region Public Methods

        /// <summary>
        /// Navigates to required window without any parameters
        /// </summary>
        /// <param name="screenKey">Keyname for the window</param>
        public void Navigate(string screenKey)
        {
            Navigate(screenKey, null);
        }

        /// <summary>
        /// Navigates to required window with parameters
        /// </summary>
        /// <param name="screenKey">Keyname for the window</param>
        /// <param name="param">Parameter for the window</param>
        public void Navigate(string screenKey, object[] param)
        {
            // The key is checked in upper case here, and later lookups use the upper-case key too,
            // so keys must be stored in upper case.
            if (!m_navigationModules.ContainsKey(screenKey.ToUpper()))
                throw new Exception("Failed to load requested screen.");
            if(!string.IsNullOrEmpty(m_currentScreenKey))
            {
                // Same-key comparison is case-sensitive; navigating to the current screen only
                // re-initializes it with the new parameters and raises the event again, without
                // deactivate/activate signals or a new instance.
                if (m_currentScreenKey == screenKey)
                {
                    Navigate(screenKey, m_currentScreen, param);
                    return;
                }
            }         
            
            // The old screen is deactivated before the new one is loaded, so if loading fails the
            // old screen stays deactivated and the current screen is left null.
            if(m_currentScreen!=null)
                {
                    SignalDeactivate(m_currentScreen);             
                }
            
            // Cleared so that a failed load below leaves no stale current screen; Refresh then
            // does nothing until a navigation succeeds.
            m_currentScreen = null;
            m_currentScreenKey = string.Empty;
                    
                    

            // Get the module and instantiate it
            string pageAssemblyName = m_navigationModules[screenKey.ToUpper()].AssemblyName;
            string pageType = m_navigationModules[screenKey.ToUpper()].ScreenType;

            // A new instance is created on every switch to a different key; instances are not
            // cached.
            IWindowControl nextScreen = GetPage(screenKey, pageType, pageAssemblyName);
           

            // Initialize and show the page
            Navigate(screenKey, nextScreen, param);
            // Signal Active to new window
            SignalActivate(nextScreen);
            // Current screen and key are updated only after activation succeeds, so an exception
            // in Initialize or Execute leaves both unset.
            m_currentScreen = nextScreen;    // Set the new window as current screen
            m_currentScreenKey = screenKey;

        }

        /// <summary>
        /// Get the control window to be displayed.
        /// </summary>
        public Window GetWindow(string windowType, string windowAssemblyName)
        {
            Window window = null;

            // Extension of the pageAssembly File
            string assemblyExtension = windowAssemblyName.ToUpper().EndsWith(".EXE") ||
                                       windowAssemblyName.ToUpper().EndsWith(".DLL")
                                           ? ""
                                           : ".dll";

            // Resolves the library against the program folder, e.g. "Alarms" becomes BaseDirectory
            // + "//Alarms.dll"; names already ending in .exe or .dll (any case) get no extra
            // extension.
            string pageAssembly = string.Format("{0}//{1}{2}",
                                                System.AppDomain.CurrentDomain.
                                                    BaseDirectory, windowAssemblyName,assemblyExtension);

            // The cast yields null, not an exception, when the created type is not a Window.
            window = CreateInstance(pageAssembly, windowType) as Window;
            return window;
        }

        /// <summary>
        /// Get the control window to be displayed.
        /// </summary>
        public IWindowControl GetCustomWindow(string windowType, string windowAssemblyName)
        {
            IWindowControl window = null;

            // Extension of the pageAssembly File
            string assemblyExtension = windowAssemblyName.ToUpper().EndsWith(".EXE") ||
                                       windowAssemblyName.ToUpper().EndsWith(".DLL")
                                           ? ""
                                           : ".dll";

            string pageAssembly = string.Format("{0}//{1}{2}",
                                                System.AppDomain.CurrentDomain.
                                                    BaseDirectory, windowAssemblyName, assemblyExtension);

            // Returns null when the created type does not implement IWindowControl.
            window = CreateInstance(pageAssembly, windowType) as IWindowControl;
            return window;
        }

        /// <summary>
        /// Refresh the window / page
        /// </summary>
        public void Refresh()
        {
            if (m_currentScreen != null)
            {
                m_currentScreen.Refresh();
            }
        }

        #endregion

        #region Private Methods

        #region Get Page's
        /// <summary>
        /// Get the control window to be displayed.
        /// </summary>
        private IWindowControl GetPage(string pageName, string pageAssemblyName)
        {
            IWindowControl window = null;

            // Extension of the pageAssembly File
            string assemblyExtension = pageAssemblyName.ToUpper().EndsWith(".EXE") ||
                                       pageAssemblyName.ToUpper().EndsWith(".DLL")
                                           ? ""
                                           : ".dll";
    
            string pageAssembly = string.Format("{0}//{1}{2}",
                                                System.AppDomain.CurrentDomain.
                                                    BaseDirectory, pageAssemblyName, assemblyExtension);

            // A type that does not implement IWindowControl gives null here, which the private
            // Navigate turns into an exception.
            window = CreateInstance(pageAssembly,pageName) as IWindowControl;
            return window;
        }

        /// <summary>
        /// Returns the window for a given page type and assembly name
        /// </summary>
        /// <param name="pageName">Key of the page</param>
        /// <param name="pageType">Type name of the window class</param>
        /// <param name="pageAssemblyName">Reference to the library holding the window</param>
        /// <returns></returns>
        private IWindowControl GetPage(string pageName, string pageType, string pageAssemblyName)
        {
            IWindowControl window = null;
            window = GetPage(pageType, pageAssemblyName);

            return window;
        }

        #endregion
    
      
        #region Methods for Creating Instances of Assemblies

        /// <summary>
        /// Return the instance of an object given a dll file name and a type name. The object
        /// created will be onm the heap.
        /// </summary>
        /// <param name="dllName">Name of the dll file</param>
        /// <param name="typeName">Type, class, name</param>
        /// <returns></returns>
        private object CreateInstance(string dllName, string typeName)
        {
            // Some validation first
            if (!File.Exists(dllName))
            {
                // Checked first so a missing file reports its full path rather than a load error.
                throw new SystemException("Library file " + dllName + " does not exist.");
            }

            // Load assembly and the type
            Assembly targetLibrary = Assembly.LoadFile(dllName);
            // Type name must be namespace-qualified; GetType returns null rather than throwing
            // when it is not found.
            Type type = targetLibrary.GetType(typeName);
            if (type == null)
            {
                throw new SystemException(string.Format("Type '{0}' not found from dll '{1}'",
                                                        typeName, dllName));
            }

            // Create the instance and return it
            return Activator.CreateInstance(type);
        }

        #endregion
        #region Navigation Related Methods

        /// <summary>
        /// Navigate to the provided window
        /// </summary>
        /// <param name="window">Window to be loaded to the navigator</param>
        private void Navigate(string screenName, IWindowControl window, object[] parameter)
        {
            // Rejects a null window before Initialize so a failed load raises one clear error.
            if (window == null)
                throw new Exception("Failed to load requested window.");
            window.Initialize(parameter);
            // Listeners are told after Initialize, so they see a screen that already has its
            // parameters but has not yet been activated.
            if (OnScreenNavigating != null)
                OnScreenNavigating(window, screenName);
        }

        #endregion
        #region Signaling

        
        /// <summary>
        /// Signals the window to activate
        /// </summary>
        /// <param name="window">Window to be activated</param>
        private void SignalActivate(IWindowControl window)
        {
            // Screens receive their state changes as command strings through Execute, together
            // with the current Errormessage.
            const string ACTIVE = "Active";
            if (window != null)
                window.Execute(ACTIVE, Errormessage);
        }

        /// <summary>
        /// Signals the window to deactivate
        /// </summary>
        /// <param name="window">Window to be deactivated</param>
        private void SignalDeactivate(IWindowControl window)
        {
            const string DEACTIVE = "DeActive";
            if (window != null)
                window.Execute(DEACTIVE, Errormessage);
        }

        /// <summary>
        /// Signals the window to refresh
        /// </summary>
        /// <param name="window">Window to be refreshed</param>
        private void SignalRefresh(IWindowControl window)
        {
            const string REFRESH = "Refresh";
            if (window != null)
                window.Execute(REFRESH, Errormessage);
        }

        /// <summary>
        /// Signals the window to shut down
        /// </summary>
        /// <param name="window">Window to be shut down</param>
        private void SignalShutDown(IWindowControl window)
        {
            const string SHUTDOWN = "ShutDown";
            if (window != null)
                window.Execute(SHUTDOWN, Errormessage);
        }

        /// <summary>
        /// Signals the that error has occured on the navigator
        /// </summary>
        /// <param name="window">Window to be signalled</param>
        private void SignalError(IWindowControl window)
        {
            // An empty command string is what marks an error signal.
            if (window != null)
                window.Execute("" , Errormessage);
        }

        #endregion
        #endregion
    }
}
