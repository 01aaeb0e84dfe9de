/*
 * Hosts four child views (manual mode, plate layout, procedure editor and start run) in separate
 * containers, shows one at a time and marks its button with the #0033AB brush while the other
 * buttons get #595959. The constructor loads the selected plate definition or experiment into the
 * view model before binding it. Initialize then creates every missing child through LoadAllTabs
 * and picks the visible one from its first parameter and from the run state held by the shared
 * Experiment singleton. The four button handlers switch views directly. When ClientApplication
 * raises OnClosingExperiment, the control unsubscribes from both singletons and tears down every
 * child so that the next Initialize builds fresh ones.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NavigatorInterface;
using ProtocolViewModel;
using ClientApplication;
using System.Windows.Input;
using DeviceManagerInterface;
using System.Windows.Media;
using ConfigAccess;
using System.IO;
using CommonUIControl;

namespace ProtocolView
{
    /// <summary> 
    /// Interaction logic for protocolviewcontrol.xaml
    /// </summary>
    public partial class ProtocolViewControl : UserControl, IWindowControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the view model that becomes the DataContext. It is also closed by
        /// ProtocolViewControl_OnClosingExperiment.
        /// </summary>
        private ProtocolViewControlViewModel m_protocolViewControlViewModel;

        /// <summary>
        /// Each child view lives in its own container. Each one stays null until LoadAllTabs or its
        /// button handler creates it, and CloseAllTabs sets it back to null.
        /// </summary>
        private ManualModeEditor manualmodecontrol;
        private ProcedureEditor procedureeditorcontrol;
        private StartRunView startruncontrol;
        private PlateLayoutView platelayoutcontrol;

        /// <summary>
        /// These flags record whether each child has been created. While a flag is true, creation
        /// of that child is skipped. CloseAllTabs resets every flag to false, so the next
        /// LoadAllTabs replaces the container contents with new instances.
        /// </summary>
        private bool IsPlateLayoutLoaded = false;
        private bool IsManualModeLoaded = false;
        private bool IsProcedureEditorLoaded = false;
        private bool IsStartRunLoaded = false;

        /// <summary>
        /// Floating manual-control window. A new one is created only when none exists or the
        /// previous one is no longer loaded.
        /// </summary>
        ManualControlFloatingWindowView m_MiniManualWindow;

        /// <summary>
        /// The setter raises PropertyChanged with a name that matches this property exactly, so
        /// bindings to the property see the new instance.
        /// </summary>
        public ProtocolViewModel.ProtocolViewControlViewModel protocolViewControlViewModel
        {
            get
            {
                return m_protocolViewControlViewModel;
            }
            set
            {
                m_protocolViewControlViewModel = value;
                Notify("protocolViewControlViewModel");
            }
        }

        /// <summary>
        /// This method will notify the listeners that the view model has a new value
        /// </summary>
        /// <param name="propertyName">Name of property set</param>
        private void Notify(string propertyName)
        {
            // With no subscribers the event is null, and invoking it would throw. Raising is
            // therefore skipped in that case.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// The file chosen in the Experiment singleton decides what the view model loads before
        /// DataContext is assigned. This constructor subscribes to experiment closing only when it
        /// runs to its end.
        /// </summary>
        public ProtocolViewControl()
        {
            InitializeComponent();
            protocolViewControlViewModel = new ProtocolViewControlViewModel();

            // When a path is selected, only a file that exists and ends in .PlateDefinition or the
            // experiment extension is loaded. The comparison ignores case. For example,
            // "plate.platedefinition" takes the first branch, while an existing file with any
            // other extension loads nothing and raises no message.
            if (!String.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedFilePath))
            {
                if (File.Exists(ApplicationModel.Experiment.Instance().SelectedFilePath))
                {
                    if (ApplicationModel.Experiment.Instance().SelectedFilePath.EndsWith(".PlateDefinition", StringComparison.InvariantCultureIgnoreCase))
                    {
                        protocolViewControlViewModel.LoadPlateDefinitionFile();
                    }
                    else if (ApplicationModel.Experiment.Instance().SelectedFilePath.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                    {
                        protocolViewControlViewModel.LoadExperimentFile();
                    }
                }
            }
            else
            {
                // With no selected path, the plate file name is read from the user INI file,
                // section SelectedPlateType, key PlateFileName. An empty string is the default
                // when the key is absent.
                INIFile ConfigFile = new INIFile(ConfigTool.GetUserINIPath());
                string plateFileName = ConfigFile.IniReadValue("SelectedPlateType", "PlateFileName", "");
                // When no plate is configured, the user is warned and the constructor returns
                // early. In that case DataContext stays unset and OnClosingExperiment is never
                // subscribed for this instance.
                if (String.IsNullOrEmpty(plateFileName))
                {
                    ValvatroMessageBox.Show("Select Plate", "VALVATRO2", Buttons.OK, Icons.Warning);
                    return;
                }
                protocolViewControlViewModel.LoadPlateDefinitionFile();
            }
            
            // DataContext is assigned only after loading, so the bindings read the already loaded
            // data.
            this.DataContext = protocolViewControlViewModel;
            // Cleanup depends on this subscription. The handler removes it again, so a closed
            // control is not called on the next closing.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += ProtocolViewControl_OnClosingExperiment;
        }

        /// <summary>
        /// Handler for the timeline view model's OnLoadRunTab event. It reuses the Start Run button
        /// path; that handler ignores the null sender and arguments.
        /// </summary>
        void DynamicTimelineViewModel_OnRunExperiment()
        {
            StartRunButton_Click(null, null); 
        }

        /// <summary>
        /// Entry point that selects the view to show, with parameter[0] converted to a string used
        /// as the key. The wait cursor is shown during the work and cleared in finally, even after
        /// an exception. Exceptions only reach the console, so a failure part way leaves whatever
        /// visibility was already set.
        /// </summary>
        public void Initialize(params object[] parameter)
        {
            try
            {
                Cursor = Cursors.Wait;
                // All four children must exist before the switch, because several branches set
                // visibility on them.
                LoadAllTabs();
                if (parameter != null && parameter.Length > 0)
                {
                    switch (parameter[0].ToString())
                    {
                        
                        // Two experiment-state values choose the view. If the run is not complete
                        // and there is no save path, manual mode is shown. If the run is complete
                        // and a save path exists, start run is shown and its timeline is loaded.
                        // Any mixed state, for example complete with an empty save path, falls to
                        // the last branch and shows manual mode.
                        case "ManualMode":
                            if (manualmodecontrol != null)
                            {
                                if (!ApplicationModel.Experiment.Instance().IsExperimentRunComplete && string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath))
                                {
                                    manualmodecontrol.Visibility = Visibility.Visible;
                                    btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                                    btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                                    startruncontrol.Visibility = Visibility.Hidden;
                                }
                                else if (ApplicationModel.Experiment.Instance().IsExperimentRunComplete && !String.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath))
                                {
                                    manualmodecontrol.Visibility = Visibility.Hidden;
                                    btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                                    btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                                    startruncontrol.Visibility = Visibility.Visible;
                                    startruncontrol.StartRunViewModel.LoadDynamicTimeline();
                                }
                                else
                                {
                                    manualmodecontrol.Visibility = Visibility.Visible;
                                    btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                                    btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                                    startruncontrol.Visibility = Visibility.Hidden;
                                }
                            }

                            // In this mode the procedure editor and plate layout are always
                            // hidden, whichever view the run state chose above.
                            if (procedureeditorcontrol != null)
                            {
                                procedureeditorcontrol.Visibility = Visibility.Hidden;
                            }

                            if (platelayoutcontrol != null)
                            {
                                platelayoutcontrol.Visibility = Visibility.Hidden;
                            }

                            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            break;
                        // The plate layout is shown regardless of run state, and all other views
                        // are hidden.
                        case "PlateLayout":
                            if (manualmodecontrol != null)
                            {
                                manualmodecontrol.Visibility = Visibility.Hidden;
                            }

                            if (procedureeditorcontrol != null)
                            {
                                procedureeditorcontrol.Visibility = Visibility.Hidden;
                            }

                            if (platelayoutcontrol != null)
                            {
                                platelayoutcontrol.Visibility = Visibility.Visible;
                            }

                            if (startruncontrol != null)
                            {
                                startruncontrol.Visibility = Visibility.Hidden;
                            }

                            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                            btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            break;
                        // The procedure editor is shown regardless of run state, and all other
                        // views are hidden.
                        case "ProtocolEditor":
                            if (manualmodecontrol != null)
                            {
                                manualmodecontrol.Visibility = Visibility.Hidden;
                            }

                            if (procedureeditorcontrol != null)
                            {
                                procedureeditorcontrol.Visibility = Visibility.Visible;
                            }

                            if (platelayoutcontrol != null)
                            {
                                platelayoutcontrol.Visibility = Visibility.Hidden;
                            }

                            if (startruncontrol != null)
                            {
                                startruncontrol.Visibility = Visibility.Hidden;
                            }

                            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                            btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            break;
                        // This is the reverse rule of the ManualMode case. Start run is shown when
                        // both state values agree (complete with a save path, or incomplete
                        // without one). A mixed state, such as incomplete with a save path, shows
                        // manual mode instead.
                        case "StartRun":
                            if ((ApplicationModel.Experiment.Instance().IsExperimentRunComplete &&
                                !string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath)) ||
                                (!ApplicationModel.Experiment.Instance().IsExperimentRunComplete && 
                                string.IsNullOrEmpty(ApplicationModel.Experiment.Instance().SelectedSaveExperimentFilePath)))
                            {
                                manualmodecontrol.Visibility = Visibility.Hidden;
                                btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                                btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                                startruncontrol.Visibility = Visibility.Visible;
                                startruncontrol.StartRunViewModel.LoadDynamicTimeline();
                            }
                            else
                            {
                                manualmodecontrol.Visibility = Visibility.Visible;
                                btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                                btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                                startruncontrol.Visibility = Visibility.Hidden;
                            }
                            
                            // The timeline is reloaded here unless a procedure-mode run sequence
                            // is running, whichever view was chosen above.
                            if(!ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                            {
                                startruncontrol.StartRunViewModel.LoadDynamicTimeline();
                            }

                            if (procedureeditorcontrol != null)
                            {
                                procedureeditorcontrol.Visibility = Visibility.Hidden;
                            }

                            if (platelayoutcontrol != null)
                            {
                                platelayoutcontrol.Visibility = Visibility.Hidden;
                            }

                            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            break;
                        // Any other key, including an empty string, is decided by run completion
                        // alone. A completed run shows start run with its button marked, and
                        // otherwise manual mode is shown.
                        default:
                            if (manualmodecontrol != null)
                            {
                                manualmodecontrol.Visibility = (ApplicationModel.Experiment.Instance().IsExperimentRunComplete) ? Visibility.Hidden : Visibility.Visible;
                            }

                            if (procedureeditorcontrol != null)
                            {
                                procedureeditorcontrol.Visibility = Visibility.Hidden;
                            }

                            if (platelayoutcontrol != null)
                            {
                                platelayoutcontrol.Visibility = Visibility.Hidden;
                            }

                            if (startruncontrol != null)
                            {
                                startruncontrol.Visibility = (ApplicationModel.Experiment.Instance().IsExperimentRunComplete) ? Visibility.Visible : Visibility.Hidden; ;
                            }

                            btnManual.Background = (ApplicationModel.Experiment.Instance().IsExperimentRunComplete) ? (SolidColorBrush)new BrushConverter().ConvertFromString("#595959") : (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
                            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            btnStart.Background = (ApplicationModel.Experiment.Instance().IsExperimentRunComplete) ? (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB") : (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
                            break;
                    }
                }

                //Add the Register Event for minimize and maximize the ManualControl Window
                ClientApplication.ClientApplication.Instance().IsExperimentOpen = true;
                // Removing the handler before adding it keeps exactly one subscription, however
                // many times Initialize runs. Removing a handler that is not attached does nothing
                // for a .NET event.
                ApplicationModel.Experiment.Instance().OnOpenPlateUnitMiniView -= ProtocolViewControl_OnOpenPlateUnitViewMiniView;
                ApplicationModel.Experiment.Instance().OnOpenPlateUnitMiniView += ProtocolViewControl_OnOpenPlateUnitViewMiniView;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                Cursor = null;
            }
        }

        /// <summary>
        /// For each child whose flag is false, the last element of its container is removed, which
        /// is the instance left from a previous load, if any. A new child is then created and
        /// added, and the flag is set. Visibility is left to the caller.
        /// </summary>
        private void LoadAllTabs()
        {
            if (IsManualModeLoaded == false)
            {
                if (manualContainer.Children.Count > 0)
                {
                    manualContainer.Children.RemoveAt(manualContainer.Children.Count - 1);
                }

                manualmodecontrol = new ManualModeEditor();
                manualContainer.Children.Add(manualmodecontrol);
                IsManualModeLoaded = true;
            }

            if (IsPlateLayoutLoaded == false)
            {
                if (platelayoutcontainer.Children.Count > 0)
                {
                    platelayoutcontainer.Children.RemoveAt(platelayoutcontainer.Children.Count - 1);
                }

                platelayoutcontrol = new PlateLayoutView();
                // The plate layout view receives a one-element array holding a new
                // PlateLayoutViewModel through its Initialize.
                PlateLayoutViewModel[] platelayoutviewparam = new PlateLayoutViewModel[] { new PlateLayoutViewModel() };
                platelayoutcontrol.Initialize(platelayoutviewparam);
                platelayoutcontainer.Children.Add(platelayoutcontrol);
                IsPlateLayoutLoaded = true;
            }

            if (IsProcedureEditorLoaded == false)
            {
                if (ProcedureContainer.Children.Count > 0)
                {
                    ProcedureContainer.Children.RemoveAt(ProcedureContainer.Children.Count - 1);
                }

                // The procedure editor is built for CurrentProtocol.RunProtocol, with false as its
                // second argument. The Protocol Editor button handler builds it the same way.
                procedureeditorcontrol = new ProcedureEditor(CurrentProtocol.RunProtocol, false);
                ProcedureContainer.Children.Add(procedureeditorcontrol);
                IsProcedureEditorLoaded = true;
            }

            if (IsStartRunLoaded == false)
            {
                // Before a replacement start run view is created, the handler is detached from the
                // old timeline view model. Otherwise the old view could still trigger
                // StartRunButton_Click on this control.
                if (startruncontrol != null && startruncontrol.StartRunViewModel != null &&
                    startruncontrol.StartRunViewModel.DynamicTimelineViewModel != null)
                {
                    startruncontrol.StartRunViewModel.DynamicTimelineViewModel.OnLoadRunTab -= DynamicTimelineViewModel_OnRunExperiment;
                }

                if (StartupContainer.Children.Count > 0)
                {
                    StartupContainer.Children.RemoveAt(StartupContainer.Children.Count - 1);
                }

                startruncontrol = new StartRunView();
                // The new timeline view model's OnLoadRunTab is routed back into this control's
                // Start Run path.
                startruncontrol.StartRunViewModel.DynamicTimelineViewModel.OnLoadRunTab += DynamicTimelineViewModel_OnRunExperiment;
                StartupContainer.Children.Add(startruncontrol);
                IsStartRunLoaded = true;
            }
        }

        /// <summary>
        /// Opens the floating manual-control window, or brings an existing loaded one forward. A
        /// minimized window is restored to Normal first, and the method returns without creating a
        /// second window.
        /// </summary>
        void ProtocolViewControl_OnOpenPlateUnitViewMiniView()
        {
            if (m_MiniManualWindow != null && m_MiniManualWindow.IsLoaded)
            {
                //Restore the Window Form
                if (m_MiniManualWindow.WindowState == WindowState.Minimized)
                {
                    m_MiniManualWindow.WindowState = WindowState.Normal;
                }

                m_MiniManualWindow.Activate();
                m_MiniManualWindow.BringIntoView();
                return;
            }

            m_MiniManualWindow = new ManualControlFloatingWindowView();
            // The view's DataContext is cast with as. IsUniversalMode is copied from
            // AllWellGroupAccessMode only when the window is created. A reused window keeps the
            // value it had at creation.
            ManualControlFloatingWindowViewModel miniManualWindowViewModel = m_MiniManualWindow.DataContext as ManualControlFloatingWindowViewModel;
            miniManualWindowViewModel.IsUniversalMode = ApplicationModel.Experiment.Instance().AllWellGroupAccessMode;
            // The window is placed at the bottom-left of the primary screen, 540 by 500. For
            // example, on a screen 1080 high, Top is 1080 − 500 = 580 and Left is 0.
            m_MiniManualWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            m_MiniManualWindow.Width = 540;
            m_MiniManualWindow.Height = 500;
            m_MiniManualWindow.Left = 0;
            m_MiniManualWindow.Top = SystemParameters.PrimaryScreenHeight - m_MiniManualWindow.Height;
            m_MiniManualWindow.Show();
            m_MiniManualWindow.Activate();
        }

        /// <summary>
        /// Command handler called through IWindowControl. "Active" sets the mouse cursor to Wait
        /// and then to Hand. "DeActive", "Refresh" and any other command do nothing.
        /// </summary>
        public void Execute(String command, String message)
        {
            switch (command)
            {
                case "Active":
                    Mouse.SetCursor(Cursors.Wait);
                    Mouse.SetCursor(Cursors.Hand);    
                    break;
                case "DeActive":
                    break;
                case "Refresh":
                    break;
            }
        }

        /// <summary>
        /// Intentionally empty; refreshing this control has no effect.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Creates the manual mode editor if needed, in the same way as LoadAllTabs, then shows it
        /// and hides the others. Unlike the ManualMode key of Initialize, it does not look at run
        /// completion or the save path.
        /// </summary>
        private void ManualModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsManualModeLoaded == false)
            {
                if (manualContainer.Children.Count > 0)
                {
                    manualContainer.Children.RemoveAt(manualContainer.Children.Count - 1);
                }

                manualmodecontrol = new ManualModeEditor();
                manualContainer.Children.Add(manualmodecontrol);
                IsManualModeLoaded = true;
            }

            if (manualmodecontrol != null)
            {
                manualmodecontrol.Visibility = Visibility.Visible;
            }

            if (procedureeditorcontrol != null)
            {
                procedureeditorcontrol.Visibility = Visibility.Hidden;
            }

            if (platelayoutcontrol != null)
            {
                platelayoutcontrol.Visibility = Visibility.Hidden;
            }

            if (startruncontrol != null)
            {
                startruncontrol.Visibility = Visibility.Hidden;
            }

            btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
        }

        /// <summary>
        /// Creates the plate layout view if needed, with a fresh PlateLayoutViewModel, then shows
        /// it and hides the other three views.
        /// </summary>
        private void PlateLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsPlateLayoutLoaded == false)
            {
                if (platelayoutcontainer.Children.Count > 0)
                {
                    platelayoutcontainer.Children.RemoveAt(platelayoutcontainer.Children.Count - 1);
                }

                platelayoutcontrol = new PlateLayoutView();
                PlateLayoutViewModel[] platelayoutviewparam = new PlateLayoutViewModel[]{new PlateLayoutViewModel()};
                platelayoutcontrol.Initialize(platelayoutviewparam);
                platelayoutcontainer.Children.Add(platelayoutcontrol);
                IsPlateLayoutLoaded = true;
            }

            if (manualmodecontrol != null)
            {
                manualmodecontrol.Visibility = Visibility.Hidden;
            }

            if (procedureeditorcontrol != null)
            {
                procedureeditorcontrol.Visibility = Visibility.Hidden;
            }

            if (platelayoutcontrol != null)
            {
                platelayoutcontrol.Visibility = Visibility.Visible;
            }

            if (startruncontrol != null)
            {
                startruncontrol.Visibility = Visibility.Hidden;
            }

            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
            btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
        }

        /// <summary>
        /// Creates the procedure editor if needed, then shows it and hides the other three views.
        /// </summary>
        private void ProtocolEditorButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsProcedureEditorLoaded == false)
            {
                if (ProcedureContainer.Children.Count > 0)
                {
                    ProcedureContainer.Children.RemoveAt(ProcedureContainer.Children.Count - 1);
                }

                procedureeditorcontrol = new ProcedureEditor(CurrentProtocol.RunProtocol, false);
                ProcedureContainer.Children.Add(procedureeditorcontrol);
                IsProcedureEditorLoaded = true;
            }

            if (manualmodecontrol != null)
            {
                manualmodecontrol.Visibility = Visibility.Hidden;
            }

            if (procedureeditorcontrol != null)
            {
                procedureeditorcontrol.Visibility = Visibility.Visible;
            }

            if (platelayoutcontrol != null)
            {
                platelayoutcontrol.Visibility = Visibility.Hidden;
            }

            if (startruncontrol != null)
            {
                startruncontrol.Visibility = Visibility.Hidden;
            }

            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
            btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
        }

        /// <summary>
        /// Called by the Start Run button and by the timeline's OnLoadRunTab through
        /// DynamicTimelineViewModel_OnRunExperiment. A newly created view does not get
        /// LoadDynamicTimeline here. An existing view reloads its timeline unless a procedure-mode
        /// run sequence is running.
        /// </summary>
        private void StartRunButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsStartRunLoaded == false)
            {
                // The handler is detached from any previous timeline view model before the view is
                // replaced, as in LoadAllTabs.
                if (startruncontrol != null && startruncontrol.StartRunViewModel != null &&
                    startruncontrol.StartRunViewModel.DynamicTimelineViewModel != null)
                {
                    startruncontrol.StartRunViewModel.DynamicTimelineViewModel.OnLoadRunTab -= DynamicTimelineViewModel_OnRunExperiment;
                }

                if (StartupContainer.Children.Count > 0)
                {
                    StartupContainer.Children.RemoveAt(StartupContainer.Children.Count - 1);
                }

                startruncontrol = new StartRunView();                
                StartupContainer.Children.Add(startruncontrol);
                IsStartRunLoaded = true;
                // The subscription is made after the view is added. The new view model receives
                // the same single routing back into this handler.
                startruncontrol.StartRunViewModel.DynamicTimelineViewModel.OnLoadRunTab += DynamicTimelineViewModel_OnRunExperiment;
            }
            else
            {
                if (!ApplicationModel.Experiment.Instance().IsProcedureModeRunSequenseRunning)
                {
                    startruncontrol.StartRunViewModel.LoadDynamicTimeline();
                }
            }

            if (manualmodecontrol != null)
            {
                manualmodecontrol.Visibility = Visibility.Hidden;
            }

            if (procedureeditorcontrol != null)
            {
                procedureeditorcontrol.Visibility = Visibility.Hidden;
            }

            if (platelayoutcontrol != null)
            {
                platelayoutcontrol.Visibility = Visibility.Hidden;
            }

            if (startruncontrol != null)
            {
                startruncontrol.Visibility = Visibility.Visible;
            }


            btnStart.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0033AB");
            btnManual.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnProtocol.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
            btnPlate.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#595959");
        }

        /// <summary>
        /// Shutdown order for the experiment. The start run view is closed first, then both
        /// singleton subscriptions are dropped so that this control ignores later events. The view
        /// model is closed next, and CloseAllTabs runs last so that children are deactivated and
        /// released.
        /// </summary>
        void ProtocolViewControl_OnClosingExperiment()
        {
            CloseStartRunControl();
            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= ProtocolViewControl_OnClosingExperiment;
            ApplicationModel.Experiment.Instance().OnOpenPlateUnitMiniView -= ProtocolViewControl_OnOpenPlateUnitViewMiniView;
            m_protocolViewControlViewModel.OnclosingExperiment();
            CloseAllTabs();            
        }

        /// <summary>
        /// Closes the start run view and empties its container. Any exception is caught and
        /// ignored, so the rest of ProtocolViewControl_OnClosingExperiment still runs.
        /// </summary>
        private void CloseStartRunControl()
        {
            try
            {
                if (startruncontrol != null && startruncontrol.StartRunViewModel != null)
                {
                    startruncontrol.OnClosingExperiment();
                    // After this clear, startruncontrol and IsStartRunLoaded are left as they are.
                    // CloseAllTabs therefore still detaches the timeline handler, sends "DeActive"
                    // and releases the reference.
                    StartupContainer.Children.Clear();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For each loaded child, "DeActive" is sent through Execute, its container is cleared, the
        /// field is set to null and its flag is reset. The next LoadAllTabs or button click then
        /// creates fresh instances.
        /// </summary>
        private void CloseAllTabs()
        {
            if (IsManualModeLoaded == true && manualmodecontrol != null)
            {
                manualmodecontrol.Execute("DeActive", "");

                if (manualContainer.Children.Count > 0)
                {
                    manualContainer.Children.Clear();
                }

                manualmodecontrol = null;
                IsManualModeLoaded = false;
            }

            if (IsPlateLayoutLoaded == true && platelayoutcontrol != null)
            {
                platelayoutcontrol.Execute("DeActive", "");

                if (platelayoutcontainer.Children.Count > 0)
                {
                    platelayoutcontainer.Children.Clear();
                }

                platelayoutcontrol = null;
                IsPlateLayoutLoaded = false;
            }

            if (IsProcedureEditorLoaded == true && procedureeditorcontrol != null)
            {
                procedureeditorcontrol.Execute("DeActive", "");

                if (ProcedureContainer.Children.Count > 0)
                {
                    ProcedureContainer.Children.Clear();
                }

                procedureeditorcontrol = null;
                IsProcedureEditorLoaded = false;
            }

            if (IsStartRunLoaded == true && startruncontrol != null)
            {
                // The start run view also has its OnLoadRunTab handler removed, so the released
                // timeline view model no longer calls back into this control.
                if (startruncontrol != null && startruncontrol.StartRunViewModel != null &&
                    startruncontrol.StartRunViewModel.DynamicTimelineViewModel != null)
                {
                    startruncontrol.StartRunViewModel.DynamicTimelineViewModel.OnLoadRunTab -= DynamicTimelineViewModel_OnRunExperiment;
                }

                startruncontrol.Execute("DeActive", "");

                if (StartupContainer.Children.Count > 0)
                {                    
                    StartupContainer.Children.Clear();
                }

                startruncontrol = null;
                IsStartRunLoaded = false;
            }
        }

    }
}
