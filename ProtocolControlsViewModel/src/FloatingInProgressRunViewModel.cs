using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using System;
using System.ComponentModel;

namespace ProtocolControlsViewModel
{
    /// <summary>
    /// Floating in-progress run view model
    /// </summary>
    public class FloatingInProgressRunViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Dynamic timeline view model
        /// </summary>
        public DynamicTimelineViewModel DynamicLineViewModel
        {
            get { return DynamicTimelineViewModel.Instance(); }
        }

        /// <summary>
        /// Always on top command 
        /// </summary>
        private DelegateCommand m_alwaysOnTopCommand;

        /// <summary>
        /// AlwaysonTopButtonString
        /// </summary>
        private string m_AlwaysonTopButtonString;

        /// <summary>
        /// AlwaysonTopButtonString
        /// </summary>
        public string AlwaysonTopButtonString
        {
            get
            {
                return m_AlwaysonTopButtonString;
            }
            set
            {
                m_AlwaysonTopButtonString = value;
                Notify("AlwaysonTopButtonString");
            }
        }

        /// <summary>
        /// temporarily set to AlwaysOnTop 
        /// </summary>
        private Boolean m_TemporarilySetToAlwaysOnTop;

        /// <summary>
        /// Initializes a new instance of the <see cref="FloatingInProgressRunViewModel"/> class.
        /// </summary>
        public FloatingInProgressRunViewModel()
        {
            // The application singleton holds this handler after subscribing. OnClosed must run
            // when the window closes, or the singleton keeps this instance alive and keeps calling
            // it on release and restore.
            ClientApplication.ClientApplication.Instance().OnReleaseAlwaysOnTopWindows += OnReleaseAlwaysOnTop;

            //Setting always on top button default string as "Always on Top"
            AlwaysonTopButtonString = "Always on Top";

            if(DynamicLineViewModel != null)
            { 
                DynamicLineViewModel.LoadTimeLinesAsPerUnit();
            }
        }

        public void OnClosed()
        {
            ClientApplication.ClientApplication.Instance().OnReleaseAlwaysOnTopWindows -= OnReleaseAlwaysOnTop;
        }
        /// <summary>
        /// Gets the always on top command.
        /// </summary>
        public DelegateCommand AlwaysOnTopCommand
        {
            get
            {
                if (m_alwaysOnTopCommand == null)
                {
                    m_alwaysOnTopCommand = new DelegateCommand(ExecuteAlwaysOnTopCommand, CanExecuteAlwaysOnTopCommand);
                }

                return m_alwaysOnTopCommand;
            }
        }

        /// <summary>
        /// Executes the always on top command.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public void ExecuteAlwaysOnTopCommand(object sender)
        {
            // Every explicit toggle clears the temporary flag. Only a release started by
            // OnReleaseAlwaysOnTop can therefore be restored later.
            m_TemporarilySetToAlwaysOnTop = false;

            if (DynamicLineViewModel != null)
            {
                // The button caption also serves as the toggle state. Changing the caption text
                // here or in the setters below breaks the toggle.
                if (AlwaysonTopButtonString == "Always on Top")
                {
                    // When always-on-top windows are disallowed, the command does nothing and the
                    // caption stays "Always on Top".
                    if (ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows)
                    {
                        DynamicLineViewModel.IsAlwayonTop = true;
                        AlwaysonTopButtonString = "Release";
                    }
                }
                else
                {
                    DynamicLineViewModel.IsAlwayonTop = false;
                    AlwaysonTopButtonString = "Always on Top";
                }
            }
        }

        /// <summary>
        /// Determines whether the always on top command can execute.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <returns>
        ///   <c>true</c> if always on top windows are allowed; otherwise, <c>false</c>.
        /// </returns>
        public bool CanExecuteAlwaysOnTopCommand(object sender)
        {
            return ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows;
        }

        /// <summary>
        /// Notifies the specified property name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A true argument releases a window that is on top and remembers that it did so. A false
        /// argument turns on top back on only when the window was released that way. The restore
        /// goes through the command, so it has no effect while AllowAlwaysOnTopWindows is false.
        /// </summary>
        public void OnReleaseAlwaysOnTop(Boolean trueReleaseFalseRestore)
        {
            if(DynamicLineViewModel != null)
            {
                if (DynamicLineViewModel.IsAlwayonTop)
                {
                    if (trueReleaseFalseRestore)
                    {
                        ExecuteAlwaysOnTopCommand(this);
                        // This must be set after the call, because ExecuteAlwaysOnTopCommand
                        // clears the flag.
                        m_TemporarilySetToAlwaysOnTop = true;
                    }
                }
                else if (m_TemporarilySetToAlwaysOnTop && !trueReleaseFalseRestore)
                {
                    ExecuteAlwaysOnTopCommand(this);
                }
            }
        }
    }
}
