/*
 * Drives a pre-run check dialog. On each device data refresh, it picks one prompt to show before a
 * plate manifold run: save the experiment, seal the plate, clear system errors, or ready with or
 * without warnings. The constructor subscribes to the device service's refresh event. Each refresh
 * runs on the dispatcher captured at construction, reads the flags register and experiment state,
 * and sets the message, button caption and visibility properties the view binds to. The save
 * button's caption decides what ExecuteSaveCommand does, so the caption strings and the switch
 * cases must match. Close unsubscribes and empties WarningList.
 */
using System;
using System.Collections.Generic;
using ApplicationModel;
using ClientApplication;
using CommonLibrary;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using DeviceManagerInterface ;
using System.Linq;
using DataExport;

namespace ProtocolControlsViewModel
{

    public class PlateManifoldCheckViewModel :INotifyPropertyChanged
    {
       #region INotifyPropertyChanged Members
       public event PropertyChangedEventHandler PropertyChanged;
       #endregion

       #region EventHandlers
       /// <summary>
       /// Raised only by ExecuteRunCommand, and only after the experiment save confirmation
       /// succeeds.
       /// </summary>
       public event PlateManifoldRun OnPlateManifoldRun;
       /// <summary>
       /// Raised at the end of every refresh that finds the device open, whichever prompt was
       /// chosen.
       /// </summary>
       public event CheckErrorAndWarnings OnCheckErrorAndWarnings;
       #endregion

       private string m_saveBtnContent = string.Empty;
       /// <summary>
       /// Works both as button text and as a mode selector. ExecuteSaveCommand switches on the
       /// trimmed value, so the captions set below ("Save", "Seal", "Clear errors") decide the
       /// action.
       /// </summary>
       public string SaveBtnContent
       {
           get
           {
               return m_saveBtnContent;
           }
           set
           {
               m_saveBtnContent = value;
               Notify("SaveBtnContent");
           }
       }

       private string m_messageContent = string.Empty;
       public string MessageContent
       {
           get
           {
               return m_messageContent;
           }
           set
           {
               m_messageContent = value;
               Notify("MessageContent");
           }
       }

       private bool m_isRunEnabled;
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

       private string m_totalDuration = string.Empty;
       public string TotalDuration
       {
           get
           {
               return m_totalDuration;
           }
           set
           {
               m_totalDuration = value;
               Notify("TotalDuration");
           }
       }


       private Visibility m_protocolDurationVisibility = Visibility.Collapsed;
       public Visibility ProtocolDurationVisibility
       {
           get
           {
               return m_protocolDurationVisibility;
           }
           set
           {
               m_protocolDurationVisibility = value;
               Notify("ProtocolDurationVisibility");
           }
       }

       private Visibility m_warningVisibility = Visibility.Collapsed;
       public Visibility WarningVisibility
       {
           get
           {
               return m_warningVisibility;
           }
           set
           {
               m_warningVisibility = value;
               Notify("WarningVisibility");
           }
       }

       private Visibility m_plateImageVisibility = Visibility.Collapsed;
       public Visibility PlateImageVisibility
       {
           get
           {
               return m_plateImageVisibility;
           }
           set
           {
               m_plateImageVisibility = value;
               Notify("PlateImageVisibility");
           }
       }

       private Visibility m_btnGridVisibility;
       public Visibility BtnGridVisibility
       {
           get
           {
               return m_btnGridVisibility;
           }
           set
           {
               m_btnGridVisibility = value;
               Notify("BtnGridVisibility");
           }
       }

       private Visibility m_selfCheckBtnVisibility = Visibility.Collapsed;
       public Visibility SelfCheckBtnVisibility
       {
           get
           {
               return m_selfCheckBtnVisibility;
           }
           set
           {
               m_selfCheckBtnVisibility = value;
               Notify("SelfCheckBtnVisibility");
           }
       }

       private BitmapImage m_plateImage;
       public BitmapImage PlateImage
       {
           get
           {
               return m_plateImage;
           }
           set
           {
               m_plateImage = value;
               Notify("PlateImage");
           }
       }

