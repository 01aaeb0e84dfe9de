/*
 * View model for the start screen that exposes two commands: one opens a plate-type selection
 * dialog, and the other lets the user pick an experiment file and then navigates to the protocol
 * view. Each command is built lazily on its first read and cached, so every binding gets the same
 * instance. Both execute handlers turn off always-on-top windows on the client application
 * singleton before showing a modal dialog and turn them back on once it closes. The chosen
 * experiment file reaches the protocol view through the Experiment singleton, set before
 * navigation.
 */
using System;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Windows;
using System.Windows.Input;
using System.IO;

using ClientApplication;
using CommonLibrary;
using ConfigAccess;
using ApplicationModel;
using Microsoft.Win32;
using Path = System.IO.Path;
using Convert = System.Convert;

namespace ONIXUIViewModel
{    
    public class StartScreenViewModel :  INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until StartNewExperimentCommand is first read.
        /// </summary>
        private DelegateCommand m_StartNewExperimentCommand;

        /// <summary>
        /// StartNewExperiment command 
        /// </summary>
        public ICommand StartNewExperimentCommand
        {
            get
            {
                // The first read creates the command and later reads return the cached one.
                if (m_StartNewExperimentCommand == null)
                {
                    m_StartNewExperimentCommand = new DelegateCommand(this.ExecuteStartNewExperimentCommand, this.CanExecuteStartNewExperimentCommand);
                }

                return m_StartNewExperimentCommand;
            }
        }

        private DelegateCommand m_OpenExperimentCommand;

        /// <summary>
        /// OpenExperimentCommand command 
        /// </summary>
        public ICommand OpenExperimentCommand
        {
            get
            {
                if (m_OpenExperimentCommand == null)
                {
                    m_OpenExperimentCommand = new DelegateCommand(this.ExecuteOpenExperimentCommand, this.CanExecuteOpenExperimentCommand);
                }

                return m_OpenExperimentCommand;
            }
        }

        private DelegateCommand m_NewExperimentBasedOnPreviousCommand;

        /// <summary>
        /// execute StartNewExperiment command.
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteStartNewExperimentCommand(object sender)
        {

            // Asks the client application for a window identified by these two strings.
            Window platesConfigWindow = ClientApplication.ClientApplication.Instance().GetWindow("PlatesConfigurationView.PlateTypeSelector", "PlatesConfigurationView");
            // The `as` cast yields null if MainWindowRef is not a Window, leaving the dialog
            // without an owner to center on.
            platesConfigWindow.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            platesConfigWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Always-on-top is switched off while the modal dialog is open and restored after
            // ShowDialog returns.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            platesConfigWindow.ShowDialog();
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        /// <summary>
        /// check if StartNewExperiment can be executed.
        /// By default, it returns true.
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        public bool CanExecuteStartNewExperimentCommand(object sender)
        {
            // Always true, so the command is never disabled.
            return true;
        }

        /// <summary>
        /// execute OpenExperimentCommand command.
        /// </summary>
        /// <param name="sender"></param>
        public void ExecuteOpenExperimentCommand(object sender)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Reads the saved experiment folder from the user INI file, with an empty string as
            // the default when the key is absent.
            INIFile m_INIFile = new INIFile(ConfigTool.GetUserINIPath());
            string strFolderPath = m_INIFile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", "");

            // An empty or missing saved folder falls back to the user experiment path from
            // ConfigTool.
            if (String.IsNullOrEmpty(strFolderPath))
            {
                dlg.InitialDirectory = ConfigTool.GetUserExperimentPath();
            }
            else
            {
                dlg.InitialDirectory = Convert.ToString(strFolderPath);
            }

            dlg.Filter = "Experiment Files (*.valvatroExp)|*.valvatroExp";
            dlg.FilterIndex = 1;
            dlg.DefaultExt = ".ValvatroExp";

            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            // ShowDialog returns a nullable bool, so both cancel (false) and null skip the file
            // handling and navigation.
            if (dlg.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window) == true)
            {
                // Both the selected file path and the save path receive the chosen file name
                // before the protocol view is shown.
                Experiment.Instance().SelectedFilePath = dlg.FileName;
                Experiment.Instance().SelectedSaveExperimentFilePath = dlg.FileName;
                // The protocol view receives a single parameter, "ManualMode".
                object[] parameter = new[] { "ManualMode" };
                ClientApplication.ClientApplication.Instance().Navigate("PROTOCOL_VIEW_CONTROL", parameter);
            }
            // Restored whether or not a file was chosen.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
        }

        /// <summary>
        /// check if OpenExperimentCommand can be executed.
        /// By default, it returns true.
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        public bool CanExecuteOpenExperimentCommand(object sender)
        {
            // Always true, so opening an experiment is never disabled.
            return true;
        }

        /// <summary>
        /// property change event notifier
        /// </summary>
        /// <param name="propertyName"></param>
        private void Notify(string propertyName)
        {
            // Skips raising the event when no handler is subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
