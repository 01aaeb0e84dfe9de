/*
 * Draws a protocol timeline in a WPF user control as two grids, x and y, of coloured segments, one
 * column per step of type 6 or 3, together with two progress sliders, five tick marks and dashed
 * pause marks. All data comes from the shared view-model singleton. Its events tell the view to
 * rebuild the grids, show the plate/manifold check dialog, or add and clear pause marks.
 * Subscriptions are made in the constructor and in Loaded. They are released in Unloaded and when
 * the client application reports that an experiment or the application is closing. Plate colour
 * changes during a running sequence rewrite the steps' colour lists and redraw the grids.
 */
namespace ProtocolUIControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using ApplicationModel;
    using ProtocolControlsViewModel;
    using DeviceManagerInterface;
    using System.Windows.Shapes;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for DynamicTimelineView.xaml
    /// </summary>
    public partial class DynamicTimelineView : UserControl, System.ComponentModel.INotifyPropertyChanged
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DynamicTimelineView class.
        /// </summary>
        public DynamicTimelineView()
        {
            // InitializeComponent runs first so the named grids, sliders and canvas exist before
            // any handler wired below can reach LoadTimeLineValues or the pause-mark code.
            this.InitializeComponent();
        
            // The view-model is a singleton that outlives each view, so every handler is removed
            // before it is added and is attached at most once. Removing a delegate that is not
            // attached does nothing. The log handler is only removed here; it is attached in the
            // Loaded handler.
            this.DynamiclineViewModel.OnLogMainProtocolFile -= new OnLogMainProtocolFile(this.DynamiclineViewModel_OnLogMainProtocolFile);
            this.DynamiclineViewModel.OnLoadControls -= new OnLoadControls(this.DynamiclineViewModel_onLoadControls);
            this.DynamiclineViewModel.OnLoadControls += new OnLoadControls(this.DynamiclineViewModel_onLoadControls);
            this.DynamiclineViewModel.OnShowPlateManifold -= new OnLoadControls(DynamiclineViewModel_OnShowPlateManifold);
            this.DynamiclineViewModel.OnShowPlateManifold += new OnLoadControls(this.DynamiclineViewModel_OnShowPlateManifold);
            this.DynamiclineViewModel.InitalizeProtocolStepChange();
            this.DynamiclineViewModel.Initalize();

            // These application-level events are how the view detaches from the singleton
            // view-model when work ends; the handlers also remove themselves.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += new ClientApplication.ClosingExperiment(DynamicTimelineView_OnClosingExperiment);
            ClientApplication.ClientApplication.Instance().OnClosingApplication += new ClientApplication.ClosingApplication(DynamicTimelineView_OnClosingApplication);

        }

        

        #endregion

        #region Events

        /// <summary>
        /// Handles the OnClosingApplication event of the DynamicTimelineView control.
        /// </summary>
        private void DynamicTimelineView_OnClosingApplication()
        {
            // Closing the application runs the same teardown as closing an experiment.
            this.DynamicTimelineView_OnClosingExperiment();
        }

        /// <summary>
        /// Handles the OnClosingExperiment event of the DynamicTimelineView control.
        /// </summary>
        private void DynamicTimelineView_OnClosingExperiment()
        {
            // A new delegate instance can unsubscribe the existing one because delegates compare
            // equal by target object and method.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= new ClientApplication.ClosingExperiment(DynamicTimelineView_OnClosingExperiment);
            ClientApplication.ClientApplication.Instance().OnClosingApplication -= new ClientApplication.ClosingApplication(DynamicTimelineView_OnClosingApplication);

            this.DynamiclineViewModel.OnLogMainProtocolFile -= new OnLogMainProtocolFile(this.DynamiclineViewModel_OnLogMainProtocolFile);
            this.DynamiclineViewModel.OnLoadControls -= new OnLoadControls(this.DynamiclineViewModel_onLoadControls);
            this.DynamiclineViewModel.OnShowPlateManifold -= new OnLoadControls(DynamiclineViewModel_OnShowPlateManifold);
        }

        /// <summary>
        /// Handles the OnShowPlateManifold event of the DynamiclineViewModel control.
        /// </summary>
        void DynamiclineViewModel_OnShowPlateManifold()
        {
            // A fresh dialog is built on each event and bound to the view-model's plate/manifold
            // data.
            PlateManifoldCheckView plateManifoldview = new PlateManifoldCheckView();

            plateManifoldview.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            plateManifoldview.DataContext = DynamiclineViewModel.PlateManifoldVM;

            // The error and warning check runs before ShowPlateManifoldDialog is read, so the flag
            // is evaluated after the check.
            DynamiclineViewModel.CheckPalteManifoldErrorsAndWarnings();
            // Always-on-top windows are disabled around the modal dialog and re-enabled
            // afterwards, even when no dialog is shown.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            if (DynamiclineViewModel.ShowPlateManifoldDialog)
            {
                // Setting Owner to the containing window makes CenterOwner place the dialog over
                // that window.
                plateManifoldview.Owner = Window.GetWindow(this);
                plateManifoldview.ShowDialog();
            }
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            // The flag is cleared after every event, so it must be set to true again before the
            // next event can show the dialog.
            DynamiclineViewModel.ShowPlateManifoldDialog = false;
        }              
        
        /// <summary>
        /// Handles the OnloadControls event of the DynamiclineViewModel control.
        /// </summary>
        void DynamiclineViewModel_onLoadControls()
        {
            // Any OnLoadControls event rebuilds the whole timeline, including its tick marks, and
            // clears the pause marks.
            this.LoadTimeLineValues();
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the changed property</param>
        private void Notify(string propertyName)
        {
            // Subscribers are checked first because invoking a null event throws.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Notification event when a property changes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The dynamic line associated with the UI control.
        /// </summary>
        public DynamicTimelineViewModel DynamiclineViewModel
        {
            get
            {
                // Every access returns the same singleton, so all instances of this view share one
                // view-model and its events.
                return DynamicTimelineViewModel.Instance();
            }
        }

        /// <summary>
        /// Handles the Loaded event of the dynamicview control.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">Event arguments</param>
        void dynamicview_Loaded_1(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for the same control, so the remove-then-add keeps a
            // single log subscription.
            this.DynamiclineViewModel.OnLogMainProtocolFile -= new OnLogMainProtocolFile(this.DynamiclineViewModel_OnLogMainProtocolFile);
            this.DynamiclineViewModel.OnLogMainProtocolFile += new OnLogMainProtocolFile(this.DynamiclineViewModel_OnLogMainProtocolFile);
            // Plate colour changes are listened to only while the control is loaded; the Unloaded
            // handler removes this subscription.
            Experiment.Instance().PlateConfiguration.OnChangedPlateColor += new ChangedPlateColor(PlateConfiguration_OnChangedPlateColor);
            
            DynamiclineViewModel.LoadPauseMarks();
        }

        /// <summary>
        /// Handles the Unloaded event of the dynamicview control.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">Event arguments</param>
        void dynamicview_Unloaded(object sender, RoutedEventArgs e)
        {
            // This undoes only the two subscriptions made in the Loaded handler. The
            // OnLoadControls and plate/manifold handlers stay attached until an experiment or the
            // application closes.
            this.DynamiclineViewModel.OnLogMainProtocolFile -= new OnLogMainProtocolFile(this.DynamiclineViewModel_OnLogMainProtocolFile);
            Experiment.Instance().PlateConfiguration.OnChangedPlateColor -= new ChangedPlateColor(this.PlateConfiguration_OnChangedPlateColor);
        }

        /// <summary>
        /// Handles the OnLogMainProtocolFile event of the DynamiclineViewModel control.
        /// </summary>
        /// <param name="eventtype">eventtype indicates pause/abort</param>
        void DynamiclineViewModel_OnLogMainProtocolFile(EventType eventtype)
        {
            if (eventtype == EventType.PROTOCOL_PAUSED)
            {    
                // Forcing layout makes the slider template and its parts report current sizes
                // before the decrease button's width is read.
                this.xyProgressslider.UpdateLayout();
                // PART_Track is the standard Slider template part. Its DecreaseRepeatButton spans
                // from the left edge to the thumb, so its width is the pixel position of the
                // current progress.
                Track track = xyProgressslider.Template.FindName("PART_Track", xyProgressslider) as Track;
                if (track != null)
                {
                    RepeatButton decreaseRepeatButton = track.DecreaseRepeatButton;
                    if (decreaseRepeatButton != null)
                    {                        
                        // The mark starts at the top of the canvas and at the thumb's x position.
                        Point btnlocation = new Point(decreaseRepeatButton.ActualWidth, 0);
                        Rectangle verticallines = new Rectangle();
                        verticallines.Height = xyProgressslider.ActualHeight;
                        // A dash array of 4.5 on and 4 off, scaled by the stroke thickness of 3,
                        // gives a white dashed line as tall as the slider.
                        verticallines.StrokeDashArray = new DoubleCollection() { 4.5, 4};
                        verticallines.Stroke = new SolidColorBrush(System.Windows.Media.Colors.White);
                        verticallines.StrokeThickness = 3;
                        
                        // Marks accumulate, one per pause event, until an abort or a full timeline
                        // reload clears the canvas.
                        this.PauseMarks.Children.Add(verticallines);
                        Canvas.SetLeft(verticallines, btnlocation.X);
                        Canvas.SetTop(verticallines, btnlocation.Y);
                    }                    
                }
            }
            if (eventtype == EventType.PROTOCOL_ABORTED)
            {
                // An abort removes every pause mark drawn during the run.
                this.PauseMarks.Children.Clear();
            }
        }

        /// <summary>
        /// Handles the OnChangedPlateColor event of the PlateConfiguration control.
        /// </summary>
        /// <param name="well">the well indicates which well group needs to be updated</param>
        /// <param name="color">the color to be updated</param>
        private void PlateConfiguration_OnChangedPlateColor(WellGroup well, Color color)
        {
            // Colour changes are applied to the timeline only while a run sequence is in progress;
            // otherwise the event is ignored.
            if (Experiment.Instance().IsProcedureModeRunSequenseRunning)
            {
                // count is incremented in both branches, so it always equals the loop position. It
                // indexes ProcedureStepList on the assumption that the two lists line up entry for
                // entry.
                int count = 0;
                foreach (DynamicTimelineBasedPlateLayoutValues values in this.DynamiclineViewModel.objtimelinebasedvalues)
                {                    
                    if (values.WellGroupList.ContainsKey(well))
                    {
                        bool value;
                        // The bool stored for the well group picks the axis: false updates the
                        // x-axis colours and true updates the y-axis colours.
                        values.WellGroupList.TryGetValue(well, out value);

                        DynamicTimelineProcedureSteps STEPS = this.DynamiclineViewModel.ProcedureStepList[count];
                        if (STEPS != null)
                        {
                            // The colour slot is the well's position among the groups that share
                            // its axis, in the list's enumeration order. Example: with {A:false,
                            // B:true, C:false} and well C, the false list is [A, C], so C gets
                            // index 1 and xAxisColorList[1] is updated.
                            List<WellGroup> WellGroupsTobeProceed =  values.WellGroupList.Where(item => item.Value == value).Select(item =>  item.Key).ToList();

                            int indexValue = WellGroupsTobeProceed.IndexOf(well);

                            if (!value)
                            {
                                STEPS.xAxisColorList[indexValue] = color;                               
                            }
                            else
                            {
                                STEPS.yAxisColorList[indexValue] = color;
                            }
                        }
                        count++;
                    }
                    else
                    {
                        count++;
                    }
                    // UpdateColor sits inside the loop, so the grids are rebuilt once for every
                    // entry of objtimelinebasedvalues, not once per event.
                    this.UpdateColor();
                }                
            }
        }        

        #endregion

        #region Methods

        /// <summary>
        /// Make the timeslider visible / collapsed as per the visibility parameter.
        /// </summary>
        /// <param name="isvisible">Visibility of timeline video control.</param>
        public void VisibilityforSliders(Visibility isvisible)
        {
            this.xyProgressslider.Visibility = isvisible;
            this.xyslider.Visibility = isvisible;

            // i runs from 1 to 5 to match the elements named run1..run5 and clock1..clock5.
            // FindName returns null for a missing name, and such entries are skipped.
            for (int i = 1; i < 6; i++)
            {
                TextBlock tb = this.rungrid.FindName("run" + i.ToString()) as TextBlock;
                if (tb != null)
                {
                    tb.Visibility = isvisible;
                }
                TextBlock tbc = this.rungrid.FindName("clock" + i.ToString()) as TextBlock;
                if (tbc != null)
                {
                    tbc.Visibility = isvisible;
                }
            }
        }

        /// <summary>
        /// Load Time Line values to the timeline control
        /// </summary>
        public void LoadTimeLineValues()
        {
            //Clear all the timeline values and pause marks.
            this.xTimeLine.Children.Clear();
            // Row definitions are cleared as well as columns, so nothing from an earlier layout
            // remains before the columns are rebuilt.
            this.xTimeLine.ColumnDefinitions.Clear();
            this.xTimeLine.RowDefinitions.Clear();
            
            this.yTimeLine.Children.Clear();
            this.yTimeLine.ColumnDefinitions.Clear();
            this.yTimeLine.RowDefinitions.Clear();
            this.PauseMarks.Children.Clear();

            // totalDuration sums only steps of type 1, while runSeconds sums types 6 and 3.
            // preludeSeconds is a quarter of both sums together, using integer division. Example:
            // a type 1 step of 20 and type 6/3 steps of 30 and 50 give totalDuration 20,
            // runSeconds 80 and preludeSeconds (80+20)/4 = 25.
            int totalDuration = this.DynamiclineViewModel.ProcedureStepList.Where(t => t.TypeOfStep == 1).ToList().Sum(t => Convert.ToInt32(t.Duration));
            int preludeSeconds = ((this.DynamiclineViewModel.ProcedureStepList.Where(t => t.TypeOfStep == 6 || t.TypeOfStep == 3).ToList().Sum(t => Convert.ToInt32(t.Duration))) + totalDuration) / 4;
            int runSeconds = this.DynamiclineViewModel.ProcedureStepList.Where(t => t.TypeOfStep == 6 || t.TypeOfStep == 3).ToList().Sum(t => Convert.ToInt32(t.Duration));
            // Clock ticks are wall-clock times. A completed run uses its recorded start time;
            // otherwise offsets are added to the current time.
            DateTime runTime = Experiment.Instance().IsExperimentRunComplete ? Experiment.Instance().RunStartTime : DateTime.Now;


            foreach (DynamicTimelineProcedureSteps t in this.DynamiclineViewModel.ProcedureStepList)
            {
                if (t.TypeOfStep == 6 || t.TypeOfStep == 3)
                {
                    ColumnDefinition timelinecolumn = new ColumnDefinition();                    
                    // Star widths divide the grid in proportion to step durations; steps of 30 and
                    // 50 get 3/8 and 5/8 of the width.
                    timelinecolumn.Width = new GridLength(t.Duration, GridUnitType.Star);
                    this.xTimeLine.ColumnDefinitions.Add(timelinecolumn);

                    // An empty colour list gets gray so every segment draws something. This
                    // permanently adds the colour to the step's own list.
                    if (t.xAxisColorList.Count == 0)
                    {
                        t.xAxisColorList.Add(Colors.Gray);
                    }

                    OwnTimeLineControl control = new OwnTimeLineControl(t.xAxisColorList);
                    // Each control goes into the column just added, whose index is the column
                    // count minus one.
                    control.SetValue(Grid.ColumnProperty, this.xTimeLine.ColumnDefinitions.Count - 1);
                    this.xTimeLine.Children.Add(control);

                    if (t.yAxisColorList.Count == 0)
                    {
                        t.yAxisColorList.Add(Colors.Gray);
                    }

                    ColumnDefinition timelinecolumny = new ColumnDefinition();                    
                    timelinecolumny.Width = new GridLength(t.Duration, GridUnitType.Star);
                    this.yTimeLine.ColumnDefinitions.Add(timelinecolumny);
                    OwnTimeLineControl controly = new OwnTimeLineControl(t.yAxisColorList);
                    controly.SetValue(Grid.ColumnProperty, this.yTimeLine.ColumnDefinitions.Count - 1);
                    this.yTimeLine.Children.Add(controly);
                }
            }

            // The sliders are hidden only when there are no steps at all. Their range covers only
            // type 6 and 3 time, while the tick marks span that time plus type 1 time.
            this.xyProgressslider.Visibility = (this.DynamiclineViewModel.ProcedureStepList.Count <= 0) ? Visibility.Collapsed : Visibility.Visible;
            this.xyProgressslider.Minimum = 0;
            this.xyProgressslider.Maximum = runSeconds;
            this.xyslider.Visibility = (this.DynamiclineViewModel.ProcedureStepList.Count <= 0) ? Visibility.Collapsed : Visibility.Visible;
            this.xyslider.Minimum = 0;
            this.xyslider.Maximum = runSeconds;

            //set tick marks
            int timeduration = 0;
            {
                // The step is added after each pass, so the ticks fall at 0, 1, 2, 3 and 4 times
                // preludeSeconds. With the example above, they are 0, 25, 50, 75 and 100.
                for (int i = 1; i < 6; timeduration = timeduration + preludeSeconds, i++)
                {
                    // The fifth tick is raised to the full total when integer division fell short.
                    // Example: a type 1 duration of 21 gives a total of 101 and preludeSeconds 25,
                    // so tick five moves from 100 to 101.
                    if (i == 5 && runSeconds + totalDuration > timeduration)
                    {
                        timeduration += (runSeconds + totalDuration) - timeduration;
                    }
                    TimeSpan jobTimes = TimeSpan.FromSeconds(timeduration);
                    DateTime timer = runTime.AddSeconds(timeduration);
                    switch (i)
                    {
                        case 1:
                            this.DynamiclineViewModel.ReadTickMark1 = jobTimes;
                            this.DynamiclineViewModel.ClockTickMark1 = timer;
                            break;
                        case 2:
                            this.DynamiclineViewModel.ReadTickMark2 = jobTimes;
                            this.DynamiclineViewModel.ClockTickMark2 = timer;
                            break;
                        case 3:
                            this.DynamiclineViewModel.ReadTickMark3 = jobTimes;
                            this.DynamiclineViewModel.ClockTickMark3 = timer;
                            break;
                        case 4:
                            this.DynamiclineViewModel.ReadTickMark4 = jobTimes;
                            this.DynamiclineViewModel.ClockTickMark4 = timer;
                            break;
                        case 5:
                            this.DynamiclineViewModel.ReadTickMark5 = jobTimes;
                            this.DynamiclineViewModel.ClockTickMark5 = timer;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Update the Timeline colors.
        /// </summary>
        private void UpdateColor()
        {
            // Rebuilds only the segment grids with the same column logic as LoadTimeLineValues.
            // Sliders, tick marks and pause marks are left as they are.
            this.xTimeLine.Children.Clear();
            this.xTimeLine.ColumnDefinitions.Clear();
            this.xTimeLine.RowDefinitions.Clear();

            this.yTimeLine.Children.Clear();
            this.yTimeLine.ColumnDefinitions.Clear();
            this.yTimeLine.RowDefinitions.Clear();

            foreach (DynamicTimelineProcedureSteps t in this.DynamiclineViewModel.ProcedureStepList)
            {
                if (t.TypeOfStep == 6 || t.TypeOfStep == 3)
                {
                    ColumnDefinition timelinecolumn = new ColumnDefinition();                    
                    timelinecolumn.Width = new GridLength(t.Duration, GridUnitType.Star);
                    this.xTimeLine.ColumnDefinitions.Add(timelinecolumn);
                    if (t.xAxisColorList.Count == 0)
                    {
                        t.xAxisColorList.Add(Colors.Gray);
                    }
                    OwnTimeLineControl control = new OwnTimeLineControl(t.xAxisColorList);
                    control.SetValue(Grid.ColumnProperty, this.xTimeLine.ColumnDefinitions.Count - 1);
                    this.xTimeLine.Children.Add(control);

                    if (t.yAxisColorList.Count == 0)
                    {
                        t.yAxisColorList.Add(Colors.Gray);
                    }
                    ColumnDefinition timelinecolumny = new ColumnDefinition();                    
                    timelinecolumny.Width = new GridLength(t.Duration, GridUnitType.Star);
                    this.yTimeLine.ColumnDefinitions.Add(timelinecolumny);
                    OwnTimeLineControl controly = new OwnTimeLineControl(t.yAxisColorList);
                    controly.SetValue(Grid.ColumnProperty, this.yTimeLine.ColumnDefinitions.Count - 1);
                    this.yTimeLine.Children.Add(controly);

                }
            }
        }

        /// <summary>
        /// Sets the event to combobox.
        /// </summary>
        /// <param name="objhandler">SelectionChangedEventHandler</param>
        public void EventSetToCOmbobox(ref SelectionChangedEventHandler objhandler) 
        {
            // Lets outside code receive the unit combo box's selection changes; each call adds one
            // more subscription.
            this.cmbunit.SelectionChanged += objhandler;
        }

        /// <summary>
        /// Handles the SelectionChanged event of the ComboBox control.
        /// </summary>
        private void ComboBox_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            if (this.DynamiclineViewModel != null)
            {
                // After the view-model reloads the timelines for the new unit, the entry under the
                // current slider position is selected again.
                this.DynamiclineViewModel.LoadTimeLinesAsPerUnit();

                if (this.DynamiclineViewModel.objtimelinebasedvalues != null)
                {
                    // When the slider is at or past the summed duration, the previous selection is
                    // kept.
                    if (this.DynamiclineViewModel.XYSliderValue < (this.DynamiclineViewModel.objtimelinebasedvalues).Sum(t=>t.Duration))
                    {
                        // Both bounds are inclusive, so at a shared boundary the earlier entry
                        // wins. Example: for [0,10] and [10,25] with a slider at 10, the first
                        // entry is picked. FirstOrDefault yields null when nothing matches.
                        this.DynamiclineViewModel.objSelectedtimelinebasedvalue = this.DynamiclineViewModel.objtimelinebasedvalues.Where(t => t.StartSecond <= this.DynamiclineViewModel.XYSliderValue && !(t.EndSecond < this.DynamiclineViewModel.XYSliderValue)).FirstOrDefault();
                    }
                }
            }
        }

        #endregion
    }
}