       /// <summary>
       /// Only entries whose Type is exactly "Warning" and whose IsErrorCleared is false make a
       /// refresh choose the warnings prompt.
       /// </summary>
       private ObservableCollection<ErrorsAndWarnings> m_warningList = new ObservableCollection<ErrorsAndWarnings>();
       public ObservableCollection<ErrorsAndWarnings> WarningList
       {
           get { return m_warningList; }
           set
           {
               m_warningList = value;
               Notify("WarningList");
           }
       }

       IDeviceService m_deviceService;
       /// <summary>
       /// Raw flags register value from the latest refresh; its FLG_SYS_SEALED bit decides whether
       /// the seal prompt appears.
       /// </summary>
       short MBR_FLAGS0;
       /// <summary>
       /// Captured on the thread that constructs this object. Refresh handling is queued onto it,
       /// so the property changes reach bindings on that dispatcher's thread.
       /// </summary>
       private Dispatcher m_currentDispatcher = Dispatcher.CurrentDispatcher;

       /// <summary>
       /// While true, every refresh shows the save prompt. It is cleared only when the "Save"
       /// action blanks the save path and the save confirmation then succeeds.
       /// </summary>
       public bool IsRepetExperimet = false;
       /// <summary>
       /// Formatted by ExperimentReport.humanFormattedDuration into TotalDuration whenever a ready
       /// prompt is shown.
       /// </summary>
       public int ProtocolDuration = 0;
      
       #region "Commands"

       private DelegateCommand m_runCommand;
       public DelegateCommand RunCommand
       {
           get
           {
               // Created on first access and reused afterwards. CanExecuteRunCommand always
               // returns true, so the button is never disabled by the command itself; enabling is
               // left to IsRunEnabled.
               if (m_runCommand == null)
               {
                   m_runCommand = new DelegateCommand(this.ExecuteRunCommand, this.CanExecuteRunCommand);
               }

               return m_runCommand;
           }
       }

       private DelegateCommand m_saveCommand;
       public DelegateCommand SaveCommand
       {
           get
           {
               if (m_saveCommand == null)
               {
                   m_saveCommand = new DelegateCommand(this.ExecuteSaveCommand, this.CanExecuteSaveCommand);
               }

               return m_saveCommand;
           }
       }

       private DelegateCommand m_selfCheckCommand;
       public DelegateCommand SelfCheckCommand
       {
           get
           {
               if (m_selfCheckCommand == null)
               {
                   m_selfCheckCommand = new DelegateCommand(this.ExecuteSelfCheckCommand, this.CanExecuteSelfCheckCommand);
               }

               return m_selfCheckCommand;
           }
       }

       private DelegateCommand m_cancelCommand;
       public DelegateCommand CancelCommand
       {
         get 
         {
             if (m_cancelCommand == null)
             {
                 m_cancelCommand = new DelegateCommand(this.ExecuteCancelCommand, this.CanExecuteCancelCommand);
             }

             return m_cancelCommand;
         }
        } 
        #endregion

        public PlateManifoldCheckViewModel()
        { 
        m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();

            if (m_deviceService != null)
            {
            // Removing before adding keeps this instance subscribed at most once. If the service
            // is null, nothing is subscribed and the prompts never update.
            m_deviceService.OnRefreshDeviceData -= m_deviceService_OnRefreshDeviceData;
            m_deviceService.OnRefreshDeviceData += new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);

            }
        }


       /// <summary>
       /// save experiment
       /// </summary>
       private void SaveExperiment()
       {
           MessageContent = "Before starting the run you must save the experiment file. Do you want to save the experiment?";
           SaveBtnContent = "Save";
           SelfCheckBtnVisibility = Visibility.Collapsed;
           BtnGridVisibility = Visibility.Visible;
           ProtocolDurationVisibility = Visibility.Collapsed;
           PlateImageVisibility = Visibility.Collapsed;
           WarningVisibility = Visibility.Collapsed;
           // Disables Run; the "Save" caption sends the save button to the save branch of
           // ExecuteSaveCommand.
           IsRunEnabled = false;
       }

       /// <summary>
       /// seal plate
       /// </summary>
       private void SealPlate()
       {
           MessageContent = "Please seal plate to manifold before running experiment. Click 'Seal' or push the Seal button on the system or manifold and push down on all four corners of the manifold.";
           SaveBtnContent = "Seal";
           BtnGridVisibility = Visibility.Visible;
           SelfCheckBtnVisibility = Visibility.Collapsed;
           PlateImageVisibility = Visibility.Visible;
           PlateImage = ClientApplication.ClientApplication.Instance().SealHowtoImg;
           // The "Seal" caption set above makes the save button write the seal command. The guide
           // image comes from ClientApplication.
           IsRunEnabled = false;
           WarningVisibility = Visibility.Collapsed;
           ProtocolDurationVisibility = Visibility.Collapsed;
       }

       /// <summary>
       /// display errors
       /// </summary>
       private void DisplayErrors()
       {
           MessageContent = "There are system errors. Click on 'Clear Errors' to acknowledge. If the errors do not clear, please run a System and Manifold Self Check and contact Technical Support with the results.";
           SaveBtnContent = "Clear errors";
           BtnGridVisibility = Visibility.Visible;
           SelfCheckBtnVisibility = Visibility.Visible;
           PlateImageVisibility = Visibility.Collapsed;
           // The "Clear errors" caption routes the save button to the reinitialise branch. The
           // self-check button is shown only in this state.
           IsRunEnabled = false;
           WarningVisibility = Visibility.Collapsed;
           ProtocolDurationVisibility = Visibility.Collapsed;
       }

       /// <summary>
       /// display warnings
       /// </summary>
       private void DisplayWarnings()
       {
           MessageContent = "Experiment is ready.";
           // Leaves SaveBtnContent and SelfCheckBtnVisibility as the previous prompt set them;
           // they are hidden along with the button grid. Only the message text and the warning
           // panel's visibility differ from DisplayValidCondition.
           BtnGridVisibility = Visibility.Collapsed;
           ProtocolDurationVisibility = Visibility.Visible;
           TotalDuration = ExperimentReport.humanFormattedDuration(ProtocolDuration);
           IsRunEnabled = true;
           PlateImageVisibility = Visibility.Collapsed;
           WarningVisibility = Visibility.Visible;
       }

       /// <summary>
       /// display valid conditions
       /// </summary>
       private void DisplayValidCondition()
       {
           MessageContent = "Experiment is ready!";
           BtnGridVisibility = Visibility.Collapsed;
           ProtocolDurationVisibility = Visibility.Visible;
           TotalDuration = ExperimentReport.humanFormattedDuration(ProtocolDuration);
           PlateImageVisibility = Visibility.Collapsed;
           WarningVisibility = Visibility.Collapsed;
           IsRunEnabled = true;
       }

       /// <summary>
       /// m_device service_ on refresh device data
       /// </summary>
        private void m_deviceService_OnRefreshDeviceData()
        {
            // Queued with BeginInvoke, so the handler returns at once and the checks run later on
            // the captured dispatcher. Any exception inside is swallowed, leaving the prompt from
            // the previous refresh on screen.
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    MBR_FLAGS0 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                    bool isPlateSealed = DeviceDataUtil.GetBitValue(MBR_FLAGS0, (int)MBR_flags0.FLG_SYS_SEALED);
                    var saveExpFilePath = Experiment.Instance().SelectedSaveExperimentFilePath;
                    if (m_deviceService != null && m_deviceService.IsOpen())
                    {
                        // Prompts are tested in priority order: save, seal, errors, warnings,
                        // ready. This first test asks for a save when there is no file path, when
                        // the experiment is based on a previous one but has no save path, or when
                        // it is a repeat. Example: path set, file unchanged, plate unsealed, so
                        // SealPlate is shown.
                        if (string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath) || ((string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath) && Experiment.Instance().IsExperimentBasedOnPrevious) || IsRepetExperimet == true))
                        {
                            SaveExperiment();
                        }
                        else if (((!string.IsNullOrEmpty(Experiment.Instance().SelectedFilePath)) || (!string.IsNullOrEmpty(Experiment.Instance().SelectedSaveExperimentFilePath) && Experiment.Instance().IsExperimentBasedOnPrevious)) &&
                            Experiment.Instance().IsExperimentFileChanged)
                            {
                                // Reached only when SelectedFilePath is non-empty, since the first
                                // test failed. The condition above therefore comes down to
                                // IsExperimentFileChanged alone.
                                SaveExperiment();
                            }

                            else if (!isPlateSealed)
                            {
                                // Sealing is checked only once saving is settled, so an unsaved
                                // and unsealed experiment shows the save prompt first.
                                SealPlate();
                            }

                            else if (m_deviceService.ErrorCount > 0)
                            {
                                // Any device error outranks warnings, so pending warnings stay
                                // hidden until ErrorCount is zero.
                                DisplayErrors();
                            }
                            else if (WarningList.Where(r => r.Type == "Warning" && r.IsErrorCleared == false).Count() > 0)
                            {
                                // The match on Type is exact and case-sensitive; cleared warnings
                                // do not count.
                                DisplayWarnings();
                            }
                            else
                            {
                                DisplayValidCondition();
                            }
                        
                            // Runs after whichever prompt was chosen, overriding its IsRunEnabled.
                            // A running sequence or a completed run keeps Run disabled even when
                            // the experiment is ready.
                            if (Experiment.Instance().IsProcedureModeRunSequenseRunning || Experiment.Instance().IsExperimentRunComplete)
                            {
                                IsRunEnabled = false;
                            }
                        

                        if (OnCheckErrorAndWarnings != null)
                        {
                            OnCheckErrorAndWarnings();
                        }

                    }
                }
                catch (Exception)
                {
                }
            }), new object[] { });
        }

       /// <summary>
       /// load
       /// </summary>
       public void Load()
       {
       }

       /// <summary>
       /// executes the run command
       /// </summary>
       /// <param name="sender"></param>
       public void ExecuteRunCommand(object sender)
       {
           // With no subscriber there is neither a save confirmation nor a run. Declining the
           // confirmation also skips the run. In both cases the window below still closes.
           if (OnPlateManifoldRun != null)
           {
               if (Experiment.Instance().SaveExperimentFileConfirmation())
               {
                   OnPlateManifoldRun();
               }
           }

           // The window arrives as the command parameter; any other sender leaves the dialog open.
           Window w = sender as Window;
           if (w != null)
           {
               // DialogResult is set to true on every close path in this class, Cancel included,
               // so the value does not tell the caller which button closed it.
               w.DialogResult = true;
               w.Close();
           }
       }

       /// <summary>
       /// determines of the command can execute
       /// </summary>
       /// <param name="sender"></param>
       /// <returns></returns>
       public bool CanExecuteRunCommand(object sender)
       {
           return true;
       }

       /// <summary>
       /// executes the save command
       /// </summary>
       /// <param name="sender"></param>
       public void ExecuteSaveCommand(object sender)
       {
           // Trimmed before matching. A caption matching no case does nothing.
           switch (SaveBtnContent.Trim())
           {
               case "Settings":
                   // Closes this dialog before opening the settings window modally, with the main
                   // window as owner.
                   Window window = sender as Window;
                   if (window != null)
                   {
                       window.DialogResult = true;
                       window.Close();
                   }
                   Window settingsWindow = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.SettingsDialog", "InstrumentConfigurationView");
                   settingsWindow.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
                   settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                   // Always-on-top windows are turned off while the modal dialog is open and
                   // turned back on after ShowDialog returns. The floating run view's
                   // always-on-top command reads this same flag in its CanExecute.
                   ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                   settingsWindow.ShowDialog();
                   ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                   break;
               case "Save":
                   if (IsRepetExperimet == true)
                   {
                       // Blanks the save path before confirming. On success the repeat flag
                       // clears, so the next refresh can move past the save prompt. On failure the
                       // old path is put back.
                       string tempFilePath = Experiment.Instance().SelectedSaveExperimentFilePath;
                       Experiment.Instance().SelectedSaveExperimentFilePath = string.Empty;
                       if (Experiment.Instance().SaveExperimentFileConfirmation())
                       {
                           IsRepetExperimet = false;
                       }
                       else
                       {
                           Experiment.Instance().SelectedSaveExperimentFilePath = tempFilePath;
                       }
                   }
                   else
                   {
                       if (Experiment.Instance().SaveExperimentFileConfirmation())
                       {
                           // Automatic PDF export happens only after a successful non-repeat save
                           // and only when the IsAutomaticallyPdfSave setting is on.
                           if (ClientApplication.ClientApplication.Instance().IsAutomaticallyPdfSave)
                           {
                               ExperimentReport.Instance().ExportDocument(false);
                           }
                       }
                   }
                   break;
               case "Seal":
                   // A null or closed device service makes this a no-op.
                   if (m_deviceService != null )
                   {
                       if(m_deviceService.IsOpen())
                       {
                           List<short> values = new List<short>();
                           // Writes the single value 13 to the command register (count 1). Nothing
                           // changes here; the prompt moves on only when a later refresh reads the
                           // sealed bit.
                           System.Int16 parameterValue = 13;
                           values.Add(parameterValue);
                           m_deviceService.WriteHoldingRegisters((ushort)DeviceManagerInterface.HoldingRegisters.MBR_Command_Code, values, 1);
                       }
                   }
                   break;
               case "Clear errors":
                   List<short> listMBRControl = new List<short>();
                   listMBRControl.Clear();
                   // Writes CMD_SYS_INIT (re-initialise, as ClientApplication.ClearErrors does) to the command register, then replaces the experiment's error list
                   // with a new empty collection. Anything holding the old collection keeps its
                   // old entries.
                   listMBRControl.Add((short)(Int16)Commands.CMD_SYS_INIT);
                   m_deviceService.WriteHoldingRegisters((ushort)HoldingRegisters.MBR_Command_Code, listMBRControl, 1);

                   Experiment.Instance().ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();

                   break;
           }
       }

       /// <summary>
       /// decides whwtther the command can be executed or not
       /// </summary>
       /// <param name="sender"></param>
       /// <returns></returns>
       public bool CanExecuteSaveCommand(object sender)
       {
           return true;
       }

       /// <summary>
       /// executes the self check command
       /// </summary>
       /// <param name="sender"></param>
       public void ExecuteSelfCheckCommand(object sender)
       {
           Window window = sender as Window;
           if (window != null)
           {
               window.DialogResult = true;
               window.Close();
           }

           // Same sequence as the Settings case: close this dialog, then open the self-check view
           // modally with always-on-top windows turned off until it returns.
           Window settingsWindow = ClientApplication.ClientApplication.Instance().GetWindow("InstrumentConfigurationView.InstrumentSelfCheckView", "InstrumentConfigurationView");
           settingsWindow.Owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
           settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
           ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
           settingsWindow.ShowDialog();
           ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
       }

       /// <summary>
       /// determines whether the command can be executed or not
       /// </summary>
       /// <param name="sender"></param>
       /// <returns></returns>
       public bool CanExecuteSelfCheckCommand(object sender)
       {
           return true;
       }

       /// <summary>
       /// executes the cancel command
       /// </summary>
       /// <param name="sender"></param>
       public void ExecuteCancelCommand(object sender)
       {
           // A non-window sender leaves the dialog open.
           Window w = sender as Window;
           if (w != null)
           {
               w.DialogResult = true;
               w.Close();
           }
       }

       /// <summary>
       /// determines whether the command can be executed or not
       /// </summary>
       /// <param name="sender"></param>
       /// <returns></returns>
       public bool CanExecuteCancelCommand(object sender)
       {
           return true;
       }

       /// <summary>
       /// notifies the property name
       /// </summary>
       /// <param name="propertyName"></param>
       private void Notify(string propertyName)
       {
           if (PropertyChanged != null)
           {
               PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
           }
       }

       /// <summary>
       /// closes the instance  
       /// </summary>
       public void Close()
       {
           if (WarningList != null)
           {
               // Empties the existing collection in place rather than replacing it, so bound views
               // see it go empty.
               WarningList.Clear();
           }

           if (m_deviceService != null)
           {
               // After this, refresh events no longer reach this instance. A refresh already
               // queued on the dispatcher still runs.
               m_deviceService.OnRefreshDeviceData -= m_deviceService_OnRefreshDeviceData;
           }
       }
    }
}
